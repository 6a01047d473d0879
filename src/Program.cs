/*
 * Sends hex-encoded UDP datagrams to a port on the local machine: an opening sequence, then one
 * datagram per Lua script found under ../Scripts, then a closing sequence. Main sets the order:
 * connect, opening messages, two pauses, one reload per argument filter (or every .lua file when
 * there are no arguments), then closing messages. ReloadScripts turns a filter into relative
 * paths, ReloadScript puts each path's ASCII hex and a length field into a template, and SendMsg
 * turns hex text into bytes sent over the one shared UdpClient.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Linq;

class Tg2rScriptReloader
{
    /// <summary>
    /// Bound to local port 11381 when the type loads and shared by every send; Main closes it in
    /// its finally block.
    /// </summary>
    private static UdpClient udpClient = new UdpClient(11381);

    static void Main(string[] args)
    {
        Console.WriteLine("Starting client ...");
        Console.WriteLine("Number of arguments: " + args.Length);

        try
        {
            string hostName = Dns.GetHostName();
            // Connect fixes the default destination, so the Send in SendMsg, which names no
            // endpoint, works; it must come before any SendMsg call.
            udpClient.Connect(hostName, 11637);

            Console.WriteLine("Initializing ...");

            SendMsg("15feaf082c75c0a8b21f0200000000002c750000c0a8b21f00000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000");

            SendMsg("15feaf082c75c0a8b21f02000400000000000000000000004c756144656275676765720000000000000000000000000000000000000000004c7561446562756767657200000000000000000000000000000000000000000020000000");

            SendMsg("15feaf082c75c0a8b21f01000000000000000000000000004c756144656275676765720000000000000000000000000000000000000000004c75614465627567676572000000000000000000000000000000000000000000");

            System.Threading.Thread.Sleep(1000);

            Console.WriteLine("Reloading scripts ...");

            System.Threading.Thread.Sleep(1000);

            foreach (var arg in args)
            {
                ReloadScripts(arg);
            }

            // With no argument, every .lua file is reloaded.
            if (args.Length == 0)
            {
                ReloadScripts("*.lua");
            }

            Console.WriteLine("Shutting down ...");

            // Send ending of shutdown message p1
            SendMsg("15feaf082c75c0a8b21f02000400000000000000000000004c756144656275676765720000000000000000000000000000000000000000004c7561446562756767657200000000000000000000000000000000000000000020000000");

            // Send ending of shutdown message p2
            SendMsg("15feaf082c75c0a8b21f00000000000000000000000000004c756144656275676765720000000000000000000000000000000000000000004c75614465627567676572000000000000000000000000000000000000000000");

            // Send ending of shutdown message p3
            SendMsg("15feaf082c75c0a8b21f030000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000");
        } catch (Exception ex)
        {
            Console.WriteLine(ex);
        } finally {
            // Runs even after an exception, so the port is released before the console waits for a
            // key.
            udpClient.Close();
        }
        Console.WriteLine("Press any key to close ...");
        Console.ReadKey();
    }

    private static void ReloadScripts(string filter)
    {
        string[] files;

        if (filter == null || filter.Length == 0)
        {
            // An empty filter falls back to all .lua files; the search is relative to the working
            // directory and includes subfolders, and a missing folder throws to Main's catch.
            files = Directory.GetFiles("../Scripts", "*.lua", SearchOption.AllDirectories);
        } else
        {
            files = Directory.GetFiles("../Scripts", filter, SearchOption.AllDirectories);
        }

        if (files.Length == 0)
        {
            Console.WriteLine("Did not find any scripts to reload with filter: " + filter);
        }

        foreach (var file in files)
        {
            // Example: ../Scripts\Sub\A.lua becomes scripts/sub/a.lua; every "../" occurrence is
            // removed, not just the leading one.
            var scriptPath = file.Replace("\\", "/");
            scriptPath = scriptPath.ToLower();
            scriptPath = scriptPath.Replace("../", "");
            Console.WriteLine("Reloading: " + scriptPath);
            ReloadScript(scriptPath);
        }
    }

    private static void ReloadScript(string script)
    {
        // The yy placeholder is overwritten with a length field once the path is known.
        var builder = new StringBuilder("15feaf082c75c0a8b21f0200yy00000000000000000000004c756144656275676765720000000000000000000000000000000000000000004c7561446562756767657200000000000000000000000000000000000000000022000000");

        string script_hex = String.Concat(Array.ConvertAll(System.Text.Encoding.ASCII.GetBytes(script), b => b.ToString("X2")));
        builder.Append(script_hex);
        // A zero byte follows the path bytes.
        builder.Append("00");
        // Size is the number of path bytes plus five; for scripts/sub/a.lua, 17 bytes give 22,
        // written as 16 in hex.
        int size = (script_hex.Length/2) + 5;
        builder.Replace("yy", size.ToString("X"));
        SendMsg(builder.ToString());
    }

    private static void SendMsg(string hexString)
    {
        Byte[] array = StringToByteArray(hexString);
        udpClient.Send(array, array.Length);
    }

    public static byte[] StringToByteArray(String hex)
    {
        // Parses each two-character pair at even offsets, so "0a1F" yields 0x0A and 0x1F; an odd
        // length makes the final Substring throw.
        return Enumerable.Range(0, hex.Length)
                     .Where(x => x % 2 == 0)
                     .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                     .ToArray();
    }
}
