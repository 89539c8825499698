// The window's own jobs under Xvfb (DISPLAY set): play, snapshot, news, world, self-update,
// self-install, and how the install folder and settings are found. Each run ends by itself.
using System.Diagnostics;
using Xunit;

public class WindowTests : IClassFixture<WindowTests.NewsServer>
{
    public sealed class NewsServer : IDisposable
    {
        public readonly Server Server;
        public readonly string News = Directory.CreateTempSubdirectory("pbr-news-").FullName;
        public readonly string Feed;

        // The feed and the picture that every window run loads.
        public NewsServer()
        {
            Server = new Server("--news", News);
            // The window runs pass no --channel, and they expect this release to be installed as
            // 1.0.
            Server.Publish("beta", "1.0", ("a.txt", "alpha"));
            File.Copy(Path.Combine(Player.Repo, "stubs", "news", "night.png"), Path.Combine(News, "night.png"));
            Feed = "{\"releases\":[{\"version\":\"1.0\",\"date\":\"2026-12-01\",\"notes\":\"Faster rockets: new fuel\"}],"
                + "\"items\":[{\"date\":\"2026-11-20\",\"title\":\"Night launches\",\"image\":\"" + Server.Url + "/news/night.png\"}]}";
            File.WriteAllText(Path.Combine(News, "feed.json"), Feed);
        }
        public void Dispose() => Server.Dispose();
    }

    readonly NewsServer news;
    readonly Server server;
    readonly Player player = new Player();

    public WindowTests(NewsServer news) { this.news = news; server = news.Server; }

    string World => server.S.HttpsUrl.Replace("https:", "wss:") + "/world";

    // A window that closes at once may end with Mono aborting its news thread, whose catch then
    // logs to the closed log: only the snapshot run, which waits, is judged by its exit code.
    (int Code, string Output) Window(params string[] more)
        => player.Run(new[] { "--news", server.Url + "/news/feed.json", "--world", World }.Concat(more).ToArray());

    [Fact]
    public void Play_StartsTheGame_AndClosesTheWindow()
    {
        Window("--server", server.Url, "--dir", player.Game, "--play");
        Dictionary<string, string> game = Player.GameRun(player.Game);
        // The game is expected to receive the full path of the launcher exe that started it, here
        // the player's own copy.
        Assert.Equal(player.Exe, game["PBR_LAUNCHER"]);
        Assert.Equal(World, game["PBR_WORLD"]);
    }

    [Fact]
    public void Snapshot_IsWritten_AfterTheNewsAndTheWorldCheck()
    {
        ProcessStartInfo trust = new ProcessStartInfo("cert-sync", "--quiet --user " + Path.Combine(server.Top, "ca.pem"));
        trust.Environment["HOME"] = player.Home;
        Process.Start(trust).WaitForExit();
        // Taking the request count first lets the last assertion show that this run itself
        // contacted the world endpoint.
        int before = server.S.WorldRequests;
        string shot = Path.Combine(player.Top, "shot.png");

        Assert.Equal(0, Window("--server", server.Url, "--dir", player.Game, "--snapshot", shot).Code);
        // These four bytes are the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot).Take(4));
        // The cached news.json must equal the served feed byte for byte, and exactly one cached
        // *.img file must match the picture's hash.
        Assert.Equal(news.Feed, File.ReadAllText(Path.Combine(player.Data, "news", "news.json")));
        Assert.Equal(Player.Sha(Path.Combine(news.News, "night.png")), Player.Sha(Directory.GetFiles(Path.Combine(player.Data, "news"), "*.img").Single()));
        Assert.True(server.S.WorldRequests > before);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SelfUpdate_SwapsTheLauncherInItsHome_OnlyWhenTheHashMatches(bool rightHash)
    {
        // A separate launcher home holds a placeholder file. The test can then tell whether the
        // self-update replaced it.
        string home = Path.Combine(player.Top, "home-launcher"), current = Path.Combine(home, "PBR Launcher.exe");
        string copy = Path.Combine(player.Top, "new", "PBR Launcher.exe");
        Directory.CreateDirectory(home);
        Directory.CreateDirectory(Path.GetDirectoryName(copy));
        File.WriteAllText(current, "old launcher");
        File.Copy(player.Exe, copy);
        string manifest = Path.Combine(player.Top, "launcher.json");
        File.WriteAllText(manifest, "{\"version\":\"2.3\",\"url\":\"" + new Uri(copy).AbsoluteUri + "\",\"sha256\":\""
            + (rightHash ? Player.Sha(copy) : new string('a', 64)) + "\",\"bytes\":" + new FileInfo(copy).Length + "}");

        Window("--server", server.Url, "--dir", player.Game, "--play", "--selfupdate", new Uri(manifest).AbsoluteUri, "--launcherhome", home);
        string log = Path.Combine(player.Game, "pbr_launcher.log");
        if (rightHash)
        {
            // The new launcher writes to the log after it starts, so WaitFor polls for up to 600
            // tries at 100 ms instead of reading once.
            string text = Player.WaitFor(log, "still offered right after updating from 2.2; not again this run");
            Assert.Contains("launcher updated 2.2 -> 2.3; starting it", text);
            Assert.Equal(Player.Sha(copy), Player.Sha(current));
        }
        else
        {
            Assert.Contains("SHA-256 does not match launcher.json; staying on 2.2", File.ReadAllText(log));
            Assert.Equal("old launcher", File.ReadAllText(current));
        }
        // Whether or not the swap happens, the game must still start with the installed 1.0.
        Assert.Equal("1.0", Player.GameRun(player.Game)["PBR_INSTALLED"]);
    }

    [Fact]
    public void VerifyOption_RepairsADamagedFile_InTheWindowToo()
    {
        // The quiet run installs without starting the game, so the damaged file is only repaired
        // by the window run with --verify.
        player.Run("--quiet", "--server", server.Url, "--dir", player.Game, "--nolaunch");
        File.WriteAllText(Path.Combine(player.Game, "a.txt"), "ALPHA");
        Window("--server", server.Url, "--dir", player.Game, "--verify", "--play");
        Player.GameRun(player.Game);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(player.Game, "a.txt")));
    }

    // A copy of the same version, written 2.2.0.0, with other bytes is replaced too.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SelfInstall_CopiesTheLauncher_AndRemembersTheInstallFolder(bool sameVersionThere)
    {
        // With no --dir, the install is expected under the per-user data folder, next to the
        // self-installed launcher.
        string installed = Path.Combine(player.Data, "Launcher", "PBR Launcher.exe"), game = Path.Combine(player.Data, "game");
        if (sameVersionThere)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(installed));
            File.WriteAllText(Path.Combine(player.Top, "v.cs"), "[assembly: System.Reflection.AssemblyFileVersion(\"2.2.0.0\")] class P { static void Main() { } }");
            // mcs compiles a tiny real assembly carrying that file version, put where the
            // installed launcher goes.
            Process.Start("mcs", new[] { "-out:" + installed, Path.Combine(player.Top, "v.cs") }).WaitForExit();
        }
        // launcher.ini beside the exe supplies the server, since this run passes neither --server
        // nor --dir.
        File.WriteAllText(Path.Combine(player.Here, "launcher.ini"), "server = " + server.Url + "\n");
        // The self-update manifest URL points at nothing, so only the self-install is tested here.
        Window("--play", "--selfupdate", "file:///nonexistent/launcher.json");
        Assert.Equal(Player.Sha(player.Exe), Player.Sha(installed));
        Assert.Equal(game, File.ReadAllText(Path.Combine(player.Data, "install_dir.txt")));
        // The game must be started through the installed copy, not through the player's copy.
        Assert.Equal(installed, Player.GameRun(game)["PBR_LAUNCHER"]);
    }

    [Fact]
    public void AGameFolderBesideTheLauncher_IsUsedAndRemembered()
    {
        string beside = Path.Combine(player.Here, "game");
        player.Run("--quiet", "--server", server.Url, "--dir", beside);
        // The log is deleted so the "Up to date" text checked below can only come from the second
        // run.
        File.Delete(Path.Combine(beside, "pbr_launcher.log"));
        Assert.Equal(0, player.Run("--quiet", "--server", server.Url).Code);
        Assert.Contains("Up to date (1.0).", File.ReadAllText(Path.Combine(beside, "pbr_launcher.log")));
        Assert.Equal(beside, File.ReadAllText(Path.Combine(player.Data, "install_dir.txt")));
    }

    [Fact]
    public void LauncherIni_IsReadFirst_AndTheArgumentsOverrideIt()
    {
        server.Publish("ini", "3.0", ("a.txt", "ini"));
        // The ini sets an unreachable server, channel ini, dir sub and an empty world. Only
        // --server is overridden by the arguments, so the channel and folder must come from the
        // ini.
        File.WriteAllText(Path.Combine(player.Here, "launcher.ini"), "# settings\nserver = http://127.0.0.1:9\nchannel = ini\ndir = sub\nworld =\n");
        Assert.Equal(0, player.Run("--quiet", "--server", server.Url).Code);
        // sub ends up under player.Here, which is both the exe's folder and the working directory
        // that Run sets.
        Dictionary<string, string> game = Player.GameRun(Path.Combine(player.Here, "sub"));
        Assert.Equal("ini", game["PBR_CHANNEL"]);
        Assert.Equal(server.Url, game["PBR_UPDATE_SERVER"]);
        Assert.Equal(Path.Combine(player.Here, "sub"), File.ReadAllText(Path.Combine(player.Data, "install_dir.txt")));
    }
}
