/*
 * Builds the launcher's main window in code and runs its startup. The constructor loads settings
 * and the saved traffic totals, then builds the borderless chrome, the header, the update banner,
 * the sidebar and eight stacked content panels. It then hooks the frpc runner and the window
 * events. Panel events are routed to MainWindow methods: SwitchPage shows one panel at a time, and
 * RefreshPanels pushes the shared selection, address and busy state into the panels. OnLoaded
 * restores the saved login, starts room polling or auto-login, and starts the background update
 * check; OnUpdateChanged turns each update phase into a banner state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;

namespace McRoomLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Preferred window size in device-independent pixels; FitWidth and FitHeight shrink it to
        /// the screen's work area, never below the 960×620 minimum.
        /// </summary>
        private const double WinWidth = 1080;
        private const double WinHeight = 700;
        private const double HeaderHeight = 48;
        private const double SidebarWidth = 208;
        private const double DefaultMcPort = 25565;
        /// <summary>
        /// Session lifetime handed to Settings.SetSession at login: 86400 seconds is 24 hours.
        /// </summary>
        private const int SessionTtlSec = 86400;
        /// <summary>
        /// Periods of the thread-pool timers. DoWatch re-checks the connected room every 10 s while
        /// the tunnel is up; DoRooms refreshes the room list every 30 s while logged in.
        /// </summary>
        private const int WatchIntervalMs = 10000;
        private const int RoomsIntervalMs = 30000;

        private readonly Settings settings;
        private readonly FrpcRunner runner;
        /// <summary>
        /// Both are System.Threading timers, so their callbacks run on pool threads; only Ui-posted
        /// delegates touch controls.
        /// </summary>
        private Timer watch;
        private Timer roomsTimer;
        /// <summary>
        /// 0/1 re-entrancy flags taken with Interlocked.CompareExchange in DoWatch and DoRooms, so
        /// a slow portal call makes the next tick return at once instead of stacking up.
        /// </summary>
        private int watching;
        private int roomsBusy;
        /// <summary>
        /// Volatile because pool threads read it. It is set for the length of Disconnect and from
        /// the closing handler on, so late callbacks return without touching the UI.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Set once by the closing handler; it also keeps that handler from running twice.
        /// </summary>
        private bool closing;
        /// <summary>
        /// True from Connect until ApplyConn handles the portal reply; Connect, ApplyBusyUi and the
        /// auto-connect in ApplyRooms all check it.
        /// </summary>
        private bool busyConnect;
        /// <summary>
        /// True only after frpc was started by ApplyConn; Disconnect clears it. ShowAddr and the
        /// copy buttons follow it.
        /// </summary>
        private bool connectedUi;
        /// <summary>
        /// One-shot wish to connect automatically. ApplyRooms consumes it on the next room list and
        /// only acts when exactly one room is active.
        /// </summary>
        private bool autoConn;
        /// <summary>
        /// Device pixels per DIP, read in OnLoaded; it is only written to the startup log.
        /// </summary>
        private double dpiScale;
        /// <summary>
        /// Address friends use to join the tunnel; empty whenever no tunnel is up.
        /// </summary>
        private string joinAddr;

        private NavPage page = NavPage.Home;
        /// <summary>
        /// Last three log lines, shown as a tail on the home panel.
        /// </summary>
        private readonly List<string> recent;

        /// <summary>
        /// Text and kind behind the home panel's status; SetCapsule and Msg both write lastKind, so
        /// the later call decides the colour.
        /// </summary>
        private string stateText;
        private string lastMsg;
        private MsgKind lastKind;

        private PortalUser user;
        /// <summary>
        /// Room code the user picked. It can differ from connectedRoom, which is the room the
        /// running tunnel belongs to.
        /// </summary>
        private string selectedCode;
        private RoomInfo connectedRoom;
        /// <summary>
        /// Latest "my rooms" list from the portal; it is replaced, not edited, so worker threads
        /// never see it half-updated.
        /// </summary>
        private List<RoomInfo> mineRooms;
        private bool statsUnavailable;
        /// <summary>
        /// Quota from the last refresh; null when the quota call failed, and OpenRoomDialog then
        /// falls back to the "one room" rule.
        /// </summary>
        private QuotaInfo lastQuota;
        /// <summary>
        /// Re-entrancy guards for opening and closing rooms.
        /// </summary>
        private bool openBusy;
        private bool closeBusy;

        /// <summary>
        /// Created in OnLoaded only when the portal is configured; otherwise it stays null and the
        /// update handlers return early.
        /// </summary>
        private UpdateService updater;
        private UpdateBanner banner;
        /// <summary>
        /// updateManual makes check results visible to the user; updatePostponed hides
        /// non-mandatory offers for this run; the other two stop an update or setup from being
        /// started twice.
        /// </summary>
        private bool updateManual;
        private bool updatePostponed;
        private bool updateApplying;
        private bool updateSetupLaunched;

        private Nav nav;
        private UserCard userCard;
        private PanelHome home;
        private PanelConnect connect;
        private PanelRooms rooms;
        private PanelRes res;
        private PanelPack pack;
        private PanelLaunch launch;
        private PanelVersions versions;
        private PanelSettings settingsPage;

        /// <summary>
        /// versionsLoading stops overlapping manifest fetches; installBusy allows one install at a
        /// time; installCancel is set only for installs that can be cancelled.
        /// </summary>
        private bool versionsLoading;
        private bool installBusy;
        private McCanceller installCancel;
        private string installingId;
        /// <summary>
        /// Null until the first successful manifest fetch; StartInstall refuses to run without it.
        /// </summary>
        private McManifest mcManifest;
        private List<McInstalledVersion> mcInstalled;
        private List<McJavaInfo> mcJavaCache;
        /// <summary>
        /// Time mcJavaCache was filled; DetectedJava reuses the list for five minutes.
        /// </summary>
        private DateTime mcJavaCacheAt;
        /// <summary>
        /// Set when "launch and open room" has to wait for the tunnel; ApplyFrpcState starts the
        /// game on Online and drops the request on Failed or Offline.
        /// </summary>
        private volatile bool launchAfterTunnel;
        private string launchGameVersion;
        /// <summary>
        /// The started game process and its start time; StopGame only kills this process if its
        /// StartTime still matches, so a reused PID is left alone.
        /// </summary>
        private Process gameProcess;
        private DateTime gameStartedAt;

        /// <summary>
        /// Saved byte totals before the current relay session; the running total is base plus
        /// TrafficRelay's session counters.
        /// </summary>
        private long trafficBaseIn;
        private long trafficBaseOut;
        /// <summary>
        /// Byte counts of the last finished session, kept after EndTrafficSession.
        /// </summary>
        private long lastSessionIn;
        private long lastSessionOut;
        /// <summary>
        /// True while a relay session is counting; EndTrafficSession and PersistTraffic do nothing
        /// without it.
        /// </summary>
        private bool trafficSessionOpen;

        /// <summary>
        /// Header status pill; SetCapsule sets its background, dot and text.
        /// </summary>
        private Border capsule;
        private System.Windows.Shapes.Ellipse capsuleDot;
        private TextBlock capsuleText;
        private TrayIcon tray;
        /// <summary>
        /// Per-run flags: the set-password prompt is not shown again after a skip, auto-login is
        /// tried once, and the log-file warning is shown once.
        /// </summary>
        private bool passwdPromptSkipped;
        private bool autoLoginTried;
        private bool logFileWarned;
        /// <summary>
        /// Serialises log-file writes coming from the UI, frpc output and game output threads.
        /// </summary>
        private readonly object logFileLock = new object();
        /// <summary>
        /// The tray balloon is shown only on the first hide to tray.
        /// </summary>
        private bool trayTipShown;

        /// <summary>
        /// Fills every field with a non-null starting value, so later code can test .Length without
        /// null checks.
        /// </summary>
        public MainWindow()
        {
            dpiScale = 1.0;
            runner = new FrpcRunner();
            joinAddr = "";
            recent = new List<string>();
            selectedCode = "";
            mineRooms = new List<RoomInfo>();
            stateText = "未连接";
            lastMsg = "登录后选择房间就能连";
            lastKind = MsgKind.Info;
            installingId = "";
            mcInstalled = new List<McInstalledVersion>();
            mcJavaCacheAt = DateTime.MinValue;
            launchGameVersion = "";
            gameStartedAt = DateTime.MinValue;

            // Settings are loaded before the UI is built because BuildUi and ApplySettingsToUi
            // read them.
            Settings.InitPaths();
            settings = Settings.Load();
            // Baseline totals come from disk, so the first session's traffic adds on top of
            // earlier runs.
            trafficBaseIn = settings.TrafficInBytes;
            trafficBaseOut = settings.TrafficOutBytes;
            // The portal base may be overridden from settings; an empty result counts as "not
            // configured" in OpenLogin, Connect and OnLoaded.
            PortalClient.Base = AppInfo.ResolvePanelBase(settings.PanelOverride);

            // BuildUi has to run before ApplySettingsToUi, which writes into the connect panel's
            // check boxes.
            BuildUi();
            ApplySettingsToUi();

            // Runner events may fire on other threads; OnFrpcState and OnFrpcLine go through Ui
            // before touching controls.
            runner.StateChanged += OnFrpcState;
            runner.Line += OnFrpcLine;
            // SourceInitialized is the first point where the window handle exists, which the tray
            // icon needs; Loaded then runs the rest of startup.
            SourceInitialized += OnWindowSourceInitialized;
            Loaded += OnWindowLoaded;
            Closing += new System.ComponentModel.CancelEventHandler(OnClosingHandler);
            StateChanged += OnWindowStateChanged;

            // Saves the running traffic total every 20 s on the UI thread, so a crash loses at
            // most about 20 s of counting.
            DispatcherTimer trafficSave = new DispatcherTimer();
            trafficSave.Interval = TimeSpan.FromSeconds(20);
            trafficSave.Tick += OnTrafficSaveTick;
            trafficSave.Start();
        }

        /// <summary>
        /// Sets up a borderless window. WindowChrome with CaptionHeight 0 removes the system title
        /// bar but keeps a 6-pixel resize border, and HeaderDrag handles moving. The root grid has
        /// three rows: a fixed 48-pixel header, an auto-height update banner and the body. The
        /// panels are built before SwitchPage(NavPage.Launch), which makes Launch the first page
        /// shown even though the page field starts at Home.
        /// </summary>
        private void BuildUi()
        {
            Title = "MC 联机启动器 · zalmeza";
            Width = FitWidth(WinWidth);
            Height = FitHeight(WinHeight);
            MinWidth = 960;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            AllowsTransparency = false;
            Background = UiKit.BrBackground;
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI");
            FontSize = 13;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);
            System.Windows.Media.TextOptions.SetTextRenderingMode(this, System.Windows.Media.TextRenderingMode.ClearType);

            WindowChrome chrome = new WindowChrome();
            chrome.CaptionHeight = 0;
            chrome.ResizeBorderThickness = new Thickness(6);
            chrome.GlassFrameThickness = new Thickness(0);
            chrome.CornerRadius = new CornerRadius(0);
            chrome.UseAeroCaptionButtons = false;
            WindowChrome.SetWindowChrome(this, chrome);

            Grid root = new Grid();
            root.Background = UiKit.BrBackground;
            AppBackground.Install(root);
            RowDefinition rHeader = new RowDefinition();
            rHeader.Height = new GridLength(HeaderHeight);
            root.RowDefinitions.Add(rHeader);
            RowDefinition rBanner = new RowDefinition();
            rBanner.Height = GridLength.Auto;
            root.RowDefinitions.Add(rBanner);
            RowDefinition rBody = new RowDefinition();
            root.RowDefinitions.Add(rBody);

            BuildHeader(root);
            BuildUpdateBanner(root);
            BuildBody(root);
            Content = root;
            SwitchPage(NavPage.Launch);
        }

        /// <summary>
        /// Clamps the wanted width to the work area minus a 24-pixel margin, but never below 960.
        /// Example: on a 1366-wide work area wa is 1342 and 1080 is returned; on a 900-wide one wa
        /// becomes 960. If SystemParameters throws, the wanted width is used.
        /// </summary>
        private static double FitWidth(double want)
        {
            try
            {
                double wa = SystemParameters.WorkArea.Width - 24;
                if (wa < 960) wa = 960;
                return (want < wa) ? want : wa;
            }
            catch { return want; }
        }

        /// <summary>
        /// Same rule for height with a 620 floor. Example: a 728-high work area gives wa 704, so
        /// 700 is returned.
        /// </summary>
        private static double FitHeight(double want)
        {
            try
            {
                double wa = SystemParameters.WorkArea.Height - 24;
                if (wa < 620) wa = 620;
                return (want < wa) ? want : wa;
            }
            catch { return want; }
        }

        /// <summary>
        /// Two-column header: logo, title and version on the left; status capsule, update check,
        /// minimise-to-tray and close on the right. Drags start anywhere on the header except on
        /// buttons.
        /// </summary>
        private void BuildHeader(Grid root)
        {
            Grid header = new Grid();
            header.Background = UiKit.BrTransparent;
            header.ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinition right = new ColumnDefinition();
            right.Width = GridLength.Auto;
            header.ColumnDefinitions.Add(right);

            StackPanel left = new StackPanel();
            left.Orientation = Orientation.Horizontal;
            left.VerticalAlignment = VerticalAlignment.Center;
            left.Margin = new Thickness(20, 0, 0, 0);
            System.Windows.FrameworkElement mark = UiKit.WhaleMark(26, UiKit.BrAccent, UiKit.BrWhite);
            mark.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(mark, "header-logo");
            left.Children.Add(mark);
            TextBlock title = UiKit.Title("MC 联机启动器");
            title.Margin = new Thickness(10, 0, 0, 0);
            left.Children.Add(title);
            TextBlock ver = UiKit.Muted("v3.8.4");
            ver.VerticalAlignment = VerticalAlignment.Bottom;
            ver.Margin = new Thickness(8, 0, 0, 5);
            AutomationProperties.SetAutomationId(ver, "header-version");
            left.Children.Add(ver);
            Grid.SetColumn(left, 0);
            header.Children.Add(left);

            StackPanel actions = new StackPanel();
            actions.Orientation = Orientation.Horizontal;
            actions.VerticalAlignment = VerticalAlignment.Center;
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            actions.Margin = new Thickness(0, 0, 14, 0);

            // Capsule hands back its dot and text through out parameters, so SetCapsule can
            // recolour them later.
            capsule = UiKit.Capsule(UiKit.BrNeutralLight, out capsuleDot, out capsuleText);
            capsule.Margin = new Thickness(0, 0, 10, 0);
            AutomationProperties.SetAutomationId(capsule, "header-capsule");
            SetCapsule("未连接", UiKit.BrNeutralLight, UiKit.BrTextMuted, UiKit.BrTextSecondary, MsgKind.Info);
            actions.Children.Add(capsule);

            Button update = UiKit.SmallButton("检查更新");
            update.ToolTip = "现在就去门户看看有没有新版本";
            update.Margin = new Thickness(0, 0, 10, 0);
            update.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(update, "update-check");
            // The manual check only does anything once OnLoaded has created the updater.
            update.Click += delegate { CheckForUpdatesManual(); };
            actions.Children.Add(update);

            Button min = UiKit.CaptionButton("–", UiKit.BrHoverSoft, UiKit.BrText);
            min.ToolTip = "最小化到托盘";
            // Minimise hides to the tray instead; HideToTray falls back to a normal minimise when
            // no tray icon was registered.
            min.Click += delegate { HideToTray(); };
            actions.Children.Add(min);

            Button close = UiKit.CaptionButton("✕", UiKit.BrErrorLight, UiKit.BrErrorDeep);
            close.ToolTip = "退出并断开联机";
            // Close goes through OnClosingHandler, which stops frpc, so closing the window ends
            // the tunnel.
            close.Click += delegate { Close(); };
            actions.Children.Add(close);

            Grid.SetColumn(actions, 1);
            header.Children.Add(actions);

            header.MouseLeftButtonDown += HeaderDrag;
            Grid.SetRow(header, 0);
            root.Children.Add(header);
        }

        /// <summary>
        /// Starts a window drag on a left press on the header. Presses that start inside a button
        /// are ignored so the button still gets its click. DragMove can throw when the button is
        /// not actually down, and that is swallowed.
        /// </summary>
        private void HeaderDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            if (IsInsideButton(e.OriginalSource as DependencyObject)) return;
            try { DragMove(); } catch { }
        }

        /// <summary>
        /// Walks up from the clicked element, trying the logical parent first and the visual parent
        /// second, and reports whether any ancestor is a ButtonBase. Example: a click on a button's
        /// TextBlock climbs to the Button and returns true. The walk stops at the first element
        /// that is neither Visual nor Visual3D, such as a content element, and then returns false.
        /// </summary>
        private static bool IsInsideButton(DependencyObject d)
        {
            while (d != null)
            {
                if (d is ButtonBase) return true;
                if (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
                {
                    DependencyObject p = LogicalTreeHelper.GetParent(d);
                    if (p == null) p = System.Windows.Media.VisualTreeHelper.GetParent(d);
                    d = p;
                }
                else break;
            }
            return false;
        }

        /// <summary>
        /// Body row: a fixed 208-wide sidebar holding the nav at the top and the user card at the
        /// bottom with a filler row between, plus a content grid where all eight panels sit in the
        /// same cell. SwitchPage picks the visible one by toggling Visibility. Every panel event is
        /// wired here to a MainWindow method, so the panels hold no logic of their own.
        /// </summary>
        private void BuildBody(Grid root)
        {
            Grid grid = new Grid();
            ColumnDefinition c0 = new ColumnDefinition();
            c0.Width = new GridLength(SidebarWidth);
            grid.ColumnDefinitions.Add(c0);
            ColumnDefinition c1 = new ColumnDefinition();
            grid.ColumnDefinitions.Add(c1);

            Border sidebar = new Border();
            sidebar.Background = UiKit.BrSidebar;
            sidebar.BorderBrush = UiKit.BrBorder;
            sidebar.BorderThickness = new Thickness(0, 0, 1, 0);
            sidebar.SnapsToDevicePixels = true;
            Grid sideGrid = new Grid();
            RowDefinition navRow = new RowDefinition();
            navRow.Height = GridLength.Auto;
            sideGrid.RowDefinitions.Add(navRow);
            RowDefinition fill = new RowDefinition();
            sideGrid.RowDefinitions.Add(fill);
            RowDefinition cardRow = new RowDefinition();
            cardRow.Height = GridLength.Auto;
            sideGrid.RowDefinitions.Add(cardRow);

            nav = new Nav(delegate(NavPage p) { SwitchPage(p); });
            System.Windows.FrameworkElement navView = nav.Root;
            navView.Margin = new Thickness(14, 16, 14, 0);
            Grid.SetRow(navView, 0);
            sideGrid.Children.Add(navView);

            userCard = new UserCard();
            userCard.Root.Margin = new Thickness(12, 12, 12, 14);
            userCard.LoginRequested += delegate { OpenLogin(); };
            userCard.LogoutRequested += delegate { Logout(true); };
            userCard.PasswordRequested += delegate { OpenChangePassword(); };
            Grid.SetRow(userCard.Root, 2);
            sideGrid.Children.Add(userCard.Root);

            sidebar.Child = sideGrid;
            Grid.SetColumn(sidebar, 0);
            grid.Children.Add(sidebar);

            Grid content = new Grid();
            content.Background = UiKit.BrBackground;

            home = new PanelHome(
                delegate { OpenWebPanel(); },
                delegate { SwitchPage(NavPage.Rooms); },
                delegate { SwitchPage(NavPage.Connect); });
            home.LoginRequested += delegate { OpenLogin(); };
            home.ConnectRequested += delegate { Connect(); };
            // Home, connect and rooms all use the same user-initiated disconnect text; quiet is
            // false, so it is shown as a success.
            home.DisconnectRequested += delegate { Disconnect("已断开。想接着玩再点「连接房间」。", false); };
            home.CopyAddrRequested += delegate { CopyAddress(); };
            home.CopyInviteRequested += delegate { CopyInvite(); };

            connect = new PanelConnect();
            // Connect panel pulls its traffic figures through BuildTrafficView whenever it asks.
            connect.TrafficProvider = BuildTrafficView;
            connect.LoginRequested += delegate { OpenLogin(); };
            connect.ConnectRequested += delegate { Connect(); };
            connect.DisconnectRequested += delegate { Disconnect("已断开。想接着玩再点「连接房间」。", false); };
            connect.CopyAddrRequested += delegate { CopyAddress(); };
            connect.CopyInviteRequested += delegate { CopyInvite(); };
            connect.ToggleLogRequested += delegate { ToggleLog(); };
            connect.RoomPicked += delegate(object s, string c) { SelectRoom(c); };

            rooms = new PanelRooms();
            rooms.LoginRequested += delegate { OpenLogin(); };
            rooms.ConnectRequested += delegate { Connect(); };
            rooms.DisconnectRequested += delegate { Disconnect("已断开。想接着玩再点「连接房间」。", false); };
            rooms.RefreshRequested += delegate { RefreshRooms(true); };
            rooms.RoomPicked += delegate(object s, string c) { SelectRoom(c); };
            rooms.OpenRoomRequested += delegate { OpenRoomDialog(); };
            rooms.CloseRoomRequested += delegate(object s, string c) { AskCloseRoom(c); };

            res = new PanelRes();

            pack = new PanelPack();

            launch = new PanelLaunch();
            launch.LaunchRequested += delegate { OnLaunchRequested(); };
            launch.LaunchRoomRequested += delegate { OnLaunchRoomRequested(); };
            launch.StopRequested += delegate { StopGame(); };
            launch.JoinRequested += delegate(object s, string addr) { OnJoinRequested(addr); };
            launch.CancelDownloadRequested += delegate { CancelInstall(); };
            launch.OpenVersionsRequested += delegate { SwitchPage(NavPage.Versions); };
            launch.OpenSettingsRequested += delegate { SwitchPage(NavPage.Settings); };

            versions = new PanelVersions();
            versions.RefreshRequested += delegate { RefreshVersions(true); };
            versions.InstallRequested += delegate(object s, string id) { StartInstall(id); };
            versions.DeleteRequested += delegate(object s, string id) { AskDeleteVersion(id); };
            versions.FabricInstallRequested += delegate(object s, string mc) { InstallFabric(mc); };
            versions.ForgeInstallRequested += delegate(object s, string mc) { InstallForge(mc); };
            versions.NeoForgeInstallRequested += delegate(object s, string mc) { InstallNeoForge(mc); };
            versions.OptiFineInstallRequested += delegate(object s, string mc) { InstallOptiFine(mc); };
            versions.CancelInstallRequested += delegate { CancelInstall(); };
            versions.OpenFolderRequested += delegate { OpenMcFolder(); };

            settingsPage = new PanelSettings();
            settingsPage.SaveRequested += delegate { SaveMcSettings(); };
            settingsPage.OpenGameDirRequested += delegate { OpenMcFolder(); };
            settingsPage.OpenLogRequested += delegate { OpenLogFolder(); };

            content.Children.Add(home.Root);
            content.Children.Add(connect.Root);
            content.Children.Add(rooms.Root);
            content.Children.Add(res.Root);
            content.Children.Add(pack.Root);
            content.Children.Add(launch.Root);
            content.Children.Add(versions.Root);
            content.Children.Add(settingsPage.Root);
            Grid.SetColumn(content, 1);
            grid.Children.Add(content);

            Grid.SetRow(grid, 2);
            root.Children.Add(grid);
        }

        /// <summary>
        /// Records the page, shows only its panel and runs that page's refresh. The null checks let
        /// it run while panels are still being created. Rooms refreshes only when logged in;
        /// Versions fetches the manifest only if none has been loaded and no fetch is running;
        /// Launch and Settings refresh every time they are shown.
        /// </summary>
        private void SwitchPage(NavPage p)
        {
            page = p;
            if (nav != null) nav.Select(p);
            if (home != null) home.Root.Visibility = (p == NavPage.Home) ? Visibility.Visible : Visibility.Collapsed;
            if (connect != null) connect.Root.Visibility = (p == NavPage.Connect) ? Visibility.Visible : Visibility.Collapsed;
            if (rooms != null) rooms.Root.Visibility = (p == NavPage.Rooms) ? Visibility.Visible : Visibility.Collapsed;
            if (res != null) res.Root.Visibility = (p == NavPage.Res) ? Visibility.Visible : Visibility.Collapsed;
            if (pack != null) pack.Root.Visibility = (p == NavPage.Pack) ? Visibility.Visible : Visibility.Collapsed;
            if (launch != null) launch.Root.Visibility = (p == NavPage.Launch) ? Visibility.Visible : Visibility.Collapsed;
            if (versions != null) versions.Root.Visibility = (p == NavPage.Versions) ? Visibility.Visible : Visibility.Collapsed;
            if (settingsPage != null) settingsPage.Root.Visibility = (p == NavPage.Settings) ? Visibility.Visible : Visibility.Collapsed;
            if (p == NavPage.Rooms && user != null) RefreshRooms(false);
            if (p == NavPage.Res && res != null) res.EnsureLoaded();
            if (p == NavPage.Versions && mcManifest == null && !versionsLoading) RefreshVersions(false);
            if (p == NavPage.Launch) RefreshLaunchPage();
            if (p == NavPage.Settings) RefreshSettingsPage();
            RefreshPanels();
        }

        /// <summary>
        /// Pushes the account state, the current room, its address and the busy and copy states
        /// into the panels; most state changes end by calling it.
        /// </summary>
        private void RefreshPanels()
        {
            ApplyAccountUi();
            RoomInfo sel = CurrentSelection();
            string addr = ShowAddr(sel);
            if (home != null) home.SetRoom(sel, addr, connectedUi);
            if (connect != null) connect.SetRoomInfo(sel, addr);
            ApplyBusyUi();
            UpdateCopyButtons();
        }

        /// <summary>
        /// Stores the pick, with null treated as "", mirrors it in both room lists, then redraws
        /// the panels.
        /// </summary>
        private void SelectRoom(string code)
        {
            selectedCode = (code == null) ? "" : code;
            if (rooms != null) rooms.SetSelected(selectedCode);
            if (connect != null) connect.SetSelected(selectedCode);
            RefreshPanels();
        }

        /// <summary>
        /// Returns the picked room if it is still in the list, otherwise the first active room,
        /// otherwise null; the fallback gives Connect a room even when nothing was picked.
        /// </summary>
        private RoomInfo CurrentSelection()
        {
            RoomInfo s = FindRoom(selectedCode);
            if (s != null) return s;
            for (int i = 0; i < mineRooms.Count; i++)
            {
                if (mineRooms[i].IsActive) return mineRooms[i];
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive code lookup in mineRooms; a null or empty code gives null.
        /// </summary>
        private RoomInfo FindRoom(string code)
        {
            if (code == null || code.Length == 0) return null;
            for (int i = 0; i < mineRooms.Count; i++)
            {
                if (mineRooms[i].Code == code) return mineRooms[i];
            }
            return null;
        }

        /// <summary>
        /// Picks the address to show for a room. While connected, the tunnel's address wins;
        /// otherwise the room's own JoinAddr from the portal is used, and "" when it has none.
        /// </summary>
        private string ShowAddr(RoomInfo sel)
        {
            // The tunnel's address belongs to the connected room, not to another room picked meanwhile.
            if (connectedUi && joinAddr.Length > 0 && (sel == null || connectedRoom == null || sel.Code == connectedRoom.Code)) return joinAddr;
            if (sel != null && sel.JoinAddr.Length > 0) return sel.JoinAddr;
            return "";
        }

        /// <summary>
        /// Copies the saved check boxes into the UI and restores the account. A token saved without
        /// "remember login" is cleared and written back. A remembered, fresh token rebuilds user
        /// from the saved QQ, nickname and role (role "user" when blank) and arms autoConn from the
        /// saved choice. A remembered but stale token leaves user null without clearing it.
        /// </summary>
        private void ApplySettingsToUi()
        {
            connect.ChkRemember.IsChecked = settings.RememberLogin;
            connect.ChkAuto.IsChecked = settings.AutoConnect;
            connect.ChkAutoLogin.IsChecked = settings.AutoLogin;
            if (!settings.RememberLogin && settings.HasToken())
            {
                settings.ClearSession();
                settings.Save();
                Log("上次没勾「记住登录」，已清掉本地登录状态。");
            }
            else if (settings.RememberLogin && settings.HasToken() && settings.TokenFresh())
            {
                user = new PortalUser();
                user.Qq = settings.Qq;
                user.Nickname = settings.Nickname;
                user.Role = (settings.Role != null && settings.Role.Length > 0) ? settings.Role : "user";
                autoConn = settings.AutoConnect;
            }
            ApplyAccountUi();
            RefreshPanels();
        }

        /// <summary>
        /// Switches the user card and panels between the logged-in and logged-out views; it returns
        /// before the UI exists. Logging out also empties the rooms panel's account, quota and list
        /// state.
        /// </summary>
        private void ApplyAccountUi()
        {
            if (userCard == null) return;
            if (user == null)
            {
                userCard.SetLoggedOut();
                if (home != null) home.SetAccount(null);
                if (connect != null) connect.SetLoggedOut();
                if (rooms != null) { rooms.SetAccount(""); rooms.SetQuota(null); rooms.SetLoggedOut(); }
            }
            else
            {
                userCard.SetLoggedIn(user);
                if (home != null) home.SetAccount(user);
                if (connect != null) connect.SetLoggedIn();
                if (rooms != null) { rooms.SetAccount(user.Qq); rooms.SetLoggedIn(user.IsAdmin); }
            }
        }

        /// <summary>
        /// Runs once the window has loaded. It logs the environment, checks for game processes left
        /// from an earlier run, and resumes or starts the login. It also starts the bootstrap sweep
        /// and, when a portal is configured, the background update check.
        /// </summary>
        private void OnLoaded()
        {
            try
            {
                // M11 of the device transform is the horizontal scale, for example 1.5 at 150%
                // display scaling.
                PresentationSource src = PresentationSource.FromVisual(this);
                if (src != null && src.CompositionTarget != null) dpiScale = src.CompositionTarget.TransformToDevice.M11;
            }
            catch { }

            // Static hook, so frpc runner notes from any thread go through Log.
            FrpcRunner.Note = delegate(string what) { Log("frpc：" + what); };
            Log("启动器 v3.8.4 已打开");
            Log("门户地址 " + (PortalClient.Base.Length > 0 ? PortalClient.Base : "(未配置)") + "；数据目录 " + Settings.DataDir + (Settings.ProgramDirWritable ? "（程序目录）" : "（%APPDATA% 回退）"));
            if (Settings.LastError.Length > 0)
            {
                Log("设置有问题：" + Settings.LastError);
            }
            Log("窗口 " + (int)Math.Round(Width) + "×" + (int)Math.Round(Height) + " DIP × 显示缩放 " + Math.Round(dpiScale, 2) + "（最小 960×620）");

            // A stored token that could not be decrypted is reported and settings are written back
            // straight away.
            if (settings.TokenDecryptFailed)
            {
                Msg("本地保存的登录状态已经失效（换了电脑或换了 Windows 账号），请重新登录。", MsgKind.Warn);
                SaveSettings();
            }

            // Counting leftover game processes may be slow, so it runs on a pool thread; if any
            // are alive, the launch panel switches to "running" so Stop Game can end them.
            ThreadPool.QueueUserWorkItem(delegate
            {
                int detectedAlive = 0;
                try { detectedAlive = GameJob.CountByBrand(); }
                catch { }
                if (detectedAlive <= 0) return;
                Ui(delegate
                {
                    if (launch == null) return;
                    launch.SetRunning(true);
                    launch.SetStatus("检测到游戏还在运行（上次启动器退出/更新时留下的，进程 " + detectedAlive + " 个）—— 点【停止游戏】可真正关掉。", MsgKind.Warn);
                    Log("检测到残留游戏进程 " + detectedAlive + " 个，已恢复【停止游戏】按钮");
                });
            });

            // With a restored session, the 30 s room timer starts, CheckMe checks the token with
            // the portal, and one refresh runs at once instead of waiting for the first tick.
            if (user != null)
            {
                Log("本地有登录状态（QQ " + user.Qq + "），正在向门户核验……");
                StartRoomsAuto();
                CheckMe();
                RefreshRooms(false);
            }
            else
            {
                if (settings.Qq.Length > 0) Log("上次登录的 QQ：" + settings.Qq + "（本地登录态不可用）");
                // Auto-login is tried only when the saved token decrypted and a saved password
                // exists; otherwise the user is only told how to log in.
                if (!settings.TokenDecryptFailed && settings.HasAutoPassword())
                {
                    Log("本机存有自动登录凭据（QQ " + settings.Qq + "），开始自动登录……");
                    TryAutoLogin();
                }
                else if (!settings.TokenDecryptFailed)
                {
                    if (settings.PasswordDecryptFailed)
                        Log("本机保存的密码解不开（换了电脑/换了 Windows 账户），已按未保存处理。");
                    Msg("还没登录：点左下角【登录】，用 QQ 验证码登录。", MsgKind.Info);
                }
            }

            StartBootstrapSweep();

            // UpdateService reports through Changed and Note; OnUpdateChanged marshals to the UI
            // thread itself, so the events may fire from any thread.
            if (PortalClient.Configured)
            {
                updateManual = false;
                updatePostponed = false;
                updater = new UpdateService();
                updater.Changed += delegate { OnUpdateChanged(); };
                updater.Note += delegate(string s) { Log(s); };
                string ghLine = PortalClient.GithubManifestUrl();
                bool useGh = ghLine.Length > 0;
                Log("后台检查更新（" + (useGh ? ("主源 " + ghLine + "，兜底 ") : "") + PortalClient.Base + "/dl/latest.json）…");
                Log(AppInfo.TimeoutSummary());
                updater.CheckAsync();
            }
            else
            {
                Log("跳过更新检查：没有配置门户地址（panel=）。");
            }
        }

        /// <summary>
        /// Runs UpdateService.SweepBootstrapDirs on a background thread so startup is not delayed.
        /// The returned multi-line log is split on '\n', each line is trimmed of '\r' and spaces,
        /// and blank lines are dropped. A failure inside the thread and a failure to start it are
        /// both only logged.
        /// </summary>
        private void StartBootstrapSweep()
        {
            try
            {
                ThreadStart run = delegate
                {
                    try
                    {
                        string log = UpdateService.SweepBootstrapDirs();
                        if (log != null && log.Length > 0)
                        {
                            string[] parts = log.Split('\n');
                            for (int i = 0; i < parts.Length; i++)
                            {
                                string one = parts[i].Trim(new char[] { '\r' }).Trim();
                                if (one.Length > 0) Log(one);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        try { Log("更新残留清扫失败（不影响使用）：" + ex.Message); }
                        catch { }
                    }
                };
                // IsBackground lets the process exit even if the sweep is still running.
                new System.Threading.Thread(run) {IsBackground = true}.Start();
            }
            catch (Exception ex)
            {
                Log("清扫更新残留没跑起来（不影响使用）：" + ex.Message);
            }
        }

        /// <summary>
        /// Creates the update banner in the root grid's auto-height row 1, between header and body;
        /// it stays collapsed until OnUpdateChanged shows something.
        /// </summary>
        private void BuildUpdateBanner(Grid root)
        {
            banner = new UpdateBanner();
            banner.UpdateNowRequested += delegate { UpdateNow(); };
            banner.LaterRequested += delegate { UpdateLater(); };
            banner.QuitRequested += delegate { UpdateQuit(); };
            banner.CancelRequested += delegate { UpdateCancel(); };
            Grid.SetRow(banner.Root, 1);
            root.Children.Add(banner.Root);
        }

        /// <summary>
        /// Starts a check the user asked for. It is refused while a check runs or a download is in
        /// progress. updateManual makes the outcome visible even when there is no update, and
        /// clearing updatePostponed lets the banner show again.
        /// </summary>
        private void CheckForUpdatesManual()
        {
            if (updater == null) return;
            if (updater.Busy) { Msg("更新检查正在进行中。", MsgKind.Info); return; }
            if (updater.Phase == UpdatePhase.Downloading) { Msg("正在下载更新，进度在顶部的更新条里。", MsgKind.Info); return; }
            updateManual = true;
            updatePostponed = false;
            Log("手动检查更新…");
            Msg("正在检查更新…", MsgKind.Info);
            updater.CheckAsync();
        }

        /// <summary>
        /// Starts the update download, once only. When the install folder cannot be written, it
        /// switches to downloading the setup package from the manifest, and stops with a failure
        /// banner when the manifest has no usable setup.
        /// </summary>
        private void UpdateNow()
        {
            if (updater == null || updater.Info == null || !updater.HasUpdate) return;
            if (updateApplying) return;
            if (updater.Phase == UpdatePhase.Downloading) return;
            if (!UpdateService.InstallDirWritable())
            {
                if (!updater.Info.Setup.Usable)
                {
                    banner.ShowFailed("安装目录不可写，而清单里没有可用的安装包。请到网页面板手动下载安装包升级。", false);
                    Log("更新降级失败：目录不可写且清单缺 setup");
                    return;
                }
                Log("安装目录不可写（" + Settings.BaseDir + "），降级为下载 setup.exe 由安装向导升级");
                Msg("安装目录不可写，将下载安装包升级。", MsgKind.Warn);
                updater.StartSetupDownload();
                return;
            }
            Log("用户点【立即更新】：开始下载 v" + updater.Info.Version);
            updater.StartDownload();
        }

        /// <summary>
        /// Hides the offer for this run only; mandatory updates still show because OnUpdateChanged
        /// ignores the postponement for them.
        /// </summary>
        private void UpdateLater()
        {
            updatePostponed = true;
            banner.Hide();
            Log("更新提示已延后（本次运行内不再自动提示；设置里仍可手动检查）。");
        }

        /// <summary>
        /// Quit on a mandatory update just closes the window; the closing handler then stops the
        /// tunnel.
        /// </summary>
        private void UpdateQuit()
        {
            Log("强制更新：用户选择退出。");
            Close();
        }

        /// <summary>
        /// Cancel only applies to a running download; the updater then reports the Cancelled phase.
        /// </summary>
        private void UpdateCancel()
        {
            if (updater != null && updater.Phase == UpdatePhase.Downloading)
            {
                Log("用户取消更新下载。");
                updater.Cancel();
            }
        }

        /// <summary>
        /// Maps the updater's phase to banner, status text and log. Calls from other threads are
        /// re-posted at Background priority, so the switch always runs on the UI thread.
        /// </summary>
        private void OnUpdateChanged()
        {
            if (!Dispatcher.CheckAccess())
            {
                try { Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate { OnUpdateChanged(); }); }
                catch { }
                return;
            }
            if (updater == null || banner == null) return;
            switch (updater.Phase)
            {
                case UpdatePhase.Checking:
                    // Background checks stay silent; only manual ones show "checking".
                    if (updateManual) banner.ShowChecking("正在检查更新…");
                    break;

                case UpdatePhase.Available:
                    Log("发现新版本 v" + updater.Info.Version + (updater.Mandatory ? "（强制更新）" : ""));
                    // A mandatory update always shows the banner; an optional one shows unless
                    // postponed this run.
                    if (updater.Mandatory || !updatePostponed)
                        banner.ShowAvailable(updater.Info, updater.Mandatory);
                    else banner.Hide();
                    if (updateManual) Msg("发现新版本 v" + updater.Info.Version + "，更新条里可以立即更新。", MsgKind.Good);
                    // updateManual is cleared after each finished check, so the next background
                    // check is silent again.
                    updateManual = false;
                    break;

                case UpdatePhase.UpToDate:
                    Log("已是最新版本 v3.8.4");
                    if (updateManual) { banner.ShowUpToDate("3.8.4"); Msg("已经是最新版本 v3.8.4。", MsgKind.Good); }
                    updateManual = false;
                    break;

                case UpdatePhase.Downloading:
                    banner.ShowProgress(updater.Stage, updater.Percent);
                    break;

                case UpdatePhase.Ready:
                    banner.ShowProgress("更新包已下载并校验通过，正在准备重启…", 100);
                    // A verified package moves straight on to ApplyReadyUpdate; there is no extra
                    // confirmation step.
                    ApplyReadyUpdate();
                    break;

                case UpdatePhase.SetupReady:
                    banner.ShowSetupFallback();
                    RunDownloadedSetup();
                    break;

                case UpdatePhase.Cancelled:
                    banner.ShowInfo("已取消更新，可以点【检查更新】再试。");
                    Msg("已取消更新下载，安装目录没有任何改动。", MsgKind.Info);
                    break;

                case UpdatePhase.Failed:
                    // A failed background check is only logged. A failed manual check, or a failed
                    // download or apply, also shows the banner and status text.
                    if (updater.CheckOnlyFailure)
                    {
                        Log("自动检查更新失败（静默）：" + updater.LastError);
                        if (updateManual) { banner.ShowFailed("检查更新失败：" + updater.LastError, false); Msg("检查更新失败：" + updater.LastError, MsgKind.Bad); }
                        updateManual = false;
                    }
                    else
                    {
                        Log("更新失败：" + updater.LastError);
                        banner.ShowFailed(updater.LastError, true);
                        Msg(updater.LastError, MsgKind.Bad);
                    }
                    break;
            }
        }

        /// <summary>
        /// Hands control to the updater and closes the window. updateApplying stops a second Ready
        /// notice from applying twice; on failure it is reset so the user can retry.
        /// </summary>
        private void ApplyReadyUpdate()
        {
            if (updateApplying) return;
            updateApplying = true;
            Log("准备应用更新：版本 v3.8.4 → v" + updater.Info.Version);
            bool ok = updater.Apply();
            if (!ok)
            {
                updateApplying = false;
                Log("起更新器失败：" + updater.LastError);
                banner.ShowFailed(updater.LastError, true);
                Msg(updater.LastError, MsgKind.Bad);
                return;
            }
            Log("更新器已接管，主程序即将退出，稍后会自动回到新版本。");
            Msg("更新已就绪，软件将自动重启到 v" + updater.Info.Version + "…", MsgKind.Info);
            // The close is posted at Background priority, so the current handler finishes first;
            // the closing handler then stops frpc and settles traffic.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
            {
                try { Close(); }
                catch (Exception ex) { Log("更新前关闭主窗口失败：" + ex.Message); }
            });
        }

        /// <summary>
        /// Opens the downloaded setup package through the shell, once per run. The launcher stays
        /// open while setup runs.
        /// </summary>
        private void RunDownloadedSetup()
        {
            if (updateSetupLaunched) return;
            updateSetupLaunched = true;
            try
            {
                Log("启动安装包（Inno 向导会处理升级）：" + updater.SetupPath);
                Msg("安装包已下载并校验通过，马上打开安装向导；按向导完成升级后重新打开启动器即可。", MsgKind.Good);
                Process.Start(new ProcessStartInfo(updater.SetupPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Not launched, so a later try may open it again.
                updateSetupLaunched = false;
                Log("安装包运行失败：" + ex.Message);
                banner.ShowFailed("安装包运行失败：" + ex.Message + "。安装包在这里：" + updater.SetupPath, false);
                Msg("安装包运行失败：" + ex.Message, MsgKind.Bad);
            }
        }

        /// <summary>
        /// Shows the login dialog modally and applies a successful login. Only a password login
        /// hands back a password to remember; a QQ-code login passes null. A cancelled dialog
        /// restores the account view and says so; a closed but unsuccessful dialog only restores
        /// the view.
        /// </summary>
        private void OpenLogin()
        {
            if (PortalClient.Base.Length == 0)
            {
                Msg("这个版本没配门户地址（http://203.0.113.10 没被替换）。请用构建脚本出包，或在设置里写 panel=。", MsgKind.Bad);
                return;
            }
            userCard.SetLoggingIn();
            LoginWindow w = new LoginWindow(settings.Qq, settings.AutoLogin);
            w.Owner = this;
            bool? ok = null;
            try { ok = w.ShowDialog(); } catch (Exception ex) { Log("登录窗口打不开：" + ex.Message); }
            if (ok == true && w.Succeeded)
            {
                string rememberPassword = w.ViaPassword ? w.SavedPassword : null;
                ApplyLogin(w.Token, w.User, rememberPassword);
                return;
            }
            ApplyAccountUi();
            if (ok != true) Msg("已取消登录。", MsgKind.Info);
        }

        /// <summary>
        /// Login with no password decision; used by paths that do not change saved credentials.
        /// </summary>
        private void ApplyLogin(string token, PortalUser u)
        {
            ApplyLogin(token, u, null);
        }

        /// <summary>
        /// Stores the account and a 24-hour session, applies the saved-password rule, saves,
        /// refreshes the UI and starts room polling. rememberPassword has three cases. Null keeps
        /// any saved password and clears the decrypt-failed flag. A non-empty password is saved,
        /// which also turns on "remember login" and auto-login. An empty string clears the saved
        /// password if auto-login was on.
        /// </summary>
        private void ApplyLogin(string token, PortalUser u, string rememberPassword)
        {
            user = (u == null) ? new PortalUser() : u;
            settings.Qq = user.Qq;
            settings.Nickname = user.Nickname;
            settings.Role = user.Role;
            settings.SetSession(token, SessionTtlSec);
            if (rememberPassword == null)
            {
                settings.PasswordDecryptFailed = false;
            }
            else if (rememberPassword.Length > 0)
            {
                settings.SetAutoPassword(rememberPassword);
                settings.RememberLogin = true;
                connect.ChkAutoLogin.IsChecked = true;
                Log("已记住账号密码（DPAPI 加密，仅本机本账户可解），下次打开自动登录。");
            }
            else if (settings.AutoLogin)
            {
                settings.ClearAutoPassword();
                connect.ChkAutoLogin.IsChecked = false;
                Log("这次没勾「记住账号密码」，已清掉本机保存的密码。");
            }
            SaveSettings();
            Log("登录成功：QQ " + user.Qq + "（" + user.RoleText + "）");
            Msg("登录成功：" + DisplayName(user) + "。现在可以选房间连了。", MsgKind.Good);
            ApplyAccountUi();
            StartRoomsAuto();
            // The manual flag makes the first refresh after login report how many rooms were
            // found.
            RefreshRooms(true);
            // Runs last, so the password prompt opens over a window that already shows the
            // logged-in state.
            MaybePromptSetPassword();
        }
    }
}
