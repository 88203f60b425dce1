/*
 * Each test starts its own Scout.exe through Session, reads the loopback link it prints first, and
 * exchanges raw HTTP heads with it over TCP. The tests check the link's form, the /alive and /quit
 * replies, the page served without a token, a set of heads that must each be refused, and that
 * /scan and /sample match this machine's lscpu output and /proc/meminfo. The adapter list passed
 * in SCOUT_ADAPTERS decides the reported vram.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

public class ScoutTests
{
    [Fact]
    public void PrintsLoopbackLinkWithTokenInFragment()
    {
        using Session scout = new Session();
        Assert.True(scout.Link.Success, "link: " + scout.Link.Value);
    }

    [Fact]
    public void AliveAnswersEmptyObject()
    {
        using Session scout = new Session();
        string reply = scout.Api("GET /alive HTTP/1.1");
        Assert.StartsWith("HTTP/1.1 200 OK\r\n", reply);
        Assert.Equal("{}", Session.Body(reply));
    }

    [Fact]
    public void QuitAnswersAndEndsWithZero()
    {
        using Session scout = new Session();
        Assert.Equal("{}", Session.Body(scout.Api("POST /quit HTTP/1.1")));
        // The process must end on its own within five seconds, with exit code 0.
        Assert.True(scout.Process.WaitForExit(5000));
        Assert.Equal(0, scout.Process.ExitCode);
    }

    [Fact]
    public void ServesThePageWithoutToken()
    {
        using Session scout = new Session();
        // No X-Scout header is sent, yet the page is still served.
        string reply = scout.Send("GET / HTTP/1.1\r\nHost: " + scout.Host + "\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n", reply);
        Assert.Contains("<title>Seed Scout</title>", Session.Body(reply));
    }

    [Fact]
    public void RefusesEveryRequestThatFailsACheck()
    {
        using Session scout = new Session();
        string host = "\r\nHost: " + scout.Host, token = "\r\nX-Scout: " + scout.Token;
        // Each head breaks one check: no token, wrong token, localhost as Host, a foreign Origin,
        // a body length, chunked encoding, a query string, HTTP/1.0, or a cross-site fetch.
        string[] refused =
        {
            "GET /alive HTTP/1.1" + host + "\r\n\r\n",
            "GET /alive HTTP/1.1" + host + "\r\nX-Scout: " + new string('0', 64) + "\r\n\r\n",
            "GET /alive HTTP/1.1\r\nHost: localhost:" + scout.Link.Groups[2].Value + token + "\r\n\r\n",
            "GET /alive HTTP/1.1" + host + token + "\r\nOrigin: http://example.test\r\n\r\n",
            "GET /alive HTTP/1.1" + host + token + "\r\nContent-Length: 2\r\n\r\n",
            "GET /alive HTTP/1.1" + host + token + "\r\nTransfer-Encoding: chunked\r\n\r\n",
            "GET /alive?x=1 HTTP/1.1" + host + token + "\r\n\r\n",
            "GET /alive HTTP/1.0" + host + token + "\r\n\r\n",
            "GET /alive HTTP/1.1" + host + token + "\r\nSec-Fetch-Site: cross-site\r\n\r\n",
        };
        foreach (string head in refused)
        {
            string reply = scout.Send(head);
            Assert.StartsWith("HTTP/1.1 403 Forbidden\r\n", reply);
            Assert.Equal("Access denied", Session.Body(reply));
        }
        // A second token header, named only in lowercase, and a header line with no name each get
        // no reply at all, so Send returns "".
        Assert.Equal("", scout.Send("GET /alive HTTP/1.1" + host + token + "\r\nx-scout: " + scout.Token + "\r\n\r\n"));
        Assert.Equal("", scout.Send("GET /alive HTTP/1.1" + host + token + "\r\n: nameless\r\n\r\n"));
        // The same session still answers a request that passes every check.
        Assert.Equal("{}", Session.Body(scout.Api("GET /alive HTTP/1.1", "Origin: http://" + scout.Host + "\r\nSec-Fetch-Site: same-origin\r\n")));
    }

    [Fact]
    public void ScanAndSampleReportThisMachine()
    {
        // Distinct (core, socket) pairs, as lscpu counts them.
        Process lscpu = Process.Start(new ProcessStartInfo("lscpu", "-p=CORE,SOCKET") { RedirectStandardOutput = true });
        // Comment lines start with '#'; each distinct "core,socket" line counts as one core.
        int cores = lscpu.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Length > 0 && l[0] != '#').Distinct().Count();
        long kb = long.Parse(File.ReadLines("/proc/meminfo").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        // Bytes rounded to GiB, for example 24683676 kB is about 23.54 GiB and expects 24.
        int ram = (int)Math.Round(kb * 1024 / 1073741824.0);

        using Session scout = new Session();
        JsonElement scan = JsonDocument.Parse(Session.Body(scout.Api("GET /scan HTTP/1.1"))).RootElement;
        Assert.Equal(cores, scan.GetProperty("cores").GetInt32());
        Assert.Equal(ram, scan.GetProperty("ram").GetInt32());
        Assert.InRange(scan.GetProperty("memoryLoad").GetInt32(), 0, 100);
        // Only the sample reports cpuLoad; the scan leaves it out.
        Assert.False(scan.TryGetProperty("cpuLoad", out _));

        Thread.Sleep(1200);
        JsonElement sample = JsonDocument.Parse(Session.Body(scout.Api("GET /sample HTTP/1.1"))).RootElement;
        Assert.InRange(sample.GetProperty("cpuLoad").GetInt32(), 0, 100);
        Assert.Equal(cores, sample.GetProperty("cores").GetInt32());
        Assert.Equal(ram, sample.GetProperty("ram").GetInt32());
    }

    [Fact]
    public void VideoMemoryIsTheLargestUsableAdapter()
    {
        // The expected 8 is 8589934592 bytes, so neither the 16 GiB entry nor the 2000 GiB entry
        // is the one chosen.
        using (Session scout = new Session("5140:17179869184,4318:8589934592,4098:2147483648000"))
            Assert.Equal(8, JsonDocument.Parse(Session.Body(scout.Api("GET /scan HTTP/1.1"))).RootElement.GetProperty("vram").GetInt32());
        // Session removes SCOUT_ADAPTERS here, and vram is then JSON null.
        using (Session scout = new Session())
            Assert.Equal(JsonValueKind.Null, JsonDocument.Parse(Session.Body(scout.Api("GET /scan HTTP/1.1"))).RootElement.GetProperty("vram").ValueKind);
    }
}
