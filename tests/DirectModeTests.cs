// Direct mode (--server): install, up-to-date check, update, verify, prefetch and the offline
// fallbacks, each through quiet runs of the built launcher against the release-server stand-in.
using Xunit;

public class DirectModeTests : IClassFixture<Server>
{
    readonly Server server;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own Player with fresh temp
    /// folders, while the Server fixture is shared by the whole class; that is why each test
    /// publishes to a channel name of its own.
    /// </summary>
    readonly Player player = new Player();

    public DirectModeTests(Server server) { this.server = server; }

    (int Code, string Output) Quiet(string channel, params string[] more)
        => player.Run(new[] { "--quiet", "--server", server.Url, "--dir", player.Game, "--channel", channel }.Concat(more).ToArray());

    /// <summary>
    /// Reads a file by its path relative to the game folder, for comparing installed contents with
    /// the published text.
    /// </summary>
    string Read(string rel) => File.ReadAllText(Path.Combine(player.Game, rel));

    [Fact]
    public void FreshInstall_WritesFilesAndState_AndStartsTheGame()
    {
        server.Publish("fresh", "1.0", ("data/a.txt", "alpha"));
        Assert.Equal(0, Quiet("fresh").Code);
        Assert.Equal("alpha", Read("data/a.txt"));
        // The installed version is read back from .pbr_installed.json in the game folder.
        Assert.Equal("1.0", (string)Player.State(player.Game)["version"]);
        // GameRun polls up to 300 times at 100 ms for game_run.txt, then splits each KEY=VALUE
        // line at its first '='.
        Dictionary<string, string> game = Player.GameRun(player.Game);
        Assert.Equal(server.Url, game["PBR_UPDATE_SERVER"]);
        Assert.Equal("fresh", game["PBR_CHANNEL"]);
        Assert.Equal("1.0", game["PBR_INSTALLED"]);
        // No auth URL was given on this run, so none may be handed on to the game.
        Assert.False(game.ContainsKey("PBR_AUTH_URL"));
    }

    [Fact]
    public void SecondRun_FindsItUpToDate_WithoutReadingFiles()
    {
        server.Publish("same", "1.0", ("a.txt", "alpha"));
        Quiet("same");
        // The file is changed after the install. The next assertion expects the changed text to
        // survive, which shows the up-to-date check went by the recorded state rather than hashing
        // files.
        File.WriteAllText(Path.Combine(player.Game, "a.txt"), "ALPHA");
        (int code, string output) = Quiet("same");
        Assert.Equal(0, code);
        Assert.Contains("Up to date (1.0).", output);
        Assert.Equal("ALPHA", Read("a.txt"));
    }

    [Fact]
    public void Update_ReplacesTheChangedFile_AndDeletesTheDroppedOne()
    {
        server.Publish("update", "1.0", ("a.txt", "one"), ("old/b.txt", "bee"));
        Quiet("update");
        server.Publish("update", "2.0", ("a.txt", "two"));
        (int code, string output) = Quiet("update");
        Assert.Equal(0, code);
        // 2.0 has Game.exe and a.txt, so there are 2 files. Game.exe is copied from the same stub
        // and keeps its bytes, so only a.txt is fetched, giving 1 of 2.
        Assert.Contains("Updating to 2.0: 1 of 2 files", output);
        Assert.Equal("two", Read("a.txt"));
        // old/b.txt is missing from 2.0, so the update must delete it.
        Assert.False(File.Exists(Path.Combine(player.Game, "old", "b.txt")));
        Assert.Equal("2.0", (string)Player.State(player.Game)["version"]);
    }

    [Fact]
    public void Verify_FetchesADamagedFileAgain()
    {
        server.Publish("verify", "1.0", ("a.txt", "alpha"));
        Quiet("verify");
        // This alters a.txt the same way as the up-to-date test, but here --verify is expected to
        // hash it, so the damage is found and 1 of 2 files is fetched again.
        File.WriteAllText(Path.Combine(player.Game, "a.txt"), "ALPHA");
        (int code, string output) = Quiet("verify", "--verify");
        Assert.Equal(0, code);
        Assert.Contains("Updating to 1.0: 1 of 2 files", output);
        Assert.Equal("alpha", Read("a.txt"));
    }

    [Fact]
    public void Prefetch_FillsTheCache_AndTheNextUpdateInstallsFromIt()
    {
        server.Publish("prefetch", "1.0", ("a.txt", "one"));
        Quiet("prefetch");
        server.Publish("prefetch", "2.0", ("a.txt", "two"));
        // The old game_run.txt is deleted so the check below can show that --prefetch does not
        // start the game.
        File.Delete(Path.Combine(player.Game, "game_run.txt"));
        (int code, string output) = Quiet("prefetch", "--prefetch");
        Assert.Equal(0, code);
        Assert.Contains("Prefetched 2.0 for game (1 new files, 1 needed).", output);
        // Cached blobs take their name from the server blob file, which is the lowercase SHA-256
        // hex of the file's UTF-8 text.
        Assert.True(File.Exists(Path.Combine(player.Game, ".pbr_cache", Path.GetFileName(server.Blob("two")))));
        Assert.Equal("one", Read("a.txt"));
        Assert.False(File.Exists(Path.Combine(player.Game, "game_run.txt")));

        // With the blob gone from the server, the update can only succeed by installing from the
        // prefetched cache. The cache folder must be gone afterwards.
        File.Delete(server.Blob("two"));
        Assert.Equal(0, Quiet("prefetch").Code);
        Assert.Equal("two", Read("a.txt"));
        Assert.False(Directory.Exists(Path.Combine(player.Game, ".pbr_cache")));
    }

    [Fact]
    public void Unreachable_PlaysTheInstalledGame_OrFailsWithNone()
    {
        (int code, string output) = player.Run("--quiet", "--server", "http://127.0.0.1:9", "--dir", player.Game);
        // The address is one the launcher is expected not to reach, and there is no install yet,
        // so exit code 1 is expected.
        Assert.Equal(1, code);
        Assert.Contains("The game isn't installed yet and the update service can't be reached.", output);

        server.Publish("offline", "1.0", ("a.txt", "alpha"));
        Quiet("offline");
        // Deleting the file forces GameRun to wait for a fresh one, proving that the offline run
        // itself started the installed game.
        File.Delete(Path.Combine(player.Game, "game_run.txt"));
        (code, output) = player.Run("--quiet", "--server", "http://127.0.0.1:9", "--dir", player.Game);
        Assert.Equal(0, code);
        Assert.Contains("can't reach the update service", output);
        Assert.Equal("1.0", Player.GameRun(player.Game)["PBR_INSTALLED"]);
    }

    [Fact]
    public void FailedDownload_KeepsTheInstalledGamePlayable_WithExit2()
    {
        server.Publish("broken", "1.0", ("a.txt", "one"));
        Quiet("broken");
        server.Publish("broken", "2.0", ("a.txt", "two"));
        // The blob's contents no longer match its hash name, so the download fails its hash check.
        File.WriteAllText(server.Blob("two"), "not two");
        File.Delete(Path.Combine(player.Game, "game_run.txt"));
        (int code, string output) = Quiet("broken");
        Assert.Equal(2, code);
        Assert.Contains("hash mismatch", output);
        Assert.Equal("one", Read("a.txt"));
        Assert.Equal("1.0", Player.GameRun(player.Game)["PBR_INSTALLED"]);
        // A failed update must leave no .pbr_stage_* folders behind.
        Assert.Empty(Directory.GetDirectories(player.Game, ".pbr_stage_*"));
    }

    [Fact]
    public void UnsafePathInTheManifest_IsBadUpdateData()
    {
        // The channel and release JSON are written by hand because Publish would not produce a
        // path like ../x.
        File.WriteAllText(Path.Combine(server.Root, "channels", "unsafe.json"), "{\"version\":\"6.6\"}");
        File.WriteAllText(Path.Combine(server.Root, "releases", "6.6.json"),
            "{\"version\":\"6.6\",\"exe\":\"Game.exe\",\"files\":{\"../x\":{\"sha256\":\"" + new string('0', 64) + "\",\"size\":1}}}");
        (int code, string output) = Quiet("unsafe");
        Assert.Equal(1, code);
        Assert.Contains("Bad update data: unsafe path: ../x", output);
        // player.Top is the parent of the game folder, so ../x would have landed here if it had
        // been written.
        Assert.False(File.Exists(Path.Combine(player.Top, "x")));
    }
}
