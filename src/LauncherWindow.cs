/*
 * Builds and runs the launcher's frameless main window: two pre-painted background bitmaps, a home
 * view (play button, status lines, news cards, footer links) and a mode chooser that shares the
 * same panel area. Every child goes through Add, which records it in the live list for repainting
 * and, by its y position, in the home list; chooser controls are moved out of home into the
 * chooser list, and ShowChooser flips the two sets' visibility. State comes from PbrLauncher: a
 * 250 ms timer and Changed both invalidate all live controls so they redraw against it.
 * OnPaintBackground picks the bitmap to match whichever view is showing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// The whole window, painted by us, dark navy with orange and gold. Frameless,
// draggable from the top, and all of it inside one 1120x690 canvas.
internal sealed class LauncherWindow : Form {
	private const int W = 1120, H = 690, TitleH = 38;
	/// <summary>
	/// The rounded game panel, x 24..1096 and y 404..652; its Y also sets the top of the band that
	/// Add treats as the home view.
	/// </summary>
	private static readonly Rectangle PanelRect = new Rectangle(24, 404, W - 48, 248);

	[DllImport("user32.dll")] private static extern bool ReleaseCapture();
	[DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);

	private Bitmap background, chooserBackground;
	private readonly Image keyArt = PbrLauncher.Resource("keyart.jpg");
	private readonly Image crest = PbrLauncher.Resource("crest.png");
	private readonly Image crestSmall = PbrLauncher.Resource("crest_small.png");

	private readonly PlayButton play = new PlayButton();
	private readonly PanelButton check = new PanelButton("Check for updates");
	private readonly PanelButton discord = new PanelButton("Join the Discord");
	/// <summary>
	/// Every control placed through Add, in either view; it is the set the timer and Changed
	/// invalidate.
	/// </summary>
	private readonly List<Control> live = new List<Control>();
	private readonly ContextMenuStrip settings = new ContextMenuStrip();

	public LauncherWindow() {
		PbrLauncher.Prefs.Load();
		Text = "Project Backyard: Rockets";
		Icon = PbrLauncher.AppIcon();
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(W, H);
		BackColor = Theme.Night;
		DoubleBuffered = true;
		KeyPreview = true;

		// Both bitmaps are painted once here and differ only in the divider lines, so switching
		// views costs no repaint work.
		background = PaintBackground(true);
		chooserBackground = PaintBackground(false);

		Add(play, 48, 428, 376, 88);
		play.Click += delegate { PbrLauncher.Play(); };
		// Status under PLAY.
		TextLine status = new TextLine(() => PbrLauncher.StatusText) {
			Centre = true, Pt = 9.0f,
			Colour = () => PbrLauncher.Now == PbrLauncher.Phase.Failed ? Theme.Bad : PbrLauncher.Now == PbrLauncher.Phase.Offline ? Theme.Warn : Theme.Cream
		};
		Add(status, 40, 520, 392, 22);

		// The control rail under the status.
		Add(check, 48, 548, 184, 40);
		// false here and true for the repair link are the only difference between an update check
		// and a file verify.
		check.Click += delegate { PbrLauncher.StartRun(false); };
		Add(discord, 240, 548, 184, 40);
		discord.Click += delegate { PbrLauncher.OpenUrl("https://discord.gg/example"); };

		// Falls through to "Checking" for any phase not named; the dot is red only for Failed,
		// green only for Ready, and amber for every other phase, Offline included.
		TextLine state = new TextLine(() => PbrLauncher.Now == PbrLauncher.Phase.Ready ? "Up to date"
				: PbrLauncher.Now == PbrLauncher.Phase.Offline ? "Offline: installed version"
				: PbrLauncher.Now == PbrLauncher.Phase.Updating ? "Updating"
				: PbrLauncher.Now == PbrLauncher.Phase.SignIn ? "Signed out"
				: PbrLauncher.Now == PbrLauncher.Phase.Failed ? "Needs attention" : "Checking") {
			Dot = () => PbrLauncher.Now == PbrLauncher.Phase.Failed ? Theme.Bad
				: PbrLauncher.Now == PbrLauncher.Phase.Ready ? Theme.Good : Theme.Warn
		};
		Add(state, 48, 598, 184, 22);
		TextLine world = new TextLine(() => PbrLauncher.WorldText) {
			Dot = () => PbrLauncher.WorldUp ? Theme.Good : Theme.Muted
		};
		Add(world, 240, 598, 190, 22);

		// Game-files repair link.
		TextLine repair = new TextLine(() => "Verify game files") {
			Link = true, Colour = () => Theme.Gold, Cursor = Cursors.Hand, Pt = 9.0f
		};
		repair.Click += delegate { PbrLauncher.StartRun(true); };
		Add(repair, 50, 622, 130, 20);

		TextLine news = new TextLine(() => "LATEST NEWS") { Colour = () => Theme.Gold, Bold = true, Pt = 10.0f };
		Add(news, 476, 414, 160, 24);
		TextLine all = new TextLine(() => "More news on Discord") {
			Link = true, Colour = () => Theme.Gold, Cursor = Cursors.Hand, Pt = 9.0f
		};
		Add(all, 936, 414, 140, 24);
		all.Click += delegate { PbrLauncher.OpenUrl("https://discord.gg/example"); };

		// Three cards at x 476, 680 and 884, each 192 wide with a 12-pixel gap.
		for (int i = 0; i < 3; i++) Add(new NewsCard(i), 476 + i * 204, 444, 192, 196);

		// Bottom row: builds, account and the website.
		TextLine builds = new TextLine(() => "Launcher " + PbrLauncher.LauncherVersion + "    Game " + PbrLauncher.GameVersionText) {
			Colour = () => Theme.Muted, Pt = 8.5f
		};
		Add(builds, 28, 660, 420, 22);

		TextLine who = new TextLine(() => PbrLauncher.Account != null ? ("Signed in as " + PbrLauncher.Account) : "Not signed in") {
			Colour = () => Theme.Muted, Pt = 8.5f
		};
		Add(who, 620, 660, 250, 22);

		TextLine signInOut = new TextLine(() => PbrLauncher.Account != null ? "Sign out" : "Sign in") {
			Link = true, Colour = () => Theme.Gold, Cursor = Cursors.Hand, Pt = 8.5f
		};
		// With an account the link signs out; without one it starts the same run as the update
		// check.
		signInOut.Click += delegate {
			if (PbrLauncher.Account != null) PbrLauncher.SignOutNow();
			else PbrLauncher.StartRun(false);
		};
		Add(signInOut, 874, 660, 60, 22);

		TextLine site = new TextLine(() => "studio.example") {
			Link = true, Colour = () => Theme.Gold, Cursor = Cursors.Hand, Pt = 8.5f
		};
		site.Click += delegate { PbrLauncher.OpenUrl("https://studio.example/ProjectBackyardRockets/"); };
		Add(site, 954, 660, 140, 22);

		GlyphButton close = new GlyphButton('x');
		Add(close, W - 46, 0, 46, TitleH);
		close.Click += delegate { Close(); };
		GlyphButton min = new GlyphButton('m');
		Add(min, W - 92, 0, 46, TitleH);
		min.Click += delegate { WindowState = FormWindowState.Minimized; };
		GlyphButton gear = new GlyphButton('g');
		Add(gear, W - 138, 0, 46, TitleH);
		// The menu opens under the gear, offset by TitleH so it starts below the title bar.
		gear.Click += delegate { settings.Show(gear, new Point(0, TitleH)); };

		BuildSettings();

		// Must run after every home control is added and before any key press, because OnKeyDown
		// reads chooser[0] without checking the list is empty.
		BuildChooser();

		Timer pulse = new Timer { Interval = 250 };
		pulse.Tick += delegate {
			// The update-check button is disabled while the launcher is busy; it re-enables on the
			// next tick after Busy clears.
			check.Enabled = !PbrLauncher.Busy;
			foreach (Control c in live) c.Invalidate();
		};
		pulse.Start();
	}

	/// <summary>
	/// Controls hidden while the chooser shows.
	/// </summary>
	private readonly List<Control> home = new List<Control>();
	private readonly List<Control> chooser = new List<Control>();

	/// <summary>
	/// Placement, the Controls collection, the live list and the home list are all kept in step
	/// here, so every child should be added this way.
	/// </summary>
	private void Add(Control c, int x, int y, int w, int h) {
		c.SetBounds(x, y, w, h); Controls.Add(c); live.Add(c);
		// Home on top of the background: the game panel and the control rail.
		if (y >= PanelRect.Y && y < 650) home.Add(c);
	}

	private void BuildSettings() {
		settings.ShowImageMargin = false; settings.ShowCheckMargin = true;
		settings.BackColor = Theme.Panel; settings.ForeColor = Theme.Cream;
		settings.Renderer = new ToolStripProfessionalRenderer(new DarkColours());
		settings.Font = new Font("Segoe UI", 10);

		ToolStripMenuItem closeOnPlay = new ToolStripMenuItem("Close the launcher when the game starts") {
			Checked = PbrLauncher.Prefs.CloseOnPlay, ForeColor = Theme.Cream
		};
		// The preference is flipped first, the tick mark copies it, and it is saved immediately,
		// so there is no separate save step.
		closeOnPlay.Click += delegate {
			PbrLauncher.Prefs.CloseOnPlay = !PbrLauncher.Prefs.CloseOnPlay;
			closeOnPlay.Checked = PbrLauncher.Prefs.CloseOnPlay;
			PbrLauncher.Prefs.Save();
		};
		settings.Items.Add(closeOnPlay);
		settings.Items.Add(new ToolStripSeparator());
		Item("Check for updates", delegate { PbrLauncher.StartRun(false); });
		Item("Verify game files", delegate { PbrLauncher.StartRun(true); });
		Item("Open the game folder", PbrLauncher.OpenGameFolder);
		Item("Show the launcher log", PbrLauncher.OpenLog);
		settings.Items.Add(new ToolStripSeparator());
		Item("Report a problem (Discord)", delegate { PbrLauncher.OpenUrl("https://discord.gg/example"); });
		Item("Sign out", PbrLauncher.SignOutNow);
	}

	private void Item(string text, Action act) {
		ToolStripMenuItem m = new ToolStripMenuItem(text) { ForeColor = Theme.Cream };
		m.Click += delegate { act(); };
		settings.Items.Add(m);
	}

	/// <summary>
	/// Safe to call from any thread: the repaint is posted to the UI thread with BeginInvoke, calls
	/// before the handle exists or after disposal return at once, and an exception from posting is
	/// swallowed.
	/// </summary>
	public void Changed() {
		if (!IsHandleCreated || IsDisposed) return;
		try {
			BeginInvoke(new MethodInvoker(delegate { foreach (Control c in live) c.Invalidate(); }));
		} catch { }
	}

	protected override CreateParams CreateParams {
		// ORs the same flag value into both the window class style and the window style.
		get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; cp.Style |= 0x00020000; return cp; }
	}

	protected override void OnMouseDown(MouseEventArgs e) {
		base.OnMouseDown(e);
		// Left presses above y 380 (the key-art area) are what makes the window draggable; mouse
		// capture is released first, then the press is forwarded to the window's own handle.
		if (e.Button == MouseButtons.Left && e.Y < 380) {
			ReleaseCapture();
			SendMessage(Handle, 0xA1, 2, 0);
		}
	}

	protected override void OnKeyDown(KeyEventArgs e) {
		base.OnKeyDown(e);
		// KeyPreview lets the form see keys before the focused child. While the chooser shows it
		// takes Enter, Esc and the arrows, and returns so Enter never also triggers Play.
		if (chooser[0].Visible) {
			if (e.KeyCode == Keys.Return) { PbrLauncher.Go(); return; }
			if (e.KeyCode == Keys.Escape) { ShowChooser(false); return; }
			// Right picks mode 1 and Left picks mode 0; Changed redraws the cards and the state
			// line.
			if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) { ModeCard.Chosen = e.KeyCode == Keys.Right ? 1 : 0; Changed(); }
			return;
		}
		// Enter on the home view plays.
		if (e.KeyCode == Keys.Return) PbrLauncher.Play();
	}

	public void ShowChooser(bool show) {
		foreach (Control c in home) c.Visible = !show;
		foreach (Control c in chooser) c.Visible = show;
		// Invalidating the form makes OnPaintBackground swap bitmaps, since the divider lines
		// belong only to the home view.
		Invalidate();
		Changed();
	}

	private void BuildChooser() {
		// Two 507-wide cards at x 48 and 571, leaving a 16-pixel gap.
		for (int i = 0; i < 2; i++) AddChooser(new ModeCard(i), 48 + i * 523, 416, 507, 160);

		PlayButton go = new PlayButton { Chooser = true };
		AddChooser(go, 48, 584, 376, 54);
		go.Click += delegate { PbrLauncher.Go(); };

		PanelButton back = new PanelButton("Back");
		AddChooser(back, 436, 591, 120, 40);
		back.Click += delegate { ShowChooser(false); };

		// Mode 1 always reports not playable; otherwise offline play names the installed version
		// and online play appends ReadyVersion, or nothing when it is null.
		TextLine state = new TextLine(() => ModeCard.Chosen == 1 ? "Stratum Island: not playable yet"
				: PbrLauncher.Now == PbrLauncher.Phase.Offline ? "Ready to play the installed version (offline)"
				: "Ready to play  " + (PbrLauncher.ReadyVersion ?? "")) {
			Dot = () => ModeCard.Chosen == 1 ? Theme.Muted : PbrLauncher.Now == PbrLauncher.Phase.Offline ? Theme.Warn : Theme.Good,
			Pt = 9.5f
		};
		AddChooser(state, 570, 599, 290, 24);

		TextLine keys = new TextLine(() => "Left/Right choose   Enter play   Esc back") { Colour = () => Theme.Muted, Pt = 8.0f };
		AddChooser(keys, 862, 599, 216, 24);

		// Starts on the home view, hiding the chooser controls just added.
		ShowChooser(false);
	}

	private void AddChooser(Control c, int x, int y, int w, int h) {
		Add(c, x, y, w, h);
		// Add may have put a chooser control in home (go at y 584 falls in the band), so it is
		// removed again to keep the two lists disjoint.
		home.Remove(c); chooser.Add(c);
	}

	protected override void OnPaintBackground(PaintEventArgs e) {
		// The Count check covers painting before BuildChooser has filled the list.
		e.Graphics.DrawImageUnscaled(chooser.Count > 0 && chooser[0].Visible ? chooserBackground : background, 0, 0);
	}

	/// <summary>
	/// Layers are drawn in order and later ones cover earlier ones: art, fades, title bar, logo,
	/// badge, panel, then the optional dividers.
	/// </summary>
	private Bitmap PaintBackground(bool divider) {
		Bitmap bg = new Bitmap(W, H);
		using (Graphics g = Graphics.FromImage(bg)) {
			Theme.Smooth(g);
			g.Clear(Theme.Night);

			if (keyArt != null) {
				// The art is scaled to the window width, keeping its aspect ratio, and raised 40
				// pixels. A 1920x1080 image gives k ≈ 0.583 and is drawn 1120x630 from y -40.
				float k = W / (float)keyArt.Width;
				g.DrawImage(keyArt, 0f, -40f, W, keyArt.Height * k);
			}
			// Fades the art into navy across y 250..450.
			using (LinearGradientBrush vignette = new LinearGradientBrush(new Rectangle(0, 250, W, 200),
					Color.FromArgb(0, Theme.Night), Theme.Night, 90))
				g.FillRectangle(vignette, 0, 250, W, 200);
			// Solid navy from y 449 to the bottom edge (449 + 241 = 690), under the panel and
			// footer.
			using (SolidBrush night = new SolidBrush(Theme.Night)) g.FillRectangle(night, 0, 449, W, 241);
			using (LinearGradientBrush bar = new LinearGradientBrush(new Rectangle(0, 0, W, 70),
					Color.FromArgb(190, 8, 10, 22), Color.FromArgb(0, 8, 10, 22), 90))
				g.FillRectangle(bar, 0, 0, W, 70);
			using (LinearGradientBrush shade = new LinearGradientBrush(new Rectangle(0, 0, 640, 400),
					Color.FromArgb(170, Theme.Night), Color.FromArgb(0, Theme.Night), 0f))
				g.FillRectangle(shade, 0, 40, 640, 330);

			// Title bar
			if (crestSmall != null) g.DrawImage(crestSmall, 12, 7, 30, 30f * crestSmall.Height / crestSmall.Width);
			using (Font f = new Font("Segoe UI Semibold", 9))
			using (SolidBrush cream = new SolidBrush(Theme.Cream)) g.DrawString("PROJECT  BACKYARD:  ROCKETS", f, cream, 50, 11);

			// Logo
			if (crest != null) g.DrawImage(crest, 46, 92, 170, 170f * crest.Height / crest.Width);
			using (Font f1 = new Font("Segoe UI Black", 38))
			using (SolidBrush shadow = new SolidBrush(Color.FromArgb(170, 0, 0, 0))) {
				// Each headline is drawn twice, a translucent black copy offset 3 pixels
				// down-right and then the real text, which gives a drop shadow.
				g.DrawString("PROJECT BACKYARD:", f1, shadow, 233, 112);
				g.DrawString("PROJECT BACKYARD:", f1, Brushes.White, 230, 109);
				using (Font f2 = new Font("Segoe UI Black", 50)) {
					g.DrawString("ROCKETS", f2, shadow, 230, 166);
					using (LinearGradientBrush orange = new LinearGradientBrush(new Rectangle(228, 170, 400, 80), Theme.Gold, Theme.Orange, 90))
						g.DrawString("ROCKETS", f2, orange, 227, 163);
				}
			}
			using (Font f3 = new Font("Segoe UI", 13, FontStyle.Italic))
			using (SolidBrush cream = new SolidBrush(Theme.Cream)) g.DrawString("An Open World Model Rocket Simulator", f3, cream, 236, 252);

			// Beta badge
			using (GraphicsPath pill = Theme.Round(new RectangleF(238, 288, 112, 26), 13)) {
				using (SolidBrush orange = new SolidBrush(Theme.Orange)) g.FillPath(orange, pill);
				using (Font f = new Font("Segoe UI", 9, FontStyle.Bold))
				using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
					g.DrawString("OPEN BETA", f, Brushes.White, new RectangleF(238, 288, 112, 26), sf);
				}
			}

			// Panel
			RectangleF r = new RectangleF(PanelRect.X, PanelRect.Y, PanelRect.Width, PanelRect.Height);
			using (GraphicsPath path = Theme.Round(r, 12)) {
				using (LinearGradientBrush fill = new LinearGradientBrush(r, Color.FromArgb(240, 24, 33, 60), Color.FromArgb(250, 16, 22, 42), 90))
					g.FillPath(fill, path);
				using (Pen edge = new Pen(Color.FromArgb(200, Theme.Orange), 1.6f)) g.DrawPath(edge, path);
			}
			using (GraphicsPath inner = Theme.Round(new RectangleF(r.X + 5, r.Y + 5, r.Width - 10, r.Height - 10), 9))
			using (Pen thin = new Pen(Color.FromArgb(60, Theme.Gold), 1))
				g.DrawPath(thin, inner);

			if (divider) {
				// Vertical line at x 452 between the left column (ending at 432) and the news
				// cards (starting at 476), inset 22 pixels from the panel's top and bottom.
				using (Pen d = new Pen(Color.FromArgb(70, Theme.Gold), 1)) g.DrawLine(d, 452, PanelRect.Y + 22, 452, PanelRect.Bottom - 22);
				// Rule at y 426 between the LATEST NEWS label and the More news link.
				using (Pen d = new Pen(Color.FromArgb(90, Theme.Gold), 1)) g.DrawLine(d, 600, 426, 920, 426);
			}
			// Footer rule at y 654, just above the bottom row at y 660.
			using (Pen d = new Pen(Color.FromArgb(50, Theme.Gold), 1)) g.DrawLine(d, 24, H - 36, W - 24, H - 36);
		}
		return bg;
	}

	/// <summary>
	/// Colour table for the settings menu's renderer so the dropdown, selection, borders,
	/// separators and check marks use the dark theme.
	/// </summary>
	private sealed class DarkColours : ProfessionalColorTable {
		public override Color ToolStripDropDownBackground { get { return Theme.Panel; } }
		public override Color MenuItemSelected { get { return Theme.Steel; } }
		public override Color MenuItemBorder { get { return Theme.Gold; } }
		public override Color MenuBorder { get { return Color.FromArgb(140, Theme.Gold); } }
		public override Color SeparatorDark { get { return Theme.Steel; } }
		public override Color SeparatorLight { get { return Theme.Panel; } }
		public override Color CheckBackground { get { return Theme.Orange; } }
		public override Color CheckSelectedBackground { get { return Theme.Orange; } }
		public override Color CheckPressedBackground { get { return Theme.Orange; } }
		public override Color ImageMarginGradientBegin { get { return Theme.Panel; } }
		public override Color ImageMarginGradientMiddle { get { return Theme.Panel; } }
		public override Color ImageMarginGradientEnd { get { return Theme.Panel; } }
	}
}
