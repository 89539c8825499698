/*
 * Updates and starts the game from one static class. Main reads launcher.ini and then the
 * arguments, picks the install folder and opens the log. With --quiet it runs the update pass on
 * its own thread; otherwise it opens the window, whose Shown event starts background threads for
 * the update pass, the news and the world check. The update pass (Run) reads the state file in the
 * install folder. It then gets a release, either through account sign-in or straight from a
 * server, compares each listed file by size and SHA-256, stages changed files in a per-process
 * folder, moves them into place, writes the new state file and calls Ready. Results reach the
 * window through shared static fields such as Now, StatusText, Progress, News and WorldText, each
 * change followed by Win.Changed. Before each window update pass, SelfUpdate may replace the
 * launcher executable, start the new copy and close this one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Project Backyard: Rockets updater and launcher, for Windows PCs.
//
//   It checks the update service for a new release, downloads only the
//   changed files, each by content hash, then starts the game.
//
// launcher.ini (next to the launcher), all optional:
//
//   server = <url>          direct server, no account check
//   auth_url = <url>        account mode
//   api_key = <key>         the service's public key
//   update_url = <url>      update function, derived from auth_url if missing
//   world = <url>           shared world server
//   news = <url>            news feed
//   channel = <name>
//   dir = <path>            install folder
//
// In account mode the launcher signs the player in and asks the
// `launcher-update` function for a release with download links for them.
//
// Without `auth_url` the server line points straight at a directory of
// release files with no account check -- useful for testing a channel.
//
// Arguments:
//   --server URL --auth URL --key APIKEY --update URL --world URL --news URL
//   --channel NAME --dir PATH --session FILE --verify --prefetch --quiet
//   --nolaunch --signout --play --noinstall --chooser
//   --email E --password P --register NAME --discord   sign-in without the window
//   --selfupdate URL --launcherhome PATH --selfupdated VERSION
//   --snapshot FILE.png                        render the window to a png and exit

static class PbrLauncher
{
    /// <summary>
    /// Compared by Newer against the version in launcher.json and the installed copy's file
    /// version, and passed to a freshly updated copy as the value of --selfupdated.
    /// </summary>
    public  const string LauncherVersion = "2.2";
    /// <summary>
    /// Written only after an update finishes, holding version, exe and the sorted file list.
    /// InstallDir treats a folder that has this file as an existing install.
    /// </summary>
    const string StateName = ".pbr_installed.json";
    const string Title = "Project Backyard: Rockets";

    // Public auth settings, compiled into the launcher executable.
    public const string DefaultAuthUrl = "https://your-project.supabase.co";
    public const string DefaultApiKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
    public const string DefaultWorld = "wss://world.valmelix.com/world";
    public const string DefaultNews = "https://valmelix.com/pbr/updates.json";
    public const string SiteUrl = "https://valmelix.com/ProjectBackyardRockets/";
    public const string DiscordUrl = "https://discord.gg/YOUR_INVITE";
    /// <summary>
    /// The Discord button or --discord puts this value in the email slot, and SignedIn compares
    /// against it to choose Discord sign-in instead of email and password.
    /// </summary>
    const string DiscordMarker = "\x01discord";

    public const string DefaultLauncherManifest = "https://valmelix.com/pbr/launcher.json";

    /// <summary>
    /// launcher.ini fills these first, then the arguments override them, then Main fills World,
    /// NewsUrl and the account defaults that are still empty.
    /// </summary>
    static string Server, AuthUrl, ApiKey, UpdateUrl, Dir, SessionPath,
                  World, NewsUrl;
    /// <summary>
    /// DirFromConfig skips the InstallDir search. DirFromArg also skips remembering the folder and
    /// self-install, and makes Launch pass this process's own path as PBR_LAUNCHER. ServerFromArg
    /// skips self-install and, unless --selfupdate is given, self-update.
    /// </summary>
    static bool   DirFromConfig, DirFromArg, ServerFromArg;  // from args?
    static string ArgEmail, ArgPassword, ArgRegister;        // --email etc
    static bool   ArgDiscord, NoLaunch, Verify, Quiet, SignOut, Prefetch, AutoPlay, NoInstall;
    static string Snapshot;
    static bool ShowChooserWhenReady;
    /// <summary>
    /// Quiet runs never create the window, so Say writes to the console and nothing calls into the
    /// window.
    /// </summary>
    static LauncherWindow Win;                          // null in console mode
    static TextWriter Log;                              // synchronized: several threads write
    /// <summary>
    /// Ready sets ReadyExe and ReadyVersion. Play and Go refuse to start anything while ReadyExe is
    /// empty. Account is the name shown for the signed-in player.
    /// </summary>
    public static string ReadyVersion, ReadyExe, Account;
    public static string InstalledVersion;   // what is actually on disk, may be null
    /// <summary>
    /// Returned from Main: 0 on success, 1 after Fail or a failed prefetch, 2 when an update failed
    /// but the installed game stays playable, 3 when the player closed the sign-in dialog.
    /// </summary>
    static int Exit = 0;
    /// <summary>
    /// Read on the UI thread by Busy, SignOutNow and StartRun, and cleared by the worker thread
    /// when it finishes, hence volatile.
    /// </summary>
    static volatile bool busy;
    const int DiscordWaitSeconds = 180;

    static string SelfUpdatedFrom;      // --selfupdated: the version that just replaced itself
    static bool SelfUpdateArg;          // --selfupdate: manifest given on the command line
    static string LauncherManifest = DefaultLauncherManifest;
    static string[] Args = new string[0];

    public static Phase Now = Phase.Checking;
    public static string StatusText = "Starting...";
    /// <summary>
    /// A negative value means no fraction is known. Say clamps any other value into 0..1.
    /// </summary>
    public static double Progress = -1;

    public enum Phase { Checking, Updating, Ready, Offline, SignIn, Failed, Starting }

    /// <summary>
    /// A per-user local application data folder. It holds the remembered install path, the session,
    /// preferences, the news cache and the installed launcher copy.
    /// </summary>
    static string DataFolder
    {
        get { return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "ValmeLix", "PBR"); }
    }
    static string RememberedPath { get { return Path.Combine(DataFolder, "install_dir.txt"); } }
    public static string DefaultInstallDir { get { return Path.Combine(DataFolder, "game"); } }

    /// <summary>
    /// Search order: a game folder beside the launcher that already has the state file, then a
    /// remembered folder that has one, then the default folder. For example, a zip unpacked with
    /// game\.pbr_installed.json inside wins over any remembered path.
    /// </summary>
    static string InstallDir(string here)
    {
        string beside = Path.Combine(here, "game");                 // the unzipped distribution
        if (File.Exists(Path.Combine(beside, StateName))) return beside;

        try                                                         // remembered from an earlier run
        {
            // A missing file throws and is caught, and the search falls through to the default
            // folder.
            string remembered = File.ReadAllText(RememberedPath).Trim();
            if (remembered.Length > 0 && File.Exists(Path.Combine(remembered, StateName)))
                return remembered;
        }
        catch (Exception) { }

        return DefaultInstallDir;                                   // a fresh install
    }

    // Remember the install folder so the desktop shortcut, the next download
    // and other launchers all find the same game without anyone asking again.
    static void RememberInstall(string dir)
    {
        // Remembering is best effort; a failure here leaves the install itself untouched.
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(RememberedPath, Path.GetFullPath(dir));
        }
        catch (Exception) { }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Set before any request is made, because .NET Framework 4.5 does not offer TLS 1.2 to
        // HTTPS servers by default.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        string here = AppDomain.CurrentDomain.BaseDirectory;
        Dir = Path.Combine(here, "game");
        SessionPath = Path.Combine(DataFolder, "session.json");

        // Read before the arguments are parsed, so any command-line option overrides the same
        // setting from the file.
        ReadIni(Path.Combine(here, "launcher.ini"), here);
        // With neither a server nor an auth URL configured, account mode uses the compiled-in
        // defaults. The default key is applied only here, so an ini that names auth_url without
        // api_key leaves ApiKey empty.
        if (String.IsNullOrEmpty(AuthUrl) && String.IsNullOrEmpty(Server))
        {
            AuthUrl = DefaultAuthUrl;
            if (String.IsNullOrEmpty(ApiKey)) ApiKey = DefaultApiKey;
        }
        if (String.IsNullOrEmpty(World)) World = DefaultWorld;
        if (String.IsNullOrEmpty(NewsUrl)) NewsUrl = DefaultNews;

        // Launch sets PBR_LAUNCHER for the game, and child processes inherit it. A launcher
        // started from inside the game therefore begins with AutoPlay on and starts the game as
        // soon as it is ready.
        AutoPlay = !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PBR_LAUNCHER"));
        // Options that take a value are read only when one follows, so a trailing --dir with
        // nothing after it is ignored, as are unknown options. Order matters: --server clears
        // AuthUrl, so "--server X --auth Y" ends in account mode while "--auth Y --server X" ends
        // in direct mode.
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            bool more = i + 1 < args.Length;
            if (a == "--server" && more) { Server = args[++i]; AuthUrl = null; ServerFromArg = true; }
            else if (a == "--auth" && more) AuthUrl = args[++i];
            else if (a == "--key" && more) ApiKey = args[++i];
            else if (a == "--update" && more) UpdateUrl = args[++i];
            else if (a == "--world" && more) World = args[++i];
            else if (a == "--news" && more) NewsUrl = args[++i];
            else if (a == "--channel" && more) Channel = args[++i];
            else if (a == "--dir" && more) { Dir = Path.GetFullPath(args[++i]); DirFromConfig = DirFromArg = true; }
            else if (a == "--session" && more) SessionPath = Path.GetFullPath(args[++i].TrimEnd('\\','/'));
            else if (a == "--email" && more) ArgEmail = args[++i];
            else if (a == "--password" && more) ArgPassword = args[++i];
            else if (a == "--register" && more) ArgRegister = args[++i];
            else if (a == "--discord") ArgDiscord = true;
            else if (a == "--nolaunch") NoLaunch = true;
            else if (a == "--verify") Verify = true;
            else if (a == "--prefetch") Prefetch = true;
            else if (a == "--quiet") Quiet = true;
            else if (a == "--signout") SignOut = true;
            else if (a == "--play") AutoPlay = true;
            else if (a == "--noinstall") NoInstall = true;
            else if (a == "--snapshot" && more) Snapshot = Path.GetFullPath(args[++i]);
            else if (a == "--selfupdate" && more) { LauncherManifest = args[++i]; SelfUpdateArg = true; }
            else if (a == "--launcherhome" && more) LauncherHome = Path.GetFullPath(args[++i]);
            else if (a == "--selfupdated" && more) SelfUpdatedFrom = args[++i];
            else if (a == "--chooser") ShowChooserWhenReady = true;
        }

        // Kept for SelfUpdate, which restarts the new copy with the same arguments.
        Args = args;

        // The update link is derived when it was not given explicitly, and
        // never written back to launcher.ini.
        if (!String.IsNullOrEmpty(AuthUrl) && String.IsNullOrEmpty(UpdateUrl))
            UpdateUrl = AuthUrl.TrimEnd('/') + "/functions/v1/launcher-update";

        // Without a dir in launcher.ini or --dir, the install folder is found
        // beside the launcher or where an earlier run remembered it.
        if (!DirFromConfig) Dir = InstallDir(here);

        // Created before the log is opened, since the log file lives inside this folder.
        Directory.CreateDirectory(Dir);
        // A folder given with --dir is not remembered, so a test run does not change which game
        // later runs find.
        if (!DirFromArg) RememberInstall(Dir);

        // Opened in append mode only for a run started by a self-update; every other run truncates
        // the log.
        Log = TextWriter.Synchronized(new StreamWriter(Path.Combine(Dir, "pbr_launcher.log"),
                               SelfUpdatedFrom != null,   // keep the log of the run that updated to this one
                               new UTF8Encoding(false)) { AutoFlush = true });

        // Done before any run starts, so SignedIn finds no saved session and asks again.
        if (SignOut) { try { File.Delete(SessionPath); } catch { } }

        // Quiet mode runs Run directly on this thread with no window and no self-update check.
        // SignedIn turns any sign-in prompt into Fail, and Ready launches the game at once.
        if (Quiet) { Run(); Log.Close(); return Exit; }

        if (!NoInstall && !DirFromArg && !ServerFromArg)
            InstallSelf();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Win = new LauncherWindow();
        // The background work starts only once the window is shown, because AskLogin and Ready
        // reach the window through Invoke and BeginInvoke, which need its handle.
        Win.Shown += (s, e) => { StartRun(Verify); StartNews(); StartWorldWatch(); };

        if (Snapshot != null)     // off-screen render, for checking the window by hand
        {
            Win.StartPosition = FormStartPosition.Manual;
            Win.Location = new Point(-6000, -6000);
            Win.ShowInTaskbar = false;
            // A Windows Forms timer, so Tick runs on the UI thread where DrawToBitmap may touch
            // the window. The picture shows whatever state the background threads reached within
            // 15 seconds.
            Timer shot = new Timer(); shot.Interval = 15000;
            shot.Tick += delegate {
                shot.Stop();
                using (Bitmap bmp = new Bitmap(Win.ClientSize.Width, Win.ClientSize.Height))
                {
                    Win.DrawToBitmap(bmp, new Rectangle(Point.Empty, Win.ClientSize));
                    bmp.Save(Snapshot);
                }
                Win.Close();
            };
            shot.Start();
        }

        // Blocks until the window closes, whether by the player, Go, the snapshot timer or a
        // self-update.
        Application.Run(Win);
        Log.Close();
        return Exit;
    }

    // ------------------------------------------------------------------ i/o

    static void ReadIni(string path, string here)
    {
        // Format: one key = value per line. Blank lines and lines starting with # or ; are
        // skipped. Keys are case-insensitive. Empty values are skipped so they cannot clear a
        // setting, and a later line for the same key wins.
        if (!File.Exists(path)) return;
        foreach (string raw in File.ReadAllLines(path))
        {
            string s = raw.Trim();
            if (s.Length == 0 || s[0] == '#' || s[0] == ';') continue;
            int i = s.IndexOf('=');
            if (i < 0) continue;
            string k = s.Substring(0, i).Trim().ToLowerInvariant();
            string v = s.Substring(i + 1).Trim();
            if (v.Length == 0) continue;
            if (k == "server") Server = v;
            else if (k == "auth_url") AuthUrl = v;
            else if (k == "api_key") ApiKey = v;
            else if (k == "update_url") UpdateUrl = v;
            else if (k == "world") World = v;
            else if (k == "news") NewsUrl = v;
            else if (k == "channel") Channel = v;
            else if (k == "dir") { Dir = Path.GetFullPath(Path.Combine(here, v)); DirFromConfig = true; }
        }
    }

    // Put a copy in the local application data folder and keep the
    // desktop and start menu shortcuts on it.
    static void InstallSelf()
    {
        try
        {
            // Compared with full paths ignoring case, so running the installed copy itself copies
            // nothing and only refreshes shortcuts.
            string me = Application.ExecutablePath;
            string dest = InstalledLauncher;
            if (!String.Equals(Path.GetFullPath(me), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // do not overwrite a newer copy with an older one
                string have = File.Exists(dest) ? FileVersionInfo.GetVersionInfo(dest).FileVersion : null;
                // Example: with 2.3 installed and this copy at 2.2, Newer("2.3", "2.2") is true
                // and nothing is copied. With the same version but different bytes, the hashes
                // differ and the copy is overwritten.
                bool newer = have != null && Newer(have, LauncherVersion);
                if (!newer)
                    if (have == null || Sha(dest) != Sha(me))
                        File.Copy(me, dest, true);
            }
            // The shortcuts point at the installed copy even when no copy was made this run.
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                  "Project Backyard Rockets.lnk"), dest);
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                  "Project Backyard Rockets.lnk"), dest);
        }
        catch (Exception ex) { Log.WriteLine("self-install: " + ex.Message); }
    }

    /// <summary>
    /// Builds a .lnk through the WScript.Shell COM object by late binding, so no interop assembly
    /// is referenced. ",0" selects the first icon inside the target executable.
    /// </summary>
    static void Shortcut(string lnk, string target)
    {
        if (File.Exists(lnk)) return;     // leave the player's own shortcut alone
        try
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type s = sc.GetType();
            s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
            s.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { Title });
            s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }
        catch (Exception ex) { Log.WriteLine("shortcut " + lnk + ": " + ex.Message); }
    }

    /// <summary>
    /// Every message goes to the log with the time. The window gets the status text and, for a
    /// non-negative frac, the progress clamped to 0..1 (1.3 becomes 1). Without a window the
    /// message goes to the console instead.
    /// </summary>
    static void Say(string msg, double frac)
    {
        Log.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + msg);
        if (Win == null) { Console.WriteLine(msg); return; }
        StatusText = msg;
        if (frac >= 0) Progress = Math.Max(0, Math.Min(1, frac));
        Win.Changed();
    }

    static void SetPhase(Phase p)
    {
        Now = p;
        if (Win != null) Win.Changed();
    }

    /// <summary>
    /// When a playable version was already made ready, the phase becomes Offline rather than
    /// Failed, so PLAY still starts the installed game.
    /// </summary>
    static void Fail(string msg)
    {
        Exit = 1;
        Say(msg, -1);
        SetPhase(ReadyExe != null ? Phase.Offline : Phase.Failed);
    }

    // ------------------------------------------------------------- run loop

    public static void StartRun(bool verify)
    {
        // Guards against a second click starting another pass while one is running. The verify
        // flag becomes the global Verify, so a verify request forces Run to hash every file even
        // when the versions match.
        if (busy) return;
        busy = true;
        Verify = verify;
        Progress = -1;
        SetPhase(Phase.Checking);
        var t = new System.Threading.Thread(delegate() {
            try
            {
                try
                {
                    // A successful self-update has already started the new copy, so this one
                    // closes its window on the UI thread and skips its own update pass.
                    if (SelfUpdate()) { Win.BeginInvoke((MethodInvoker)(() => Win.Close())); return; }
                    Run();
                }
                catch (Exception ex) { Fail("Something went wrong: " + ex.Message); }
            }
            finally { busy = false; if (Win != null) Win.Changed(); }
        });
        t.IsBackground = true;
        t.Start();
    }

    public static bool Busy { get { return busy; } }

    /// <summary>
    /// Two reads: channels/&lt;channel&gt;.json names the version, and
    /// releases/&lt;version&gt;.json is the manifest. Blobs are fetched from blobs/&lt;sha256&gt;
    /// on the same server.
    /// </summary>
    static Release FetchDirectRelease()
    {
        string srv = Server.TrimEnd('/');
        Dictionary<string, object> d;
        try
        {
            string version = Str(Js.Deserialize<Dictionary<string, object>>(
                GetText(srv + "/channels/" + Channel + ".json")), "version");
            d = Js.Deserialize<Dictionary<string, object>>(
                GetText(srv + "/releases/" + version + ".json"));
        }
        catch (Exception ex) { throw new OfflineException(ex.Message); }
        Release r = ParseRelease(d);
        r.UrlFor = delegate(string h) { return srv + "/blobs/" + h; };
        return r;
    }

    /// <summary>
    /// Expects version, optional exe and notes, and a files map of relative path to {sha256, size}.
    /// For example "bin/game.exe": {"sha256": "...", "size": 1234} becomes Files["bin/game.exe"] =
    /// (hash, 1234).
    /// </summary>
    static Release ParseRelease(Dictionary<string, object> d)
    {
        Release r = new Release();
        r.Version = Str(d, "version");
        r.Exe = Str(d, "exe") ?? "";
        r.Notes = Str(d, "notes") ?? "";
        // A release without a version is rejected outright, so Run never compares against an empty
        // version.
        if (String.IsNullOrEmpty(r.Version)) throw new Exception("no version");
        foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)d["files"])
        {
            Dictionary<string, object> f = (Dictionary<string, object>)kv.Value;
            // Every path passes SafeRel here, so one rejected path fails the whole release before
            // any file is touched. Convert.ToInt64 accepts whichever numeric type the serializer
            // produced.
            r.Files[SafeRel(kv.Key)] = new KeyValuePair<string, long>(
                (string)f["sha256"], Convert.ToInt64(f["size"]));
        }
        return r;
    }

    static Release FetchAccountRelease(string accessToken)
    {
        // Asks for this player's own release. The service says which channels
        // they may update from and hands out the download links. Unsigned
        // requests get nothing.
        int status; string body;
        try
        {
            // The channel is sent JSON-encoded through the serializer, so quotes in a channel name
            // cannot break the body.
            body = Post(UpdateUrl, "{\"channel\":" + Js.Serialize(Channel) + "}",
                        accessToken, out status);
        }
        catch (Exception ex) { throw new OfflineException(ex.Message); }
        // Any status other than 200, including a refused token, is treated like an unreachable
        // service: Run offers the installed version.
        if (status != 200) throw new OfflineException("update service answered " + status);

        Dictionary<string, object> d = Js.Deserialize<Dictionary<string, object>>(body);
        Release r = ParseRelease(d);
        // The reply maps each blob digest to its download link. A digest with no string link
        // throws only when Run asks for it, which aborts the update through Run's failure path.
        Dictionary<string, object> blobs = (Dictionary<string, object>)d["blobs"];
        r.UrlFor = delegate(string h) {
            object u;
            if (!blobs.TryGetValue(h, out u) || !(u is string))
                throw new Exception("no link for " + h.Substring(0, 12));
            return (string)u;
        };
        return r;
    }

    /// <summary>
    /// Default channel, replaced by channel= in launcher.ini or by --channel. It is sent with each
    /// update request and passed to the game as PBR_CHANNEL.
    /// </summary>
    static string Channel = "beta";

    static Dictionary<string, object> SignedIn()
    {
        // Account mode: the player's own email and password through Supabase
        // Auth. The saved refresh token is tried first; a refused one is
        // logged and the player signs in again.
        Dictionary<string, object> saved = LoadSession();
        // Refresh first. An unreachable service makes the installed game playable and ends this
        // pass without an update. A refused token falls through to a full sign-in.
        if (saved != null && !String.IsNullOrEmpty(Str(saved, "refresh_token")))
        {
            Say("Signing in as " + (Str(saved, "display_name") ?? Str(saved, "email")) + "...", -1);
            AuthResult r = Auth("token?grant_type=refresh_token",
                "{\"refresh_token\":" + Js.Serialize(Str(saved, "refresh_token")) + "}");
            if (r.Offline)
            {
                Say("Can't reach the sign-in service (" + r.Error + "). You can play the installed version.", -1);
                LaunchInstalled();
                return null;
            }
            // The reply carries a new refresh token, which replaces the saved one at once.
            if (r.Session != null) { SaveSession(r.Session); NoteAccount(r.Session); return r.Session; }
            Log.WriteLine("saved session refused: " + r.Error);
        }

        string msg = null;
        bool discordTried = false;
        // Each pass picks one source: --discord once, then --email once, then the dialog. Both
        // share discordTried, so with --discord and --email together the second pass goes straight
        // to the dialog.
        while (true)
        {
            string email, password, reg;
            if (ArgDiscord && !discordTried) { email = DiscordMarker; reg = null; password = null; discordTried = true; }
            else if (ArgEmail != null && !discordTried)               // handed over on the command line
            { email = ArgEmail; password = ArgPassword ?? ""; reg = ArgRegister; discordTried = true; }
            else
            {
                // Quiet runs cannot show a dialog, so the pass fails with the last error as its
                // reason.
                if (Quiet) { Fail("Sign-in needed" + (msg != null ? ": " + msg : "")); return null; }
                SetPhase(Phase.SignIn);
                Say("Sign in to play.", -1);
                // Closing the dialog ends the pass with Exit 3 and the SignIn phase. Play then
                // starts a new pass when the player presses SIGN IN.
                if (!AskLogin(msg, out email, out password, out reg))   // sign in is optional now
                {
                    Exit = 3;
                    Say("Sign in to play: press SIGN IN when you're ready.", -1);
                    SetPhase(Phase.SignIn);
                    return null;
                }
                SetPhase(Phase.Checking);
            }

            AuthResult res;
            if (email == DiscordMarker)
            {
                Say("Finish signing in with Discord in your browser...", -1);
                res = DiscordSignIn();    // loopback PKCE
            }
            else if (reg != null)
            {
                Say("Creating your account...", -1);
                res = Auth("signup", "{\"email\":" + Js.Serialize(email) + ",\"password\":"
                    + Js.Serialize(password) + ",\"data\":{\"display_name\":" + Js.Serialize(reg) + "}}");
                // A 2xx sign-up with no session means a confirmation email was sent. Its message
                // shows in the next dialog instead of as an error.
                if (res.Session == null && res.Error == null)
                { msg = "Account made. Check your email to confirm it, then sign in."; continue; }
            }
            else
            {
                Say("Signing in...", -1);
                res = Auth("token?grant_type=password", "{\"email\":" + Js.Serialize(email)
                    + ",\"password\":" + Js.Serialize(password) + "}");
            }
            if (res.Offline)
            {
                msg = "Can't reach the sign-in service: " + res.Error;
                if (Quiet) { Fail(msg); return null; }
                // An unreachable service loops back to the dialog with the reason shown, so the
                // player can retry without restarting.
                continue;
            }
            if (res.Session != null)
            {
                SaveSession(res.Session);
                NoteAccount(res.Session);
                Say("Signed in as " + Account + ".", -1);
                return res.Session;
            }
            // A refused sign-in loops again with the error in the dialog. The loop ends only on a
            // session, a closed dialog or a quiet failure.
            msg = res.Error ?? "Sign-in failed.";
        }
    }

    static void NoteAccount(Dictionary<string, object> s)
    {
        string name = Str(s, "display_name");
        // The display name wins. When it is empty the email is shown instead.
        Account = String.IsNullOrEmpty(name) ? Str(s, "email") : name;
        if (Win != null) Win.Changed();
    }

    public static void SignOutNow()
    {
        // Ignored while a run is in progress, so the session file is never deleted under an active
        // sign-in.
        if (busy) return;
        try { File.Delete(SessionPath); } catch { }
        Account = null;
        Say("Signed out. Press SIGN IN to play.", -1);
        SetPhase(Phase.SignIn);
    }

    // Discord sign-in through Supabase: open the Supabase authorize URL in
    // the browser, catch the return on a loopback port this process listens
    // on, then trade the code plus the PKCE verifier for a session. Only the
    // app's public key is in the launcher.
    static readonly int[] CallbackPorts = { 47821, 47822, 47823 };

    /// <summary>
    /// Listens on the first free loopback port from CallbackPorts and opens the authorize URL with
    /// a PKCE challenge. It then waits for a single browser request carrying the code and trades
    /// code plus verifier through Auth. Every failure returns an AuthResult with only Error set,
    /// which SignedIn shows in the dialog.
    /// </summary>
    static AuthResult DiscordSignIn()
    {
        AuthResult res = new AuthResult();

        // The return address is on 127.0.0.1. A busy port is not a setup
        // problem: walk a few.
        TcpListener listener = null;
        int port = 0;
        // A port that cannot be bound is skipped; the first one that starts is used for the return
        // address.
        foreach (int p in CallbackPorts)
        {
            try { listener = new TcpListener(IPAddress.Loopback, p); listener.Start(); port = p; }
            catch { listener = null; continue; }
            break;
        }
        if (listener == null)
        { res.Error = "Couldn't open the sign-in return address on this PC (ports 47821-47823 are busy)."; return res; }

        try
        {
            // PKCE: the challenge goes out, the verifier comes back over this
            // machine's loopback in the same process.
            string verifier = Base64Url(RandomBytes(48));
            string challenge;
            using (SHA256 sha = SHA256.Create())
                challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

            string redirect = "http://127.0.0.1:" + port + "/callback";
            string authUrl = AuthUrl.TrimEnd('/') + "/auth/v1/authorize?provider=discord&redirect_to="
                + Uri.EscapeDataString(redirect) + "&code_challenge=" + challenge + "&code_challenge_method=s256";

            // PBR_TEST_BROWSER holds "program|arguments". The quoted authorize URL is appended, so
            // "prog.exe|script" runs prog.exe script "<url>" instead of opening the default
            // browser.
            string test = Environment.GetEnvironmentVariable("PBR_TEST_BROWSER");
            if (!String.IsNullOrEmpty(test))      // driven by a test harness: no real browser needed
            {
                string[] t = test.Split(new char[] { '|' });
                Process.Start(new ProcessStartInfo(t[0],
                    (t.Length > 1 ? t[1] + " " : "") + "\"" + authUrl + "\"")
                    { UseShellExecute = false, CreateNoWindow = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });
            }

            string code = null, fail = null;
            // Waits up to DiscordWaitSeconds (180 s) for one connection. On timeout the finally
            // block stops the listener, which drops the pending accept.
            IAsyncResult pending = listener.BeginAcceptTcpClient(null, null);
            if (!pending.AsyncWaitHandle.WaitOne(DiscordWaitSeconds * 1000))
            { res.Error = "Discord sign-in timed out. Try again."; return res; }

            using (TcpClient c = listener.EndAcceptTcpClient(pending))
            using (NetworkStream st = c.GetStream())
            {
                st.ReadTimeout = 10000;
                StreamReader rd = new StreamReader(st, Encoding.ASCII);
                // Only the request line is read. "GET /callback?code=abc HTTP/1.1" gives the path
                // "/callback?code=abc" and the query "code=abc".
                string line = rd.ReadLine() ?? "";            // GET /callback?code=...
                string path = line.Split(' ').Length > 1 ? line.Split(' ')[1] : "";
                int q = path.IndexOf('?');
                string qs = q >= 0 ? path.Substring(q + 1) : "";
                foreach (string part in qs.Split('&'))
                {
                    int e = part.IndexOf('=');
                    if (e <= 0) continue;
                    // A '+' becomes a space before unescaping, as in form encoding.
                    // error_description always overrides error, while error is kept only when
                    // nothing was found yet. So
                    // "error=access_denied&error_description=User+denied" yields "User denied".
                    string k = part.Substring(0, e), v = Uri.UnescapeDataString(part.Substring(e + 1).Replace('+', ' '));
                    if (k == "code") code = v;
                    else if (k == "error_description" || (k == "error" && fail == null)) fail = v;
                }
                // The browser gets a small page saying whether sign-in finished. The response
                // gives its byte length and closes the connection, so the browser does not wait
                // for more.
                string body = "<html><body style=\"font-family:sans-serif;background:#141c33;color:#f4ead6;"
                    + "text-align:center;padding-top:80px\"><h2>"
                    + (code != null ? "Signed in. You can close this window and go back to the launcher."
                                    : "Sign-in didn't finish. Go back to the launcher and try again.")
                    + "</h2></body></html>";
                byte[] page = Encoding.UTF8.GetBytes(body);
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                    + page.Length + "\r\nConnection: close\r\n\r\n");
                st.Write(head, 0, head.Length);
                st.Write(page, 0, page.Length);
            }

            if (code == null)
            { res.Error = "Discord sign-in didn't finish" + (fail != null ? ": " + fail : "."); return res; }

            // exchange the one-time code + verifier for a real session
            return Auth("token?grant_type=pkce",
                "{\"auth_code\":" + Js.Serialize(code) + ",\"code_verifier\":" + Js.Serialize(verifier) + "}");
        }
        catch (Exception ex) { res.Error = "Discord sign-in failed: " + ex.Message; return res; }
        finally { try { listener.Stop(); } catch { } }
    }

    static byte[] RandomBytes(int n)
    {
        byte[] b = new byte[n];
        // Uses the cryptographic generator, since these bytes become the PKCE verifier and the
        // WebSocket key.
        using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return b;
    }

    static string Base64Url(byte[] b)
    {
        // Standard base64 turned into the URL alphabet: padding dropped, '+' to '-', '/' to '_',
        // so the value goes into a query string unescaped.
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Three outcomes: Session set on success, Error set on refusal, or Offline with Error for
    /// transport and 5xx failures. Session and Error both null means a 2xx with no session, which
    /// SignedIn reads as a sign-up awaiting email confirmation.
    /// </summary>
    class AuthResult
    {
        public Dictionary<string, object> Session;
        public string Error;
        public bool Offline;
    }

    /// <summary>
    /// Marks "could not reach or use the update service", which Run answers by offering the
    /// installed game. Any other exception is reported as bad update data.
    /// </summary>
    class OfflineException : Exception
    {
        public OfflineException(string m) : base(m) { }
    }

    // Supabase Auth over REST.
    static AuthResult Auth(string path, string json)
    {
        AuthResult res = new AuthResult();
        int status; string body;
        try { body = Post(AuthUrl.TrimEnd('/') + "/auth/v1/" + path, json, null, out status); }
        catch (Exception ex) { res.Offline = true; res.Error = ex.Message; return res; }

        Dictionary<string, object> r = null;
        try { r = Js.Deserialize<Dictionary<string, object>>(body); } catch { }
        // Server errors count as offline like transport failures, so a refresh during an outage
        // keeps the installed game playable instead of forcing a new sign-in.
        if (status >= 500) { res.Offline = true; res.Error = "service error " + status; return res; }
        if (status >= 200 && status < 300 && r != null)
        {
            if (!String.IsNullOrEmpty(Str(r, "access_token")) && !String.IsNullOrEmpty(Str(r, "refresh_token")))
            {
                Dictionary<string, object> s = new Dictionary<string, object>();
                s["access_token"] = Str(r, "access_token");
                s["refresh_token"] = Str(r, "refresh_token");
                // expires_at is Unix seconds now plus expires_in, 3600 when absent. At Unix time
                // 1000 with expires_in 3600 it is stored as 4600.
                long ttl = r.ContainsKey("expires_in") ? Convert.ToInt64(r["expires_in"]) : 3600;
                s["expires_at"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + ttl;
                Dictionary<string, object> u = r.ContainsKey("user") ? r["user"] as Dictionary<string, object> : null;
                s["email"] = Str(u, "email") ?? "";
                Dictionary<string, object> meta = (u != null && u.ContainsKey("user_metadata")) ? u["user_metadata"] as Dictionary<string, object> : null;
                // display_name is what sign-up stores. The other keys are tried for accounts whose
                // metadata comes from a sign-in provider, and the fallback is an empty string.
                s["display_name"] = Str(meta, "display_name") ?? Str(meta, "full_name") ?? Str(meta, "name") ?? Str(meta, "preferred_username") ?? "";
                res.Session = s;
            }
            return res;                      // 2xx without a session: e.g. a sign-up still to be confirmed
        }
        // A 4xx reply, or a 2xx whose body did not parse, becomes a message for the dialog.
        res.Error = FriendlyAuthError(status, r);
        return res;
    }

    /// <summary>
    /// The code comes from error_code, else error. Known codes map to fixed messages. Anything else
    /// shows the service's own message, or "error &lt;status&gt;" when the body had none. A 429
    /// status reads as rate limiting even without a code.
    /// </summary>
    static string FriendlyAuthError(int status, Dictionary<string, object> d)
    {
        string code = Str(d, "error_code") ?? Str(d, "error") ?? "";
        string msg = Str(d, "msg") ?? Str(d, "error_description") ?? Str(d, "message") ?? ("error " + status);
        if (code == "invalid_credentials" || code == "invalid_grant") return "Wrong email or password.";
        if (code == "email_not_confirmed") return "Confirm your email first (check your inbox), then sign in.";
        if (code == "user_already_exists") return "That email already has an account. Sign in instead.";
        if (code == "weak_password") return "Pick a longer password. " + msg;
        if (code == "over_request_rate_limit" || status == 429) return "Too many tries. Wait a minute and try again.";
        return msg;
    }

    /// <summary>
    /// Builds and shows a modal dialog on the UI thread through Invoke, which blocks this worker
    /// until the dialog closes. The captured locals then carry the answers back. A false return
    /// means the player closed or cancelled the dialog.
    /// </summary>
    static bool AskLogin(string msg, out string email, out string password, out string register)
    {
        string e = null, p = null, r = null; bool ok = false;
        Win.Invoke((MethodInvoker)delegate() {
            Form f = new Form();
            f.Text = Title + " - Sign in";
            f.Icon = Win.Icon;                                // same mark as the window
            f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(400, 290);
            f.BackColor = Theme.Panel; f.ForeColor = Theme.Cream;
            f.Font = new Font("Segoe UI", 9.5f);
            Label head = new Label(); head.SetBounds(18, 14, 364, 28); head.Text = "SIGN IN";
            head.Font = new Font("Segoe UI", 14f, FontStyle.Bold); head.ForeColor = Theme.Gold;
            Label lblMsg = new Label(); lblMsg.SetBounds(18, 46, 364, 36);
            lblMsg.ForeColor = Theme.Bad; lblMsg.Text = msg ?? "Sign in to play. New here? Tick 'Create a new account'.";
            if (msg == null) lblMsg.ForeColor = Theme.Muted;
            Label lbe = new Label(); lbe.Text = "Email"; lbe.SetBounds(18, 92, 90, 20);
            TextBox te = new TextBox();
            te.SetBounds(112, 89, 270, 24); te.BackColor = Theme.Field; te.ForeColor = Color.White; te.BorderStyle = BorderStyle.FixedSingle;
            Dictionary<string, object> saved = LoadSession();
            // The email is prefilled from the saved session, and the Shown handler then focuses
            // the password box instead.
            if (saved != null) te.Text = Str(saved, "email") ?? "";
            Label lbp = new Label(); lbp.Text = "Password"; lbp.SetBounds(18, 124, 90, 20);
            TextBox tp = new TextBox();
            tp.SetBounds(112, 121, 270, 24); tp.UseSystemPasswordChar = true; tp.BackColor = Theme.Field; tp.ForeColor = Color.White; tp.BorderStyle = BorderStyle.FixedSingle;
            CheckBox cn = new CheckBox(); cn.Text = "Create a new account"; cn.SetBounds(112, 152, 270, 22);
            Label ln = new Label(); ln.Text = "Player name"; ln.SetBounds(18, 184, 90, 20); ln.Enabled = false;
            TextBox tn = new TextBox();
            tn.SetBounds(112, 181, 270, 24); tn.MaxLength = 24; tn.Enabled = false; tn.BackColor = Theme.Field; tn.ForeColor = Color.White; tn.BorderStyle = BorderStyle.FixedSingle;
            // Two CheckedChanged handlers are attached: this one enables the player name, and the
            // later one renames the Sign in button to Create.
            cn.CheckedChanged += delegate { ln.Enabled = tn.Enabled = cn.Checked; };
            Button go = FlatButton("Sign in", Theme.Orange); go.SetBounds(206, 238, 84, 32);
            Button cancel = FlatButton("Not now", Theme.Steel); cancel.SetBounds(298, 238, 84, 32); cancel.DialogResult = DialogResult.Cancel;
            Button discord = FlatButton("Sign in with Discord", Color.FromArgb(88, 101, 242));
            discord.SetBounds(18, 238, 176, 32);
            discord.Click += delegate { e = DiscordMarker; p = r = null; ok = true; f.DialogResult = DialogResult.OK; };
            cn.CheckedChanged += delegate { go.Text = cn.Checked ? "Create" : "Sign in"; };
            go.Click += delegate {
                string em = te.Text.Trim();
                // Invalid input returns without setting DialogResult, so the dialog stays open
                // with the reason shown. An email needs an '@' after at least one character, and
                // the password must not be empty.
                if (em.IndexOf('@') < 1 || tp.Text.Length == 0) { lblMsg.ForeColor = Theme.Bad; lblMsg.Text = "Enter your email and password."; return; }
                // A new account needs a trimmed name of at least two characters. MaxLength caps it
                // at 24.
                if (cn.Checked && tn.Text.Trim().Length < 2) { lblMsg.ForeColor = Theme.Bad; lblMsg.Text = "Pick a player name (2 to 24 letters)."; return; }
                e = em; p = tp.Text; r = cn.Checked ? tn.Text.Trim() : null; ok = true;
                f.DialogResult = DialogResult.OK;
            };
            // Enter triggers the Sign in button with its checks, and Esc acts as Not now.
            f.AcceptButton = go; f.CancelButton = cancel;
            f.Controls.AddRange(new Control[] { head, lblMsg, lbe, te, lbp, tp, cn, ln, tn, discord, go, cancel });
            f.Shown += delegate { (te.Text.Length > 0 ? tp : te).Focus(); };
            f.ShowDialog(Win);
        });
        email = e; password = p; register = r;
        return ok;
    }

    /// <summary>
    /// Shared style for the dialog buttons: flat, borderless, white bold text on the given color.
    /// </summary>
    static Button FlatButton(string text, Color back)
    {
        Button b = new Button(); b.Text = text; b.FlatStyle = FlatStyle.Flat;
        b.BackColor = back; b.ForeColor = Color.White;
        b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold); b.Cursor = Cursors.Hand;
        b.FlatAppearance.BorderSize = 0; return b;
    }

    static Dictionary<string, object> LoadSession()
    {
        // A missing or unreadable session file counts as no session, so the caller signs in again.
        try { return Js.Deserialize<Dictionary<string, object>>(File.ReadAllText(SessionPath)); }
        catch { return null; }
    }

    static void SaveSession(Dictionary<string, object> s)
    {
        // The folder is created first because --session can point anywhere. The write goes through
        // a temporary file.
        Directory.CreateDirectory(Path.GetDirectoryName(SessionPath));
        WriteAtomic(SessionPath, Js.Serialize(s));
    }

    static void LaunchInstalled()
    {
        // Sign-in service unreachable: run what is on disk.
        Dictionary<string, object> st = null;
        // Without a readable state file, exe and version are null, and Ready reports that the game
        // is not installed and the service cannot be reached.
        try { st = Js.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Dir, StateName))); } catch { }
        Ready(Str(st, "exe"), Str(st, "version"), true);
    }

    // ------------------------------------------------------------------ play

    // the window's PLAY button
    public static void Play()
    {
        // In the SignIn and Failed phases the button starts a new pass instead of the game.
        if (Now == Phase.SignIn) { StartRun(false); return; }   // optional sign in
        if (Now == Phase.Failed) { StartRun(false); return; }   // retry
        if (Now != Phase.Ready && Now != Phase.Offline) return;
        if (String.IsNullOrEmpty(ReadyExe)) return;
        // The game starts only from the chooser, which calls Go.
        Win.ShowChooser(true);                                  // version check separate from game choice
    }

    // Start the game the player picked. Called by the card chooser.
    public static void Go()
    {
        if (ModeCard.Chosen == 1) return;
        if (Now != Phase.Ready && Now != Phase.Offline) return;
        if (String.IsNullOrEmpty(ReadyExe)) return;
        SetPhase(Phase.Starting);
        // Launch returns false without a message for --nolaunch and --prefetch. Otherwise a false
        // return has already been reported through Fail.
        if (!Launch(ReadyExe, ReadyVersion)) return;            // failure already shown
        // The Prefs setting decides whether the launcher closes after starting the game or stays
        // minimized in the Ready phase.
        if (Prefs.CloseOnPlay) Win.Close();
        else
        {
            Win.WindowState = FormWindowState.Minimized;
            SetPhase(Phase.Ready);
            Say(Title + " " + ReadyVersion + " is running", 1);
        }
    }

    static bool Launch(string exe, string version)
    {
        if (NoLaunch || Prefetch) return false;
        if (String.IsNullOrEmpty(exe)) { Fail("The game isn't installed yet and the update service can't be reached."); return false; }
        // The release's exe path passes SafeRel and is resolved under the install folder. The game
        // runs with its own folder as working directory.
        string path = Full(SafeRel(exe));
        if (!File.Exists(path)) { Fail("The game isn't installed yet and the update service can't be reached."); return false; }
        Say("Starting the game...", 1);
        ProcessStartInfo si = new ProcessStartInfo(path);
        si.WorkingDirectory = Path.GetDirectoryName(path);
        // Shell execution must be off for EnvironmentVariables to reach the game.
        si.UseShellExecute = false;
        // Session file, auth URL and key go to the game only in account mode.
        if (!String.IsNullOrEmpty(AuthUrl))
        {
            si.EnvironmentVariables["PBR_SESSION_FILE"] = SessionPath;
            si.EnvironmentVariables["PBR_AUTH_URL"] = AuthUrl;
            if (!String.IsNullOrEmpty(ApiKey)) si.EnvironmentVariables["PBR_API_KEY"] = ApiKey;
        }
        if (!String.IsNullOrEmpty(World) && Prefs.Online) si.EnvironmentVariables["PBR_WORLD"] = World;
        else si.EnvironmentVariables.Remove("PBR_WORLD");
        string self = Application.ExecutablePath;
    // The game is told to restart the installed launcher copy when one exists, except for --dir
    // runs, which point it back at this executable.
    si.EnvironmentVariables["PBR_LAUNCHER"] =
        (File.Exists(InstalledLauncher) && !DirFromArg) ? InstalledLauncher : self;
        si.EnvironmentVariables["PBR_CHANNEL"] = Channel;
        si.EnvironmentVariables["PBR_INSTALLED"] = version ?? "";
        // The game gets the same update source the launcher used: the update function in account
        // mode, the server otherwise.
        if (!String.IsNullOrEmpty(AuthUrl)) si.EnvironmentVariables["PBR_UPDATE_URL"] = UpdateUrl;
        else if (!String.IsNullOrEmpty(Server)) si.EnvironmentVariables["PBR_UPDATE_SERVER"] = Server;
        Process.Start(si);
        return true;
    }

    public static void OpenGameFolder()
    {
        // Opens the install folder in the shell. Errors are ignored because this only answers a
        // click.
        try { Process.Start(new ProcessStartInfo(Dir) { UseShellExecute = true }); }
        catch { }
    }

    public static void OpenUrl(string url)
    {
        try { if (!String.IsNullOrEmpty(url)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    public static void OpenLog()
    {
        try { Process.Start(new ProcessStartInfo(Path.Combine(Dir, "pbr_launcher.log")) { UseShellExecute = true }); }
        catch { }
    }

    // ------------------------------------------------------------------ news
    // The site's news and release notes. The last copy is kept and shown
    // when the next check cannot get through.

    public class NewsItem
    {
        public string Date, Title, Summary, Body, ImageUrl, Url;
        public Image Picture;
    }

    /// <summary>
    /// LoadNews assigns a new list instead of changing this one, so the window never sees a list
    /// that is half filled.
    /// </summary>
    public static List<NewsItem> News = new List<NewsItem>();
    public static string NewsState = "Loading the news...";

    static string NewsDir { get { return Path.Combine(DataFolder, "news"); } }

    static void StartNews()
    {
        new System.Threading.Thread(LoadNews) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Fetches the feed and caches it. When the fetch fails it uses the last cached copy, and with
    /// neither, an empty object gives no items.
    /// </summary>
    static void LoadNews()
    {
        string json = null;
        string cache = Path.Combine(NewsDir, "news.json");
        try
        {
            json = GetText(NewsUrl);
            Directory.CreateDirectory(NewsDir);
            WriteAtomic(cache, json);
        }
        catch (Exception ex)
        {
            Log.WriteLine("news: " + ex.Message);
            try { json = File.ReadAllText(cache); } catch { }
        }

        List<NewsItem> got = new List<NewsItem>();
        try
        {
            Dictionary<string, object> d = Js.Deserialize<Dictionary<string, object>>(json ?? "{}");

            // the game's own releases first, then the site's items, three in all
            ArrayList rel = d.ContainsKey("releases") ? d["releases"] as ArrayList : null;
            // Releases with notes come first, turned into items whose headline is cut from the
            // notes. The item loop that follows adds titled items and stops when the list reaches
            // three. For example, one release with notes and four titled items give that release
            // and the first two items.
            if (rel != null) foreach (object o in rel)
            {
                Dictionary<string, object> r = o as Dictionary<string, object>;
                if (r == null || String.IsNullOrEmpty(Str(r, "notes"))) continue;
                string notes = Str(r, "notes").Trim();
                string ver = Str(r, "version") ?? "";
                got.Add(new NewsItem { Date = Str(r, "date"), Title = Headline(notes),
                    Summary = notes,
                    ImageUrl = Str(r, "image"),
                    Body = Title + " " + ver + "\r\n\r\n" + notes,
                    Url = SiteUrl + "#updates" });
                if (got.Count == 3) break;
            }

            ArrayList items = d.ContainsKey("items") ? d["items"] as ArrayList : null;
            if (items != null) foreach (object o in items)
            {
                Dictionary<string, object> r = o as Dictionary<string, object>;
                if (r == null) continue;
                NewsItem n = new NewsItem { Date = Str(r, "date"), Title = Str(r, "title"), Summary = Str(r, "summary"), Body = Str(r, "body"), ImageUrl = Str(r, "image"), Url = Str(r, "url") };
                if (!String.IsNullOrEmpty(n.Title)) got.Add(n);
                if (got.Count == 3) break;
            }
        }
        catch (Exception ex) { Log.WriteLine("news parse: " + ex.Message); }

        // Each item's own picture when it loads, otherwise the embedded news0.jpg, news1.jpg or
        // news2.jpg by position. The embedded one may also be missing, leaving null.
        for (int i = 0; i < got.Count; i++)                // the item's own picture, else a built-in one
            got[i].Picture = NewsPicture(got[i].ImageUrl) ?? Resource("news" + i + ".jpg");
        News = got;
        // A null NewsState means there are items to show. Otherwise the text explains the empty
        // panel.
        NewsState = got.Count > 0 ? null : "The news shows here when you're online.";
        if (Win != null) Win.Changed();
    }

    // a short headline from the release notes: their first phrase, cut to
    // at most 70 characters
    public static string Headline(string notes)
    {
        // Cuts at the first ':', '.' or ';' only when that lies between positions 4 and 70.
        // "Faster rockets: new fuel" gives "Faster rockets". "v2.1 adds parachutes" is not cut,
        // because the '.' sits at position 2.
        int cut = notes.IndexOfAny(new char[] { ':', '.', ';' });
        string s = (cut > 3 && cut <= 70) ? notes.Substring(0, cut) : notes;
        // A phrase over 70 characters keeps its first 70 and, when the last space in them lies
        // past position 30, is cut back to that space, then "..." is added.
        if (s.Length > 70)
        {
            s = s.Substring(0, 70);
            int sp = s.LastIndexOf(' ');               // do not end mid-word
            if (sp > 30) s = s.Substring(0, sp);
            s += "...";
        }
        return s.Trim();
    }

    // The item's picture, downloaded once into the news folder and loaded
    // from there afterwards.
    static Image NewsPicture(string url)
    {
        if (String.IsNullOrEmpty(url)) return null;
        string file;
        using (SHA256 h = SHA256.Create())
            file = Hex(h.ComputeHash(Encoding.UTF8.GetBytes(url))).Substring(0, 24) + ".img";
        string path = Path.Combine(NewsDir, file);
        try
        {
            if (!File.Exists(path))                        // downloaded once, then shown offline
            {
                Directory.CreateDirectory(NewsDir);
                using (WebResponse resp = Req(url).GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream f = File.Create(path + ".part")) s.CopyTo(f);
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".part", path);
            }
            // The bytes are copied into memory before the Bitmap is made, so the cached file is
            // not kept open.
            return new Bitmap(new MemoryStream(File.ReadAllBytes(path)));
        }
        catch (Exception ex)
        {
            Log.WriteLine("news picture " + url + ": " + ex.Message);
            return null;
        }
    }

    // --------------------------------------------------------------- world
    // `world` points at the shared world server; its state is checked every
    // minute.

    public static string WorldText = "World: checking...";
    public static bool WorldUp = false;     // true when the handshake answers 101

    static void StartWorldWatch()
    {
        // Checks immediately, then every 60 seconds, until the process ends. Being a background
        // thread, it does not keep the process alive.
        var t = new System.Threading.Thread(delegate() {
            while (true)
            {
                string text;
                bool up = WorldHandshake(World, out text);
                WorldUp = up;
                WorldText = text;
                if (Win != null) Win.Changed();
                System.Threading.Thread.Sleep(60000);
            }
        });
        t.IsBackground = true;
        t.Start();
    }

    /// <summary>
    /// Connects with an 8-second limit, opens TLS for the host and sends a WebSocket upgrade
    /// request. Only a status line containing " 101 " counts as online. Any other answer means
    /// offline, and any exception means unreachable. The connection is dropped right after the
    /// status is read.
    /// </summary>
    static bool WorldHandshake(string address, out string text)
    {
        // A real WebSocket handshake, not just a TCP connect.
        text = "World: not set";
        if (String.IsNullOrEmpty(address) || !address.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            Uri u = new Uri(address);
            using (TcpClient c = new TcpClient())
            {
                // Falls back to 443 when the URI yields no port of its own.
                IAsyncResult r = c.BeginConnect(u.Host, u.Port > 0 ? u.Port : 443, null, null);
                if (!r.AsyncWaitHandle.WaitOne(8000)) { text = "World: can't reach it"; return false; }
                c.EndConnect(r);
                using (SslStream ss = new SslStream(c.GetStream()))
                {
                    ss.ReadTimeout = 8000; ss.WriteTimeout = 8000;
                    ss.AuthenticateAsClient(u.Host);
                    string req = "GET " + u.AbsolutePath + " HTTP/1.1\r\nHost: " + u.Host + "\r\n"
                        + "Connection: Upgrade\r\nUpgrade: websocket\r\nSec-WebSocket-Version: 13\r\n"
                        + "Sec-WebSocket-Key: " + Convert.ToBase64String(RandomBytes(16)) + "\r\nUser-Agent: pbr-launcher/" + LauncherVersion + "\r\n\r\n";
                    byte[] b = Encoding.ASCII.GetBytes(req);
                    ss.Write(b, 0, b.Length);
                    byte[] resp = new byte[256];
                    int n = ss.Read(resp, 0, resp.Length);
                    // Only the first response line is looked at, so "HTTP/1.1 101 Switching
                    // Protocols" counts as online and "HTTP/1.1 503 Service Unavailable" as
                    // offline.
                    string status = Encoding.ASCII.GetString(resp, 0, n).Split(new char[] { '\n' })[0];
                    if (status.Contains(" 101 ")) { text = "World online"; return true; }
                    text = "World offline (restarting or down)"; return false;
                }
            }
        }
        catch (Exception) { text = "World: can't reach it"; return false; }
    }

    // -------------------------------------------------------------- helpers

    // an embedded picture, null if it is not there
    public static Image Resource(string name)
    {
        try
        {
            // Names must match the embedded resource exactly. The bytes are copied before the
            // Bitmap is made, so the stream can be closed while the picture is still in use.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                return s == null ? null : new Bitmap(new MemoryStream(ReadAll(s)));
        }
        catch { return null; }
    }
    static byte[] ReadAll(Stream s) { MemoryStream m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }

    public static string GameVersionText
    {
        // What the window shows: the version made ready, else what the state file names, else a
        // not-installed text.
        get { return ReadyVersion ?? InstalledVersion ?? "not installed yet"; }
    }

    /// <summary>
    /// The limit is raised because the serializer's default length limit would refuse a long
    /// release manifest.
    /// </summary>
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

    /// <summary>
    /// Null for a null map, a missing key or a value that is not a string, so a numeric "size": 5
    /// reads as null.
    /// </summary>
    static string Str(Dictionary<string, object> d, string k)
    { object v; if (d == null || !d.TryGetValue(k, out v)) return null; return v as string; }

    /// <summary>
    /// Backslashes become '/'. Paths starting with '/', a first segment with ':', or any empty or
    /// ".." segment throw. "bin\game.exe" becomes "bin/game.exe", while "../x", "C:/x" and "a//b"
    /// are rejected.
    /// </summary>
    static string SafeRel(string rel)
    {
        rel = rel.Replace('\\', '/');
        string[] parts = rel.Split('/');
        if (rel.StartsWith("/") || parts[0].Contains(":"))
            throw new Exception("unsafe path: " + rel);
        foreach (string p in parts)
            if (p == "" || p == "..") throw new Exception("unsafe path: " + rel);
        return rel;
    }

    static string Full(string rel)
    {
        return Path.Combine(Dir, rel.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// The text goes to a .tmp file first and then replaces the target by delete and move. The
    /// target never holds half-written text.
    /// </summary>
    static void WriteAtomic(string path, string text)
    {
        File.WriteAllText(path + ".tmp", text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Delete(path);
        File.Move(path + ".tmp", path);
    }

    /// <summary>
    /// Every HTTP call shares these settings. Caching is off so each check sees the service's
    /// current manifest.
    /// </summary>
    static HttpWebRequest Req(string url)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        r.UserAgent = "pbr-launcher/" + LauncherVersion;
        r.Timeout = 30000;
        r.ReadWriteTimeout = 60000;
        r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        return r;
    }

    // file: reads a file on this machine, for testing.
    static string GetText(string url)
    {
        // file: URLs are read from disk, which lets manifests be tested without a server.
        if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return File.ReadAllText(new Uri(url).LocalPath, Encoding.UTF8);
        using (WebResponse resp = Req(url).GetResponse())
        using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return rd.ReadToEnd();
    }

    /// <summary>
    /// The status is returned instead of thrown: a WebException with a response is read like a
    /// success. One without a response, such as a failed connection, is rethrown, and callers treat
    /// that as offline.
    /// </summary>
    static string Post(string url, string json, string bearer, out int status)
    {
        // apikey header plus a bearer token: the player's, or the public key.
        HttpWebRequest r = Req(url);
        r.Method = "POST";
        r.ContentType = "application/json";
        if (!String.IsNullOrEmpty(ApiKey)) r.Headers["apikey"] = ApiKey;
        // The bearer is the player's token when given, else the public key, else empty.
        r.Headers["Authorization"] = "Bearer " + (bearer ?? ApiKey ?? "");
        byte[] data = Encoding.UTF8.GetBytes(json);
        r.ContentLength = data.Length;
        using (Stream st = r.GetRequestStream()) st.Write(data, 0, data.Length);
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)r.GetResponse(); }
        catch (WebException ex)
        {
            if (ex.Response == null) throw;
            resp = (HttpWebResponse)ex.Response;
        }
        using (resp)
        using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        { status = (int)resp.StatusCode; return rd.ReadToEnd(); }
    }

    /// <summary>
    /// Streams into dest while hashing, reporting progress at most every 200 ms and once at the
    /// end. The digest must be lowercase hex, since it is compared with Hex's output. A failed
    /// attempt waits 1, 2, then 3 seconds before giving up.
    /// </summary>
    static void Download(string url, string digest, string dest, Action<long> progress)
    {
        // up to three tries; the file must match its sha256
        Exception last = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (WebResponse resp = Req(url).GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream f = File.Create(dest))
                {
                    byte[] b = new byte[1 << 20];
                    int n; long total = 0; int lastTick = Environment.TickCount;
                    while ((n = s.Read(b, 0, b.Length)) > 0)
                    {
                        sha.TransformBlock(b, 0, n, null, 0);
                        f.Write(b, 0, n); total += n;
                        if (Environment.TickCount - lastTick > 200)
                        { progress(total); lastTick = Environment.TickCount; }
                    }
                    sha.TransformFinalBlock(b, 0, 0);
                    if (Hex(sha.Hash) != digest) throw new IOException("hash mismatch");
                    progress(total);
                    return;
                }
            }
            catch (Exception ex) { last = ex; System.Threading.Thread.Sleep(1000 * (attempt + 1)); }
        }
        // Only the first 12 characters of the digest go into the message.
        throw new IOException("download failed for " + digest.Substring(0, 12) + ": " + (last != null ? last.Message : "?"));
    }

    static string Sha(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream f = File.OpenRead(path))
            return Hex(sha.ComputeHash(f));
    }

    /// <summary>
    /// Two lowercase digits per byte, so a SHA-256 gives 64 characters, the length SelfUpdate
    /// requires.
    /// </summary>
    static string Hex(byte[] b)
    {
        StringBuilder sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Deletes recursively. Errors are ignored, so a locked stage or cache folder stays behind
    /// without failing the run.
    /// </summary>
    static void TryDeleteDir(string d)
    { try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { } }

    // -------------------------------------------------------------- release

    class Release
    {
        public string Version, Exe, Notes;
        /// <summary>
        /// In direct mode a link on the server. In account mode a lookup in the reply's blobs map
        /// that throws when a digest has no link.
        /// </summary>
        public Func<string, string> UrlFor;               // digest to link
        public Dictionary<string, KeyValuePair<string, long>> Files
            = new Dictionary<string, KeyValuePair<string, long>>();   // rel -> sha,size
    }

    // ------------------------------------------------------------ preferences

    public static class Prefs
    {
        static string FilePath { get { return Path.Combine(DataFolder, "launcher_prefs.json"); } }

        public static bool CloseOnPlay = true;
        public static bool Online = true;

        /// <summary>
        /// A missing or unreadable file keeps the defaults. Only close_on_play is read; Online is
        /// set back to true even though Save writes it.
        /// </summary>
        public static void Load()
        {
            try
            {
                Dictionary<string, object> d = Js.Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath));
                if (d.ContainsKey("close_on_play")) CloseOnPlay = Convert.ToBoolean(d["close_on_play"]);
                Online = true;          // the shared world is always on
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(DataFolder);
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["close_on_play"] = CloseOnPlay;
                d["online"] = Online;
                WriteAtomic(FilePath, Js.Serialize(d));
            }
            catch { }
        }
    }

    // ----------------------------------------------------- launcher update

    // Where the launcher lives: --launcherhome, or the installed copy's folder.
    static string LauncherHome;
    /// <summary>
    /// The fixed place of the installed launcher copy. InstallSelf copies to it, and Launch passes
    /// it to the game.
    /// </summary>
    public static string InstalledLauncher
    {
        get { return Path.Combine(DataFolder, "Launcher", "PBR Launcher.exe"); }
    }
    /// <summary>
    /// SelfUpdate replaces the executable here, which may not be the one that is running when
    /// --launcherhome points elsewhere.
    /// </summary>
    static string HomeDir
    {
        get { return LauncherHome ?? Path.GetDirectoryName(InstalledLauncher); }
    }
    static string HomeExe { get { return Path.Combine(HomeDir, "PBR Launcher.exe"); } }

    /// <summary>
    /// True only when both parse and the remote is strictly higher. Newer("2.10", "2.2") is true
    /// because parts compare as numbers. Newer("3", "2.2") pads to "3.0.0.0" and is true, and
    /// Newer("2.2.0.0", "2.2") is false. A null or unparsable remote gives false.
    /// </summary>
    public static bool Newer(string remote, string ours)
    {
        Version a, b;
        return Version.TryParse(PadVersion(remote), out a)
            && Version.TryParse(PadVersion(ours), out b) && a > b;
    }

    // System.Version counts a missing part as lower than 0, so every version is padded to four
    // parts: "3" becomes "3.0.0.0" and "2.2" "2.2.0.0".
    static string PadVersion(string v)
    {
        v = (v ?? "").Trim();
        while (v.Split('.').Length < 4) v += ".0";
        return v;
    }

    /// <summary>
    /// Arguments with a space, quote or tab are quoted and inner quotes escaped. "C:\My Games"
    /// becomes "C:\My Games" in quotes, while "--quiet" passes unchanged.
    /// </summary>
    static string JoinArgs(IEnumerable<string> args)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string a in args)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(a.IndexOfAny(new char[] { ' ', '"', '\t' }) < 0
                ? a : "\"" + a.Replace("\"", "\\\"") + "\"");
        }
        return sb.ToString();
    }

    // Anything a previous update left behind. The running copy cannot be
    // removed while it runs, so this runs before anything else.
    static void CleanOld()
    {
        try
        {
            // Matches both "PBR Launcher.exe.old" and the numbered names SelfUpdate falls back to.
            // A missing home folder throws inside the outer try and is ignored.
            foreach (string f in Directory.GetFiles(HomeDir, "PBR Launcher.exe.old*"))
                try { File.Delete(f); } catch { }
        }
        catch { }
    }

    // True when this run replaced itself with a newer copy that is running.
    static bool SelfUpdate()
    {
        // Never runs in quiet or prefetch runs. With --selfupdate it runs even for --noinstall,
        // --dir and --server runs.
        if (Quiet || Prefetch) return false;
        if (!SelfUpdateArg && (NoInstall || DirFromArg || ServerFromArg)) return false;
        CleanOld();

        Dictionary<string, object> m;
        try
        {
            // An unreachable manifest is logged and the update pass goes ahead on this copy.
            m = Js.Deserialize<Dictionary<string, object>>(GetText(LauncherManifest));
        }
        catch (Exception ex)
        {
            Log.WriteLine("launcher update check: " + ex.Message);
            return false;
        }

        string ver = Str(m, "version"), url = Str(m, "url"), sha = (Str(m, "sha256") ?? "").Trim().ToLowerInvariant();
        long bytes = -1;
        try { if (m != null && m.ContainsKey("bytes")) bytes = Convert.ToInt64(m["bytes"]); } catch { }
        // A missing version fails to parse, so no update happens.
        if (!Newer(ver, LauncherVersion)) return false;

        // Example: 2.2 updates to 2.3 and starts it with "--selfupdated 2.2". If 2.3 is then
        // offered 2.4, it logs and stays instead of updating twice in one start.
        if (SelfUpdatedFrom != null)
        {
            // Just updated, and still offered a newer one: do not loop.
            Log.WriteLine("launcher update: " + ver + " still offered right after updating from "
                + SelfUpdatedFrom + "; not again this run");
            return false;
        }

        // The manifest only points at a release exe, and the update only
        // applies once the download matches its sha256 and byte count. A
        // local file is accepted only from a local manifest, for testing.
        bool localManifest = LauncherManifest.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
        bool https = url != null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        bool local = localManifest && url != null && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
        // A 64-character digest is required, the length of SHA-256 in hex.
        if ((!https && !local) || sha.Length != 64)
        {
            Log.WriteLine("launcher update: launcher.json for " + ver
                + " has no https url or sha256; ignored");
            return false;
        }

        string current = HomeExe, newExe = current + ".new"; string old = null;
        try
        {
            Directory.CreateDirectory(HomeDir);
            Say("Updating the launcher to " + ver + "...", -1);
            // A local file is copied without a hash check during the copy; the size and hash
            // checks below still apply.
            if (local) File.Copy(new Uri(url).LocalPath, newExe, true);
            else Download(url, sha, newExe, delegate(long b) { });

            long got = new FileInfo(newExe).Length;
            // The size is checked only when the manifest gives a positive byte count.
            if (bytes > 0 && got != bytes)
                throw new IOException("size " + got + ", launcher.json says " + bytes);

            // Hashed again on disk after the download's own check, which also covers the local
            // copy.
            if (Sha(newExe) != sha) throw new IOException("SHA-256 does not match launcher.json");

            if (File.Exists(current))
            {
                // The running copy cannot be replaced but it can be moved.
                // If an old copy is still in the way, a numbered name is used;
                // CleanOld on the next start removes it.
                old = current + ".old";
                // When a leftover .old cannot be deleted, a name with the current ticks is used
                // instead, and CleanOld removes it on a later start.
                try { if (File.Exists(old)) File.Delete(old); }
                catch { old = current + ".old" + DateTime.Now.Ticks; }
                File.Move(current, old);
            }
            // From here the new executable is in place. The old one stays beside it as .old until
            // CleanOld runs.
            File.Move(newExe, current);
        }
        catch (Exception ex)
        {
            Log.WriteLine("launcher update to " + ver + " failed: " + ex.Message + "; staying on " + LauncherVersion);
            // put the old launcher back if the swap had started
            try { if (!File.Exists(current) && old != null && File.Exists(old)) File.Move(old, current); } catch { }
            try { File.Delete(newExe); } catch { }
            Say("Checking for updates...", -1);
            return false;     // carry on with the copy that is on disk
        }

        Log.WriteLine("launcher updated " + LauncherVersion + " -> " + ver + "; starting it");
        // The new copy gets this run's arguments plus --selfupdated and this version, so it
        // appends to the log and does not update again this start.
        List<string> relaunch = new List<string>(Args);
        relaunch.Add("--selfupdated");          // if it offers the same again,
        relaunch.Add(LauncherVersion);          // this copy does not re-offer
        ProcessStartInfo next = new ProcessStartInfo(current, JoinArgs(relaunch));
        next.UseShellExecute = false;
        next.WorkingDirectory = HomeDir;
        Process.Start(next);
        return true;            // close this one; the new copy takes over
    }

    // The launcher's own icon, for the title bar.
    public static Icon AppIcon()
    {
        // Taken from the running executable, so the title bar shows the icon built into it. A
        // failure yields null.
        try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch (Exception) { return null; }
    }

    static void Ready(string exe, string version, bool offline)
    {
        // InstalledVersion follows what is now playable, including the offline fallback.
        ReadyExe = exe; ReadyVersion = version; InstalledVersion = version;
        // Quiet runs start the game at once, skipping the window logic below.
        if (Quiet) { Launch(exe, version); return; }
        if (String.IsNullOrEmpty(exe))
        {
            Fail(offline ? "Can't reach the update service, and the game isn't installed yet. Check your connection and try again."
                         : "The update has no game to start.");
            return;
        }
        Progress = 1;
        SetPhase(offline ? Phase.Offline : Phase.Ready);
        if (!offline) Say(Title + " " + version + " is ready", 1);
        // Happens only once: AutoPlay is cleared first, and Go is queued onto the UI thread so the
        // window state changes there.
        if (AutoPlay)           // started to play: go straight on
        {
            AutoPlay = false;
            Win.BeginInvoke((MethodInvoker)(() => Go()));
            return;
        }
        // With --chooser the chooser opens on every ready pass, since this flag is never cleared.
        if (ShowChooserWhenReady)
            Win.BeginInvoke((MethodInvoker)(() => Win.ShowChooser(true)));
    }

    /// <summary>
    /// The whole update pass. It reads the state file, gets a release, checks files when the
    /// versions differ or a verify was asked for, and downloads the changed ones into a stage
    /// folder. It moves them into place only after all are verified, removes files the release
    /// dropped, then writes the state file last. An interrupted update leaves the old state, so the
    /// next pass checks the files again.
    /// </summary>
    static void Run()
    {
        string state = Path.Combine(Dir, StateName);
        Dictionary<string, object> st = null;
        // A missing state file leaves installed and exe null, which reads as a fresh install.
        try { st = Js.Deserialize<Dictionary<string, object>>(File.ReadAllText(state)); }
        catch { }
        string installed = Str(st, "version");
        string exe = Str(st, "exe");
        InstalledVersion = installed;

        bool account = !String.IsNullOrEmpty(AuthUrl);
        if (!account && String.IsNullOrEmpty(Server)) { Fail("launcher.ini names no server."); return; }

        Release rel;
        try
        {
            if (account)
            {
                Dictionary<string, object> session = SignedIn();
                // SignedIn has already set the phase and message, or made the installed game
                // ready, so there is nothing more to do.
                if (session == null) return;
                Say("Checking for updates...", -1);
                rel = FetchAccountRelease(Str(session, "access_token"));   // SignedIn refreshed it if it had to
            }
            else
            {
                Say("Checking for updates...", -1);
                rel = FetchDirectRelease();
            }
        }
        catch (OfflineException ex)
        {
            Say("Update check failed: can't reach the update service (" + ex.Message + "). You can play the installed version.", -1);
            // A prefetch that could not reach the service exits with 1, since nothing was cached.
            if (Prefetch) { Exit = 1; return; }   // nothing was downloaded: say so
            Exit = 0; Ready(exe, installed, true); return;
        }
        catch (Exception ex) { Fail("Bad update data: " + ex.Message); return; }

        // Same version and no verify: no file is checked, and the release's exe is made ready at
        // once.
        if (installed == rel.Version && !Verify)
        {
            Say("Up to date (" + rel.Version + ").", 1);
            if (!Prefetch) Ready(rel.Exe, rel.Version, false);
            return;
        }

        SetPhase(Phase.Updating);
        Say(Verify ? "Verifying your game files..." : "Checking installed files...", 0);
        List<string> todo = new List<string>();
        long total = 0;
        int done = 0;

        foreach (KeyValuePair<string, KeyValuePair<string, long>> file in rel.Files)
        {
            string p = Full(file.Key);
            done++;
            // In the window the message updates every 20 files, so for 1000 files at 20, 40, and
            // so on, with fractions 0.02, 0.04 and onward.
            if (Verify && Win != null && done % 20 == 0)
                Say("Verifying your game files... " + done + " of " + rel.Files.Count,
                    (double)done / rel.Files.Count);
            // The size is compared before hashing, so a file of the wrong length is queued without
            // reading it.
            if (File.Exists(p) && new FileInfo(p).Length == file.Value.Value &&
                Sha(p) == file.Value.Key)
                continue;
            todo.Add(file.Key);
            total += file.Value.Value;
        }

        if (Prefetch) { PrefetchBlobs(rel, todo); return; }

        // Reached only with Verify on and nothing to fetch. When the versions differ but every
        // file already matches, the pass goes on, stages nothing and just writes the new state
        // file.
        if (todo.Count == 0 && installed == rel.Version)
        {
            Say("Every file checked: your game is whole (" + rel.Version + ").", 1);
            Ready(rel.Exe, rel.Version, false);
            return;
        }

        Say(String.Format("Updating to {0}: {1} of {2} files, {3:0.0} MB",
                          rel.Version, todo.Count, rel.Files.Count, total / 1e6), 0);

        // The stage folder is named by process id, so two launchers on one install folder do not
        // share parts.
        string stage = Path.Combine(Dir, ".pbr_stage_" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(stage);
        try
        {
            long before = 0;
            var placed = new List<KeyValuePair<string, string>>();
            Stopwatch clock = Stopwatch.StartNew();
            for (int i = 0; i < todo.Count; i++)
            {
                string name = todo[i];
                KeyValuePair<string, long> f = rel.Files[name];
                string part = Path.Combine(stage, i + ".part");
                // A verified blob in the prefetch cache is copied instead of downloaded, and no
                // progress is reported for it.
                if (!FromCache(f.Key, part))
                    Download(rel.UrlFor(f.Key), f.Key, part, delegate(long n) {
                        long b = before + n;
                        // The speed counts bytes since the clock started, with elapsed time held
                        // at 0.5 s or more. For example 30 MB after 10 s is 3 MB/s, and with 90 MB
                        // in all the 60 MB left show as "about 20 s left".
                        double speed = b / Math.Max(0.5, clock.Elapsed.TotalSeconds);
                        string left = (speed > 1 && total > b) ? ", about " + Span((total - b) / speed) + " left" : "";
                        Say(String.Format("Downloading {0:0.0} of {1:0.0} MB ({2:0.0} MB/s{3})",
                                          b / 1e6, total / 1e6, speed / 1e6, left),
                            total > 0 ? (double)b / total : 1);
                    });
                before += f.Value;
                placed.Add(new KeyValuePair<string, string>(part, Full(name)));
            }

            // Nothing in the game folder changes until every part has downloaded and matched its
            // hash. Then each part replaces its file.
            Say("Installing...", 1);
            foreach (KeyValuePair<string, string> op in placed)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(op.Value));
                if (File.Exists(op.Value)) File.Delete(op.Value);
                File.Move(op.Key, op.Value);
            }
        }
        catch (Exception ex)
        {
            // The stage is removed. When a game exe was already installed the player can still
            // play it, with Exit 2; otherwise the pass fails.
            TryDeleteDir(stage);
            if (exe != null)
            {
                Say("Update failed (" + ex.Message + "). You can play the installed version.", -1);
                Exit = 2; Ready(exe, installed, true); return;
            }
            Fail("Download failed: " + ex.Message); return;
        }
        TryDeleteDir(stage);
        // The prefetch cache is removed after a successful install, so blobs are not kept beyond
        // the update that used them.
        TryDeleteDir(CacheDir);

        // Files listed in the old state but absent from the new release are deleted. Each path
        // passes SafeRel again, and failures are ignored, so "data/old.pak" left out of a release
        // is removed.
        if (st != null && st.ContainsKey("files") && st["files"] is ArrayList)
            foreach (object o in (ArrayList)st["files"])
            {
                string s = o as string;
                if (s != null && !rel.Files.ContainsKey(s))
                    try { File.Delete(Full(SafeRel(s))); } catch { }
            }

        List<string> names = new List<string>(rel.Files.Keys);
        // Sorted ordinally, so the saved list does not depend on the order of the manifest's map.
        names.Sort(StringComparer.Ordinal);
        Dictionary<string, object> saved = new Dictionary<string, object>();
        saved["version"] = rel.Version; saved["files"] = names; saved["exe"] = rel.Exe;
        WriteAtomic(state, Js.Serialize(saved));
        Say("Now on " + rel.Version + ".", 1);
        Ready(rel.Exe, rel.Version, false);
    }

    /// <summary>
    /// Rounds up below an hour: 45.2 gives "46 s" and 125 gives "3 min". From an hour up it shows
    /// whole hours and minutes, so 3725 gives "1h 02m".
    /// </summary>
    static string Span(double seconds)
    {
        if (seconds < 60) return ((int)Math.Ceiling(seconds)) + " s";
        if (seconds < 3600) return ((int)Math.Ceiling(seconds / 60)) + " min";
        return ((int)(seconds / 3600)) + "h " + ((int)((seconds % 3600) / 60)).ToString("00") + "m";
    }

    // ---- prefetch: fill a folder's blob cache without touching the game ---

    static string CacheDir { get { return Path.Combine(Dir, ".pbr_cache"); } }

    // Downloads and verifies every blob missing from the folder's cache,
    // named by its sha256, without installing anything or writing the state
    // file. The next update copies from here instead of downloading again.
    static void PrefetchBlobs(Release rel, List<string> todo)
    {
        Directory.CreateDirectory(CacheDir);
        int got = 0;
        try
        {
            foreach (string name in todo)
            {
                KeyValuePair<string, long> f = rel.Files[name];
                string path = Path.Combine(CacheDir, f.Key);
                // A cached blob is re-hashed and kept when it matches. Only missing or corrupt
                // blobs are downloaded.
                if (File.Exists(path) && Sha(path) == f.Key) continue;
                Download(rel.UrlFor(f.Key), f.Key, path + ".part", delegate(long x) { });
                if (File.Exists(path)) File.Delete(path);
                // Moved into place only after Download verified the hash, so the cache never holds
                // a partial blob under its digest name.
                File.Move(path + ".part", path);
                got++;
            }
        }
        catch (Exception ex)
        {
            // The first failure stops the prefetch with Exit 1. Blobs already cached stay for the
            // next run.
            Exit = 1;
            Say("Prefetch failed: " + ex.Message, -1);
            return;
        }
        // For example "Prefetched 1.4 for game (3 new files, 5 needed)." when two of five needed
        // blobs were already cached.
        Say(String.Format("Prefetched {0} for {1} ({2} new files, {3} needed).",
                          rel.Version, Path.GetFileName(Dir), got, todo.Count), 1);
    }

    // Copies a verified cached blob with this digest to dest; false if the
    // cache has none.
    static bool FromCache(string sha, string dest)
    {
        try
        {
            string src = Path.Combine(CacheDir, sha);
            // The cached blob is hashed again on every use, so a damaged cache file leads to a
            // normal download. Any error also returns false.
            if (!File.Exists(src) || Sha(src) != sha) return false;
            File.Copy(src, dest, true);
            return true;
        }
        catch (Exception) { return false; }
    }
}
