// Stand-ins for the servers the launcher talks to, all on 127.0.0.1, for trying and testing it on
// one machine; none of them is the real service:
// - the release server: a release folder served as static files (channels/<channel>.json,
//   releases/<version>.json, blobs/<sha256>), and `publish`, which adds a folder of game files to it;
// - the account service's sign-in API and launcher-update function (Accounts.cs);
// - the world server: WebSocket upgrades on /world over TLS, with a certificate for localhost made
//   at each start and its CA written to a file for the launcher's machine to trust;
// - the news feed (a folder served under /news/) and launcher.json for the launcher's self-update.
//
//   StandIn publish ROOT FOLDER VERSION [CHANNEL] [EXE]
//   StandIn --root ROOT [--port 8480] [--wss_port 8443] [--ca FILE] [--api_key KEY]
//           [--confirm_signups true] [--discord_name NAME] [--world_down true] [--news FOLDER]
//           [--launcher EXE]
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

public sealed class StandIn
{
    public WebApplication App;
    public string Root, ApiKey, DiscordName, HttpUrl, HttpsUrl;
    public bool ConfirmSignUps, WorldDown;
    public int WorldRequests;

    public static void Main(string[] args)
    {
        if (args.Length >= 4 && args[0] == "publish")
        {
            Publish(args[1], args[2], args[3], args.Length > 4 ? args[4] : "beta", args.Length > 5 ? args[5] : "Game.exe");
            return;
        }
        StandIn s = Start(args);
        Console.WriteLine("stand-in on " + s.HttpUrl + " and " + s.HttpsUrl);
        s.App.WaitForShutdown();
    }

    public static StandIn Start(params string[] args)
    {
        WebApplicationBuilder b = WebApplication.CreateBuilder(args);
        IConfiguration c = b.Configuration;
        StandIn s = new StandIn
        {
            Root = Path.GetFullPath(c["root"] ?? "release"),
            ApiKey = c["api_key"] ?? "stand-in-public-key",
            DiscordName = c["discord_name"] ?? "Discord Player",
            ConfirmSignUps = c["confirm_signups"] == "true",
            WorldDown = c["world_down"] == "true",
        };
        X509Certificate2 cert = Certificate(c["ca"] ?? "stand-in-ca.pem");
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        b.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, int.Parse(c["port"] ?? "8480"));
            k.Listen(IPAddress.Loopback, int.Parse(c["wss_port"] ?? "8443"), l => l.UseHttps(cert));
        });
        WebApplication app = s.App = b.Build();

        Directory.CreateDirectory(s.Root);
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(s.Root), ServeUnknownFileTypes = true });
        if (c["news"] != null)
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(c["news"])), RequestPath = "/news" });

        string launcher = c["launcher"] == null ? null : Path.GetFullPath(c["launcher"]);
        if (launcher != null)
        {
            app.MapGet("/launcher.exe", () => Results.File(launcher, "application/octet-stream"));
            app.MapGet("/launcher.json", () =>
            {
                byte[] data = File.ReadAllBytes(launcher);
                return Results.Json(new { version = FileVersionInfo.GetVersionInfo(launcher).FileVersion,
                    url = s.HttpsUrl + "/launcher.exe", sha256 = Convert.ToHexStringLower(SHA256.HashData(data)), bytes = data.Length });
            });
        }

        app.UseWebSockets();
        app.Map("/world", async (HttpContext ctx) =>
        {
            Interlocked.Increment(ref s.WorldRequests);
            if (s.WorldDown) { ctx.Response.StatusCode = 503; return; }
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
            try { await ws.ReceiveAsync(new byte[256], ctx.RequestAborted); } catch (Exception) { }
        });

        Accounts.Map(app, s);
        app.Start();
        foreach (string u in app.Urls)
            if (u.StartsWith("https:")) s.HttpsUrl = "https://localhost:" + new Uri(u).Port;
            else s.HttpUrl = u;
        return s;
    }

    // Hashes each file of the folder, stores it as blobs/<sha256>, writes releases/<version>.json
    // and points channels/<channel>.json at it.
    public static void Publish(string root, string folder, string version, string channel = "beta", string exe = "Game.exe")
    {
        foreach (string d in new[] { "blobs", "releases", "channels" }) Directory.CreateDirectory(Path.Combine(root, d));
        JsonObject files = new JsonObject();
        foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            byte[] data = File.ReadAllBytes(f);
            string sha = Convert.ToHexStringLower(SHA256.HashData(data));
            File.WriteAllBytes(Path.Combine(root, "blobs", sha), data);
            files[Path.GetRelativePath(folder, f).Replace('\\', '/')] = new JsonObject { ["sha256"] = sha, ["size"] = data.Length };
        }
        JsonObject release = new JsonObject { ["version"] = version, ["exe"] = exe, ["notes"] = "", ["files"] = files };
        File.WriteAllText(Path.Combine(root, "releases", version + ".json"), release.ToJsonString());
        File.WriteAllText(Path.Combine(root, "channels", channel + ".json"), new JsonObject { ["version"] = version }.ToJsonString());
    }

    // A CA made for this start, and a certificate for localhost that it signs. Each CA has a name of
    // its own, so Mono finds this one among those that earlier starts left in the trust store.
    static X509Certificate2 Certificate(string caFile)
    {
        DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-1), to = DateTimeOffset.UtcNow.AddYears(1);
        using RSA caKey = RSA.Create(2048);
        CertificateRequest caReq = new CertificateRequest("CN=PBR stand-in CA " + Guid.NewGuid().ToString("N"), caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
        using X509Certificate2 ca = caReq.CreateSelfSigned(from, to);

        using RSA key = RSA.Create(2048);
        CertificateRequest req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using X509Certificate2 leaf = req.Create(ca, from, to, RandomNumberGenerator.GetBytes(8));
        File.WriteAllText(caFile, ca.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12(leaf.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
    }
}
