// Runs the built launcher under mono as a player would: its own copy of the exe, its own HOME
// (Mono keeps the per-user data folder under $HOME/.local/share) and its own folders.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

public sealed class Player
{
    public static readonly string Repo = FindRepo();
    public static readonly string Built = Path.Combine(Repo, "src", "bin", "Release", "net48");
    public readonly string Top = Directory.CreateTempSubdirectory("pbr-").FullName;
    public string Home => Path.Combine(Top, "home");
    public string Here => Path.Combine(Top, "launcher");
    public string Exe => Path.Combine(Here, "PBR Launcher.exe");
    public string Game => Path.Combine(Top, "game");
    public string Data => Path.Combine(Home, ".local", "share", "ValmeLix", "PBR");
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

    public Player()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Here);
        foreach (string f in new[] { "PBR Launcher.exe", "libuser32.so" }) File.Copy(Path.Combine(Built, f), Path.Combine(Here, f));
    }

    static string FindRepo()
    {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "src", "PbrLauncher.csproj"))) d = Path.GetDirectoryName(d);
        return d;
    }

    // Runs the launcher to its end; returns its exit code and what it printed.
    public (int Code, string Output) Run(params string[] args)
    {
        ProcessStartInfo si = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Here };
        si.ArgumentList.Add(Exe);
        foreach (string a in args) si.ArgumentList.Add(a);
        foreach (string k in si.Environment.Keys.Where(k => k.StartsWith("PBR_") || k.StartsWith("XDG_")).ToList()) si.Environment.Remove(k);
        si.Environment["HOME"] = Home;
        foreach (KeyValuePair<string, string> e in Env) si.Environment[e.Key] = e.Value;
        using Process p = Process.Start(si);
        Task<string> err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException(output); }
        return (p.ExitCode, output + err.Result);
    }

    // What the game stand-in was handed, once it has run in that folder.
    public static Dictionary<string, string> GameRun(string folder)
    {
        string file = Path.Combine(folder, "game_run.txt");
        for (int i = 0; i < 300 && !File.Exists(file); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        return File.ReadAllLines(file).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
    }

    // Waits until the file exists and holds the text.
    public static string WaitFor(string file, string text)
    {
        for (int i = 0; i < 600; i++)
        {
            try { string s = File.ReadAllText(file); if (s.Contains(text)) return s; } catch (IOException) { }
            Thread.Sleep(100);
        }
        throw new TimeoutException(file + " never held " + text);
    }

    public static string Sha(string file) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));

    public static JsonObject State(string folder) => JsonNode.Parse(File.ReadAllText(Path.Combine(folder, ".pbr_installed.json"))).AsObject();
}

// A release-server stand-in on 127.0.0.1 and the game folders it publishes.
public sealed class Server : IDisposable
{
    public readonly string Top = Directory.CreateTempSubdirectory("pbr-server-").FullName;
    public readonly StandIn S;
    public string Url => S.HttpUrl;
    public string Root => S.Root;

    public Server() : this(new string[0]) { }

    internal Server(params string[] settings)
    {
        S = StandIn.Start(new[] { "--root", Path.Combine(Top, "release"), "--port", "0", "--wss_port", "0", "--ca", Path.Combine(Top, "ca.pem") }.Concat(settings).ToArray());
    }

    // Publishes the game stand-in with these extra files (path, text) as a release on the channel.
    public void Publish(string channel, string version, params (string Path, string Text)[] files)
    {
        string folder = Path.Combine(Top, channel + "-" + version);
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(Player.Repo, "stubs", "game", "bin", "Release", "net48", "Game.exe"), Path.Combine(folder, "Game.exe"), true);
        foreach ((string p, string t) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, p)));
            File.WriteAllText(Path.Combine(folder, p), t);
        }
        StandIn.Publish(Root, folder, version, channel);
    }

    public string Blob(string text) => Path.Combine(Root, "blobs", Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))));

    public void Dispose() => S.App.StopAsync().Wait();
}
