// A stand-in for the game's Lua debugger: it prints what the reloader sends and answers nothing.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

class LuaDebugger
{
    /// <summary>
    /// A reload request carries its script path after this many header bytes.
    /// </summary>
    private const int HeaderLength = 92;

    static void Main(string[] args)
    {
        var udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, 11637));
        Console.WriteLine("Listening on UDP port 11637, Ctrl+C stops ...");

        IPEndPoint sender = null;
        while (true)
        {
            Byte[] array = udpClient.Receive(ref sender);
            Console.WriteLine("Received " + array.Length + " bytes");

            if (array.Length > HeaderLength)
            {
                int end = Array.IndexOf(array, (byte)0, HeaderLength);
                Console.WriteLine("Reload: " + Encoding.ASCII.GetString(array, HeaderLength, end - HeaderLength));
            }
        }
    }
}
