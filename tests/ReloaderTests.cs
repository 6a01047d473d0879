/*
 * Runs the built reloader end to end. Each test calls Run, which builds a temporary Tools and
 * Scripts tree, binds UDP port 11637 itself and starts the program with the given patterns. Run
 * then collects every datagram queued on that socket along with the program's printed output. The
 * tests check the bytes of the reload requests and the script paths they carry, treating the first
 * three and last three datagrams as framing around those requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// One class, so the tests run one at a time: the program binds fixed ports.
public class ReloaderTests
{
    private const string ReloadHeader = "15feaf082c75c0a8b21f0200yy00000000000000000000004c756144656275676765720000000000000000000000000000000000000000004c7561446562756767657200000000000000000000000000000000000000000022000000";

    // Runs the built program from a Tools folder beside a new Scripts folder, as its users do,
    // and returns the datagrams that reached UDP port 11637 and what the program printed.
    private static (List<byte[]> Datagrams, string Output) Run(params string[] args)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "Tools"));
        Directory.CreateDirectory(Path.Combine(root, "Scripts", "Sub"));
        File.WriteAllText(Path.Combine(root, "Scripts", "Main.lua"), "");
        File.WriteAllText(Path.Combine(root, "Scripts", "Sub", "Helper.lua"), "");
        File.WriteAllText(Path.Combine(root, "Scripts", "notes.txt"), "");

        // Bound before the program starts, so its datagrams queue here; they are read only after
        // the process exits, so the socket buffer must hold them all.
        using var debugger = new UdpClient(new IPEndPoint(IPAddress.Any, 11637));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.Combine(root, "Tools"), RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Tg2rScriptReloader.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // Standard error is drained asynchronously while standard output is read to the end, so
        // neither pipe can fill up and block the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Directory.Delete(root, true);

        var datagrams = new List<byte[]>();
        IPEndPoint from = null;
        while (debugger.Available > 0) datagrams.Add(debugger.Receive(ref from));
        return (datagrams, output + error.Result);
    }

    private static string ScriptPath(byte[] request) =>
        Encoding.ASCII.GetString(request, 92, Array.IndexOf(request, (byte)0, 92) - 92);

    [Fact]
    public void SeveralPatternsReloadOnlyTheirMatches()
    {
        var (datagrams, output) = Run("M*.lua", "x*.lua");

        // Handshake, the one reload request, shutdown: no full reload with two patterns.
        Assert.Equal(7, datagrams.Count);
        var path = "scripts/main.lua";
        // The yy placeholder becomes the path length plus 5 in hex, so 16 + 5 = 21 gives 15; the
        // path bytes in hex and a closing zero byte follow.
        var expected = ReloadHeader.Replace("yy", (path.Length + 5).ToString("x")) + Convert.ToHexString(Encoding.ASCII.GetBytes(path)) + "00";
        Assert.Equal(expected, Convert.ToHexString(datagrams[3]), ignoreCase: true);
        Assert.Contains("Did not find any scripts to reload with filter: x*.lua", output);
    }

    [Fact]
    public void NoPatternReloadsEveryLuaFileAndOnePatternOnlyItsMatches()
    {
        var (datagrams, _) = Run();
        // Order sorts the paths, so the assertion does not depend on the order the requests were
        // sent in.
        var paths = datagrams.Skip(3).SkipLast(3).Select(ScriptPath);
        Assert.Equal(new[] { "scripts/main.lua", "scripts/sub/helper.lua" }, paths.Order());

        (datagrams, _) = Run("H*.lua");
        Assert.Equal(new[] { "scripts/sub/helper.lua" }, datagrams.Skip(3).SkipLast(3).Select(ScriptPath));
    }

    [Fact]
    public void SecondInstanceFailsAndSendsNothing()
    {
        // Holding port 11381 makes the program's own bind fail, which must show up as a
        // SocketException with no datagram sent.
        using var firstInstance = new UdpClient(11381);

        var (datagrams, output) = Run("*.lua");

        Assert.Empty(datagrams);
        Assert.Contains("SocketException", output);
    }
}
