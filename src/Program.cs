/*
 * Serves an embedded HTML page and a small JSON API over loopback only. Main binds a random
 * loopback port and creates a random token. It then prints the link, with the token in the
 * fragment, to redirected output, or opens it in the default browser. Connections are handled one
 * at a time: Serve reads one request head, checks Host, Origin and body headers, and for API paths
 * the X-Scout token, then answers through Reply. Each accepted API request restarts the lease, and
 * the loop ends after a quit request or 150 s without one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

// A loopback link keyed with an unguessable fragment stays with this program.
internal static class Scout
{
    private static readonly string page = new StreamReader(
        Assembly.GetExecutingAssembly().GetManifestResourceStream("scout.html"), Encoding.UTF8).ReadToEnd();
    /// <summary>
    /// Time since the last accepted API request; the main loop ends when it passes 150 s.
    /// </summary>
    private static readonly Stopwatch lease = Stopwatch.StartNew();
    /// <summary>
    /// The token is 64 lowercase hex characters; host is the bound endpoint text, which must match
    /// the Host header exactly.
    /// </summary>
    private static string token, host;
    /// <summary>
    /// Set by a quit request and read by the main loop after that connection closes, so the quit
    /// reply is sent first.
    /// </summary>
    private static bool done;

    /// <summary>
    /// Content-Length counts UTF-8 bytes of the body, not characters; ok false sends 403.
    /// </summary>
    private static void Reply(NetworkStream s, string type, string content, bool ok)
    {
        byte[] body = Encoding.UTF8.GetBytes(content);
        string head = "HTTP/1.1 " + (ok ? "200 OK" : "403 Forbidden") +
            "\r\nContent-Type: " + type + "; charset=utf-8" +
            "\r\nContent-Length: " + body.Length +
            "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff" +
            "\r\nX-Frame-Options: DENY\r\nReferrer-Policy: no-referrer" +
            "\r\nContent-Security-Policy: frame-ancestors 'none'" +
            "\r\nConnection: close\r\n\r\n";
        byte[] headers = Encoding.ASCII.GetBytes(head);
        s.Write(headers, 0, headers.Length);
        s.Write(body, 0, body.Length);
    }

    private static void Serve(TcpClient c)
    {
        // Timeouts limit how long one client can hold the single-threaded accept loop.
        c.ReceiveTimeout = 1500;
        c.SendTimeout = 3000;
        using (NetworkStream s = c.GetStream())
        {
            // The request head is capped at 8192 bytes and 2 s; if either cap is hit, the method
            // returns without replying.
            byte[] b = new byte[8192];
            int n = 0;
            Stopwatch wait = Stopwatch.StartNew();
            while (n < b.Length && wait.ElapsedMilliseconds < 2000)
            {
                // Reads one byte at a time, so nothing after the blank line is consumed.
                int v = s.ReadByte();
                if (v < 0) return;
                b[n++] = (byte)v;
                if (n < 4 || b[n - 4] != 13 || b[n - 3] != 10 || b[n - 2] != 13 || b[n - 1] != 10) continue;
                // The final CR LF CR LF is excluded; lines[0] is the request line and the rest are
                // headers.
                string[] lines = Encoding.ASCII.GetString(b, 0, n - 4).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 1; i < lines.Length; i++)
                {
                    int separator = lines[i].IndexOf(':');
                    // A header line with no name before its colon, or a repeated name in any
                    // letter case, ends the connection without a reply.
                    if (separator < 1) return;
                    string name = lines[i].Substring(0, separator);
                    if (headers.ContainsKey(name)) return;
                    headers[name] = lines[i].Substring(separator + 1).Trim();
                }
                // Requests with a body or chunked encoding are refused, and an Origin header, if
                // sent, must match this host.
                if (headers.ContainsKey("Host") && headers["Host"] == host && !headers.ContainsKey("Transfer-Encoding") &&
                    (!headers.ContainsKey("Content-Length") || headers["Content-Length"] == "0") &&
                    (!headers.ContainsKey("Origin") || headers["Origin"] == "http://" + host))
                {
                    string request = lines[0];
                    // The page itself needs no token.
                    if (request == "GET / HTTP/1.1") { Reply(s, "text/html", page, true); return; }
                    // API calls need the exact token, and same-origin whenever the browser sends
                    // Sec-Fetch-Site.
                    if (headers.ContainsKey("X-Scout") && headers["X-Scout"] == token &&
                        (!headers.ContainsKey("Sec-Fetch-Site") || headers["Sec-Fetch-Site"] == "same-origin"))
                    {
                        // Request lines must match exactly, so query strings or other HTTP
                        // versions fall through to 403; /scan rereads the cached totals and
                        // /sample reuses them.
                        bool scan = request == "GET /scan HTTP/1.1";
                        bool sample = request == "GET /sample HTTP/1.1";
                        bool alive = request == "GET /alive HTTP/1.1";
                        bool stop = request == "POST /quit HTTP/1.1";
                        if (scan || sample || alive || stop)
                        {
                            lease.Restart();
                            done = stop;
                            Reply(s, "application/json", (stop || alive) ? "{}" : Hardware.Read(scan), true);
                            return;
                        }
                    }
                }
                // Every request that fails a check gets the same 403 reply.
                Reply(s, "text/plain", "Access denied", false);
                return;
            }
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Printing the link requires exactly this one argument and redirected output; otherwise
        // the browser is opened.
        bool machine = args.Length == 1 && args[0] == "--stdio" && Console.IsOutputRedirected;
        // Port 0 makes the system pick a free port.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            // 32 random bytes give 64 hex characters.
            token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            l.ExclusiveAddressUse = true;
            l.Start(8);
            host = l.LocalEndpoint.ToString();
            string link = "http://" + host + "/#" + token;
            if (machine)
            {
                Console.WriteLine(link);
                Console.Out.Flush();
            }
            else
            {
                ProcessStartInfo info = new ProcessStartInfo(link);
                info.UseShellExecute = true;
                Process.Start(info);
            }
            // Polling with Pending and short sleeps lets the loop recheck done and the lease
            // between connections.
            while (!done && lease.Elapsed.TotalSeconds < 150)
            {
                if (!l.Pending()) { System.Threading.Thread.Sleep(65); continue; }
                using (TcpClient c = l.AcceptTcpClient())
                {
                    // I/O and socket errors from one client are dropped; other exceptions reach
                    // the outer catch and end the program with 1.
                    try { Serve(c); }
                    catch (IOException) { }
                    catch (SocketException) { }
                }
            }
            return 0;
        }
        catch
        {
            // The message box appears only when no output is being redirected for a caller.
            if (!machine) MessageBox.Show(
                "Scout could not open a local session. Use the manual HTML edition instead.",
                "Seed Scout");
            return 1;
        }
        finally
        {
            // Releases the port on every exit path.
            l.Stop();
        }
    }
}
