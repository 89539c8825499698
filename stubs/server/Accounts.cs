// Stand-in for the account service: its sign-in REST API under /auth/v1/ and its launcher-update
// function under /functions/v1/, for exactly the calls the launcher makes. Accounts, tokens and
// one-time codes live in memory; nothing is kept when it stops. Not the real service.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

sealed class Accounts
{
    sealed class Account { public string Id, Email, Password, Name; public bool Confirmed; }

    readonly StandIn s;
    readonly Dictionary<string, Account> byEmail = new Dictionary<string, Account>(), access = new Dictionary<string, Account>(), refresh = new Dictionary<string, Account>();
    readonly Dictionary<string, (Account who, string challenge)> codes = new Dictionary<string, (Account, string)>();

    Accounts(StandIn s) { this.s = s; }

    public static void Map(WebApplication app, StandIn s)
    {
        Accounts a = new Accounts(s);
        // Every call the launcher makes carries the public key; the authorize page is the browser's.
        app.Use(async (ctx, next) =>
        {
            string p = ctx.Request.Path.Value ?? "";
            if ((p.StartsWith("/auth/v1/") || p.StartsWith("/functions/v1/")) && p != "/auth/v1/authorize"
                && ctx.Request.Headers["apikey"] != s.ApiKey)
            { await Error(401, "no_api_key", "No API key found in request").ExecuteAsync(ctx); return; }
            await next();
        });
        app.MapPost("/auth/v1/signup", async (HttpRequest r) => a.SignUp(await Body(r)));
        app.MapPost("/auth/v1/token", async (string grant_type, HttpRequest r) => a.Token(grant_type, await Body(r)));
        app.MapGet("/auth/v1/authorize", (string provider, string redirect_to, string code_challenge, string code_challenge_method)
            => a.Authorize(provider, redirect_to, code_challenge, code_challenge_method));
        app.MapPost("/functions/v1/launcher-update", async (HttpRequest r) => a.LauncherUpdate(r, await Body(r)));
    }

    IResult SignUp(JsonObject b)
    {
        string email = Str(b, "email"), password = Str(b, "password");
        lock (this)
        {
            if (String.IsNullOrEmpty(email)) return Error(400, "validation_failed", "An email is needed");
            if (byEmail.ContainsKey(email.ToLowerInvariant())) return Error(422, "user_already_exists", "User already registered");
            if ((password ?? "").Length < 6) return Error(422, "weak_password", "Password should be at least 6 characters.");
            Account a = byEmail[email.ToLowerInvariant()] = new Account { Id = NewToken(), Email = email, Password = password,
                Name = Str(b["data"] as JsonObject, "display_name"), Confirmed = !s.ConfirmSignUps };
            // With confirmation on, the service mails a link and answers with the user alone.
            return a.Confirmed ? Session(a) : Results.Json(User(a));
        }
    }

    IResult Token(string grant, JsonObject b)
    {
        lock (this)
        {
            Account a;
            if (grant == "password")
            {
                if (!byEmail.TryGetValue((Str(b, "email") ?? "").ToLowerInvariant(), out a) || a.Password != Str(b, "password"))
                    return Error(400, "invalid_credentials", "Invalid login credentials");
                if (!a.Confirmed) return Error(400, "email_not_confirmed", "Email not confirmed");
                return Session(a);
            }
            if (grant == "refresh_token")
                return refresh.Remove(Str(b, "refresh_token") ?? "", out a) ? Session(a)
                    : Error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
            if (grant == "pkce")
            {
                if (!codes.Remove(Str(b, "auth_code") ?? "", out var c)) return Error(400, "flow_state_not_found", "invalid flow state, no valid flow state found");
                string verifier = Str(b, "code_verifier") ?? "";
                if (Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != c.challenge)
                    return Error(400, "bad_code_verifier", "code challenge does not match previously saved code verifier");
                return Session(c.who);
            }
            return Error(400, "unsupported_grant_type", "unsupported grant type");
        }
    }

    // Stands in for Discord's consent page: the Discord account named in the settings agrees at once.
    IResult Authorize(string provider, string redirectTo, string challenge, string method)
    {
        if (provider != "discord" || String.IsNullOrEmpty(redirectTo) || String.IsNullOrEmpty(challenge) || !"s256".Equals(method, StringComparison.OrdinalIgnoreCase))
            return Error(400, "validation_failed", "provider, redirect_to and an s256 code_challenge are needed");
        lock (this)
        {
            string email = s.DiscordName.ToLowerInvariant().Replace(' ', '.') + "@discord.test";
            if (!byEmail.TryGetValue(email, out Account a))
                a = byEmail[email] = new Account { Id = NewToken(), Email = email, Password = NewToken(), Name = s.DiscordName, Confirmed = true };
            string code = NewToken();
            codes[code] = (a, challenge);
            return Results.Redirect(redirectTo + (redirectTo.Contains('?') ? "&" : "?") + "code=" + code);
        }
    }

    // The player's release: the channel's manifest with a download link for each blob.
    IResult LauncherUpdate(HttpRequest r, JsonObject b)
    {
        string auth = r.Headers.Authorization.ToString();
        lock (this)
            if (!auth.StartsWith("Bearer ") || !access.ContainsKey(auth.Substring(7)))
                return Error(401, "bad_jwt", "Invalid JWT");
        string channel = Path.Combine(s.Root, "channels", (Str(b, "channel") ?? "beta") + ".json");
        if (!File.Exists(channel)) return Error(404, "not_found", "No release for this channel");
        string version = Str(JsonNode.Parse(File.ReadAllText(channel)) as JsonObject, "version");
        JsonObject release = JsonNode.Parse(File.ReadAllText(Path.Combine(s.Root, "releases", version + ".json"))).AsObject();
        JsonObject blobs = new JsonObject();
        foreach (KeyValuePair<string, JsonNode> f in release["files"].AsObject())
        {
            string sha = Str(f.Value as JsonObject, "sha256");
            blobs[sha] = r.Scheme + "://" + r.Host + "/blobs/" + sha;
        }
        release["blobs"] = blobs;
        return Results.Content(release.ToJsonString(), "application/json");
    }

    IResult Session(Account a)
    {
        string at = NewToken(), rt = NewToken();
        access[at] = a;
        refresh[rt] = a;
        return Results.Json(new { access_token = at, token_type = "bearer", expires_in = 3600, refresh_token = rt, user = User(a) });
    }

    static object User(Account a) { return new { id = a.Id, email = a.Email, user_metadata = new { display_name = a.Name } }; }

    static IResult Error(int status, string code, string msg) { return Results.Json(new { code = status, error_code = code, msg }, statusCode: status); }

    static async Task<JsonObject> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? new JsonObject(); }
        catch (Exception) { return new JsonObject(); }
    }

    static string Str(JsonObject o, string k) { return o != null && o[k] is JsonValue v && v.TryGetValue(out string s) ? s : null; }

    static string NewToken() { return Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)); }

    static string Base64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
}
