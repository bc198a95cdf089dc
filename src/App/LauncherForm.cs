/*
 * Main launcher window: it builds every page in code, keeps the selected account, version and
 * settings in a Profile, and saves that Profile through SettingsStore whenever the selection
 * changes. The five pages are cards stacked at the same spot inside main; ShowPage animates
 * between them using cached bitmaps of each page. Long jobs (version install, mod search and
 * install, Java install, sign-in, launch) run as async handlers that lock the buttons through
 * SetBusy and report progress through SetStatus. Launch prepares the mod loader and client mod,
 * refreshes the online token, starts the game, then hides the window until the game exits, while
 * the game-time fields add up play time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FendaNix.Core;
using FendaNix.Infrastructure;
using Timer = System.Windows.Forms.Timer;

namespace FendaNix.App
{
    /// <summary>
    /// Also registered as an application-wide message filter, so it sees mouse-wheel input before
    /// the control under the cursor does and can take over scrolling of the mod list.
    /// </summary>
    internal sealed class LauncherForm : Form, IMessageFilter
    {
        /// <summary>
        /// Shared palette: bg fills the window, input fills text boxes and combo boxes, muted is
        /// used for secondary text and inactive tabs, and accent marks headings, badges and links.
        /// </summary>
        readonly Color bg = Color.FromArgb(12, 13, 18), card = Color.FromArgb(20, 21, 28), input = Color.FromArgb(27, 28, 36), muted = Color.FromArgb(145, 147, 161), accent = Color.FromArgb(145, 124, 255);
        Image? backgroundImage;
        Image? launcherIconImage;
        Icon? launcherWindowIcon;
        /// <summary>
        /// Background image pre-scaled to main's current client size; it is rebuilt only when that
        /// size changes, so ordinary repaints are a single unscaled blit.
        /// </summary>
        Bitmap? backgroundCache;
        Size backgroundCacheSize;
        readonly MinecraftService service = new MinecraftService();
        readonly MicrosoftAuthService authService = new MicrosoftAuthService();
        readonly JavaRuntimeService javaRuntimeService = new JavaRuntimeService();
        readonly ModrinthService modrinthService = new ModrinthService();
        FabricService fabricService;
        Profile profile;
        MicrosoftAccount? account;
        /// <summary>
        /// Saved online accounts, matched by Uuid without regard to case; the active one, if any,
        /// is held in account.
        /// </summary>
        List<MicrosoftAccount> accounts;
        /// <summary>
        /// Saved nickname accounts; offlinePlayerName is the active one and is empty whenever an
        /// online account is active.
        /// </summary>
        List<string> offlineAccounts;
        string offlinePlayerName = "";
        /// <summary>
        /// Non-null only while a sign-in is running; several handlers treat its presence as
        /// "sign-in in progress" and keep account controls locked.
        /// </summary>
        CancellationTokenSource? authCancellation;
        ComboBox versions = null!, accountPicker = null!, personalAccountPicker = null!;
        TextBox player = null!, java = null!, folder = null!, clientIdInput = null!, aliasInput = null!;
        NumericUpDown ram = null!;
        Label status = null!, sideName = null!, modeLabel = null!, modeBadgeLabel = null!, pageTitle = null!, pageSubtitle = null!, gameModeLabel = null!, gameModeHint = null!, versionHint = null!, selectedVersionLabel = null!, installStateLabel = null!, accountStatus = null!, personalAccountStatus = null!, offlineBoxTitle = null!, offlineBoxText = null!;
        AnimatedButton play = null!, install = null!, installClient = null!, save = null!, installJavaButton = null!, browseFolderButton = null!, accountButton = null!, accountAction = null!, addOfflineButton = null!, cancelAuthButton = null!, removeAccountButton = null!, removeOfflineButton = null!, saveAliasButton = null!, profileNameButton = null!, searchModsButton = null!;
        NavigationTab homeTab = null!, accountTab = null!, settingsTab = null!, skinTab = null!, modsTab = null!;
        ProgressBar progress = null!;
        FlowLayoutPanel versionTiles = null!;
        RoundedPanel playCard = null!, settingsCard = null!, infoCard = null!, accountCard = null!, skinCard = null!, modsCard = null!, microsoftAccountsPanel = null!, personalAccountsPanel = null!;
        Panel main = null!;
        SkinPreview skinPreview = null!;
        Label skinNameLabel = null!;
        TextBox modSearch = null!;
        FlowLayoutPanel modResults = null!;
        Label modsStatus = null!;
        MarqueeIndicator modsSearchProgress = null!;
        /// <summary>
        /// Smooth-scroll state for the mod list: the timer moves the list toward modScrollTarget,
        /// which is a positive scroll offset in pixels.
        /// </summary>
        Timer? modScrollTimer;
        int modScrollTarget;
        /// <summary>
        /// pageTransitionTimer drives the page slide, transitionCacheRefreshTimer delays
        /// recapturing a stale page, and gameTimeTimer ticks once a second while a game process is
        /// tracked.
        /// </summary>
        Timer? pageTransitionTimer, transitionCacheRefreshTimer, gameTimeTimer;
        int transitionCacheRefreshPage = -1;
        /// <summary>
        /// One bitmap set per page index 0–4 (library, accounts, settings, skin, mods). A page is
        /// captured the first time it takes part in a transition and is reused after that;
        /// transitionPageCacheDirty marks snapshots that need recapturing.
        /// </summary>
        readonly TransitionCard[]?[] transitionPageCache = new TransitionCard[]?[5];
        readonly bool[] transitionPageCacheDirty = new bool[5];
        LaunchOverlay? launchOverlay;
        /// <summary>
        /// The game process whose run time is being counted; cleared when the session finishes.
        /// </summary>
        Process? trackedGameProcess;
        /// <summary>
        /// Set once the game window has appeared and the launcher has hidden itself, so the Exited
        /// handler knows to show the window again.
        /// </summary>
        bool launcherHiddenForGame;
        Stopwatch? gameTimeClock;
        /// <summary>
        /// totalGameTimeTicks is the persisted total. committedSessionTicks is the part of the
        /// running stopwatch already added to that total, so adding only elapsed minus committed
        /// never counts the same span twice.
        /// </summary>
        long totalGameTimeTicks;
        long committedSessionTicks;
        Stopwatch? pageTransitionClock;
        /// <summary>
        /// currentPage is the page on screen; transitionTargetPage becomes current when the slide
        /// ends.
        /// </summary>
        int currentPage;
        int transitionTargetPage;
        float pageTransitionProgress;
        TransitionCard[]? transitionOutgoingCards, transitionIncomingCards;
        PageTransitionLayer? pageTransitionLayer;
        /// <summary>
        /// Set after a successful mod search and cleared when the selected version changes, so the
        /// mods tab reloads the catalogue for a new version.
        /// </summary>
        bool modsLoaded;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern bool RedrawWindow(IntPtr window, IntPtr updateRect, IntPtr updateRegion, uint flags);

        /// <summary>
        /// Sequential layout that matches the Windows memory-status structure; Length must hold the
        /// structure size before the call.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        struct MemoryStatusEx
        {
            public uint Length, MemoryLoad;
            public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
        }

        /// <summary>
        /// Returns the largest RAM setting offered, in MB. It leaves 2 GB for the system, rounds
        /// down to a multiple of 512 and clamps the result to 1024–32768. Example: 16301 MB
        /// installed gives (16301 − 2048) / 512 = 27, so 27 × 512 = 13824. Example: 1500 MB gives
        /// −548 / 512 = −1 (integer division truncates toward zero), so −512, which is clamped up
        /// to 1024.
        /// </summary>
        static int RecommendedRamLimitMb()
        {
            // Keep the limit conservative and derive it from the real Windows memory size.
            try
            {
                MemoryStatusEx status = new MemoryStatusEx { Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(MemoryStatusEx)) };
                if (GlobalMemoryStatusEx(ref status))
                {
                    int totalMb = (int)(status.TotalPhysical / 1024UL / 1024UL);
                    int safeLimit = ((totalMb - 2048) / 512) * 512;
                    return Math.Max(1024, Math.Min(32768, safeLimit));
                }
            }
            catch { }
            // Used when the memory query fails or throws.
            return 4096;
        }

        /// <summary>
        /// Account selection at start-up: a saved nickname that still exists in the nickname list
        /// wins if the profile says offline; otherwise the online account whose Uuid matches the
        /// profile. If neither resolves, the first online account is used, then the first nickname.
        /// </summary>
        public LauncherForm()
        {
            profile = SettingsStore.Load();
            totalGameTimeTicks = GameTimeStore.LoadTicks();
            fabricService = new FabricService(service);
            accounts = AccountStore.LoadAll();
            offlineAccounts = OfflineAccountStore.LoadAll();
            // Takes the stored spelling of the name from the list, not the profile's, because the
            // match ignores case.
            if (string.Equals(profile.AccountType, "offline", StringComparison.OrdinalIgnoreCase) && OfflineAccountStore.IsValidName(profile.PlayerName) && offlineAccounts.Any(x => string.Equals(x, profile.PlayerName, StringComparison.OrdinalIgnoreCase))) offlinePlayerName = offlineAccounts.First(x => string.Equals(x, profile.PlayerName, StringComparison.OrdinalIgnoreCase));
            else if (string.Equals(profile.AccountType, "microsoft", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(profile.AccountUuid)) account = accounts.FirstOrDefault(x => string.Equals(x.Uuid, profile.AccountUuid, StringComparison.OrdinalIgnoreCase));
            if (account == null && string.IsNullOrEmpty(offlinePlayerName) && accounts.Count > 0) account = accounts[0];
            if (account == null && string.IsNullOrEmpty(offlinePlayerName) && offlineAccounts.Count > 0) offlinePlayerName = offlineAccounts[0];
            Text = "FendaNix"; Width = 1280; Height = 820; MinimumSize = new Size(1000, 680); StartPosition = FormStartPosition.CenterScreen; BackColor = bg; ForeColor = Color.White; Font = new Font("Segoe UI", 10F); DoubleBuffered = true;
            // Each embedded resource is optional; any failure leaves the field null and the UI
            // falls back (no icon, gradient background, empty logo).
            try { using (Stream? launcherIconStream = GetType().Assembly.GetManifestResourceStream("FendaNix.Icon.ico")) if (launcherIconStream != null) { launcherWindowIcon = new Icon(launcherIconStream); Icon = launcherWindowIcon; } } catch { launcherWindowIcon = null; }
            // The image is copied into a new Bitmap so the resource stream can be closed; an image
            // read straight from a stream needs that stream to stay open.
            try { using (Stream? backgroundStream = GetType().Assembly.GetManifestResourceStream("FendaNix.Background.jpg")) if (backgroundStream != null) using (Image source = Image.FromStream(backgroundStream)) backgroundImage = new Bitmap(source); } catch { backgroundImage = null; }
            try { using (Stream? iconStream = GetType().Assembly.GetManifestResourceStream("FendaNix.Icon.png")) if (iconStream != null) using (Image source = Image.FromStream(iconStream)) launcherIconImage = new Bitmap(source); } catch { launcherIconImage = null; }
            // Build must run before the overlay is added, so the overlay is created last and then
            // brought to the front over every page.
            Build();
            launchOverlay = new LaunchOverlay { Dock = DockStyle.Fill, Visible = false };
            Controls.Add(launchOverlay);
            launchOverlay.BringToFront();
            // Ticks only while a game session is running; BeginGameTimeSession starts it and
            // FinishGameTimeSession stops it.
            gameTimeTimer = new Timer { Interval = 1000 };
            gameTimeTimer.Tick += (s, e) => UpdateGameTime();
            UpdateGameTimeLabel();
            // The filter stays registered for the life of the window and is removed in FormClosed;
            // PreFilterMessage checks that the mods card is visible before acting.
            Application.AddMessageFilter(this);
            // The game-time session is finished before anything is disposed, so time from a
            // still-running game is saved to disk on close.
            FormClosed += (s, e) => { FinishGameTimeSession(); Application.RemoveMessageFilter(this);
                if (modScrollTimer != null) modScrollTimer.Dispose();
                if (pageTransitionTimer != null) pageTransitionTimer.Dispose();
                if (transitionCacheRefreshTimer != null) transitionCacheRefreshTimer.Dispose();
                if (gameTimeTimer != null) gameTimeTimer.Dispose();
                if (backgroundImage != null) backgroundImage.Dispose();
                if (launcherIconImage != null) launcherIconImage.Dispose();
                if (launcherWindowIcon != null) launcherWindowIcon.Dispose();
                if (backgroundCache != null) backgroundCache.Dispose();
                DisposeTransitionPageCache(); };
            // Versions are loaded only after the window is shown, so the window appears at once
            // while the installed versions and the catalogue load asynchronously.
            Shown += async (s, e) => { UpdateAccountUi(); await LoadVersions(); };
        }

        /// <summary>
        /// Consumes wheel messages whose cursor position lies over the mod list while the mods card
        /// is visible, and sends them to the smooth scroller. Returning true stops the message from
        /// reaching the list's own scrolling as well.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != 0x20A || modResults == null || !modsCard.Visible) return false;
            Point cursor = Cursor.Position;
            if (!modResults.RectangleToScreen(modResults.ClientRectangle).Contains(cursor)) return false;
            // The wheel delta is the signed high word of WParam; the short cast keeps it negative
            // for downward turns (for example −120).
            int delta = (short)((m.WParam.ToInt64() >> 16) & 0xffff);
            ScrollModsByWheel(delta);
            return true;
        }

        /// <summary>
        /// Moves the scroll target 120 px per wheel notch, clamped to the scrollable range, and
        /// lets a 10 ms timer close 12% of the remaining distance per tick (at least 1 px).
        /// Example: target 120 px away gives steps of 14, 12, 11… until within 1 px, when it snaps
        /// to the target and stops.
        /// </summary>
        void ScrollModsByWheel(int delta)
        {
            if (modResults == null || delta == 0) return;
            // AutoScrollPosition reports negative coordinates, so it is negated to get a positive
            // offset.
            int current = -modResults.AutoScrollPosition.Y;
            // The timer is created on the first wheel event and reused; its handler reads
            // modScrollTarget live, so later wheel events simply move the target.
            if (modScrollTimer == null)
            {
                modScrollTarget = current;
                modScrollTimer = new Timer { Interval = 10 };
                modScrollTimer.Tick += (s, e) =>
                {
                    if (modResults == null || modResults.IsDisposed) { modScrollTimer!.Stop(); return; }
                    int now = -modResults.AutoScrollPosition.Y;
                    int remaining = modScrollTarget - now;
                    if (Math.Abs(remaining) <= 1)
                    {
                        modResults.AutoScrollPosition = new Point(0, modScrollTarget);
                        modScrollTimer.Stop();
                        return;
                    }
                    int step = Math.Max(1, (int)Math.Round(Math.Abs(remaining) * 0.12));
                    modResults.AutoScrollPosition = new Point(0, now + Math.Sign(remaining) * step);
                };
            }
            // When no animation is running the target restarts from the real position, so a scroll
            // made with the scrollbar in the meantime is not undone.
            if (!modScrollTimer.Enabled) modScrollTarget = current;
            // Largest reachable offset: Maximum − LargeChange + 1, never below 0.
            int maximum = Math.Max(0, modResults.VerticalScroll.Maximum - modResults.VerticalScroll.LargeChange + 1);
            // Positive delta (wheel away from the user) scrolls up, hence the −1.
            modScrollTarget = Math.Max(0, Math.Min(maximum, modScrollTarget + (delta > 0 ? -1 : 1) * 120));
            if (!modScrollTimer.Enabled) modScrollTimer.Start();
        }

        /// <summary>
        /// Builds the window in a fixed order: background panel, top bar with tabs and user chip,
        /// page header, then all six cards at the same position, of which only the library cards
        /// start visible, and the status line. LayoutCards runs at the end and on every resize of
        /// main to set widths.
        /// </summary>
        void Build()
        {
            // Docked Fill but added before the top bar; docking is processed from the end of the
            // control collection, so the bar claims its strip first and main fills the rest.
            main = new BufferedPanel { Dock = DockStyle.Fill, BackColor = bg, Padding = new Padding(30, 25, 30, 22) };
            main.Paint += PaintWorldBackground;
            Controls.Add(main);

            var topbar = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.FromArgb(11, 10, 16), Padding = new Padding(26, 0, 25, 0) };
            topbar.Paint += (s, e) => { using (Pen divider = new Pen(Color.FromArgb(47, 42, 54))) e.Graphics.DrawLine(divider, 0, topbar.Height - 1, topbar.Width, topbar.Height - 1); };
            Controls.Add(topbar);
            var logo = new PictureBox { Left = 0, Top = 17, Width = 40, Height = 40, BackColor = Color.Transparent, SizeMode = PictureBoxSizeMode.Zoom, Image = launcherIconImage };
            topbar.Controls.Add(logo);
            AddLabel(topbar, "FendaNix", 49, 17, 154, 25, 15, true, Color.White);
            AddLabel(topbar, "MINECRAFT LAUNCHER", 50, 41, 154, 16, 7, true, muted);
            // Tab order defines the page numbers used by ShowPage: 0 library, 1 accounts, 2
            // settings, 3 skin, 4 mods.
            homeTab = NavButton(topbar, "ГЛАВНАЯ", 232, true); accountTab = NavButton(topbar, "АККАУНТЫ", 344, false); settingsTab = NavButton(topbar, "НАСТРОЙКИ", 468, false); skinTab = NavButton(topbar, "СКИН", 600, false); modsTab = NavButton(topbar, "МОДЫ", 696, false);
            homeTab.Click += (s, e) => ShowPage(0);
            accountTab.Click += (s, e) => ShowPage(1);
            settingsTab.Click += (s, e) => ShowPage(2);
            skinTab.Click += (s, e) => ShowPage(3);
            // The catalogue is loaded with an empty query only on the first visit after a version
            // change; later visits keep the last results.
            modsTab.Click += async (s, e) => { ShowPage(4); if (!modsLoaded) await SearchModsAsync(""); };

            accountButton = ActionButton("Войти Microsoft", true, 0, 0, 168, 38); accountButton.Top = 19; accountButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            topbar.Controls.Add(accountButton);
            accountButton.Click += (s, e) => ShowPage(1);

            var userChip = new RoundedPanel { Width = 174, Height = 40, Top = 18, BackColor = Color.FromArgb(25, 22, 32), Radius = 18, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            topbar.Controls.Add(userChip);
            AddLabel(userChip, "●", 13, 11, 15, 18, 9, true, accent);
            sideName = AddLabel(userChip, profile.PlayerName, 33, 10, 124, 19, 9, true, Color.White);
            modeLabel = AddLabel(userChip, "АККАУНТ НЕ ПОДКЛЮЧЁН", 33, 25, 138, 14, 6, true, muted);
            // Keeps the user chip against the right edge and the account button to its left, but
            // never further left than 470 and 620 px, so they don't cover the tabs on narrow
            // windows.
            topbar.Resize += (s, e) => { userChip.Left = Math.Max(470, topbar.ClientSize.Width - userChip.Width - 16); accountButton.Left = Math.Max(620, userChip.Left - accountButton.Width - 12); };
            userChip.Left = Math.Max(470, topbar.ClientSize.Width - userChip.Width - 16);
            accountButton.Left = Math.Max(620, userChip.Left - accountButton.Width - 12);

            AddLabel(main, "FENDANIX  /  JAVA EDITION", 0, 0, 360, 18, 8, true, accent);
            pageTitle = AddLabel(main, "Библиотека Minecraft", 0, 22, 600, 36, 23, true, Color.White);
            pageSubtitle = AddLabel(main, "Твои версии, миры и игровой профиль", 1, 61, 600, 22, 9, false, Color.FromArgb(199, 205, 222));

            var onlineBadge = new RoundedPanel { Width = 162, Height = 34, Top = 8, BackColor = Color.FromArgb(27, 24, 34), Radius = 17, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            main.Controls.Add(onlineBadge);
            onlineBadge.Left = Math.Max(0, main.ClientSize.Width - onlineBadge.Width);
            modeBadgeLabel = AddLabel(onlineBadge, "●  ОНЛАЙН-АККАУНТ", 12, 8, 143, 19, 7, true, accent);
            // Every resize of main re-runs LayoutCards, which sets all card widths from main's
            // width.
            main.Resize += (s, e) => { LayoutCards(); onlineBadge.Left = Math.Max(0, main.ClientSize.Width - onlineBadge.Width); };

            // All cards share Top 105; which page is shown depends only on their Visible flags,
            // set by ShowPage's transition.
            playCard = new RoundedPanel { Left = 0, Top = 105, Height = 466, BackColor = Color.FromArgb(255, 16, 20, 30), Radius = 18, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            infoCard = new RoundedPanel { Left = 0, Top = 105, Height = 466, BackColor = Color.FromArgb(255, 19, 21, 34), Radius = 20, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; infoCard.Paint += PaintInfoCard;
            accountCard = new RoundedPanel { Left = 0, Top = 105, Height = 466, BackColor = Color.FromArgb(255, 16, 20, 30), Radius = 18, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false };
            settingsCard = new RoundedPanel { Left = 0, Top = 105, Height = 466, BackColor = Color.FromArgb(255, 16, 20, 30), Radius = 18, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false };
            skinCard = new RoundedPanel { Left = 0, Top = 105, Height = 512, BackColor = Color.FromArgb(255, 16, 20, 30), Radius = 18, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false };
            modsCard = new RoundedPanel { Left = 0, Top = 105, Height = 512, BackColor = Color.FromArgb(255, 16, 20, 30), Radius = 18, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false };
            main.Controls.Add(playCard); main.Controls.Add(infoCard); main.Controls.Add(accountCard); main.Controls.Add(settingsCard); main.Controls.Add(skinCard); main.Controls.Add(modsCard);
            BuildPlayCard();
            BuildAccountCard();
            BuildSettingsCard();
            BuildSkinCard();
            BuildModsCard();
            BuildInfoCard();
            // Marquee bar shown by SetBusy and by mod installs while work is running.
            progress = new ProgressBar { Left = 0, Top = 584, Width = 500, Height = 8, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 18, Visible = false, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            main.Controls.Add(progress);
            status = AddLabel(main, "Готово к работе", 0, 596, 900, 20, 8, false, muted); status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            LayoutCards();
        }

        /// <summary>
        /// Library card: version picker and tiles, read-only player field, the play button and the
        /// install/save buttons. Positions here are starting values; LayoutCards resizes most of
        /// them.
        /// </summary>
        void BuildPlayCard()
        {
            AddLabel(playCard, "БИБЛИОТЕКА", 22, 18, 180, 18, 8, true, accent);
            AddLabel(playCard, "Мои версии", 22, 40, 220, 28, 16, true, Color.White);
            AddLabel(playCard, "ВЫБРАТЬ ВЕРСИЮ", 22, 78, 160, 17, 7, true, muted);
            versions = new ComboBox { Left = 22, Top = 99, Width = 250, Height = 31, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = input, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F) };
            playCard.Controls.Add(versions);
            // A version change re-syncs the info card and tiles and clears modsLoaded, because mod
            // results depend on the game version.
            versions.SelectedIndexChanged += (s, e) => { UpdateVersionHint(); MarkSelectedTile(); modsLoaded = false; };
            versionTiles = new FlowLayoutPanel { Left = 22, Top = 146, Width = 501, Height = 132, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 2) };
            playCard.Controls.Add(versionTiles);
            AddLabel(playCard, "АККАУНТ MINECRAFT", 22, 304, 210, 17, 8, true, muted);
            // Display only: the text is set by UpdateAccountUi and the box stays disabled.
            player = Input(playCard, "Сначала подключи Microsoft", 22, 326, 202, 36); player.ReadOnly = true; player.Enabled = false;
            play = ActionButton("ИГРАТЬ", true, 240, 319, 260, 50);
            playCard.Controls.Add(play);
            play.Click += async (s, e) => await Launch();
            install = ActionButton("ВЕРСИЯ", false, 22, 389, 145, 48);
            playCard.Controls.Add(install);
            install.Click += async (s, e) => await InstallSelected();
            save = ActionButton("СОХРАНИТЬ", false, 176, 389, 145, 48);
            playCard.Controls.Add(save);
            save.Click += (s, e) => { Save(); SetStatus("Профиль и настройки сохранены."); };
        }


        /// <summary>
        /// Mods card: the bundled-client install button, the search box and a vertical list of
        /// result cards filled by SearchModsAsync.
        /// </summary>
        void BuildModsCard()
        {
            AddLabel(modsCard, "КАТАЛОГ FABRIC", 28, 20, 260, 18, 8, true, accent);
            AddLabel(modsCard, "Поиск модов Modrinth для выбранной версии", 29, 48, 520, 20, 9, false, muted);
            installClient = ActionButton("УСТАНОВИТЬ FENDANIX CLIENT", false, 720, 36, 270, 42);
            installClient.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            modsCard.Controls.Add(installClient);
            // After installing the client the search is repeated, since the selected version may
            // have changed to the loader version and the results depend on it.
            installClient.Click += async (s, e) =>
            {
                await InstallFendaNixClient();
                await SearchModsAsync(modSearch == null ? "" : modSearch.Text.Trim());
            };
            AddLabel(modsCard, "НАЙТИ МОД", 28, 112, 150, 17, 8, true, muted);
            modSearch = Input(modsCard, "", 28, 134, 600, 38);
            modSearch.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            searchModsButton = ActionButton("ПОИСК", true, 642, 134, 132, 38);
            searchModsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            modsCard.Controls.Add(searchModsButton);
            searchModsButton.Click += async (s, e) => await SearchModsAsync(modSearch.Text.Trim());
            // Enter runs the search unless the search button is locked by a running search or mod
            // install; SuppressKeyPress stops the text box from beeping or inserting a line.
            modSearch.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; if (searchModsButton.Enabled) await SearchModsAsync(modSearch.Text.Trim()); } };
            modsStatus = AddLabel(modsCard, "Загружаю каталог совместимых модов…", 28, 180, 820, 20, 9, false, muted);
            // Only visible while a search is running; its Left is set again by LayoutCards.
            modsSearchProgress = new MarqueeIndicator { Left = 890, Top = 185, Width = 180, Height = 6, Visible = false, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            modsCard.Controls.Add(modsSearchProgress);
            // TopDown without wrapping gives one result per row; PreFilterMessage and
            // ScrollModsByWheel replace its wheel scrolling.
            modResults = new FlowLayoutPanel { Left = 28, Top = 207, Width = 900, Height = 282, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, BackColor = Color.Transparent, Padding = new Padding(0, 0, 6, 4), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            modResults.Resize += (s, e) => ResizeModCards();
            modsCard.Controls.Add(modResults);
            AddLabel(modsCard, "Моды ставятся в папку mods выбранной игры. Для установки нужна Fabric-версия.", 28, 490, 900, 17, 8, false, muted);
        }

        /// <summary>
        /// Searches compatible mods for the selected version and rebuilds the list. It needs a
        /// mod-loader version, recognised by the "fabric-loader-" id prefix or a "fabric" type, and
        /// uses the underlying game version (GetBaseVersion) as the search filter. Old result cards
        /// are disposed before the request, so a failed search leaves the list empty with an error
        /// text.
        /// </summary>
        async Task SearchModsAsync(string query)
        {
            // Flagged both before and after the search so the cached mods-page snapshot is
            // recaptured once the page settles.
            MarkTransitionPageCacheDirty(4);
            var version = versions == null ? null : versions.SelectedItem as VersionInfo;
            if (version == null) { modsLoaded = false; if (modsStatus != null) modsStatus.Text = "Сначала выбери версию Minecraft на главной."; return; }
            bool fabricSelected = version.Id.StartsWith("fabric-loader-", StringComparison.OrdinalIgnoreCase) || string.Equals(version.Type, "fabric", StringComparison.OrdinalIgnoreCase);
            if (!fabricSelected) { modsLoaded = false; modResults.Controls.Clear(); modsStatus.Text = "Выбери Fabric-версию на главной или установи FendaNix Client — он подготовит Fabric."; return; }
            // For example a loader version id maps to the plain game version it was built on; that
            // value goes to both the search and the status text.
            string baseVersion = service.GetBaseVersion(folder.Text, version.Id);
            modsLoaded = false;
            // Scroll state is reset so the new list starts at the top and no old animation target
            // remains.
            if (modScrollTimer != null) modScrollTimer.Stop(); modScrollTarget = 0; modResults.AutoScrollPosition = Point.Empty;
            modResults.SuspendLayout();
            // Removing controls does not dispose them, so each card is disposed first to free its
            // handles.
            foreach (Control control in modResults.Controls.Cast<Control>().ToList()) control.Dispose();
            modResults.Controls.Clear();
            modResults.ResumeLayout();
            modsStatus.Text = "Ищу моды для Fabric · Minecraft " + baseVersion + "…";
            searchModsButton.Enabled = false; searchModsButton.Text = "ПОИСК…"; modsSearchProgress.Visible = true; modsSearchProgress.BringToFront();
            try
            {
                // Layout is suspended while the cards are added and resumed once, so the list is
                // laid out a single time rather than once per card.
                var projects = await modrinthService.SearchAsync(query, baseVersion);
                modResults.SuspendLayout();
                foreach (var project in projects) AddModResultCard(project);
                modResults.ResumeLayout(false);
                modResults.PerformLayout();
                ResizeModCards();
                // Set only on success; after a failure the next visit to the tab searches again.
                modsLoaded = true;
                MarkTransitionPageCacheDirty(4);
                modsStatus.Text = projects.Count == 0 ? "Совместимых модов не найдено. Попробуй другое название." : "Найдено модов: " + projects.Count + " · Fabric " + baseVersion;
            }
            catch (Exception ex) { modsStatus.Text = "Не удалось загрузить каталог: " + ex.Message; }
            finally { searchModsButton.Enabled = true; searchModsButton.Text = "ПОИСК"; modsSearchProgress.Visible = false; }
        }

        /// <summary>
        /// One 82 px result row: title, description cut to 113 characters plus an ellipsis when
        /// longer than 116, author with formatted download count, and an install button kept 18 px
        /// from the right edge on every resize.
        /// </summary>
        void AddModResultCard(ModrinthProject project)
        {
            var item = new RoundedPanel { Width = Math.Max(360, modResults.ClientSize.Width - 24), Height = 82, BackColor = Color.FromArgb(30, 34, 48), Radius = 12, Margin = new Padding(0, 0, 0, 9) };
            modResults.Controls.Add(item);
            AddLabel(item, project.Title, 16, 11, 560, 22, 12, true, Color.White);
            string description = project.Description ?? "";
            if (description.Length > 116) description = description.Substring(0, 113) + "…";
            AddLabel(item, description, 16, 35, 560, 20, 8, false, Color.FromArgb(183, 193, 212));
            AddLabel(item, project.Author + "  ·  " + FormatDownloads(project.Downloads) + " загрузок", 16, 57, 480, 17, 7, false, muted);
            // Starts at the right side of the row; the Resize handler keeps it there as
            // ResizeModCards changes the row width.
            var install = ActionButton("УСТАНОВИТЬ", false, item.Width - 142, 20, 124, 42);
            install.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            item.Controls.Add(install);
            install.Click += async (s, e) => await InstallMod(project, install);
            item.Resize += (s, e) => install.Left = item.ClientSize.Width - install.Width - 18;
        }

        /// <summary>
        /// Gives every result row the list width minus 26 px (room for the scrollbar), but at least
        /// 360 px.
        /// </summary>
        void ResizeModCards()
        {
            if (modResults == null) return;
            int width = Math.Max(360, modResults.ClientSize.Width - 26);
            foreach (Control control in modResults.Controls) control.Width = width;
        }

        /// <summary>
        /// Compact download count using the current culture's decimal separator: 1240000 gives "1.2
        /// млн", 15400 gives "15.4 тыс.", 999 stays "999".
        /// </summary>
        static string FormatDownloads(long count)
        {
            if (count >= 1000000) return (count / 1000000.0).ToString("0.#") + " млн";
            if (count >= 1000) return (count / 1000.0).ToString("0.#") + " тыс.";
            return count.ToString();
        }

        /// <summary>
        /// Installs one project into the mods folder of the game directory for the base version of
        /// the selected loader version; ModrinthService returns the file names written. On success
        /// the button stays disabled and shows the installed state; on failure it is enabled again
        /// so the user can retry.
        /// </summary>
        async Task InstallMod(ModrinthProject project, AnimatedButton button)
        {
            var version = versions == null ? null : versions.SelectedItem as VersionInfo;
            bool fabricSelected = version != null && (version.Id.StartsWith("fabric-loader-", StringComparison.OrdinalIgnoreCase) || string.Equals(version.Type, "fabric", StringComparison.OrdinalIgnoreCase));
            if (!fabricSelected) { modsStatus.Text = "Выбери установленную Fabric-версию на главной."; return; }
            // The search button is locked too, so the list is not cleared and disposed while this
            // install still refers to its button.
            button.Enabled = false; searchModsButton.Enabled = false;
            if (progress != null) progress.Visible = true;
            string baseVersion = service.GetBaseVersion(folder.Text, version!.Id);
            try
            {
                var files = await modrinthService.InstallAsync(project, baseVersion, folder.Text, SetStatus);
                // More than one file means dependencies were installed with the mod.
                modsStatus.Text = project.Title + " установлен" + (files.Count > 1 ? " вместе с зависимостями" : "") + ".";
                SetStatus("Установлено файлов: " + string.Join(", ", files.ToArray()));
                button.Text = "УСТАНОВЛЕН"; button.Primary = true; button.Invalidate();
            }
            catch (Exception ex) { modsStatus.Text = "Не удалось установить " + project.Title + ": " + ex.Message; SetStatus(modsStatus.Text); button.Enabled = true; }
            finally { searchModsButton.Enabled = true; if (progress != null) progress.Visible = false; }
        }

        void BuildInfoCard()
        {
            AddLabel(infoCard, "ВРЕМЯ В ИГРЕ", 20, 20, 210, 18, 8, true, Color.FromArgb(221, 130, 176));
            gameModeLabel = AddLabel(infoCard, "Игровой режим", 20, 43, 270, 28, 15, true, Color.White);
            // Shows the total stored at start-up; UpdateGameTimeLabel keeps it current later.
            gameModeHint = AddLabel(infoCard, "Всего: " + FormatGameTime(totalGameTimeTicks), 20, 78, 260, 20, 9, false, muted);
            var divider = new Panel { Left = 20, Top = 117, Height = 1, BackColor = Color.FromArgb(69, 49, 62), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            infoCard.Controls.Add(divider);
            AddLabel(infoCard, "ВЫБРАННАЯ ВЕРСИЯ", 20, 142, 240, 17, 7, true, muted);
            selectedVersionLabel = AddLabel(infoCard, "Загрузка…", 20, 165, 280, 28, 15, true, Color.White);
            versionHint = AddLabel(infoCard, "Выбери версию в библиотеке", 20, 196, 280, 38, 8, false, muted);
            installStateLabel = AddLabel(infoCard, "Каталог версий обновляется при подключении к интернету.", 20, 247, 280, 55, 8, false, Color.FromArgb(202, 190, 201));
            var readyBox = new RoundedPanel { Left = 20, Top = 332, Width = 280, Height = 92, BackColor = Color.FromArgb(40, 30, 40), Radius = 12, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            infoCard.Controls.Add(readyBox);
            AddLabel(readyBox, "●", 14, 13, 16, 18, 9, true, accent);
            offlineBoxTitle = AddLabel(readyBox, "ОНЛАЙН-АККАУНТ", 36, 12, 200, 17, 7, true, accent);
            offlineBoxText = AddLabel(readyBox, "Подключи Microsoft-аккаунт,\nчтобы играть на серверах.", 14, 38, 252, 42, 8, false, Color.FromArgb(211, 199, 210));
        }

        /// <summary>
        /// Accounts card: online accounts with client ID entry, sign-in, cancel, removal and
        /// display alias on the left; nickname accounts on the right. Widths are set again by
        /// LayoutCards.
        /// </summary>
        void BuildAccountCard()
        {
            microsoftAccountsPanel = new RoundedPanel { Left = 22, Top = 10, Width = 560, Height = 444, BackColor = Color.FromArgb(255, 23, 26, 38), Radius = 16 };
            personalAccountsPanel = new RoundedPanel { Left = 598, Top = 10, Width = 560, Height = 444, BackColor = Color.FromArgb(255, 23, 26, 38), Radius = 16 };
            accountCard.Controls.Add(microsoftAccountsPanel); accountCard.Controls.Add(personalAccountsPanel);
            AddLabel(microsoftAccountsPanel, "MICROSOFT", 22, 18, 180, 18, 8, true, accent);
            AddLabel(microsoftAccountsPanel, "Microsoft-аккаунты", 22, 42, 470, 30, 18, true, Color.White);
            AddLabel(microsoftAccountsPanel, "Для серверов с проверкой Microsoft и лицензией Minecraft.", 22, 78, 500, 35, 8, false, muted);
            AddLabel(microsoftAccountsPanel, "OAUTH CLIENT ID", 22, 126, 240, 18, 8, true, muted);
            // The client ID typed here is validated as a GUID and saved by AccountAction before
            // sign-in starts.
            clientIdInput = Input(microsoftAccountsPanel, profile.MicrosoftClientId, 22, 148, 500, 34);
            AddLabel(microsoftAccountsPanel, "Публичный ID приложения Microsoft. Секрет сюда не вводи.", 22, 185, 500, 19, 7, false, muted);
            var registrationLink = new LinkLabel { Text = "Нет аккаунта Microsoft? Создать ↗", Left = 22, Top = 210, Width = 320, Height = 22, LinkColor = accent, ActiveLinkColor = Color.White, VisitedLinkColor = accent, BackColor = Color.Transparent, Font = new Font("Segoe UI", 8F, FontStyle.Bold), Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false };
            microsoftAccountsPanel.Controls.Add(registrationLink);
            registrationLink.LinkClicked += (s, e) => OpenMicrosoftRegistration();

            AddLabel(microsoftAccountsPanel, "СОХРАНЁННЫЕ MICROSOFT-АККАУНТЫ", 22, 232, 360, 18, 8, true, muted);
            accountPicker = new ComboBox { Left = 22, Top = 254, Width = 500, Height = 32, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = input, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F) };
            microsoftAccountsPanel.Controls.Add(accountPicker);
            // Handler is detached and reattached by RefreshAccountPicker while it refills the
            // list, so refilling does not count as a user choice.
            accountPicker.SelectedIndexChanged += AccountPickerChanged;
            accountAction = ActionButton("＋   Войти через Microsoft", true, 22, 298, 245, 40);
            microsoftAccountsPanel.Controls.Add(accountAction);
            accountAction.Click += async (s, e) => await AccountAction();
            removeAccountButton = ActionButton("Удалить", false, 282, 292, 110, 40);
            microsoftAccountsPanel.Controls.Add(removeAccountButton);
            removeAccountButton.Click += (s, e) => RemoveSelectedMicrosoftAccount();
            profileNameButton = ActionButton("Профиль ↗", false, 407, 292, 115, 40);
            microsoftAccountsPanel.Controls.Add(profileNameButton);
            profileNameButton.Click += (s, e) => OpenMinecraftProfile();
            // Occupies the same spot as the remove button and is shown only while a sign-in runs.
            cancelAuthButton = ActionButton("Отмена", false, 282, 292, 110, 40);
            cancelAuthButton.Enabled = false; cancelAuthButton.Visible = false;
            microsoftAccountsPanel.Controls.Add(cancelAuthButton);
            // Cancels the running sign-in; AccountAction's catch for OperationCanceledException
            // then restores the UI.
            cancelAuthButton.Click += (s, e) => { if (authCancellation != null) authCancellation.Cancel(); };
            accountStatus = AddLabel(microsoftAccountsPanel, "Создай аккаунт Microsoft или войди в существующий. Для Java Edition нужна лицензия Minecraft.", 22, 348, 500, 34, 8, false, Color.FromArgb(204, 211, 229));

            AddLabel(personalAccountsPanel, "ЛИЧНЫЕ АККАУНТЫ", 22, 18, 240, 18, 8, true, accent);
            AddLabel(personalAccountsPanel, "Вход по нику", 22, 42, 470, 30, 18, true, Color.White);
            AddLabel(personalAccountsPanel, "Создай личный игровой профиль и запускай Minecraft с выбранным ником.", 22, 78, 500, 38, 8, false, muted);
            AddLabel(personalAccountsPanel, "СОХРАНЁННЫЕ ЛИЧНЫЕ АККАУНТЫ", 22, 126, 360, 18, 8, true, muted);
            personalAccountPicker = new ComboBox { Left = 22, Top = 149, Width = 500, Height = 32, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = input, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F) };
            personalAccountsPanel.Controls.Add(personalAccountPicker);
            personalAccountPicker.SelectedIndexChanged += PersonalAccountPickerChanged;
            addOfflineButton = ActionButton("＋   Создать личный аккаунт", true, 22, 196, 275, 42);
            personalAccountsPanel.Controls.Add(addOfflineButton);
            addOfflineButton.Click += (s, e) => AddOfflineProfile();
            removeOfflineButton = ActionButton("Удалить выбранный", false, 312, 196, 210, 42);
            personalAccountsPanel.Controls.Add(removeOfflineButton);
            removeOfflineButton.Click += (s, e) => RemoveSelectedOfflineAccount();
            personalAccountStatus = AddLabel(personalAccountsPanel, "Ник-профиль сохраняется на этом компьютере. С ним можно играть в одиночном режиме и на серверах без Microsoft-проверки.", 22, 255, 500, 90, 8, false, Color.FromArgb(204, 211, 229));
            // Alias editing sits at the bottom of the online panel because it applies only to
            // online accounts (SaveLauncherAlias).
            AddLabel(microsoftAccountsPanel, "ИМЯ В FENDANIX", 22, 386, 240, 17, 8, true, muted);
            aliasInput = Input(microsoftAccountsPanel, "", 22, 407, 300, 30);
            saveAliasButton = ActionButton("Сохранить имя", false, 335, 402, 160, 34);
            microsoftAccountsPanel.Controls.Add(saveAliasButton);
            saveAliasButton.Click += (s, e) => SaveLauncherAlias();
        }

        /// <summary>
        /// Settings card: game folder, Java path, RAM and save. Edits to folder, Java and RAM only
        /// mark the settings snapshot stale; Save copies them into the profile.
        /// </summary>
        void BuildSettingsCard()
        {
            AddLabel(settingsCard, "ПЕРСОНАЛИЗАЦИЯ", 24, 22, 190, 18, 8, true, accent);
            AddLabel(settingsCard, "Папка и производительность", 24, 47, 420, 28, 16, true, Color.White);
            AddLabel(settingsCard, "ПАПКА ИГРЫ", 24, 105, 300, 18, 8, true, muted);
            folder = Input(settingsCard, profile.GameDirectory, 24, 128, 480, 36);
            folder.TextChanged += (s, e) => MarkTransitionPageCacheDirty(2);
            browseFolderButton = ActionButton("…", false, 0, 128, 46, 36);
            settingsCard.Controls.Add(browseFolderButton);
            // Picking a folder writes it to the profile at once and reloads versions from the new
            // folder; other settings are still saved only by Save.
            browseFolderButton.Click += async (s, e) => { using FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = folder.Text, Description = "Папка файлов FendaNix и Minecraft" }; if (dialog.ShowDialog() == DialogResult.OK) { folder.Text = dialog.SelectedPath; profile.GameDirectory = dialog.SelectedPath; await LoadVersions(); } };
            AddLabel(settingsCard, "JAVA", 24, 188, 100, 18, 8, true, muted); java = Input(settingsCard, profile.JavaPath, 24, 211, 480, 36);
            java.TextChanged += (s, e) => MarkTransitionPageCacheDirty(2);
            installJavaButton = ActionButton("Установить Java 21", false, 520, 211, 170, 36);
            settingsCard.Controls.Add(installJavaButton);
            installJavaButton.Click += async (s, e) => await InstallJavaRuntime();
            AddLabel(settingsCard, "ОПЕРАТИВНАЯ ПАМЯТЬ · МБ", 24, 271, 250, 18, 8, true, muted);
            int ramLimit = RecommendedRamLimitMb();
            // Range 512 MB to the recommended limit in 512 MB steps. The stored value is clamped
            // into that range, e.g. 16384 on a machine limited to 13824 shows 13824.
            ram = new NumericUpDown { Left = 24, Top = 294, Width = 160, Height = 36, Minimum = 512, Maximum = ramLimit, Increment = 512, Value = Math.Max(512, Math.Min(ramLimit, profile.RamMb)), BackColor = input, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F) };
            settingsCard.Controls.Add(ram);
            ram.ValueChanged += (s, e) => MarkTransitionPageCacheDirty(2);
            AddLabel(settingsCard, "Путь к java.exe можно указать вручную", 24, 344, 380, 18, 8, false, muted);
            var saveSettings = ActionButton("Сохранить настройки", true, 24, 386, 240, 44);
            settingsCard.Controls.Add(saveSettings);
            saveSettings.Click += (s, e) => { Save(); SetStatus("Настройки сохранены."); };
        }

        /// <summary>
        /// Skin card: a rotating model preview with arm-width and skin buttons. The Steve and Alex
        /// buttons change only the arm style when a custom skin is loaded, and otherwise swap to
        /// the matching default skin.
        /// </summary>
        void BuildSkinCard()
        {
            AddLabel(skinCard, "ПЕРСОНАЛИЗАЦИЯ", 28, 22, 240, 18, 8, true, accent);
            AddLabel(skinCard, "Твой персонаж", 28, 46, 420, 32, 20, true, Color.White);
            AddLabel(skinCard, "Повернись и посмотри на модель со всех сторон", 29, 82, 500, 22, 9, false, muted);
            var previewFrame = new RoundedPanel { Left = 28, Top = 118, Width = 352, Height = 318, BackColor = Color.FromArgb(20, 25, 39), Radius = 18 };
            previewFrame.Paint += (s, e) => { Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; Rectangle r = previewFrame.ClientRectangle; using (SolidBrush glow = new SolidBrush(Color.FromArgb(25, 91, 222, 209))) g.FillEllipse(glow, r.Width / 2 - 88, 30, 176, 176); using (LinearGradientBrush backdrop = new LinearGradientBrush(new Rectangle(0, 185, r.Width, 130), Color.FromArgb(20, 23, 35, 54), Color.FromArgb(0, 13, 16, 25), 90F)) g.FillRectangle(backdrop, 0, 185, r.Width, 130); using (Pen grid = new Pen(Color.FromArgb(25, 151, 177, 205))) for (int i = 0; i < 6; i++) g.DrawLine(grid, 20, 211 + i * 18, r.Width - 20, 211 + i * 18); };
            skinCard.Controls.Add(previewFrame);
            skinPreview = new SkinPreview { Left = 36, Top = 12, Width = 336, Height = 292, BackColor = Color.Transparent };
            previewFrame.Controls.Add(skinPreview);
            AddLabel(skinCard, "ОБРАЗ", 422, 132, 180, 17, 8, true, muted);
            // The starting text depends on whether SkinPreview already holds a custom skin.
            skinNameLabel = AddLabel(skinCard, skinPreview.HasCustomSkin ? "Мой скин · классические руки" : "Стив · классический", 422, 154, 390, 30, 17, true, Color.White);
            AddLabel(skinCard, "Модель Minecraft", 422, 192, 260, 22, 9, false, Color.FromArgb(190, 200, 220));
            var steve = ActionButton("СТИВ", true, 422, 244, 124, 48); var alex = ActionButton("АЛЕКС", false, 558, 244, 124, 48);
            skinCard.Controls.Add(steve); skinCard.Controls.Add(alex);
            // Primary highlights the active arm style; each change marks the skin page snapshot
            // stale.
            steve.Click += (s, e) =>
            {
                if (skinPreview.HasCustomSkin) skinPreview.SetCustomArmStyle(false); else skinPreview.SetSkin(false);
                skinNameLabel.Text = skinPreview.HasCustomSkin ? "Мой скин · классические руки" : "Стив · классический";
                steve.Primary = true; alex.Primary = false; steve.Invalidate(); alex.Invalidate(); MarkTransitionPageCacheDirty(3);
            };
            alex.Click += (s, e) =>
            {
                if (skinPreview.HasCustomSkin) skinPreview.SetCustomArmStyle(true); else skinPreview.SetSkin(true);
                skinNameLabel.Text = skinPreview.HasCustomSkin ? "Мой скин · узкие руки" : "Алекс · узкие руки";
                steve.Primary = false; alex.Primary = true; steve.Invalidate(); alex.Invalidate(); MarkTransitionPageCacheDirty(3);
            };
            AnimatedButton openAccounts = ActionButton("АККАУНТЫ", false, 422, 320, 176, 46); skinCard.Controls.Add(openAccounts);
            openAccounts.Click += (s, e) => ShowPage(1);
            AddLabel(skinCard, "Модель вращается автоматически.\nСтив — классические руки, Алекс — узкие.", 422, 380, 520, 42, 9, false, muted);
            AnimatedButton installSkin = ActionButton("УСТАНОВИТЬ СКИН", true, 422, 432, 264, 44);
            AnimatedButton resetSkin = ActionButton("СБРОСИТЬ", false, 700, 432, 150, 44);
            skinCard.Controls.Add(installSkin); skinCard.Controls.Add(resetSkin);
            AddLabel(skinCard, "PNG 64×64 · сохранится в лаунчере", 422, 482, 360, 20, 8, false, muted);
            // Restores the default skin but keeps the current arm width (Alex if slim, otherwise
            // Steve).
            resetSkin.Click += (s, e) => { bool slim = skinPreview.ArmsSlim; skinPreview.SetSkin(slim); skinNameLabel.Text = slim ? "Алекс · узкие руки" : "Стив · классический"; steve.Primary = !slim; alex.Primary = slim; steve.Invalidate(); alex.Invalidate(); SetStatus("Установлен стандартный скин Minecraft."); MarkTransitionPageCacheDirty(3); };
            installSkin.Click += (s, e) =>
            {
                using OpenFileDialog dialog = new OpenFileDialog { Title = "Выбери скин Minecraft", Filter = "Скин Minecraft (*.png)|*.png", CheckFileExists = true, Multiselect = false };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Labels and highlighted buttons follow the arm style SkinPreview reports after
                // loading the file; any load error is shown in a message box and the current skin
                // stays.
                try { skinPreview.InstallCustomSkin(dialog.FileName); skinNameLabel.Text = skinPreview.ArmsSlim ? "Мой скин · узкие руки" : "Мой скин · классические руки"; steve.Primary = !skinPreview.ArmsSlim; alex.Primary = skinPreview.ArmsSlim; steve.Invalidate(); alex.Invalidate(); SetStatus("Скин установлен и сохранён для FendaNix."); MarkTransitionPageCacheDirty(3); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Не удалось установить скин", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
        }

        /// <summary>
        /// Sets card and control widths from main's client width. The library card takes 65% of the
        /// width left after the 18 px gap, at least 480 and at most width − 315; the info card
        /// fills the rest. Example with width 1200: (1182 × 65) / 100 = 768, info card at 786 with
        /// width 414. The guards allow calls made during Build before all controls exist.
        /// </summary>
        void LayoutCards()
        {
            if (main == null || playCard == null || settingsCard == null) return;
            int gap = 18, totalWidth = main.ClientSize.Width, cardWidth = Math.Max(480, Math.Min(totalWidth - 315, ((totalWidth - gap) * 65) / 100));
            playCard.Width = cardWidth;
            settingsCard.Left = 0; settingsCard.Width = totalWidth;
            accountCard.Left = 0; accountCard.Width = totalWidth;
            if (microsoftAccountsPanel != null && personalAccountsPanel != null)
            {
                int panelGap = 16;
                // Two equal account panels with 22 px margins and a 16 px gap. Width 1200 gives
                // (1200 − 60) / 2 = 570 each, the right panel at 608.
                int panelWidth = Math.Max(360, (totalWidth - 44 - panelGap) / 2);
                microsoftAccountsPanel.Left = 22; microsoftAccountsPanel.Width = panelWidth;
                personalAccountsPanel.Left = microsoftAccountsPanel.Right + panelGap; personalAccountsPanel.Width = Math.Max(360, totalWidth - personalAccountsPanel.Left - 22);
                int inputWidth = Math.Max(300, microsoftAccountsPanel.Width - 44);
                if (clientIdInput != null) clientIdInput.Width = inputWidth;
                if (accountPicker != null) accountPicker.Width = inputWidth;
                if (personalAccountPicker != null) personalAccountPicker.Width = Math.Max(300, personalAccountsPanel.Width - 44);
                if (accountStatus != null) accountStatus.Width = inputWidth;
                if (personalAccountStatus != null) personalAccountStatus.Width = Math.Max(300, personalAccountsPanel.Width - 44);
            }
            skinCard.Left = 0; skinCard.Width = totalWidth;
            modsCard.Left = 0; modsCard.Width = totalWidth;
            infoCard.Left = cardWidth + gap; infoCard.Width = Math.Max(290, totalWidth - infoCard.Left);
            if (versions != null) { versions.Left = 22; versions.Width = Math.Max(180, playCard.Width - 44); }
            if (versionTiles != null) versionTiles.Width = playCard.Width - 44;
            if (play != null)
            {
                // The play button stays 22 px from the right edge of the library card. Card width
                // 768 puts it at 484 with width 262; the player field ends 22 px before it.
                play.Left = Math.Max(225, playCard.Width - 284);
                play.Top = 319;
                play.Height = 50;
                play.Width = Math.Max(210, playCard.Width - play.Left - 22);
            }
            if (player != null) player.Width = Math.Max(170, play.Left - 44);
            // Install and save share the card width with 12 px between them: 768 gives two 356 px
            // buttons at 22 and 390.
            int wide = Math.Max(118, (playCard.Width - 56) / 2);
            if (install != null) { install.Left = 22; install.Width = wide; }
            if (save != null) { save.Left = install.Left + wide + 12; save.Width = wide; }
            // Folder box is 100 px narrower than the card, clamped to 160–580, and the browse
            // button sits just right of it at the same height.
            if (folder != null) { folder.Width = Math.Min(580, Math.Max(160, settingsCard.Width - 100)); if (browseFolderButton != null) { browseFolderButton.Left = folder.Right + 10; browseFolderButton.Top = folder.Top; browseFolderButton.Height = folder.Height; } }
            if (java != null) java.Width = Math.Min(480, Math.Max(160, settingsCard.Width - 230));
            if (installJavaButton != null && java != null) installJavaButton.Left = java.Left + java.Width + 16;
            if (status != null) status.Width = totalWidth - 30;
            // Search box leaves room for the 132 px search button and margins.
            if (modSearch != null) modSearch.Width = Math.Max(180, modsCard.Width - 28 - 132 - 42);
            if (searchModsButton != null) searchModsButton.Left = modsCard.Width - searchModsButton.Width - 28;
            if (modsSearchProgress != null)
            {
                modsSearchProgress.Left = modsCard.Width - modsSearchProgress.Width - 190;
            }
            if (modResults != null) { modResults.Width = Math.Max(360, modsCard.Width - 56); ResizeModCards(); }
            if (installClient != null) installClient.Left = Math.Max(28, modsCard.Width - installClient.Width - 28);
        }

        /// <summary>
        /// Tab widths depend on the label text; labels not listed get 84 px.
        /// </summary>
        NavigationTab NavButton(Control parent, string text, int left, bool active)
        {
            int width = text == "НАСТРОЙКИ" ? 124 : text == "АККАУНТЫ" ? 116 : text == "ГЛАВНАЯ" ? 104 : 84;
            NavigationTab tab = new NavigationTab { Text = text, Left = left, Top = 16, Width = width, Height = 46, Active = active, ForeColor = Color.FromArgb(221, 227, 241), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Cursor = Cursors.Hand, BackColor = Color.FromArgb(11, 10, 16) };
            parent.Controls.Add(tab);
            return tab;
        }

        /// <summary>
        /// Switches the visible page. A slide still running is finished first, so the animation
        /// always starts from a settled page; choosing the current page only refreshes tab colours
        /// and texts.
        /// </summary>
        void ShowPage(int page)
        {
            if (pageTransitionTimer != null && pageTransitionTimer.Enabled) FinishPageTransition();
            bool settingsPage = page == 2;
            if (page != currentPage) StartPageTransition(page);
            homeTab.Active = page == 0; accountTab.Active = page == 1; settingsTab.Active = settingsPage; skinTab.Active = page == 3; modsTab.Active = page == 4;
            homeTab.ForeColor = page == 0 ? Color.White : muted; accountTab.ForeColor = page == 1 ? Color.White : muted; settingsTab.ForeColor = settingsPage ? Color.White : muted; skinTab.ForeColor = page == 3 ? Color.White : muted; modsTab.ForeColor = page == 4 ? Color.White : muted;
            pageTitle.Text = page == 0 ? "Библиотека Minecraft" : page == 1 ? "Игровые аккаунты" : page == 2 ? "Настройки лаунчера" : page == 3 ? "Модель скина" : "Моды Minecraft"; pageSubtitle.Text = page == 0 ? "Твои версии, миры и игровой профиль" : page == 1 ? "Управляй входом и профилями FendaNix" : page == 2 ? "Папка игры, Java и производительность" : page == 3 ? "Объёмная модель персонажа Minecraft" : "Находи и устанавливай моды для Fabric";
            // Pages 3 and 4 reuse the library status text.
            SetStatus(page == 0 ? "Библиотека Minecraft." : page == 1 ? "Аккаунт Microsoft." : page == 2 ? "Настройки лаунчера." : "Библиотека Minecraft.");
        }

        /// <summary>
        /// Cards that make up each page; any index other than 0–3 maps to the mods card.
        /// </summary>
        Control[] PageCards(int page)
        {
            if (page == 0) return new Control[] { playCard, infoCard }; if (page == 1) return new Control[] { accountCard }; if (page == 2) return new Control[] { settingsCard }; if (page == 3) return new Control[] { skinCard }; return new Control[] { modsCard };
        }

        /// <summary>
        /// Slides from the current page to another using bitmaps instead of live controls. Every
        /// card is hidden and one PageTransitionLayer draws both snapshots over their combined
        /// area; it moves forward for a higher page index and backward for a lower one. A 15 ms
        /// timer advances progress over 360 ms by wall-clock time, so slow ticks shorten the
        /// animation rather than stretch it.
        /// </summary>
        void StartPageTransition(int page)
        {
            Control[] outgoing = PageCards(currentPage), incoming = PageCards(page);
            // The outgoing page is visible, so it can be captured as it is; the incoming page is
            // hidden and is made visible just for the capture.
            transitionOutgoingCards = GetTransitionPageCache(currentPage, outgoing, false);
            transitionIncomingCards = GetTransitionPageCache(page, incoming, true);
            transitionTargetPage = page; pageTransitionProgress = 0F;
            foreach (Control control in new Control[] { playCard, infoCard, accountCard, settingsCard, skinCard, modsCard }) control.Visible = false;
            // A layer left from an earlier slide is removed and disposed before the new one is
            // added.
            if (pageTransitionLayer != null) { main.Controls.Remove(pageTransitionLayer); pageTransitionLayer.Dispose(); }
            pageTransitionLayer = new PageTransitionLayer(transitionOutgoingCards, transitionIncomingCards, TransitionBounds(transitionOutgoingCards, transitionIncomingCards), page >= currentPage ? 1 : -1);
            main.Controls.Add(pageTransitionLayer); pageTransitionLayer.BringToFront();
            if (pageTransitionTimer == null)
            {
                pageTransitionTimer = new Timer { Interval = 15 };
                pageTransitionTimer.Tick += (s, e) =>
                {
                    // Elapsed / 360 ms, capped at 1: after 180 ms progress is 0.5.
                    pageTransitionProgress = (float)Math.Min(1.0, pageTransitionClock!.Elapsed.TotalMilliseconds / 360.0);
                    if (pageTransitionLayer != null) pageTransitionLayer.Progress = pageTransitionProgress;
                    if (pageTransitionProgress >= 1F) FinishPageTransition();
                };
            }
            // The stopwatch is created once and restarted for each slide; the timer handler reads
            // it.
            if (pageTransitionClock == null) pageTransitionClock = new Stopwatch();
            pageTransitionClock.Restart();
            pageTransitionTimer.Start();
        }

        /// <summary>
        /// Ends a slide early or on time: stops the timer, removes the layer, shows only the target
        /// page's cards and makes it current. A stale snapshot of that page is then scheduled for
        /// recapture.
        /// </summary>
        void FinishPageTransition()
        {
            if (pageTransitionTimer != null) pageTransitionTimer.Stop();
            if (pageTransitionLayer != null) { main.Controls.Remove(pageTransitionLayer); pageTransitionLayer.Dispose(); pageTransitionLayer = null; }
            foreach (Control control in new Control[] { playCard, infoCard, accountCard, settingsCard, skinCard, modsCard }) control.Visible = false;
            foreach (Control control in PageCards(transitionTargetPage)) control.Visible = true;
            currentPage = transitionTargetPage;
            transitionOutgoingCards = null; transitionIncomingCards = null;
            if (main != null && !main.IsDisposed)
            {
                main.Invalidate(true);
            }
            ScheduleTransitionCacheRefresh(currentPage);
        }

        /// <summary>
        /// Returns the cached snapshot of a page, capturing it on first use. A page already cached
        /// is returned as is even when marked stale; stale snapshots are replaced only by
        /// ScheduleTransitionCacheRefresh. Out-of-range indexes are captured fresh every time and
        /// never cached.
        /// </summary>
        TransitionCard[] GetTransitionPageCache(int page, Control[] controls, bool makeVisibleForCapture)
        {
            if (page < 0 || page >= transitionPageCache.Length) return CaptureTransitionCards(controls);
            if (transitionPageCache[page] != null) return transitionPageCache[page]!;
            bool[]? previous = null;
            if (makeVisibleForCapture)
            {
                previous = new bool[controls.Length];
                for (int i = 0; i < controls.Length; i++) { previous[i] = controls[i].Visible; controls[i].Visible = true; }
            }
            transitionPageCache[page] = CaptureTransitionCards(controls);
            transitionPageCacheDirty[page] = false;
            // Restores each control's earlier visibility, so capturing a hidden page leaves it
            // hidden.
            if (previous != null) for (int i = 0; i < controls.Length; i++) controls[i].Visible = previous[i];
            return transitionPageCache[page]!;
        }

        /// <summary>
        /// Only flags the page; the snapshot is replaced after the page has been shown and settled.
        /// </summary>
        void MarkTransitionPageCacheDirty(int page) { if (page >= 0 && page < transitionPageCacheDirty.Length) transitionPageCacheDirty[page] = true; }

        /// <summary>
        /// Recaptures a stale page snapshot 280 ms after it became current. Each call restarts the
        /// delay, so quick page changes cause only one capture. The tick skips the capture if the
        /// user has left the page or another slide is running; the page then stays marked stale for
        /// a later try.
        /// </summary>
        void ScheduleTransitionCacheRefresh(int page)
        {
            if (page < 0 || page >= transitionPageCacheDirty.Length || !transitionPageCacheDirty[page]) return;
            transitionCacheRefreshPage = page;
            if (transitionCacheRefreshTimer == null) { transitionCacheRefreshTimer = new Timer { Interval = 280 }; transitionCacheRefreshTimer.Tick += (s, e) => {
                transitionCacheRefreshTimer.Stop();
                int refreshPage = transitionCacheRefreshPage;
                if (refreshPage != currentPage || pageTransitionTimer != null && pageTransitionTimer.Enabled) return;
                TransitionCard[]? old = transitionPageCache[refreshPage];
                // Old bitmaps are disposed before the recapture replaces them.
                if (old != null) foreach (TransitionCard card in old) if (card != null && card.Image != null) { card.Image.Dispose(); card.Image = null; }
                transitionPageCache[refreshPage] = CaptureTransitionCards(PageCards(refreshPage));
                transitionPageCacheDirty[refreshPage] = false;
            }; }
            transitionCacheRefreshTimer.Stop(); transitionCacheRefreshTimer.Start();
        }

        /// <summary>
        /// Disposes every cached page bitmap; called from FormClosed.
        /// </summary>
        void DisposeTransitionPageCache()
        {
            for (int page = 0; page < transitionPageCache.Length; page++)
            {
                TransitionCard[]? cards = transitionPageCache[page]; if (cards == null) continue;
                foreach (TransitionCard card in cards) if (card != null && card.Image != null) { card.Image.Dispose(); card.Image = null; }
                transitionPageCache[page] = null;
            }
        }

        /// <summary>
        /// Draws each control into a bitmap of its own size and records its bounds in main.
        /// Zero-sized controls are skipped, since a 0 × 0 bitmap cannot be created.
        /// </summary>
        static TransitionCard[] CaptureTransitionCards(Control[] controls)
        {
            List<TransitionCard> cards = new List<TransitionCard>();
            foreach (Control control in controls)
            {
                if (control.Width < 1 || control.Height < 1) continue;
                Bitmap image = new Bitmap(control.Width, control.Height);
                control.DrawToBitmap(image, new Rectangle(Point.Empty, control.Size));
                cards.Add(new TransitionCard { Image = image, Bounds = control.Bounds });
            }
            return cards.ToArray();
        }

        /// <summary>
        /// Smallest rectangle covering every card of both pages; starting from Empty means the
        /// first card's bounds are taken as they are.
        /// </summary>
        static Rectangle TransitionBounds(TransitionCard[] first, TransitionCard[] second)
        {
            Rectangle result = Rectangle.Empty;
            foreach (TransitionCard card in first) result = result.IsEmpty ? card.Bounds : Rectangle.Union(result, card.Bounds);
            foreach (TransitionCard card in second) result = result.IsEmpty ? card.Bounds : Rectangle.Union(result, card.Bounds);
            return result;
        }

        /// <summary>
        /// Draws the cached background, rebuilding it when the size changes. The image is scaled to
        /// cover: the larger of the two size ratios is used and the overflow is centred off-screen.
        /// Example: 1920 × 1080 image in 1200 × 700 gives max(0.625, 0.648) = 0.648, so 1244 × 700
        /// drawn at x = −22. Two dark layers on top keep the text readable; without an image a
        /// plain gradient is used.
        /// </summary>
        void PaintWorldBackground(object? sender, PaintEventArgs e)
        {
            Rectangle bounds = main.ClientRectangle; if (bounds.Width < 1 || bounds.Height < 1) return;
            Graphics graphics = e.Graphics; graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (backgroundCache == null || backgroundCacheSize != bounds.Size)
            {
                if (backgroundCache != null) backgroundCache.Dispose();
                backgroundCache = new Bitmap(bounds.Width, bounds.Height);
                backgroundCacheSize = bounds.Size;
                using (Graphics cacheGraphics = Graphics.FromImage(backgroundCache))
                {
                    cacheGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                    if (backgroundImage == null)
                    {
                        using (LinearGradientBrush fallback = new LinearGradientBrush(bounds, Color.FromArgb(17, 18, 25), this.bg, 90F)) cacheGraphics.FillRectangle(fallback, bounds);
                    }
                    else
                    {
                        cacheGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        float scale = Math.Max(bounds.Width / (float)backgroundImage.Width, bounds.Height / (float)backgroundImage.Height);
                        float width = backgroundImage.Width * scale, height = backgroundImage.Height * scale;
                        RectangleF target = new RectangleF((bounds.Width - width) / 2F, (bounds.Height - height) / 2F, width, height);
                        cacheGraphics.DrawImage(backgroundImage, target);
                        using (SolidBrush lightOverlay = new SolidBrush(Color.FromArgb(105, 7, 8, 12))) cacheGraphics.FillRectangle(lightOverlay, bounds);
                        using (LinearGradientBrush topShade = new LinearGradientBrush(bounds, Color.FromArgb(32, 7, 8, 12), Color.FromArgb(102, 7, 8, 12), 90F)) cacheGraphics.FillRectangle(topShade, bounds);
                    }
                }
            }
            graphics.DrawImageUnscaled(backgroundCache, 0, 0);
        }

        /// <summary>
        /// Paints the info card's gradient and the faint line under the play-time block, 20 px in
        /// from each side.
        /// </summary>
        void PaintInfoCard(object? sender, PaintEventArgs e)
        {
            Rectangle bounds = infoCard.ClientRectangle; if (bounds.Width < 1 || bounds.Height < 1) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (LinearGradientBrush cardShade = new LinearGradientBrush(bounds, Color.FromArgb(24, 23, 33), Color.FromArgb(17, 18, 25), 90F)) e.Graphics.FillRectangle(cardShade, bounds);
            using (Pen divider = new Pen(Color.FromArgb(35, accent))) e.Graphics.DrawLine(divider, 20, 116, Math.Max(20, bounds.Width - 20), 116);
        }

        /// <summary>
        /// Label with a transparent background and a font of the given point size.
        /// </summary>
        Label AddLabel(Control parent, string text, int x, int y, int width, int height, int size, bool bold, Color color)
        {
            Label label = new Label { Text = text, Left = x, Top = y, Width = width, Height = height, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };
            parent.Controls.Add(label); return label;
        }

        TextBox Input(Control parent, string value, int x, int y, int width, int height)
        {
            TextBox input = new TextBox { Text = value, Left = x, Top = y, Width = width, Height = height, BorderStyle = BorderStyle.FixedSingle, BackColor = this.input, ForeColor = Color.White, Font = new Font("Segoe UI", 9F) };
            parent.Controls.Add(input); return input;
        }

        /// <summary>
        /// Primary buttons get a 10 pt font, others 9 pt; the caller adds the button to its parent.
        /// </summary>
        AnimatedButton ActionButton(string text, bool primary, int x, int y, int width, int height)
        {
            return new AnimatedButton { Text = text, Left = x, Top = y, Width = width, Height = height, Primary = primary, ForeColor = Color.FromArgb(248, 247, 255), Font = new Font("Segoe UI", primary ? 10F : 9F, FontStyle.Bold), Cursor = Cursors.Hand };
        }

        /// <summary>
        /// Fills the version list in two stages: installed versions read from disk on a worker
        /// thread, then the online catalogue merged in. Catalogue entries replace the Url and Type
        /// of installed versions with the same Id and add new ones. When the catalogue fails, the
        /// installed list stays, so the launcher works offline. Selection prefers the profile's
        /// version, then the first release, then the first item.
        /// </summary>
        async Task LoadVersions()
        {
            MarkTransitionPageCacheDirty(0);
            SetStatus("Ищу локальные версии…");
            // Read on the UI thread before Task.Run, because the worker must not touch the text
            // box.
            string gameDirectory = folder.Text;
            List<VersionInfo> installed = await Task.Run(() => service.GetInstalledVersions(gameDirectory));
            // The window may have closed while the disk scan ran.
            if (!IsDisposed && versions != null && !versions.IsDisposed)
            {
                List<VersionInfo> items = new List<VersionInfo>(installed);
                // A copy is bound so the catalogue merge below can add to it without changing the
                // installed list used for the status count.
                versions.DataSource = items;
                var preferred = installed.FirstOrDefault(v => v.Id == profile.Version) ?? installed.FirstOrDefault();
                if (preferred != null) versions.SelectedItem = preferred;
                try
                {
                    List<VersionInfo> catalog = await service.GetVersions();
                    foreach (VersionInfo version in catalog)
                    {
                        var already = items.FirstOrDefault(v => v.Id == version.Id);
                        if (already == null) items.Add(version);
                        else { already.Url = version.Url; already.Type = version.Type; }
                    }
                }
                catch { /* Local versions are enough to keep the launcher usable offline. */ }
                // The same list object has been changed in place; setting DataSource to null first
                // forces the combo box to rebind and show the added items.
                versions.DataSource = null; versions.DataSource = items;
                var preferredAfterMerge = items.FirstOrDefault(v => v.Id == profile.Version) ?? items.FirstOrDefault(v => v.Type == "release") ?? items.FirstOrDefault();
                if (preferredAfterMerge != null) versions.SelectedItem = preferredAfterMerge;
                UpdateVersionHint();
                RefreshVersionTiles(items);
                // The count covers installed versions only, not catalogue entries.
                SetBusy(false, installed.Count > 0 ? "Найдено установленных версий: " + installed.Count : "Каталог версий загрузится при подключении к интернету.");
                if (main != null && !main.IsDisposed)
                {
                    main.Invalidate(true);
                    // RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW
                    RedrawWindow(main.Handle, IntPtr.Zero, IntPtr.Zero, 0x185u);
                    main.Update();
                }
            }
        }

        /// <summary>
        /// Shows at most three version tiles: the first two installed versions, then the first
        /// release not already shown, then any other versions until there are three. Example:
        /// installed A, B, C and release R give A, B, R; with nothing installed, R and the next two
        /// catalogue entries. Tile width is a third of the card's inner width, clamped to 142–164
        /// px.
        /// </summary>
        void RefreshVersionTiles(List<VersionInfo> list)
        {
            if (versionTiles == null) return;
            versionTiles.SuspendLayout();
            foreach (Control item in versionTiles.Controls.Cast<Control>().ToList()) item.Dispose();
            versionTiles.Controls.Clear();
            List<VersionInfo> picks = list.Where(v => v.Installed).Take(2).ToList();
            VersionInfo? latest = list.FirstOrDefault(v => v.Type == "release" && !picks.Any(x => x.Id == v.Id));
            if (latest != null && picks.Count < 3) picks.Add(latest);
            foreach (VersionInfo candidate in list.Where(v => !picks.Any(x => x.Id == v.Id)).Take(3 - picks.Count)) picks.Add(candidate);
            int width = Math.Max(142, Math.Min(164, (playCard.Width - 76) / 3));
            foreach (VersionInfo info in picks)
            {
                // The third argument highlights the profile's version; MarkSelectedTile then sets
                // the highlight from the combo selection.
                VersionTile tile = new VersionTile(info, width, info.Id == profile.Version, info.Installed);
                tile.Click += (s, e) => SelectTile(info);
                versionTiles.Controls.Add(tile);
            }
            versionTiles.ResumeLayout();
            MarkSelectedTile();
        }

        /// <summary>
        /// A tile click selects the same VersionInfo object in the combo box, so the combo and the
        /// tiles stay in step.
        /// </summary>
        void SelectTile(VersionInfo info)
        {
            if (versions != null) versions.SelectedItem = info;
            UpdateVersionHint();
            MarkSelectedTile();
        }

        /// <summary>
        /// Highlights the tile whose Id matches the selected version; none is highlighted when
        /// nothing is selected.
        /// </summary>
        void MarkSelectedTile()
        {
            if (versionTiles == null) return;
            var current = versions == null ? null : versions.SelectedItem as VersionInfo;
            foreach (Control control in versionTiles.Controls) if (control is VersionTile tile) tile.Selected = current != null && tile.Info.Id == current.Id;
        }

        void UpdateVersionHint()
        {
            var current = versions == null ? null : versions.SelectedItem as VersionInfo;
            if (selectedVersionLabel != null) selectedVersionLabel.Text = current == null ? "Нет версии" : current.Id;
            if (versionHint != null) versionHint.Text = current == null ? "Выбери версию в библиотеке" : current.Type == "fabric" ? "Fabric Loader · FendaNix Client" : current.Type == "snapshot" ? "Тестовая сборка Minecraft" : "Minecraft Java Edition · " + current.Type;
            // Installed versions are ready; others can be installed only when the catalogue
            // supplied a download Url.
            if (installStateLabel != null) installStateLabel.Text = current == null ? "Каталог версий обновляется при подключении к интернету." : current.Installed ? "Версия уже находится в выбранной папке игры." : string.IsNullOrEmpty(current.Url) ? "Для установки подключись к интернету." : "Эту версию можно скачать и установить.";
        }

        /// <summary>
        /// Installs the selected catalogue version into the game folder and makes it the profile's
        /// version. It refuses when nothing is selected, when the version is already installed, or
        /// when no Url is known (offline). SetBusy in finally keeps the last status text.
        /// </summary>
        async Task InstallSelected()
        {
            var version = versions.SelectedItem as VersionInfo;
            if (version == null) { SetStatus("Выберите версию Minecraft."); return; }
            if (version.Installed) { SetStatus("Эта версия уже установлена. Нажмите «Играть онлайн»."); return; }
            if (string.IsNullOrEmpty(version.Url)) { SetStatus("Для установки версии подключитесь к интернету."); return; }
            try
            {
                SetBusy(true, "Подготовка установки…");
                await service.Install(version, folder.Text, SetStatus);
                profile.Version = version.Id; Save();
            }
            catch (Exception ex) { SetStatus("Ошибка установки: " + ex.Message); }
            finally { SetBusy(false, status.Text); }
        }

        /// <summary>
        /// Installs the mod loader and the bundled client mod for the base game version of the
        /// current selection. The resulting loader version becomes the profile's version, and
        /// LoadVersions then lists and selects it. Save runs first so the folder and other settings
        /// on screen are stored before the install.
        /// </summary>
        async Task InstallFendaNixClient()
        {
            try
            {
                Save();
                var version = versions.SelectedItem as VersionInfo;
                if (version == null) throw new InvalidOperationException("Сначала выбери версию Minecraft.");
                string baseVersion = service.GetBaseVersion(folder.Text, version.Id);
                // Unpacks the mod bundled with the launcher and returns the path of the jar handed
                // to the loader install.
                string clientJar = ClientModPackage.Extract();
                SetBusy(true, "Установка Fabric и визуального клиента…");
                VersionInfo installedClient = await fabricService.InstallFendaNixAsync(baseVersion, folder.Text, clientJar, SetStatus);
                profile.Version = installedClient.Id; SettingsStore.Save(profile);
                await LoadVersions();
                SetStatus("FendaNix Client установлен. Выбрана версия " + installedClient.Id + ".");
            }
            catch (Exception ex) { SetStatus("Не удалось установить FendaNix Client: " + ex.Message); }
            finally { SetBusy(false, status.Text); }
        }

        /// <summary>
        /// Downloads Java 21, puts its path into the Java box and saves it to the profile at once,
        /// without waiting for Save.
        /// </summary>
        async Task InstallJavaRuntime()
        {
            try
            {
                SetBusy(true, "Установка Java 21…");
                string javaPath = await javaRuntimeService.InstallJava21Async(SetStatus);
                java.Text = javaPath;
                profile.JavaPath = javaPath;
                SettingsStore.Save(profile);
                SetStatus("Java 21 установлена и выбрана для Minecraft.");
            }
            catch (Exception ex)
            {
                SetStatus("Не удалось установить Java 21: " + ex.Message);
            }
            finally
            {
                SetBusy(false, status.Text);
            }
        }

        /// <summary>
        /// Signs in a new online account using a device code. A second call while a sign-in runs
        /// cancels it instead. The client ID must parse as a GUID and is saved before the attempt.
        /// While the sign-in runs, account controls are locked and the cancel button is shown;
        /// finally restores them whether it succeeded, was cancelled or failed.
        /// </summary>
        async Task AccountAction()
        {
            if (authCancellation != null) { authCancellation.Cancel(); return; }
            profile.MicrosoftClientId = clientIdInput.Text.Trim();
            Guid parsedClientId;
            if (!Guid.TryParse(profile.MicrosoftClientId, out parsedClientId))
            {
                accountStatus.Text = "Введи Client ID приложения Microsoft, затем запусти подключение.";
                SetStatus("Нужен Microsoft OAuth Client ID.");
                return;
            }
            SettingsStore.Save(profile);
            // The token is cancelled by the cancel button, by declining the code dialog in
            // ShowDeviceCode, or by this method being called again.
            authCancellation = new CancellationTokenSource();
            accountAction.Enabled = false;
            cancelAuthButton.Enabled = true;
            cancelAuthButton.Visible = true;
            removeAccountButton.Enabled = false;
            profileNameButton.Enabled = false;
            accountPicker.Enabled = false;
            clientIdInput.Enabled = false;
            accountAction.Text = "Подключение…";
            try
            {
                // The first callback shows the one-time code and opens the verification page; the
                // second reports progress to both status labels.
                var signedIn = await authService.SignInAsync(profile.MicrosoftClientId,
                    delegate(DeviceCodeInfo info) { ShowDeviceCode(info); },
                    delegate(string message) { accountStatus.Text = message; SetStatus(message); },
                    authCancellation.Token);
                // Signing in again with a saved account keeps its alias and replaces the old entry
                // instead of adding a duplicate; a new account's alias defaults to the player
                // name.
                MicrosoftAccount? previous = accounts.FirstOrDefault(x => string.Equals(x.Uuid, signedIn.Uuid, StringComparison.OrdinalIgnoreCase));
                if (previous != null) signedIn.LauncherAlias = previous.LauncherAlias;
                if (string.IsNullOrWhiteSpace(signedIn.LauncherAlias)) signedIn.LauncherAlias = signedIn.PlayerName;
                if (previous != null) accounts.Remove(previous);
                accounts.Add(signedIn);
                AccountStore.SaveAll(accounts);
                account = signedIn;
                offlinePlayerName = "";
                profile.AccountType = "microsoft";
                profile.AccountUuid = signedIn.Uuid;
                profile.PlayerName = signedIn.PlayerName;
                SettingsStore.Save(profile);
                RefreshAccountPicker();
                UpdateAccountUi();
                SetStatus("Microsoft-аккаунт добавлен: " + signedIn.PlayerName);
            }
            catch (OperationCanceledException) { accountStatus.Text = "Вход отменён. Сохранённые аккаунты не изменены."; SetStatus("Вход Microsoft отменён."); }
            catch (Exception ex) { accountStatus.Text = ex.Message; SetStatus("Не удалось подключить Microsoft: " + ex.Message); }
            finally
            {
                // Disposed and cleared here, since other handlers treat a non-null source as a
                // running sign-in.
                if (authCancellation != null) { authCancellation.Dispose(); authCancellation = null; }
                accountAction.Enabled = true;
                cancelAuthButton.Enabled = false;
                cancelAuthButton.Visible = false;
                removeAccountButton.Enabled = accounts.Count > 0;
                profileNameButton.Enabled = account != null;
                accountPicker.Enabled = accounts.Count > 0;
                clientIdInput.Enabled = true;
                accountAction.Text = "＋   Войти через Microsoft";
                UpdateAccountUi();
            }
        }

        /// <summary>
        /// Refills both account lists from the in-memory lists and selects the active entry: the
        /// online one by Uuid, or the nickname only when no online account is active. Change
        /// handlers are detached during the refill, since setting SelectedIndex would otherwise
        /// save the profile and call this method again. An index of −1 leaves nothing selected.
        /// </summary>
        void RefreshAccountPicker()
        {
            if (accountPicker != null)
            {
                accountPicker.SelectedIndexChanged -= AccountPickerChanged;
                accountPicker.Items.Clear();
                int selectedIndex = -1;
                foreach (MicrosoftAccount item in accounts)
                {
                    accountPicker.Items.Add(new AccountListItem(item));
                    if (account != null && string.Equals(item.Uuid, account.Uuid, StringComparison.OrdinalIgnoreCase)) selectedIndex = accountPicker.Items.Count - 1;
                }
                accountPicker.SelectedIndex = selectedIndex;
                accountPicker.SelectedIndexChanged += AccountPickerChanged;
            }
            if (personalAccountPicker != null)
            {
                personalAccountPicker.SelectedIndexChanged -= PersonalAccountPickerChanged;
                personalAccountPicker.Items.Clear(); int selected = -1;
                foreach (string item in offlineAccounts)
                {
                    personalAccountPicker.Items.Add(item);
                    if (account == null && string.Equals(item, offlinePlayerName, StringComparison.OrdinalIgnoreCase)) selected = personalAccountPicker.Items.Count - 1;
                }
                personalAccountPicker.SelectedIndex = selected;
                personalAccountPicker.SelectedIndexChanged += PersonalAccountPickerChanged;
            }
        }

        /// <summary>
        /// Makes the chosen online account active, clears the nickname selection and saves the
        /// profile at once.
        /// </summary>
        void AccountPickerChanged(object? sender, EventArgs e)
        {
            AccountListItem? item = accountPicker.SelectedItem as AccountListItem;
            if (item == null || item.Account == null) return;
            account = item.Account;
            offlinePlayerName = "";
            profile.AccountType = "microsoft";
            profile.AccountUuid = account.Uuid;
            profile.PlayerName = account.PlayerName;
            SettingsStore.Save(profile);
            RefreshAccountPicker();
            UpdateAccountUi();
        }

        /// <summary>
        /// Makes the chosen nickname active, clears the online account and blanks the saved Uuid.
        /// </summary>
        void PersonalAccountPickerChanged(object? sender, EventArgs e)
        {
            string? item = personalAccountPicker == null ? null : personalAccountPicker.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(item)) return;
            account = null;
            offlinePlayerName = item!;
            profile.AccountType = "offline";
            profile.AccountUuid = "";
            profile.PlayerName = item!;
            SettingsStore.Save(profile);
            RefreshAccountPicker();
            UpdateAccountUi();
        }

        /// <summary>
        /// Asks for a nickname in a modal dialog, prefilled with the profile's player name. A valid
        /// name that already exists (any casing) is selected with its stored spelling; otherwise it
        /// is added and saved. Validation is done by OfflineAccountStore.IsValidName; the dialog
        /// only limits the length to 16.
        /// </summary>
        void AddOfflineProfile()
        {
            using (Form dialog = new Form { Text = "Создать личный аккаунт", Width = 430, Height = 220, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, BackColor = bg, ForeColor = Color.White, Font = this.Font })
            {
                Label hint = new Label { Left = 20, Top = 18, Width = 370, Height = 42, ForeColor = Color.White, Text = "Введи игровой ник (3–16 латинских букв, цифр или _). Личный аккаунт будет сохранён на этом компьютере." };
                TextBox nameInput = new TextBox { Left = 20, Top = 70, Width = 370, Height = 30, Text = profile.PlayerName, BackColor = input, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, MaxLength = 16 };
                Button ok = new Button { Text = "Создать аккаунт", Left = 145, Top = 120, Width = 150, Height = 34, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Отмена", Left = 300, Top = 120, Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
                dialog.Controls.Add(hint); dialog.Controls.Add(nameInput); dialog.Controls.Add(ok); dialog.Controls.Add(cancel);
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string candidate = nameInput.Text.Trim();
                if (!OfflineAccountStore.IsValidName(candidate)) { SetStatus("Ник должен содержать 3–16 символов: латинские буквы, цифры или _."); return; }
                string? existing = offlineAccounts.FirstOrDefault(x => string.Equals(x, candidate, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    offlineAccounts.Add(candidate);
                    OfflineAccountStore.SaveAll(offlineAccounts);
                    existing = candidate;
                }
                account = null;
                offlinePlayerName = existing;
                profile.AccountType = "offline";
                profile.AccountUuid = "";
                profile.PlayerName = existing;
                SettingsStore.Save(profile);
                RefreshAccountPicker();
                UpdateAccountUi();
                string message = "Личный аккаунт «" + existing + "» создан и выбран. Можно запускать одиночную игру и играть на серверах, где разрешён вход без Microsoft.";
                if (personalAccountStatus != null) personalAccountStatus.Text = message;
                SetStatus(message);
            }
        }

        /// <summary>
        /// Removes the selected online account from the list and the store. If it was the active
        /// one, the first nickname becomes active, or failing that the first remaining online
        /// account; with neither, the account type is blank and the player name becomes "Player".
        /// </summary>
        void RemoveSelectedMicrosoftAccount()
        {
            AccountListItem? item = accountPicker == null ? null : accountPicker.SelectedItem as AccountListItem;
            if (item == null || item.Account == null) { SetStatus("Сначала выбери Microsoft-аккаунт слева."); return; }
            string removedId = item.Account.Uuid;
            // RemoveAll by Uuid removes every entry with that id, in any casing.
            accounts.RemoveAll(x => string.Equals(x.Uuid, removedId, StringComparison.OrdinalIgnoreCase));
            AccountStore.SaveAll(accounts);
            if (account != null && string.Equals(account.Uuid, removedId, StringComparison.OrdinalIgnoreCase))
            {
                account = null;
                offlinePlayerName = offlineAccounts.FirstOrDefault() ?? "";
                if (string.IsNullOrEmpty(offlinePlayerName)) account = accounts.FirstOrDefault();
                profile.AccountType = account != null ? "microsoft" : (!string.IsNullOrEmpty(offlinePlayerName) ? "offline" : "");
                profile.AccountUuid = account == null ? "" : account.Uuid;
                profile.PlayerName = account != null ? account.PlayerName : (!string.IsNullOrEmpty(offlinePlayerName) ? offlinePlayerName : "Player");
                SettingsStore.Save(profile);
            }
            RefreshAccountPicker();
            UpdateAccountUi();
            SetStatus("Microsoft-аккаунт удалён из FendaNix.");
        }

        /// <summary>
        /// Removes the selected nickname. If it was active, the first online account is preferred,
        /// and only without one the first remaining nickname — the opposite order from
        /// RemoveSelectedMicrosoftAccount.
        /// </summary>
        void RemoveSelectedOfflineAccount()
        {
            string? selectedName = personalAccountPicker == null ? null : personalAccountPicker.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selectedName)) { SetStatus("Сначала выбери личный аккаунт справа."); return; }
            offlineAccounts.RemoveAll(x => string.Equals(x, selectedName, StringComparison.OrdinalIgnoreCase));
            OfflineAccountStore.SaveAll(offlineAccounts);
            if (account == null && string.Equals(offlinePlayerName, selectedName, StringComparison.OrdinalIgnoreCase))
            {
                offlinePlayerName = "";
                account = accounts.FirstOrDefault();
                if (account == null && offlineAccounts.Count > 0) offlinePlayerName = offlineAccounts[0];
                profile.AccountType = account != null ? "microsoft" : (!string.IsNullOrEmpty(offlinePlayerName) ? "offline" : "");
                profile.AccountUuid = account == null ? "" : account.Uuid;
                profile.PlayerName = account != null ? account.PlayerName : (!string.IsNullOrEmpty(offlinePlayerName) ? offlinePlayerName : "Player");
                SettingsStore.Save(profile);
            }
            RefreshAccountPicker();
            UpdateAccountUi();
            SetStatus("Личный аккаунт удалён из FendaNix.");
        }

        /// <summary>
        /// Sets the display alias of the active online account (1–24 characters after trimming) and
        /// saves all accounts. The alias is shown only in the launcher; the in-game player name
        /// does not change.
        /// </summary>
        void SaveLauncherAlias()
        {
            if (account == null) { SetStatus("Добавь или выбери Microsoft-аккаунт."); return; }
            string cleanAlias = aliasInput.Text.Trim();
            if (cleanAlias.Length < 1 || cleanAlias.Length > 24) { SetStatus("Имя в FendaNix должно содержать от 1 до 24 символов."); return; }
            account.LauncherAlias = cleanAlias;
            AccountStore.SaveAll(accounts);
            RefreshAccountPicker();
            UpdateAccountUi();
            SetStatus("Имя отображения FendaNix сохранено. Игровое имя на серверах не менялось.");
        }

        /// <summary>
        /// Opens the account's profile page in the default browser; failures are reported in the
        /// status line.
        /// </summary>
        void OpenMinecraftProfile()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.minecraft.net/msaprofile") { UseShellExecute = true });
            }
            catch (Exception ex) { SetStatus("Не удалось открыть профиль Minecraft: " + ex.Message); }
        }

        void OpenMicrosoftRegistration()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://signup.live.com/") { UseShellExecute = true });
                accountStatus.Text = "Создай Microsoft-аккаунт в официальном окне браузера, затем нажми «Войти через Microsoft». Для Java Edition нужна лицензия Minecraft.";
                SetStatus("Открыта официальная регистрация Microsoft.");
            }
            catch (Exception ex) { accountStatus.Text = "Не удалось открыть регистрацию Microsoft: " + ex.Message; SetStatus("Не удалось открыть страницу регистрации Microsoft."); }
        }

        /// <summary>
        /// Brings every account-related label, button and picker in line with the active account.
        /// The library and accounts page snapshots are marked stale because their text changes. The
        /// pickers are refilled only when their item count or selection does not match the lists,
        /// which avoids refilling them on every call.
        /// </summary>
        void UpdateAccountUi()
        {
            MarkTransitionPageCacheDirty(0); MarkTransitionPageCacheDirty(1);
            // An online account counts as active only with a non-blank refresh token; one without
            // a token counts as neither online nor offline, so the UI asks the user to pick a
            // profile.
            bool microsoftSelected = account != null && !string.IsNullOrWhiteSpace(account.RefreshToken);
            bool offlineSelected = !microsoftSelected && account == null && OfflineAccountStore.IsValidName(offlinePlayerName);
            bool hasActiveProfile = microsoftSelected || offlineSelected;
            string displayName = microsoftSelected ? account!.PlayerName : (offlineSelected ? offlinePlayerName : "");
            // The user chip shows the alias, falling back to the player name when the alias is
            // blank.
            string alias = microsoftSelected ? (string.IsNullOrWhiteSpace(account!.LauncherAlias) ? account.PlayerName : account.LauncherAlias) : (offlineSelected ? offlinePlayerName : "Добавь аккаунт");
            if (gameModeLabel != null) gameModeLabel.Text = microsoftSelected ? "Онлайн-игра" : (offlineSelected ? "Игра с ником" : "Игровой режим");
            UpdateGameTimeLabel();
            if (sideName != null) sideName.Text = alias;
            if (modeLabel != null) modeLabel.Text = microsoftSelected ? "MICROSOFT ONLINE" : (offlineSelected ? "ЛОКАЛЬНЫЙ НИК" : "ПРОФИЛЬ НЕ ВЫБРАН");
            if (modeBadgeLabel != null) modeBadgeLabel.Text = microsoftSelected ? "●  MICROSOFT ONLINE" : (offlineSelected ? "●  НИК-ПРОФИЛЬ" : "●  ВЫБЕРИ ПРОФИЛЬ");
            if (accountButton != null) accountButton.Text = hasActiveProfile ? "Аккаунты" : "Войти Microsoft";
            if (accountAction != null && authCancellation == null) accountAction.Text = "＋   Войти через Microsoft";
            if (accountPicker != null)
            {
                AccountListItem? selectedMicrosoft = accountPicker.SelectedItem as AccountListItem;
                bool accountPickerMatches = microsoftSelected && selectedMicrosoft != null && selectedMicrosoft.Account != null && string.Equals(selectedMicrosoft.Account.Uuid, account!.Uuid, StringComparison.OrdinalIgnoreCase);
                if (accountPicker.Items.Count != accounts.Count || (microsoftSelected && !accountPickerMatches) || (!microsoftSelected && selectedMicrosoft != null)) RefreshAccountPicker();
            }
            if (personalAccountPicker != null)
            {
                string? selectedOffline = personalAccountPicker.SelectedItem as string;
                bool offlinePickerMatches = offlineSelected && string.Equals(selectedOffline, offlinePlayerName, StringComparison.OrdinalIgnoreCase);
                if (personalAccountPicker.Items.Count != offlineAccounts.Count || (offlineSelected && !offlinePickerMatches) || (!offlineSelected && selectedOffline != null)) RefreshAccountPicker();
            }
            // Not overwritten while the box has focus, so text being typed is not replaced by an
            // update triggered elsewhere.
            if (aliasInput != null && !aliasInput.Focused) aliasInput.Text = microsoftSelected ? (string.IsNullOrWhiteSpace(account!.LauncherAlias) ? account.PlayerName : account.LauncherAlias) : "";
            if (player != null) { player.Text = hasActiveProfile ? displayName : "Создай профиль или войди"; player.Enabled = false; }
            if (play != null) play.Text = microsoftSelected ? "▶   ИГРАТЬ ОНЛАЙН" : (offlineSelected ? "▶   ИГРАТЬ" : "＋   ДОБАВИТЬ ПРОФИЛЬ");
            if (offlineBoxTitle != null) offlineBoxTitle.Text = microsoftSelected ? "MICROSOFT ONLINE" : (offlineSelected ? "ЛОКАЛЬНЫЙ ПРОФИЛЬ" : "ВЫБЕРИ ПРОФИЛЬ");
            if (offlineBoxText != null) offlineBoxText.Text = microsoftSelected ? "Подключён " + account!.PlayerName + ".\nДоступны серверы с Microsoft-проверкой." : (offlineSelected ? "Личный аккаунт «" + offlinePlayerName + "» выбран.\nНик-профиль без Microsoft-проверки." : "Создай личный аккаунт\nили подключи Microsoft.");
            if (accountStatus != null && authCancellation == null) accountStatus.Text = microsoftSelected ? "Выбран Microsoft-аккаунт " + account!.PlayerName + ". Токены защищены Windows DPAPI." : "Создай Microsoft-аккаунт или войди в существующий. Для Java Edition нужна лицензия Minecraft.";
            if (personalAccountStatus != null) personalAccountStatus.Text = offlineSelected ? "Личный аккаунт «" + offlinePlayerName + "» выбран и готов к запуску. Он подходит для одиночной игры и серверов без Microsoft-проверки." : "Создай ник и личный аккаунт, чтобы запускать игру с этим профилем. Он хранится локально на этом компьютере.";
            // Removal and picking of online accounts stay locked while a sign-in runs.
            if (removeAccountButton != null) removeAccountButton.Enabled = accounts.Count > 0 && authCancellation == null;
            if (removeOfflineButton != null) removeOfflineButton.Enabled = offlineAccounts.Count > 0;
            if (saveAliasButton != null) saveAliasButton.Enabled = microsoftSelected;
            if (profileNameButton != null) profileNameButton.Enabled = microsoftSelected;
            if (accountPicker != null) accountPicker.Enabled = accounts.Count > 0 && authCancellation == null;
            if (personalAccountPicker != null) personalAccountPicker.Enabled = offlineAccounts.Count > 0;
        }

        /// <summary>
        /// Runs as the sign-in's code callback. Cancel in the dialog cancels the sign-in token. If
        /// the browser cannot be opened, an InvalidOperationException with the cause is thrown back
        /// into the sign-in flow.
        /// </summary>
        void ShowDeviceCode(DeviceCodeInfo info)
        {
            string message = "Откроется официальный сайт Microsoft. Введи этот одноразовый код:\r\n\r\n" + info.UserCode + "\r\n\r\nПосле подтверждения вернись в FendaNix.";
            if (MessageBox.Show(this, message, "Вход в Microsoft", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            {
                authCancellation!.Cancel();
                return;
            }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(info.VerificationUri) { UseShellExecute = true }); }
            catch (Exception ex) { throw new InvalidOperationException("Не удалось открыть страницу Microsoft: " + ex.Message, ex); }
        }

        /// <summary>
        /// Full launch sequence: require an active profile, save settings, show the overlay,
        /// install or check the loader and client mod for the selected base version, reload
        /// versions, refresh the online token, repair native libraries if needed, start the game
        /// and begin timing. The launcher hides only after the game window appears; any failure
        /// hides the overlay and leaves the window open with the error in the status line.
        /// </summary>
        async Task Launch()
        {
            bool launchVisible = false;
            try
            {
                // Without an online account, a valid nickname is required; otherwise the user is
                // sent to the accounts page.
                bool offlineReady = account == null && OfflineAccountStore.IsValidName(offlinePlayerName);
                if (account == null && !offlineReady)
                {
                    ShowPage(1);
                    SetStatus("Создай локальный ник-профиль или подключи Microsoft-аккаунт.");
                    return;
                }
                Save();
                var selected = versions.SelectedItem as VersionInfo;
                if (selected == null) throw new InvalidOperationException("Сначала выбери версию Minecraft.");
                ShowLaunchOverlay();
                launchVisible = true;
                string fabricBase = service.GetBaseVersion(profile.GameDirectory, selected.Id);
                SetBusy(true, "Проверяю Fabric и мод FendaNix для " + fabricBase + "…");
                string clientJar = ClientModPackage.Extract();
                // Runs on every launch; the profile's version becomes the loader version it
                // returns, even if a plain version was selected.
                VersionInfo fabricClient = await fabricService.InstallFendaNixAsync(fabricBase, profile.GameDirectory, clientJar, SetStatus);
                profile.Version = fabricClient.Id;
                SettingsStore.Save(profile);
                // Reloading selects the profile's new version, which is then read back as current.
                await LoadVersions();
                var current = versions.SelectedItem as VersionInfo;

                if (account != null)
                {
                    if (string.IsNullOrWhiteSpace(profile.MicrosoftClientId)) throw new InvalidOperationException("Укажи Microsoft OAuth Client ID в разделе «Аккаунт».");
                    SetBusy(true, "Обновляю вход Microsoft…");
                    string selectedId = account.Uuid;
                    string alias = account.LauncherAlias;
                    // The stored refresh token is exchanged for a fresh session; this step ignores
                    // the cancel button. The refreshed account replaces the old entry at the same
                    // index and keeps the alias, since the refresh result does not carry it.
                    var refreshed = await authService.RefreshAsync(profile.MicrosoftClientId, account.RefreshToken, CancellationToken.None);
                    refreshed.LauncherAlias = alias;
                    int refreshedIndex = accounts.FindIndex(x => string.Equals(x.Uuid, selectedId, StringComparison.OrdinalIgnoreCase));
                    if (refreshedIndex >= 0) accounts[refreshedIndex] = refreshed;
                    account = refreshed;
                    profile.AccountType = "microsoft";
                    profile.AccountUuid = account.Uuid;
                    AccountStore.SaveAll(accounts);
                    RefreshAccountPicker();
                    profile.PlayerName = account.PlayerName;
                    player.Text = account.PlayerName;
                    UpdateAccountUi();
                }

                // Repair reinstalls the version, which needs a catalogue Url; without one the
                // check is skipped.
                if (current != null && !string.IsNullOrEmpty(current.Url) && service.NeedsNativeRepair(profile.GameDirectory, current.Id))
                {
                    SetBusy(true, "Восстанавливаю библиотеки Minecraft…");
                    await service.Install(current, profile.GameDirectory, SetStatus);
                }
                Process process = service.Launch(profile, account);
                BeginGameTimeSession(process);
                // Needed for Exited to fire.
                process.EnableRaisingEvents = true;
                // Exited fires on a worker thread, so its work is sent to the UI thread.
                // BeginInvoke throws InvalidOperationException when the window handle no longer
                // exists; that case is ignored. A non-zero exit code points the user to the launch
                // log.
                process.Exited += (s, e) => { try { BeginInvoke(new Action(() => { FinishGameTimeSession();
                    bool hidden = launcherHiddenForGame;
                    launcherHiddenForGame = false;
                    if (hidden) { HideLaunchOverlay(); Show(); WindowState = FormWindowState.Normal; Activate(); BringToFront(); }
                    SetStatus(process.ExitCode == 0 ? "Minecraft завершил работу." : "Minecraft завершился с кодом " + process.ExitCode + ". Журнал: " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendaNix", "logs", "minecraft-launch.log"));
                })); } catch (InvalidOperationException) { } };
                // Throws if the game exits or no window appears, so the launcher is hidden only
                // for a game that actually opened.
                await WaitForGameWindowAsync(process);
                launcherHiddenForGame = true;
                HideLaunchOverlay();
                Hide();
            }
            catch (Exception ex) { launcherHiddenForGame = false; HideLaunchOverlay(); SetStatus("Не удалось запустить: " + ex.Message); }
            finally { SetBusy(false, status.Text); if (launchVisible && Visible) HideLaunchOverlay(); }
        }

        /// <summary>
        /// Polls every 250 ms for up to 300 s (about 1200 checks) for the process to get a main
        /// window. Reading MainWindowHandle of a process that has exited throws
        /// InvalidOperationException, which is turned into a clearer error. After the deadline it
        /// reports either an early exit or a TimeoutException.
        /// </summary>
        async Task WaitForGameWindowAsync(Process process)
        {
            const int timeoutSeconds = 300;
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                if (process.HasExited) throw new InvalidOperationException("Minecraft закрылся до появления игрового окна. Проверь выбранную версию и журнал запуска.");
                try
                {
                    if (process.MainWindowHandle != IntPtr.Zero) return;
                }
                catch (InvalidOperationException)
                {
                    throw new InvalidOperationException("Процесс Minecraft завершился до открытия игрового окна.");
                }
                await Task.Delay(250);
            }
            if (process.HasExited) throw new InvalidOperationException("Minecraft закрылся до появления игрового окна. Проверь журнал запуска.");
            throw new TimeoutException("Окно Minecraft не появилось за 5 минут. Лаунчер оставлен открытым.");
        }

        /// <summary>
        /// Captures the current window into a bitmap and passes it to the overlay as its blurred
        /// background, then shows and animates the overlay. The snapshot is disposed as soon as
        /// SetBlurredBackground returns. If the capture fails, the overlay gets null.
        /// </summary>
        void ShowLaunchOverlay()
        {
            if (launchOverlay == null || launchOverlay.IsDisposed) return;
            try
            {
                using (Bitmap snapshot = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height)))
                {
                    DrawToBitmap(snapshot, new Rectangle(Point.Empty, ClientSize));
                    launchOverlay.SetBlurredBackground(snapshot);
                }
            }
            catch
            {
                launchOverlay.SetBlurredBackground(null);
            }
            launchOverlay.Visible = true;
            launchOverlay.BringToFront();
            launchOverlay.StartAnimation();
            launchOverlay.Refresh();
        }

        void HideLaunchOverlay()
        {
            if (launchOverlay == null || launchOverlay.IsDisposed) return;
            launchOverlay.StopAnimation();
            launchOverlay.Visible = false;
        }

        /// <summary>
        /// Copies the on-screen state into the profile and writes it. Account type and Uuid follow
        /// the active account; with neither account active they are cleared, but the player name is
        /// kept. Folder, Java path, RAM, client ID and selected version are taken from their
        /// controls.
        /// </summary>
        void Save()
        {
            if (account != null)
            {
                profile.AccountType = "microsoft";
                profile.AccountUuid = account.Uuid;
                profile.PlayerName = account.PlayerName;
            }
            else if (OfflineAccountStore.IsValidName(offlinePlayerName))
            {
                profile.AccountType = "offline";
                profile.AccountUuid = "";
                profile.PlayerName = offlinePlayerName;
            }
            else
            {
                profile.AccountType = "";
                profile.AccountUuid = "";
            }
            profile.GameDirectory = folder.Text.Trim(); profile.JavaPath = java.Text.Trim(); profile.RamMb = (int)ram.Value;
            if (clientIdInput != null) profile.MicrosoftClientId = clientIdInput.Text.Trim();
            var v = versions.SelectedItem as VersionInfo; if (v != null) profile.Version = v.Id;
            SettingsStore.Save(profile);
            // Online accounts update the chip through UpdateAccountUi; here only the nickname case
            // is synced.
            if (account == null && sideName != null) sideName.Text = profile.PlayerName;
        }

        /// <summary>
        /// Starts timing a new game process. Any earlier session is closed first, so its remaining
        /// time is added to the total before the stopwatch is replaced.
        /// </summary>
        void BeginGameTimeSession(Process process)
        {
            FinishGameTimeSession();
            trackedGameProcess = process;
            gameTimeClock = Stopwatch.StartNew();
            committedSessionTicks = 0L;
            if (gameTimeTimer != null) gameTimeTimer.Start();
            UpdateGameTimeLabel();
        }

        /// <summary>
        /// Once a second: closes the session when the process is gone, and otherwise adds the
        /// uncounted time to the stored total every 5 s or more. Example: 7 s elapsed with nothing
        /// committed adds 7 s; the next save happens at 12 s or later.
        /// </summary>
        void UpdateGameTime()
        {
            if (trackedGameProcess == null || gameTimeClock == null) return;
            try
            {
                if (trackedGameProcess.HasExited) { FinishGameTimeSession(); return; }
            }
            catch { FinishGameTimeSession(); return; }

            // Stopwatch time since the session began; committedSessionTicks marks how much of it
            // is already in the total.
            long currentTicks = gameTimeClock.Elapsed.Ticks;
            long unsaved = currentTicks - committedSessionTicks;
            // Save progress periodically; the exit event also commits the final remainder.
            if (unsaved >= TimeSpan.FromSeconds(5).Ticks)
            {
                totalGameTimeTicks += unsaved;
                committedSessionTicks = currentTicks;
                GameTimeStore.SaveTicks(totalGameTimeTicks);
            }
            UpdateGameTimeLabel();
        }

        /// <summary>
        /// Adds the last uncounted part of the session to the total, saves it and clears the
        /// session. Safe to call with no session running; it then only stops the timer and updates
        /// the label.
        /// </summary>
        void FinishGameTimeSession()
        {
            if (gameTimeTimer != null) gameTimeTimer.Stop();
            if (gameTimeClock != null)
            {
                long currentTicks = gameTimeClock.Elapsed.Ticks;
                long unsaved = currentTicks - committedSessionTicks;
                if (unsaved > 0L) totalGameTimeTicks += unsaved;
                gameTimeClock.Stop(); gameTimeClock = null; committedSessionTicks = 0L;
                GameTimeStore.SaveTicks(totalGameTimeTicks);
            }
            trackedGameProcess = null;
            UpdateGameTimeLabel();
        }

        /// <summary>
        /// Shows the saved total plus the running session's uncounted time, so the label moves
        /// every second while the disk write happens only every 5 s.
        /// </summary>
        void UpdateGameTimeLabel()
        {
            if (gameModeHint == null) return;
            long visibleTicks = totalGameTimeTicks;
            if (gameTimeClock != null) visibleTicks += gameTimeClock.Elapsed.Ticks - committedSessionTicks;
            gameModeHint.Text = "Всего: " + FormatGameTime(visibleTicks);
        }

        /// <summary>
        /// Formats as hours:minutes:seconds with hours not wrapped at 24; negative input counts as
        /// zero. Example: 90061 s gives "25:01:01".
        /// </summary>
        static string FormatGameTime(long ticks)
        {
            TimeSpan span = TimeSpan.FromTicks(Math.Max(0L, ticks));
            return string.Format("{0:00}:{1:00}:{2:00}", (long)Math.Floor(span.TotalHours), span.Minutes, span.Seconds);
        }
        /// <summary>
        /// Service progress callbacks may run on other threads, so updates from them are sent to
        /// the UI thread with BeginInvoke.
        /// </summary>
        void SetStatus(string text)
        {
            if (status == null) return;
            if (InvokeRequired) BeginInvoke(new Action(() => SetStatus(text))); else status.Text = text;
        }

        /// <summary>
        /// Locks or unlocks the install, save, play and version controls together and shows or
        /// hides the progress bar. Callers pass the current status text when unlocking so the last
        /// message stays.
        /// </summary>
        void SetBusy(bool busy, string text)
        {
            if (install != null) install.Enabled = !busy;
            if (installClient != null) installClient.Enabled = !busy;
            if (installJavaButton != null) installJavaButton.Enabled = !busy;
            if (save != null) save.Enabled = !busy;
            if (play != null) play.Enabled = !busy;
            if (versions != null) versions.Enabled = !busy;
            if (progress != null) progress.Visible = busy;
            SetStatus(text);
        }
    }
}
