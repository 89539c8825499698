// Account mode (--auth): sign-in, a new account, Discord, sign-out and the player's release through
// the launcher-update function, in quiet runs against the account-service stand-in.
using Xunit;

public class AccountModeTests : IClassFixture<Server>
{
    readonly Server server;
    readonly Player player = new Player();

    public AccountModeTests(Server server)
    {
        this.server = server;
        server.Publish("beta", "1.0", ("a.txt", "alpha"));
    }

    (int Code, string Output) Quiet(Player p, params string[] more)
        => p.Run(new[] { "--quiet", "--auth", server.Url, "--key", server.S.ApiKey, "--dir", p.Game }.Concat(more).ToArray());

    [Fact]
    public void NewAccount_SignsIn_InstallsThroughTheFunction_AndTheNextRunUsesTheSavedSession()
    {
        (int code, string output) = Quiet(player, "--register", "Ann", "--email", "ann@example.test", "--password", "secret1");
        Assert.Equal(0, code);
        Assert.Contains("Signed in as Ann.", output);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(player.Game, "a.txt")));
        Dictionary<string, string> game = Player.GameRun(player.Game);
        Assert.Equal(server.Url, game["PBR_AUTH_URL"]);
        Assert.Equal(server.S.ApiKey, game["PBR_API_KEY"]);
        Assert.Equal(server.Url + "/functions/v1/launcher-update", game["PBR_UPDATE_URL"]);
        string session = File.ReadAllText(game["PBR_SESSION_FILE"]);
        Assert.Contains("refresh_token", session);

        (code, output) = Quiet(player);
        Assert.Equal(0, code);
        Assert.Contains("Signing in as Ann...", output);
        Assert.Contains("Up to date (1.0).", output);
        Assert.NotEqual(session, File.ReadAllText(game["PBR_SESSION_FILE"]));

        Player other = new Player();
        (code, output) = Quiet(other, "--email", "ann@example.test", "--password", "secret1");
        Assert.Equal(0, code);
        Assert.Contains("Signed in as Ann.", output);
        (code, output) = Quiet(new Player(), "--email", "ann@example.test", "--password", "secret1", "--register", "Ann");
        Assert.Contains("That email already has an account. Sign in instead.", output);
    }

    [Fact]
    public void WrongPassword_EndsWithExit1()
    {
        Quiet(new Player(), "--register", "Bea", "--email", "bea@example.test", "--password", "secret1");
        (int code, string output) = Quiet(player, "--email", "bea@example.test", "--password", "wrong12");
        Assert.Equal(1, code);
        Assert.Contains("Wrong email or password.", output);
        Assert.False(File.Exists(Path.Combine(player.Game, "a.txt")));
    }

    [Fact]
    public void SignUpWithEmailConfirmation_AsksToConfirmFirst()
    {
        using Server confirming = new Server("--confirm_signups", "true");
        string[] auth = { "--quiet", "--auth", confirming.Url, "--key", confirming.S.ApiKey, "--dir", player.Game, "--email", "cy@example.test", "--password", "secret1" };
        (int code, string output) = player.Run(auth.Append("--register").Append("Cy").ToArray());
        Assert.Equal(1, code);
        Assert.Contains("Account made. Check your email to confirm it, then sign in.", output);
        (code, output) = player.Run(auth);
        Assert.Contains("Confirm your email first", output);
    }

    [Fact]
    public void Discord_SignsInThroughTheBrowserAndTheLoopbackPort()
    {
        player.Env["PBR_TEST_BROWSER"] = "curl|-sL";
        (int code, string output) = Quiet(player, "--discord");
        Assert.Equal(0, code);
        Assert.Contains("Signed in as Discord Player.", output);
        Assert.Equal("1.0", Player.GameRun(player.Game)["PBR_INSTALLED"]);
    }

    [Fact]
    public void SignOut_DeletesTheSession_SoTheNextRunNeedsASignIn()
    {
        Quiet(player, "--register", "Di", "--email", "di@example.test", "--password", "secret1");
        (int code, string output) = Quiet(player, "--signout");
        Assert.Equal(1, code);
        Assert.Contains("Sign-in needed", output);
        Assert.False(File.Exists(Path.Combine(player.Data, "session.json")));
    }

    [Fact]
    public void RefusedUpdateRequest_LeavesTheInstalledGamePlayable()
    {
        Quiet(player, "--register", "Ed", "--email", "ed@example.test", "--password", "secret1");
        File.Delete(Path.Combine(player.Game, "game_run.txt"));
        (int code, string output) = Quiet(player, "--channel", "nope");
        Assert.Equal(0, code);
        Assert.Contains("update service answered 404", output);
        Assert.Equal("nope", Player.GameRun(player.Game)["PBR_CHANNEL"]);
    }
}
