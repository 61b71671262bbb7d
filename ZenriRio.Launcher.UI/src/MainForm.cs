/*
 * Runs the launcher's main window. It builds its layout in code, then, once the window is shown,
 * runs a startup sequence: fetch the update manifest, possibly update the launcher itself, update
 * the loose game files, prepare the game's data storage, then load news and restore a saved login.
 * Preparation downloads one part of the storage in the foreground and starts the other in a
 * background task. Launching, repairing and closing all cancel that task and wait for it before
 * touching the storage. A single `_state` field, written only by SetState, drives the main
 * button's text and decides which clicks Play, Retry and Repair act on. The `_starting` flag stops
 * startup runs from overlapping, and a lock file keeps the background download to one launcher
 * process.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using ZenriRio.Launcher.Core;
using ZenriRio.Launcher.Core.Casc;
using ZenriRio.Launcher.Core.Game;
using ZenriRio.Launcher.Core.Login;
using ZenriRio.Launcher.Core.News;
using ZenriRio.Launcher.Core.Patching;
using ZenriRio.Launcher.Core.Settings;
using ZenriRio.Launcher.Core.Update;
using ZenriRio.Launcher.UI.Drawing;

namespace ZenriRio.Launcher.UI;

internal sealed class MainForm : ChromeForm
{
   private const string HomeUrl = "https://www.game-portal.example/";
   private const string PatchNotesUrl = "https://www.game-portal.example/changelog";
   private const string RegisterUrl = "https://www.game-portal.example/register";
   private const string PatcherUrl = "https://game-portal.example/wow_patcher/";

   /// <summary>
   /// Used only in the realm widget's caption text. Nothing here compares it with the installed
   /// game.
   /// </summary>
   private const string ClientBuild = "9.2.7.45745";

   /// <summary>
   /// Selects which part of the predownload set MissingBytes and RunAsync work on. Backup is
   /// downloaded in the foreground during preparation. Rest is fetched by the background task,
   /// which can be paused, stopped or fail without blocking play.
   /// </summary>
   private const byte Backup = 0;
   private const byte Rest = 1;

   /// <summary>
   /// Label and target pairs handed to the title bar. Home and Patch Notes share their constants
   /// with the news cards' default links.
   /// </summary>
   private static readonly (string Label, string Url)[] MenuLinks =
   [
      ("Home", HomeUrl),
      ("Store", "https://www.game-portal.example/store"),
      ("Patch Notes", PatchNotesUrl),
      ("Forums", "https://www.game-portal.example/forum"),
      ("Discord", "https://discord.gg/invite-placeholder"),
   ];

   private readonly string _gameRoot;
   private readonly string _exePath = Application.ExecutablePath;
   private readonly LauncherSettings _settings;
   /// <summary>
   /// Shared by the manifest, CDN, storage, news and status requests. Time limits come only from
   /// cancellation tokens, such as the five-minute token in PrepareGameAsync, so calls given
   /// CancellationToken.None get no limit from this client.
   /// </summary>
   private readonly HttpClient _web = new() { Timeout = Timeout.InfiniteTimeSpan };
   private readonly LoginClient _login = new();
   /// <summary>
   /// The full-size source image. `_backdrop` holds a copy scaled to the current client size. Both
   /// are disposed in OnFormClosed.
   /// </summary>
   private readonly Image _backdropSource = Theme.LoadImage("throne_room.jpg");

   private Bitmap? _backdrop;
   private Manifest? _manifest;
   private LoginSession? _session;

   /// <summary>
   /// Starts as Checking, so the main button and Repair are inactive until startup reaches Play.
   /// </summary>
   private MainButtonState _state = MainButtonState.Checking;
   /// <summary>
   /// Set while RunStartupAsync runs, so the Retry buttons and OnShown cannot start a second run at
   /// the same time.
   /// </summary>
   private bool _starting;

   // Layout
   private TitleBar _titleBar = null!;
   private ChromePanel _body = null!;
   private CommandBar _commandBar = null!;

   // Error bar
   private ChromePanel _errorBar = null!;
   private Label _errorText = null!;

   // Account widget
   private Widget _accountWidget = null!;
   private Panel _loginPanel = null!, _accountPanel = null!;
   private FieldBox _email = null!, _password = null!;
   private RuneCheck _remember = null!;
   private CrimsonButton _loginButton = null!;
   private Label _loginError = null!, _accountLabel = null!;

   // Realm status widget
   private Widget _realmWidget = null!;
   private RealmStatus _realm = null!;

   // News
   private Heading _newsHeading = null!;
   private NewsCard[] _cards = null!;

   // Command bar
   private RuneCheck _clearCache = null!;
   private Label _status = null!, _progressText = null!;
   private Label _downloadText = null!;
   private CrimsonButton _pauseDownload = null!, _repair = null!;

   // Background download
   private PredownloadService? _predownload;
   /// <summary>
   /// Starts already completed, so the waits in StopDownloadAsync and OnFormClosing return at once
   /// when no download ever ran, and PrepareGameAsync's IsCompleted check passes.
   /// </summary>
   private Task _downloadTask = Task.CompletedTask;
   private CancellationTokenSource? _downloadCts;
   /// <summary>
   /// Once opened it stays open for the window's lifetime and is released only in OnFormClosing.
   /// That lets later preparations in the same window pass TakeDownloadLock again.
   /// </summary>
   private FileStream? _downloadLock;
   private System.Windows.Forms.Timer? _gameWatch;
   private ProgressStrip _progress = null!;
   private HexButton _mainButton = null!;

   public MainForm(string gameRoot)
   {
      _gameRoot = gameRoot;
      // Settings must load before BuildCommandBar, which reads ClearCacheOnLaunch for the
      // checkbox's initial state.
      _settings = LauncherSettings.Load(LauncherPaths.SettingsFile(gameRoot));
      Text = "ZenriRio";
      Icon = Icon.ExtractAssociatedIcon(_exePath);
      BackColor = Theme.Ink;
      ForeColor = Theme.Parchment;
      Font = Theme.Body;
      StartPosition = FormStartPosition.CenterScreen;
      Padding = new Padding(1);
      // Sizes are given in logical pixels and scaled to the current DPI. At 150% scaling the
      // window opens at 1770 by 1080.
      ClientSize = new Size(LogicalToDeviceUnits(1180), LogicalToDeviceUnits(720));
      MinimumSize = new Size(LogicalToDeviceUnits(1060), LogicalToDeviceUnits(690));

      _titleBar = new TitleBar(MenuLinks);
      _commandBar = BuildCommandBar();
      _body = BuildBody();
      // The fill-docked body is added first. WinForms docks later-added controls first, so the
      // Fill control gets the space the bars leave over.
      Controls.Add(_body);
      Controls.Add(_commandBar);
      Controls.Add(_titleBar);

      // Runs after the default size and position are set, so saved bounds replace them. SetState
      // then gives the button its text before the first paint.
      RestoreWindowPlacement();
      SetState(MainButtonState.Checking);
   }

   /// <summary>
   /// Startup runs only once the window is visible. The server status check starts first and runs
   /// alongside it.
   /// </summary>
   protected override async void OnShown(EventArgs e)
   {
      base.OnShown(e);
      ActiveControl = _mainButton;
      // The status task is discarded, so any exception it throws is not observed here.
      _ = RefreshServerStatusAsync();
      await RunStartupAsync();
   }

   protected override void OnLayout(LayoutEventArgs e)
   {
      base.OnLayout(e);
      // The null check is needed because layout events can fire during construction, before
      // `_titleBar` has been assigned.
      CaptionHeight = _titleBar?.Bottom ?? 0;
   }

   protected override void OnResize(EventArgs e)
   {
      base.OnResize(e);
      _titleBar?.Invalidate();
   }

   protected override void OnPaintBackground(PaintEventArgs e)
   {
      // A zero-sized Bitmap cannot be created, so painting is skipped while the client area is
      // empty.
      if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
         return;                              // Minimized.
      // The backdrop is rebuilt only when the client size changes. Ordinary repaints reuse the
      // cached bitmap.
      if (_backdrop is null || _backdrop.Size != ClientSize)
      {
         _backdrop?.Dispose();
         _backdrop = BuildBackdrop(ClientSize);
      }

      e.Graphics.DrawImageUnscaled(_backdrop, 0, 0);
   }

   /// <summary>
   /// Layers are drawn in order: the cover-scaled image, a translucent dark red tint, a darkening
   /// from the left, one rising from the bottom, one falling from the top, and finally a one-pixel
   /// frame.
   /// </summary>
   private Bitmap BuildBackdrop(Size size)
   {
      var bitmap = new Bitmap(size.Width, size.Height);
      var bounds = new Rectangle(Point.Empty, size);
      using (var g = Graphics.FromImage(bitmap))
      {
         g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
         g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
         Theme.DrawCover(g, _backdropSource, bounds);

         using var bloom = new SolidBrush(Color.FromArgb(90, 14, 4, 4));
         g.FillRectangle(bloom, bounds);

         var darkened = Color.FromArgb(10, 3, 3);
         // For a 1180 by 720 client, the left gradient spans 566 pixels, the bottom one starts at
         // row 324 and is 396 tall, and the top one is 216 tall. Math.Max keeps gradient
         // rectangles from reaching zero size on tiny windows.
         var menuWidth = Math.Max(1, (int)(size.Width * 0.48));
         var left = new Rectangle(0, 0, menuWidth, size.Height);
         // The brush rectangle extends one pixel past each side of the filled area, so the filled
         // edge pixels don't fall on the brush's wrap-around boundary.
         using (var lg = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(left.X - 1, 0, left.Width + 2, size.Height),
                   Color.FromArgb(200, darkened), Color.FromArgb(0, darkened), System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
            g.FillRectangle(lg, left);

         // The height is computed as a remainder so the band reaches the last row despite
         // truncation of the start row.
         var bottomHeight = size.Height - (int)(size.Height * 0.45);
         var bottom = new Rectangle(0, (int)(size.Height * 0.45), size.Width, bottomHeight);
         using (var bg = Theme.Vertical(bottom, Color.FromArgb(0, darkened), Color.FromArgb(215, darkened)))
            g.FillRectangle(bg, bottom);

         var topHeight = Math.Max(1, (int)(size.Height * 0.3));
         var top = new Rectangle(0, 0, size.Width, topHeight);
         using (var tg = Theme.Vertical(top, Color.FromArgb(150, darkened), Color.FromArgb(0, darkened)))
            g.FillRectangle(tg, top);

         using var frame = new Pen(Theme.Frame);
         g.DrawRectangle(frame, 0, 0, size.Width - 1, size.Height - 1);
      }

      return bitmap;
   }

   protected override void OnFormClosing(FormClosingEventArgs e)
   {
      // When maximized or minimized, RestoreBounds gives the normal-size rectangle, so reopening
      // restores a sensible window.
      var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
      _settings.WindowBounds = [bounds.X, bounds.Y, bounds.Width, bounds.Height];
      _settings.WindowMaximized = WindowState == FormWindowState.Maximized;
      SaveSettings();

      // Stops the game watch, then cancels and resumes the download. It then blocks the UI thread
      // for up to ten seconds waiting for the task before closing the storage and releasing the
      // lock file.
      _gameWatch?.Stop();
      _downloadCts?.Cancel();
      _predownload?.Resume();
      _downloadTask.Wait(TimeSpan.FromSeconds(10));
      _predownload?.Storage?.Close();
      _downloadLock?.Dispose();
      base.OnFormClosing(e);
   }

   protected override void OnFormClosed(FormClosedEventArgs e)
   {
      // Disposal waits until the form has closed, after OnFormClosing has finished waiting on the
      // background task that uses `_web`.
      _web.Dispose();
      _login.Dispose();
      _backdrop?.Dispose();
      _backdropSource.Dispose();
      base.OnFormClosed(e);
   }

   /// <summary>
   /// Converts a logical pixel value to device pixels for the form's current DPI. Every layout
   /// constant below goes through it.
   /// </summary>
   private int S(int value) => LogicalToDeviceUnits(value);

   private CommandBar BuildCommandBar()
   {
      var bar = new CommandBar();

      _status = new Label
      {
         BackColor = Color.Transparent, ForeColor = Theme.Parchment, Font = Theme.BodyStrong,
         AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
      };
      _progressText = new Label
      {
         BackColor = Color.Transparent, ForeColor = Theme.Muted, Font = Theme.Small,
         AutoEllipsis = true, TextAlign = ContentAlignment.MiddleRight,
      };
      _progress = new ProgressStrip();
      _clearCache = new RuneCheck("Clear cache before launch", _settings.ClearCacheOnLaunch);
      _mainButton = new HexButton();
      _mainButton.Click += OnMainButtonClick;

      _downloadText = new Label
      {
         BackColor = Color.Transparent, ForeColor = Theme.Muted, Font = Theme.Small,
         AutoEllipsis = true, TextAlign = ContentAlignment.MiddleRight, Visible = false,
      };
      _pauseDownload = new CrimsonButton("Pause", secondary: true) { Visible = false };
      _pauseDownload.Click += (_, _) => TogglePause();
      _repair = new CrimsonButton("Repair", secondary: true);
      _repair.Click += async (_, _) => await RepairAsync();

      // Every two seconds, stops an active, not-yet-cancelled background download if the game from
      // this install is running. The download text and Pause button disappear once it stops.
      _gameWatch = new System.Windows.Forms.Timer { Interval = 2_000 };
      _gameWatch.Tick += async (_, _) =>
      {
         if (_downloadCts is { IsCancellationRequested: false } && !_downloadTask.IsCompleted && IsGameRunning())
            await StopDownloadAsync();
      };
      _gameWatch.Start();

      bar.Controls.AddRange([_status, _progressText, _progress, _clearCache, _downloadText, _pauseDownload, _repair, _mainButton]);
      bar.Layout += (_, _) =>
      {
         var margin = S(28);
         // The main button is right-aligned 28 logical pixels from the edge and centered
         // vertically.
         _mainButton.Location = new Point(bar.Width - margin - _mainButton.Width, (bar.Height - _mainButton.Height) / 2);

         // The status text and the update rate split the row beside the button.
         var left = margin;
         // The row runs from the left margin to 40 pixels short of the button, and is never
         // narrower than 200. At 100% scaling with a width of 800, the status gets 440 pixels and
         // the rate text 360.
         var width = Math.Max(S(200), _mainButton.Left - S(40) - left);
         var statusWidth = width * 11 / 20;
         _status.SetBounds(left, S(22), statusWidth, S(26));
         _progressText.SetBounds(left + statusWidth, S(22), width - statusWidth, S(26));
         _progress.SetBounds(left, S(54), width, _progress.Height);
         _clearCache.Location = new Point(left, S(76));

         var repairWidth = S(72);
         var repairHeight = S(26);
         // Repair sits at the right end of the second row, with Pause 6 pixels to its left. The
         // download text fills the gap between the checkbox and Pause, clamped to zero width.
         _repair.SetBounds(left + width - repairWidth, S(74), repairWidth, repairHeight);
         _pauseDownload.SetBounds(_repair.Left - S(6) - repairWidth, S(74), repairWidth, repairHeight);
         var textLeft = _clearCache.Right + S(8);
         _downloadText.SetBounds(textLeft, S(74), Math.Max(0, _pauseDownload.Left - S(6) - textLeft), repairHeight);
      };
      return bar;
   }

   private ChromePanel BuildBody()
   {
      var body = new ChromePanel { Dock = DockStyle.Fill };
      _errorBar = new ChromePanel { Visible = false };
      _errorText = new Label { BackColor = Color.Transparent, ForeColor = Theme.Parchment, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
      var retry = new CrimsonButton("RETRY");
      // Goes through RunStartupAsync, so clicking while a startup run is in progress does nothing.
      retry.Click += async (_, _) => await RunStartupAsync();
      _errorBar.Controls.Add(_errorText);
      _errorBar.Controls.Add(retry);
      _errorBar.Paint += (_, e) =>
      {
         using (var fill = new SolidBrush(Color.FromArgb(236, 74, 12, 12)))
            e.Graphics.FillRectangle(fill, _errorBar.ClientRectangle);
         using var pen = new Pen(Theme.CrimsonBright);
         e.Graphics.DrawRectangle(pen, 0, 0, _errorBar.Width - 1, _errorBar.Height - 1);
      };
      _errorBar.Layout += (_, _) =>
      {
         // Retry is 96 by 32, 8 pixels from the right and centered vertically. The text runs from
         // 16 pixels in to 12 pixels short of Retry.
         retry.SetBounds(_errorBar.Width - S(8) - S(96), (_errorBar.Height - S(32)) / 2, S(96), S(32));
         _errorText.SetBounds(S(16), 0, retry.Left - S(28), _errorBar.Height);
      };

      _accountWidget = new Widget("Account");
      BuildLoginPanel();
      BuildAccountPanel();
      _accountWidget.Controls.Add(_loginPanel);
      _accountWidget.Controls.Add(_accountPanel);

      _realmWidget = new Widget("Realm Status");
      // ToString(3) keeps major.minor.build. If the assembly has no version, the caption ends in
      // an empty string.
      _realm = new RealmStatus($"Shadowlands {ClientBuild}  ·  Launcher {typeof(MainForm).Assembly.GetName().Version?.ToString(3)}");
      _realmWidget.Controls.Add(_realm);

      _newsHeading = new Heading("Latest", "News");
      _cards =
      [
         new NewsCard(Theme.LoadImage("hero_banner.png"), "Welcome to ZenriRio", HomeUrl),
         new NewsCard(Theme.LoadImage("news_thumb_rift.png"), "Unstable Rifts Emerging!", PatchNotesUrl),
         new NewsCard(Theme.LoadImage("news_thumb_empowerment.png"), "Void Empowerment", PatchNotesUrl),
      ];

      body.Controls.Add(_errorBar);
      body.Controls.Add(_accountWidget);
      body.Controls.Add(_realmWidget);
      body.Controls.Add(_newsHeading);
      body.Controls.AddRange(_cards);
      // LayoutBody runs on every body layout. SetSession, ShowLoginForm and LoadNewsAsync force
      // one after changing what is visible.
      body.Layout += (_, _) => LayoutBody(body);
      return body;
   }

   private void LayoutBody(Control body)
   {
      var margin = S(28);
      var y = S(24);

      // When the error bar shows, everything below it moves down by its height plus an 18-pixel
      // gap.
      if (_errorBar.Visible)
      {
         _errorBar.SetBounds(margin, y, body.Width - 2 * margin, S(46));
         y = _errorBar.Bottom + S(18);
      }

      var sidebarWidth = S(310);
      // Both panels get their sizes every time, but the widget's height follows whichever one is
      // visible: 200 logical pixels for login, 92 for the account.
      var innerWidth = sidebarWidth - _accountWidget.Padding.Horizontal;
      _loginPanel.SetBounds(_accountWidget.Padding.Left, _accountWidget.Padding.Top, innerWidth, S(200));
      _accountPanel.SetBounds(_accountWidget.Padding.Left, _accountWidget.Padding.Top, innerWidth, S(92));
      var active = _loginPanel.Visible ? _loginPanel : _accountPanel;
      _accountWidget.SetBounds(margin, y, sidebarWidth, _accountWidget.Padding.Vertical + active.Height);

      _realm.SetBounds(_realmWidget.Padding.Left, _realmWidget.Padding.Top, innerWidth, _realm.Height);
      _realmWidget.SetBounds(margin, _accountWidget.Bottom + S(18), sidebarWidth, _realmWidget.Padding.Vertical + _realm.Height);

      var contentLeft = margin + sidebarWidth + S(32);
      // The news column never gets narrower than 300 logical pixels, even if that pushes it past
      // the body's right edge.
      var contentWidth = Math.Max(S(300), body.Width - contentLeft - margin);
      _newsHeading.SetBounds(contentLeft, y, contentWidth, _newsHeading.Height);

      var gap = S(18);
      // With a content width of 760 and an 18-pixel gap, the three cards are (760 - 36) / 3 = 241
      // pixels wide.
      var cardWidth = (contentWidth - gap * (_cards.Length - 1)) / _cards.Length;
      var cardTop = _newsHeading.Bottom + S(10);
      // The tallest text area across all cards is used, so every card has the same height.
      var textArea = _cards.Max(c => c.TextAreaHeight);
      // Image height is the vertical space left, held between half and the full card width. A
      // 240-wide card gets an image 120 to 240 tall. The minimum width floor keeps the lower bound
      // from exceeding the upper one.
      var imageHeight = Math.Clamp(body.Height - S(24) - cardTop - textArea, cardWidth / 2, cardWidth);
      for (var i = 0; i < _cards.Length; i++)
         _cards[i].SetBounds(contentLeft + i * (cardWidth + gap), cardTop, cardWidth, imageHeight + textArea);
   }

   private void BuildLoginPanel()
   {
      _loginPanel = new Panel { BackColor = Color.Transparent };
      _email = new FieldBox("Email");
      _password = new FieldBox("Password", password: true);
      // Remember me starts checked, so a login is saved unless the user unticks it.
      _remember = new RuneCheck("Remember me", true);
      _loginButton = new CrimsonButton("LOG IN");
      _loginButton.Click += OnLoginClick;

      var createAccount = new Label
      {
         AutoSize = true, Text = "Create account  ↗", ForeColor = Theme.Gold, Font = Theme.Small,
         BackColor = Color.Transparent, Cursor = Cursors.Hand,
      };
      createAccount.MouseEnter += (_, _) => createAccount.ForeColor = Theme.GoldLight;
      createAccount.MouseLeave += (_, _) => createAccount.ForeColor = Theme.Gold;
      createAccount.Click += (_, _) => Browser.Open(RegisterUrl);

      _loginError = new Label { ForeColor = Theme.ErrorText, Font = Theme.Small, BackColor = Color.Transparent };

      _password.Input.KeyDown += (_, e) =>
      {
         if (e.KeyCode != Keys.Enter)
            return;
         e.SuppressKeyPress = true;                    // Stops the Windows "ding".
         OnLoginClick(this, EventArgs.Empty);          // Press Enter to log in.
      };

      _loginPanel.Controls.AddRange([_email, _password, _remember, _loginButton, createAccount, _loginError]);
      _loginPanel.Layout += (_, _) =>
      {
         var w = _loginPanel.Width;
         _email.SetBounds(0, 0, w, _email.Height);
         _password.SetBounds(0, _email.Bottom + S(10), w, _password.Height);
         // The login button is right-aligned at 112 by 34, and the checkbox is centered vertically
         // against it.
         _loginButton.SetBounds(w - S(112), _password.Bottom + S(14), S(112), S(34));
         _remember.Location = new Point(0, _loginButton.Top + (_loginButton.Height - _remember.Height) / 2);
         createAccount.Location = new Point(0, _loginButton.Bottom + S(14));
         _loginError.SetBounds(0, createAccount.Bottom + S(4), w, S(34));
      };
   }

   private void BuildAccountPanel()
   {
      // Hidden until SetSession swaps it in for the login panel.
      _accountPanel = new Panel { BackColor = Color.Transparent, Visible = false };
      var caption = new Label { AutoSize = true, Text = "SIGNED IN AS", ForeColor = Theme.Muted, Font = Theme.Caps, BackColor = Color.Transparent };
      _accountLabel = new Label { ForeColor = Theme.Parchment, Font = Theme.BodyStrong, BackColor = Color.Transparent, AutoEllipsis = true };
      var logout = new CrimsonButton("LOG OUT", secondary: true);
      logout.Click += OnLogoutClick;
      _accountPanel.Controls.AddRange([caption, _accountLabel, logout]);
      _accountPanel.Layout += (_, _) =>
      {
         caption.Location = Point.Empty;
         _accountLabel.SetBounds(0, caption.Bottom + S(2), _accountPanel.Width, S(26));
         logout.SetBounds(0, _accountLabel.Bottom + S(12), S(112), S(34));
      };
   }

   // --- Startup -----------------------------------------------------------------

   private async Task RunStartupAsync()
   {
      // A call made while a run is in progress returns at once instead of queueing.
      if (_starting)
         return;
      _starting = true;
      try
      {
         HideError();
         SetState(MainButtonState.Checking);
         _status.Text = "Connecting to the update server…";
         _progressText.Text = "";
         _progress.Value = 0;

         // False means the game folder is missing, the server was unreachable before any update
         // had ever completed, the update failed, or the launcher is restarting itself. In each
         // case the button is Retry or the form is closing, so news and login are skipped.
         if (!await UpdateGameAsync())
            return;
         // Failures inside preparation are caught and shown in the error bar, so startup still
         // reaches Play after a failed preparation.
         await PrepareGameAsync();

         SetState(MainButtonState.Play);
         _status.Text = "Game is up to date";
         _progressText.Text = "";
         _progress.Value = 1;
         // Not awaited. News loads while the saved login is restored, and its own catch logs any
         // failure.
         LoadNewsAsync();
         await RestoreLoginAsync();
      }
      finally
      {
         // Reset in finally, so Retry works after an early return or an exception.
         _starting = false;
      }
   }

   private async Task PrepareGameAsync()
   {
      // Only one download at a time; if this or another launcher window is still downloading, skip.
      if (_manifest?.Predownload is null || !_downloadTask.IsCompleted || IsGameRunning() || !TakeDownloadLock())
         return;
      // A lock taken by an earlier preparation is still held, so only another process can make
      // TakeDownloadLock fail.
      try
      {
         SetState(MainButtonState.Preparing);
         _status.Text = "Checking game files…";
         _progressText.Text = "";
         _progress.Value = 0;

         // The five-minute limit covers only CDN resolution and the storage bootstrap. Loading and
         // downloading below run with CancellationToken.None.
         using var setup = new CancellationTokenSource(TimeSpan.FromMinutes(5));
         var cdn = await CdnPaths.ResolveAsync(_web, _manifest.Cdn, setup.Token);
         // A missing CDN, or storage already prepared for this build, ends preparation quietly.
         // The caller still switches to Play.
         if (cdn is null || IsPrepared(cdn))
            return;

         var progress = new Progress<PredownloadProgress>(ShowPrepare);
         await StorageBootstrap.EnsureAsync(_web, _gameRoot, cdn, progress, setup.Token);
         StorageBootstrap.EnsureLocale(LauncherPaths.ConfigWtf(_gameRoot));

         var service = new PredownloadService(_web, _gameRoot, cdn, _manifest.Predownload);
         // A failed load returns before `_predownload` is set, so no background download starts
         // and the Pause control stays hidden.
         if (!await service.LoadAsync(CancellationToken.None, progress))
            return;
         _predownload = service;

         // MissingBytes runs on the thread pool. The foreground download, and the Preparing state
         // it holds, happens only while the Backup part is incomplete.
         if (await Task.Run(() => service.MissingBytes(Backup)) > 0)
         {
            _status.Text = "Preparing the game…";
            await service.RunAsync(Backup, progress, CancellationToken.None);
         }

         StartBackgroundDownload();
      }
      catch (DiskFullException)
      {
         ShowError("Not enough disk space to download the game. You can still play.");
      }
      catch (Exception ex)
      {
         // The full exception goes to the log and only its message to the error bar. RepairAsync
         // checks that bar to tell whether preparation failed.
         Log.Info($"Prepare failed: {ex}");
         ShowError("Preparing the game failed: " + ex.Message);
      }
   }

   /// <summary>
   /// Prepared means three things: the stored build matches the CDN's build config, the data folder
   /// exists, and it holds at least one .idx file. PreparedBuild is written only by
   /// MarkPreparedIfComplete and cleared only by RepairAsync.
   /// </summary>
   private bool IsPrepared(CdnEndpoint cdn)
      => _settings.PreparedBuild == cdn.BuildConfig
         && Directory.Exists(LauncherPaths.DataFolder(_gameRoot))
         && Directory.EnumerateFiles(LauncherPaths.DataFolder(_gameRoot), "*.idx").Any();

   private void MarkPreparedIfComplete(PredownloadService service)
   {
      // The build is recorded only when both parts report nothing missing.
      if (service.MissingBytes(Backup) > 0 || service.MissingBytes(Rest) > 0)
         return;
      _settings.PreparedBuild = service.Build;
      // This can run on the background task's thread, so the save is posted to the UI thread.
      BeginInvoke(SaveSettings);
   }

   /// <summary>
   /// Opening the lock file with FileShare.None makes a second launcher process get an IOException,
   /// which is reported as the lock being taken.
   /// </summary>
   private bool TakeDownloadLock()
   {
      if (_downloadLock is not null)
         return true;
      try
      {
         Directory.CreateDirectory(LauncherPaths.DataDir(_gameRoot));
         _downloadLock = new FileStream(LauncherPaths.PredownloadLock(_gameRoot), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
         return true;
      }
      catch (IOException)
      {
         return false;                   // Another launcher window owns the lock.
      }
   }

   private void ShowPrepare(PredownloadProgress p)
   {
      // A zero total shows an empty bar instead of dividing by zero.
      _progress.Value = p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal : 0;
      // A report with a Note shows raw byte counts. Otherwise it shows gigabytes and MB/s, so
      // 3,221,225,472 bytes done reads "3.0 GB".
      _progressText.Text = p.Note is not null
         ? $"{p.Note}: {p.BytesDone} of {p.BytesTotal}"
         : $"Preparing the game: {FormatGb(p.BytesDone)} of {FormatGb(p.BytesTotal)}, {p.BytesPerSecond / 1048576.0:F1} MB/s";
   }

   private static string FormatGb(long bytes) => $"{bytes / (1024.0 * 1024 * 1024):F1} GB";

   /// <summary>
   /// Matches processes by name, then compares their full executable path with this install's,
   /// ignoring case, so a game started from another folder does not count.
   /// </summary>
   private bool IsGameRunning()
   {
      var exe = Path.Combine(LauncherPaths.RetailDir(_gameRoot), "Wow.exe");
      return Process.GetProcessesByName("Wow").Any(p =>
      {
         try
         {
            return string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase);
         }
         catch (Exception e) when (e is Win32Exception or InvalidOperationException)
         {
            // Reading MainModule can throw for processes the launcher cannot inspect or that have
            // already exited. Those are treated as not this game.
            return false;
         }
      });
   }

   private void StartBackgroundDownload()
   {
      var service = _predownload;
      if (service is null)
         return;
      // When the Rest part is already complete, no task starts. The build is recorded right away.
      if (service.MissingBytes(Rest) == 0)
      {
         MarkPreparedIfComplete(service);
         return;
      }

      _downloadCts = new CancellationTokenSource();
      var cancel = _downloadCts.Token;
      Log.Info("Background download started.");
      _downloadText.Text = "Downloading the game…";
      _pauseDownload.Text = "Pause";
      _downloadText.Visible = _pauseDownload.Visible = true;

      // The Progress is created on the UI thread, so its reports update the label there even
      // though RunAsync runs on the thread pool. The percentage uses whole numbers: 1.5 GB of 6 GB
      // shows 25%.
      var progress = new Progress<PredownloadProgress>(p => _downloadText.Text =
         $"Downloading the game: {(p.BytesTotal > 0 ? p.BytesDone * 100 / p.BytesTotal : 0)}% " +
         $"({FormatGb(p.BytesDone)} of {FormatGb(p.BytesTotal)}), {p.BytesPerSecond / 1048576.0:F1} MB/s");

      // The body runs on the thread pool, so every control change inside it is posted with
      // BeginInvoke.
      _downloadTask = Task.Run(async () =>
      {
         try
         {
            await service.RunAsync(Rest, progress, cancel);
            // The download row is hidden whether the run finished or was cancelled. Only an
            // uncancelled finish can record the build as prepared.
            BeginInvoke(() => _downloadText.Visible = _pauseDownload.Visible = false);
            if (!cancel.IsCancellationRequested)
               MarkPreparedIfComplete(service);
         }
         catch (DiskFullException)
         {
            BeginInvoke(() => ShowError("Not enough disk space to download the rest of the game. You can still play."));
         }
         catch (Exception ex)
         {
            // A failed download ends the task normally, so Play, the game watch and closing can await it.
            Log.Info($"Background download failed: {ex}");
            BeginInvoke(() =>
            {
               _downloadText.Visible = _pauseDownload.Visible = false;
               ShowError("Downloading the game failed: " + ex.Message);
            });
         }
      });
   }

   /// <summary>
   /// The steps run in order: resume, cancel, wait for the task, then close the storage. That way
   /// the storage is closed only after the task has ended. If no download ran, the wait returns at
   /// once.
   /// </summary>
   private async Task StopDownloadAsync()
   {
      _predownload?.Resume();
      _downloadCts?.Cancel();
      await _downloadTask;
      _predownload?.Storage?.Close();
      _downloadText.Visible = _pauseDownload.Visible = false;
   }

   private void TogglePause()
   {
      if (_predownload is null)
         return;
      if (_predownload.Paused)
         _predownload.Resume();
      else
         _predownload.Pause();
      // The label follows the service's Paused value after the toggle, showing the action the next
      // click will take.
      _pauseDownload.Text = _predownload.Paused ? "Resume" : "Pause";
   }

   private async Task RepairAsync()
   {
      // Clicks in any state other than Play or Retry are ignored, matching the Repair button being
      // disabled by SetState.
      if (_state is not (MainButtonState.Play or MainButtonState.Retry))
         return;
      if (IsGameRunning())
      {
         ShowError("Close the game before repairing.");
         return;
      }

      var confirm = MessageBox.Show(this,
         "Check every game file and download again what is damaged? This can take a while.",
         "Repair", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
      if (confirm != DialogResult.OK)
         return;

      // The running download is stopped and the service dropped, so the PrepareGameAsync call
      // below builds and loads a fresh one.
      await StopDownloadAsync();
      _predownload = null;
      SetState(MainButtonState.Preparing);
      HideError();
      try
      {
         _status.Text = "Repairing…";
         // Clearing the recorded build makes IsPrepared false, so the following preparation checks
         // the storage again instead of skipping.
         _settings.PreparedBuild = null;
         SaveSettings();
         // The hash cache is cleared so the following file update starts with no cached entries.
         HashCache.Load(LauncherPaths.HashCacheFile(_gameRoot)).Clear();

         // If the update fails, it has already shown its error and set Retry, which the finally
         // block leaves in place.
         if (!await UpdateGameAsync())
            return;
         await RepairStorageAsync();
         await PrepareGameAsync();
         // A failed preparation leaves its error showing instead.
         if (_errorBar.Visible)
            return;
         _status.Text = "Repair finished";
         _progressText.Text = "";
         _progress.Value = 1;
      }
      catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
      {
         Log.Info($"Repair failed: {e}");
         ShowError("Repair failed: " + e.Message);
      }
      finally
      {
         // A failed update inside the repair has set Retry, which stays.
         if (_state != MainButtonState.Retry)
            SetState(MainButtonState.Play);
      }
   }

   /// <summary>
   /// Verifies the data storage. It does nothing when the manifest has no predownload or no CDN can
   /// be resolved. RepairAsync then calls PrepareGameAsync, which checks again what is missing.
   /// </summary>
   private async Task RepairStorageAsync()
   {
      if (_manifest?.Predownload is null)
         return;
      var cdn = await CdnPaths.ResolveAsync(_web, _manifest.Cdn, CancellationToken.None);
      if (cdn is null)
         return;                        // No CDN: repair the loose files only.

      var progress = new Progress<PredownloadProgress>(ShowPrepare);
      await StorageBootstrap.EnsureAsync(_web, _gameRoot, cdn, progress, CancellationToken.None);

      CascStorage storage;
      try
      {
         storage = new CascStorage(LauncherPaths.DataFolder(_gameRoot));
      }
      catch (InvalidDataException)
      {
         // An unreadable index can only be fixed by deleting the whole data folder. Cancelling
         // returns without verifying anything.
         var wipe = MessageBox.Show(this,
            "The game data index is unreadable. Delete all downloaded game data and start again?",
            "Repair", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
         if (wipe != DialogResult.OK)
            return;
         // Recursive delete. The fresh storage opened next starts empty.
         Directory.Delete(LauncherPaths.DataFolder(_gameRoot), true);
         storage = new CascStorage(LauncherPaths.DataFolder(_gameRoot));
      }

      int removed;
      try
      {
         removed = await RepairService.VerifyAsync(storage, progress, CancellationToken.None);
      }
      finally
      {
         // Closed even if verification throws, so later preparation can open the storage again.
         storage.Close();
      }
      Log.Info($"Repair removed {removed} damaged entries.");
   }

   // --- Game update --------------------------------------------------------------

   private async Task<bool> UpdateGameAsync()
   {
      // Returns true when play may continue and false when startup must stop.
      if (!Directory.Exists(LauncherPaths.RetailDir(_gameRoot)))
      {
         ShowError("Put ZenriRio.exe in your World of Warcraft folder, next to _retail_.");
         SetState(MainButtonState.Retry);
         return false;
      }

      try
      {
         // If the fetch fails, `_manifest` keeps its previous value, which is null on the first
         // run. In that case PrepareGameAsync and RepairStorageAsync skip their work.
         _manifest = await ManifestClient.FetchAsync(_web, CancellationToken.None);
      }
      catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidDataException or System.Text.Json.JsonException)
      {
         Log.Info("Manifest unavailable: " + e.Message);
         // Null means no update has ever finished on this install, so playing offline is refused
         // and the button becomes Retry.
         if (_settings.LastCompletedManifestVersion is null)
         {
            ShowError("Could not reach the update server. Check your connection and retry.");
            SetState(MainButtonState.Retry);
            return false;
         }

         ShowError("Could not check for updates. You can still play.");
         return true;
      }

      try
      {
         var updater = new FileUpdater(_web, _gameRoot, PatcherUrl,
            HashCache.Load(LauncherPaths.HashCacheFile(_gameRoot)));

         var ownEntry = SelfUpdater.FindOwnEntry(_manifest);
         // The launcher updates itself before anything else: it downloads its new copy, swaps it
         // in, restarts and closes this window. Returning false stops the rest of startup.
         if (SelfUpdater.NeedsUpdate(ownEntry, _exePath))
         {
            _status.Text = "Updating the launcher…";
            await SelfUpdater.DownloadAsync(updater, ownEntry!, _exePath, CancellationToken.None);
            SelfUpdater.SwapAndRestart(_exePath);
            Close();
            return false;
         }

         // Cleanup of old and obsolete paths runs before the file update, so the update works on a
         // tree already pruned by the manifest.
         LegacyCleanup.Apply(_manifest, _gameRoot);
         ObsoletePaths.Apply(_manifest, _gameRoot);
         await updater.UpdateAsync(_manifest, new Progress<UpdateProgress>(ShowProgress), CancellationToken.None);

         // An empty string is stored when the manifest has no version. That keeps the value
         // non-null, so a later offline start still counts as having updated once.
         _settings.LastCompletedManifestVersion = _manifest.Version ?? "";
         SaveSettings();
         return true;
      }
      catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidDataException or IOException
                                   or UnauthorizedAccessException)
      {
         Log.Info($"Update failed: {e}");
         ShowError("Update failed: " + e.Message);
         SetState(MainButtonState.Retry);
         return false;
      }
   }

   private void ShowProgress(UpdateProgress p)
   {
      // While files are being checked, the bar shows files checked out of the total, and the
      // button goes back to Checking.
      if (p.Checking)
      {
         SetState(MainButtonState.Checking);
         _status.Text = $"Checking files {p.FilesChecked}/{p.FilesTotal}";
         _progressText.Text = p.File;
         _progress.Value = p.FilesTotal == 0 ? 0 : (double)p.FilesChecked / p.FilesTotal;
         return;
      }

      // A zero byte total counts as complete. With 21 of 50 MB done at 5 MB/s, the button reads
      // "UPDATING 42%" and the ETA is 29 seconds, shown as "0:29 left".
      var fraction = p.BytesTotal == 0 ? 1.0 : (double)p.BytesDone / p.BytesTotal;
      var eta = p.BytesPerSecond > 0 ? TimeSpan.FromSeconds((p.BytesTotal - p.BytesDone) / p.BytesPerSecond) : TimeSpan.Zero;
      SetState(MainButtonState.Updating, $"UPDATING {(int)(fraction * 100)}%");
      _status.Text = "Downloading " + Path.GetFileName(p.File);
      _progressText.Text =
         $"{p.BytesDone / 1048576.0:F1} / {p.BytesTotal / 1048576.0:F1} MB  ·  {FormatRate(p.BytesPerSecond)}  ·  {(int)eta.TotalMinutes}:{eta.Seconds:00} left";
      _progress.Value = fraction;
   }

   /// <summary>
   /// Rates of at least 1 MiB/s show in MB with one decimal. Lower rates show in whole KB, so
   /// 524,288 bytes/s reads "512 KB/s".
   /// </summary>
   private static string FormatRate(double bytesPerSecond)
      => bytesPerSecond >= 1048576 ? $"{bytesPerSecond / 1048576:F1} MB/s" : $"{bytesPerSecond / 1024:F0} KB/s";

   // --- Launch -------------------------------------------------------------------

   private async void OnMainButtonClick(object? sender, EventArgs e)
   {
      // In the Retry state, the main button reruns startup instead of launching.
      if (_state == MainButtonState.Retry)
      {
         await RunStartupAsync();
         return;
      }

      if (_state != MainButtonState.Play)
         return;

      // The background download is stopped and its storage closed before the game starts.
      await StopDownloadAsync();
      SetState(MainButtonState.Launching);
      HideError();
      _status.Text = "Starting World of Warcraft…";
      // The checkbox value is saved, so the next session opens with the same choice.
      _settings.ClearCacheOnLaunch = _clearCache.Checked;
      SaveSettings();

      // During launch, each log line is mirrored into the progress text. The handler is removed in
      // finally, whether or not the launch succeeds.
      Log.Line += ShowLaunchLine;
      try
      {
         // `_manifest` can be null after an offline start, in which case a null CDN setting is
         // passed to the resolver.
         var cdn = await CdnPaths.ResolveAsync(_web, _manifest?.Cdn, CancellationToken.None);
         await GameStarter.StartAsync(_gameRoot, _clearCache.Checked, cdn, _session);
         // A successful start closes the launcher. OnFormClosing then saves settings and releases
         // the lock.
         Close();
      }
      catch (Exception ex)
      {
         Log.Info($"Launch failed: {ex}");
         // The error message ends with the log file's path, so the full exception logged above can
         // be found.
         ShowError(ex.Message + "  Log: " + LauncherPaths.LogFile(_gameRoot));
         SetState(MainButtonState.Play);
         _status.Text = "Launch failed";
      }
      finally
      {
         Log.Line -= ShowLaunchLine;
      }
   }

   private void ShowLaunchLine(string line)
   {
      // Log lines can arrive from any thread. BeginInvoke needs a live handle, and the form may be
      // disposed between posting and running, so both are checked.
      if (!IsHandleCreated || IsDisposed)
         return;
      BeginInvoke(() =>
      {
         if (!IsDisposed)
            _progressText.Text = line;
      });
   }

   // --- Login --------------------------------------------------------------------

   private async void OnLoginClick(object? sender, EventArgs e)
   {
      // The password field is emptied before validation, so the password never stays in it
      // whatever the outcome. Only the email is trimmed.
      var email = _email.Input.Text.Trim();
      var password = _password.Input.Text;
      _password.Input.Clear();
      if (email.Length == 0 || password.Length == 0)
      {
         _loginError.Text = "Enter your email and password.";
         return;
      }

      // The button is disabled while the requests are awaited and re-enabled in finally on every
      // path.
      _loginButton.Enabled = false;
      _loginError.Text = "";
      try
      {
         var result = await _login.LoginAsync(email, password, CancellationToken.None);
         if (!result.Success)
         {
            _loginError.Text = result.ErrorMessage;
            return;
         }

         var accounts = await _login.GetGameAccountsAsync(result.Ticket, CancellationToken.None);
         if (accounts.Count == 0)
         {
            _loginError.Text = "This account has no game account.";
            return;
         }

         // The last chosen game account is reused if it is still in the list. Otherwise the first
         // account is used.
         var chosen = accounts.Contains(_settings.LastGameAccount) ? _settings.LastGameAccount! : accounts[0];
         _settings.LastGameAccount = chosen;
         _settings.SavedEmail = email;
         // The ticket is saved, protected and Base64-encoded, only when Remember me is checked.
         // The email is saved either way, to prefill the form later.
         _settings.SavedTicket = _remember.Checked
            ? Convert.ToBase64String(TicketProtector.Protect(result.Ticket)) : null;
         SaveSettings();

         SetSession(new LoginSession(result.Ticket, chosen), email);
         Log.Info("Logged in as game account " + chosen + ".");
      }
      catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
      {
         Log.Info("Login failed: " + ex.Message);
         _loginError.Text = "Could not reach the login server.";
      }
      finally
      {
         _loginButton.Enabled = true;
      }
   }

   /// <summary>
   /// Logging out clears the saved ticket and a launch-options registry key. The saved email and
   /// game account stay, so the form comes back prefilled.
   /// </summary>
   private void OnLogoutClick(object? sender, EventArgs e)
   {
      _settings.SavedTicket = null;
      SaveSettings();
      LaunchOptionsRegistry.Clear("Software\\Custom Game Server Dev\\Battle.net\\Launch Options\\WoW");
      ShowLoginForm();
      Log.Info("Logged out.");
   }

   private async Task RestoreLoginAsync()
   {
      // A saved session needs both a ticket and a game account. If either is missing, the login
      // form is shown.
      if (string.IsNullOrEmpty(_settings.SavedTicket) || string.IsNullOrEmpty(_settings.LastGameAccount))
      {
         ShowLoginForm();
         return;
      }

      string ticket;
      try
      {
         // A ticket that cannot be decoded or unprotected is deleted, so later startups stop
         // trying it.
         ticket = TicketProtector.Unprotect(Convert.FromBase64String(_settings.SavedTicket));
      }
      catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or FormatException)
      {
         Log.Info("Saved login unreadable: " + e.Message);
         _settings.SavedTicket = null;
         SaveSettings();
         ShowLoginForm();
         return;
      }

      try
      {
         // Only a refresh the server accepts restores the session. A rejected refresh deletes the
         // saved ticket.
         if (await _login.RefreshAsync(ticket, CancellationToken.None))
         {
            SetSession(new LoginSession(ticket, _settings.LastGameAccount!), _settings.SavedEmail);
            return;
         }

         Log.Info("Saved login expired.");
         _settings.SavedTicket = null;
         SaveSettings();
         ShowLoginForm("Your saved login expired. Please log in again.");
      }
      catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
      {
         Log.Info("Login server unreachable: " + e.Message);
         // When the server is unreachable, the saved ticket is kept, so the next startup tries
         // again.
         ShowLoginForm("Could not reach the login server. You can still play.");
      }
   }

   private void SetSession(LoginSession session, string? email)
   {
      _session = session;
      // The email is shown when known. Otherwise the game account name is shown.
      _accountLabel.Text = email ?? session.GameAccount;
      _loginPanel.Visible = false;
      _accountPanel.Visible = true;
      _body.PerformLayout();
   }

   private void ShowLoginForm(string message = "")
   {
      _session = null;
      _accountPanel.Visible = false;
      _loginPanel.Visible = true;
      _loginError.Text = message;
      // The saved email is filled in only when the field is empty, so text the user has typed is
      // kept.
      if (string.IsNullOrEmpty(_email.Input.Text))
         _email.Input.Text = _settings.SavedEmail ?? "";
      _body.PerformLayout();
   }

   // --- News ---------------------------------------------------------------------

   private async Task LoadNewsAsync()
   {
      // Cards are filled in order, up to the smaller of the card count and the feed's item count.
      // If a failure happens partway through, earlier cards keep their new content and the rest
      // keep their defaults.
      try
      {
         var feed = await NewsClient.FetchAsync(_web, PatcherUrl, CancellationToken.None);
         var cacheDir = LauncherPaths.NewsDir(_gameRoot);
         for (var i = 0; i < _cards.Length && i < feed.Items.Count; i++)
         {
            var item = feed.Items[i];
            var file = await NewsClient.GetImageAsync(_web, PatcherUrl, item.Image, cacheDir,
               CancellationToken.None);
            // A null file means no image was available. The card gets null for its image.
            _cards[i].SetContent(item.Title, item.Text, file is null ? null : LoadFileImage(file), item.Link);
         }

         _body.PerformLayout();
      }
      catch (Exception e)
      {
         Log.Info("News unavailable: " + e.Message);
      }
   }

   /// <summary>
   /// Image.FromStream keeps depending on its stream, so the image is copied into a new Bitmap.
   /// That lets the stream and the cache file be released at once.
   /// </summary>
   private static Image LoadFileImage(string path)
   {
      using var stream = File.OpenRead(path);
      using var image = Image.FromStream(stream);
      return new Bitmap(image);                          // Detaches from the file.
   }

   private async Task RefreshServerStatusAsync()
   {
      // Runs once per show from OnShown, with nothing here catching its exceptions.
      var online = await ServerStatus.IsOnlineAsync();
      _realm.State = online ? RealmState.Online : RealmState.Offline;
   }

   // --- State UI -----------------------------------------------------------------

   private void SetState(MainButtonState state, string? text = null)
   {
      _state = state;
      // Updating shows the caller's percentage text when given. Any state without its own case,
      // including Checking, reads "CHECKING FILES…".
      _mainButton.Text = state switch
      {
         MainButtonState.Play => "PLAY",
         MainButtonState.Retry => "RETRY",
         MainButtonState.Launching => "LAUNCHING…",
         MainButtonState.Updating => text ?? "UPDATING…",
         MainButtonState.Preparing => "PREPARING…",
         _ => "CHECKING FILES…",
      };
      // Only Play and Retry make the button active, and Repair is enabled under the same rule.
      _mainButton.Active = state is MainButtonState.Play or MainButtonState.Retry;
      _repair.Enabled = _mainButton.Active;
   }

   private void ShowError(string message)
   {
      // Showing the bar clears both status labels. Its visibility change makes LayoutBody push the
      // widgets and news down.
      _errorText.Text = message;
      _errorBar.Visible = true;
      _status.Text = "";
      _progressText.Text = "";
   }

   private void HideError() => _errorBar.Visible = false;

   // --- Settings -----------------------------------------------------------------

   private void RestoreWindowPlacement()
   {
      var bounds = _settings.WindowBounds;
      // Saved bounds are used only when all four values exist and the rectangle overlaps some
      // screen's working area. A window saved on a screen that is no longer connected opens
      // centered instead.
      if (bounds is { Length: 4 })
      {
         var rect = new Rectangle(bounds[0], bounds[1], bounds[2], bounds[3]);
         if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(rect)))
         {
            StartPosition = FormStartPosition.Manual;
            Bounds = rect;
         }
      }

      // Maximized is applied even when the saved bounds were rejected.
      if (_settings.WindowMaximized)
         WindowState = FormWindowState.Maximized;
   }

   private void SaveSettings()
   {
      try
      {
         // A failed save is logged, not thrown. The values stay in memory and are written by the
         // next successful save.
         _settings.Save(LauncherPaths.SettingsFile(_gameRoot));
      }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException)
      {
         Log.Info("Could not save settings: " + e.Message);
      }
   }
}
