// Starts the built Scout.exe under Mono as a caller does, with --stdio and redirected output, and
// speaks raw HTTP/1.1 to it.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class Session : IDisposable
{
    public readonly Process Process;
    public readonly Match Link;
    public string Host => Link.Groups[1].Value;
    public string Token => Link.Groups[3].Value;

    public Session(string adapters = null)
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Scout.exe");
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" --stdio") { RedirectStandardOutput = true };
        info.Environment.Remove("SCOUT_ADAPTERS");
        if (adapters != null) info.Environment["SCOUT_ADAPTERS"] = adapters;
        Process = Process.Start(info);
        Link = Regex.Match(Process.StandardOutput.ReadLine() ?? "", "^http://(127\\.0\\.0\\.1:(\\d+))/#([0-9a-f]{64})$");
    }

    /// <summary>Sends a whole request head; returns the whole reply, or "" when none came.</summary>
    public string Send(string head)
    {
        using TcpClient client = new TcpClient("127.0.0.1", int.Parse(Link.Groups[2].Value));
        client.ReceiveTimeout = 5000;
        NetworkStream stream = client.GetStream();
        byte[] bytes = Encoding.ASCII.GetBytes(head);
        stream.Write(bytes, 0, bytes.Length);
        return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
    }

    /// <summary>Sends the request line with the right Host and token and any extra header lines.</summary>
    public string Api(string request, string extra = "")
    {
        return Send(request + "\r\nHost: " + Host + "\r\nX-Scout: " + Token + "\r\n" + extra + "\r\n");
    }

    public static string Body(string reply) => reply.Substring(reply.IndexOf("\r\n\r\n") + 4);

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill();
        Process.Dispose();
    }
}
