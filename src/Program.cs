/*
 * Either generates a self-signed localhost certificate or runs a small web app that shows how
 * proxy settings change request data. The arguments "certificate <dir>" write cert.pem and key.pem
 * and exit. Otherwise LAB_MODE switches forwarded-header handling, the trusted proxy and path-base
 * stripping, and /inspect reports the results.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.HttpOverrides;

public class Program
{
    private static async Task Main(string[] args)
    {
        // Only an exact two-item argument list starting with "certificate" takes this branch;
        // anything else starts the web host.
        if (args is [var command, var dir] && command == "certificate")
        {
            Directory.CreateDirectory(dir);
            using RSA key = RSA.Create(2048); var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder(); san.AddDnsName("localhost"); san.AddIpAddress(System.Net.IPAddress.Loopback); request.CertificateExtensions.Add(san.Build()); request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,false));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllText(Path.Combine(dir,"cert.pem"), certificate.ExportCertificatePem()); File.WriteAllText(Path.Combine(dir,"key.pem"), key.ExportPkcs8PrivateKeyPem()); Console.WriteLine("Created one-day local fixture certificate; no global trust changes."); return;
        }
        var builder = WebApplication.CreateBuilder(args); builder.Logging.ClearProviders();
        string mode = builder.Configuration["LAB_MODE"] ?? throw new InvalidOperationException("LAB_MODE required"); var trusted = System.Net.IPAddress.Parse(builder.Configuration["TRUSTED_PROXY"] ?? throw new InvalidOperationException("TRUSTED_PROXY required"));
        // Applies one forwarded hop from one listed proxy; in wrong-trust mode that proxy is a
        // fixed address other than TRUSTED_PROXY, so the real proxy's headers are ignored.
        builder.Services.Configure<ForwardedHeadersOptions>(o => { o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto; o.ForwardLimit = 1; o.KnownIPNetworks.Clear(); o.KnownProxies.Clear(); o.KnownProxies.Add(mode == "wrong-trust" ? System.Net.IPAddress.Parse("192.0.2.123") : trusted); });
        builder.Services.AddHttpsRedirection(o => o.HttpsPort = int.Parse(builder.Configuration["PUBLIC_PORT"]!));
        // Registered first so it captures the socket peer before forwarded headers can replace
        // RemoteIpAddress.
        var app = builder.Build(); app.Use(async (HttpContext context, Func<Task> next) => { context.Items["peer-before-forwarding"] = context.Connection.RemoteIpAddress?.ToString(); await next(); });
        if (mode != "no-forwarding") app.UseForwardedHeaders();
        // For /shop/inspect, PathBase becomes /shop and Path /inspect, so the route below matches.
        app.UseHttpsRedirection(); if (mode != "no-pathbase") app.UsePathBase("/shop");
        app.UseRouting(); app.MapGet("/inspect", (HttpContext context) => Results.Json(new { scheme=context.Request.Scheme, host=context.Request.Host.Value, pathBase=context.Request.PathBase.Value, path=context.Request.Path.Value, generatedLink=$"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}/inspect", peerBefore=context.Items["peer-before-forwarding"], peerAfter=context.Connection.RemoteIpAddress?.ToString(), runtime=Environment.Version.ToString(), mode }));
        // A missing file yields a 500 problem response.
        app.MapGet("/data", () => { string path=builder.Configuration["DATA_PATH"] ?? "/missing/reference.txt"; return File.Exists(path) ? Results.Text(File.ReadAllText(path)) : Results.Problem("Required fixture artifact missing", statusCode:500); });
        await app.RunAsync();
    }
}
