/*
 * Runs the built Program.dll as separate dotnet processes with settings passed as environment
 * variables, then checks the exit results, the generated certificate files and HTTP replies sent
 * as if through a proxy. Run starts a process and records it so Dispose can kill it. Serve picks a
 * free loopback port, starts the server in a given mode and polls until it answers. Get sends each
 * request with a fixed Host and, unless told otherwise, forwarding headers. The shared client
 * never follows redirects, so tests see the 307 reply itself.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Xunit;

public class ProgramTests : IDisposable
{
    /// <summary>
    /// Every started process is kept here so Dispose kills it, and its child processes, even when a
    /// test fails partway.
    /// </summary>
    readonly List<Process> processes = new();
    readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false });

    public void Dispose() { foreach (var p in processes) p.Kill(true); client.Dispose(); }

    Process Run(string settings, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet", ["Program.dll", .. args]) { RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        // Settings are space-separated NAME=value pairs; taking index 1 of the split cuts a value
        // at any second '=', and "DATA_PATH=" yields an empty value.
        foreach (var pair in settings.Split(' ', StringSplitOptions.RemoveEmptyEntries)) info.Environment[pair.Split('=')[0]] = pair.Split('=')[1];
        var process = Process.Start(info)!; processes.Add(process); return process;
    }

    async Task<string> Serve(string mode, string dataPath = "")
    {
        // Port 0 makes the OS choose a free port, and the listener is stopped so the server can
        // bind that port; another process could take it in between.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var url = $"http://{listener.LocalEndpoint}"; listener.Stop();
        var process = Run($"LAB_MODE={mode} TRUSTED_PROXY=127.0.0.1 PUBLIC_PORT=8443 DATA_PATH={dataPath}", "--urls", url);
        // Any HTTP reply, even an error status, counts as ready. Retries run every 100 ms and stop
        // after 300 failures (about 30 s) or once the process exits, and then the exception
        // propagates.
        for (var i = 0; ; i++) try { await client.GetAsync(url); return url; } catch (HttpRequestException) when (i < 300 && !process.HasExited) { await Task.Delay(100); }
    }

    Task<HttpResponseMessage> Get(string url, string forwardedFor = "203.0.113.7")
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Host = "shop.example" } };
        // An empty forwardedFor sends a plain request with no forwarding headers at all.
        if (forwardedFor != "") { request.Headers.Add("X-Forwarded-For", forwardedFor); request.Headers.Add("X-Forwarded-Proto", "https"); }
        return client.SendAsync(request);
    }

    [Fact]
    public void CertificateWritesAOneDayLocalhostCertificateWithItsKey()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Run("", "certificate", dir).WaitForExit();
        using var certificate = X509Certificate2.CreateFromPemFile(dir + "/cert.pem", dir + "/key.pem");
        Assert.Equal("CN=localhost", certificate.Subject);
        var names = certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single();
        Assert.Equal(["localhost"], names.EnumerateDnsNames());
        Assert.Equal([IPAddress.Loopback], names.EnumerateIPAddresses());
        Assert.False(certificate.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
        Assert.InRange(DateTime.Now, certificate.NotBefore, certificate.NotAfter);
        // A one-day lifetime is checked loosely: NotAfter must fall between 23 and 25 hours from
        // now.
        Assert.InRange(certificate.NotAfter, DateTime.Now.AddHours(23), DateTime.Now.AddHours(25));
    }

    [Theory]
    [InlineData("TRUSTED_PROXY=127.0.0.1 PUBLIC_PORT=8443", "LAB_MODE required")]
    [InlineData("LAB_MODE=normal PUBLIC_PORT=8443", "TRUSTED_PROXY required")]
    [InlineData("LAB_MODE=normal TRUSTED_PROXY=proxy PUBLIC_PORT=8443", "FormatException")]
    [InlineData("LAB_MODE=normal TRUSTED_PROXY=127.0.0.1", "ArgumentNullException")]
    public void StartEndsOnAMissingOrBadSetting(string settings, string cause)
    {
        var process = Run(settings, "--urls", "http://127.0.0.1:0");
        // Stderr is read to the end before waiting, so a full pipe cannot stall the exit.
        Assert.Contains(cause, process.StandardError.ReadToEnd());
        process.WaitForExit();
        Assert.NotEqual(0, process.ExitCode);
    }

    [Fact]
    public async Task InspectShowsTheRequestAsTheTrustedProxyForwardedIt()
    {
        var url = await Serve("normal") + "/shop/inspect";
        foreach (var forwardedFor in new[] { "203.0.113.7", "198.51.100.1, 203.0.113.7" })
            Assert.StartsWith("""{"scheme":"https","host":"shop.example","pathBase":"/shop","path":"/inspect","generatedLink":"https://shop.example/shop/inspect","peerBefore":"127.0.0.1","peerAfter":"203.0.113.7",""",
                await (await Get(url, forwardedFor)).Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("normal", "")]
    [InlineData("wrong-trust", "203.0.113.7")]
    [InlineData("no-forwarding", "203.0.113.7")]
    public async Task PlainOrUntrustedRequestIsRedirectedToThePublicPort(string mode, string forwardedFor)
    {
        var response = await Get(await Serve(mode) + "/shop/inspect", forwardedFor);
        Assert.Equal(HttpStatusCode.TemporaryRedirect, response.StatusCode);
        Assert.Equal("https://shop.example:8443/shop/inspect", response.Headers.Location?.ToString());
    }

    [Fact]
    public async Task NoPathBaseServesInspectAtTheRoot()
    {
        var url = await Serve("no-pathbase");
        Assert.Contains("\"pathBase\":\"\"", await (await Get(url + "/inspect")).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await Get(url + "/shop/inspect")).StatusCode);
    }

    [Fact]
    public async Task DataServesTheFileOrAProblem()
    {
        // The file is deleted after the first request, so the second request meets a missing file.
        var file = Path.GetTempFileName(); File.WriteAllText(file, "reference\n");
        var url = await Serve("normal", file) + "/shop/data";
        Assert.Equal("reference\n", await (await Get(url)).Content.ReadAsStringAsync());
        File.Delete(file);
        var response = await Get(url);
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("Required fixture artifact missing", await response.Content.ReadAsStringAsync());
    }
}
