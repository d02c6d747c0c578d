/*
 * Builds the launcher's start page entirely in code and exposes it through Root. The page is a
 * vertical stack of cards: version choice and start buttons, current room, join a friend's server,
 * download progress, and a row of jump buttons. Clicks do no work of their own. They raise events
 * for the host, which pushes state back through SetVersions, SetRoom, SetProgress, SetBusy,
 * SetRunning, SetStatus and SetJavaHint. ApplyVersionUi is the single place that turns the shared
 * fields versionIds, busy and running into button states, so each setter that changes one of them
 * calls it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace McRoomLauncher
{
    /// <summary>
    /// 「启动」主面板：选版本 → 启动游戏 / 启动并开房 → 显示房间地址（把地址发给朋友就能进）→ 进度。
    /// 风格复用 UiKit。
    /// </summary>
    public class PanelLaunch
    {
        /// <summary>
        /// Scroll viewer that holds every card; it is assigned at the end of the constructor and is
        /// the element the host puts on screen.
        /// </summary>
        public FrameworkElement Root;

        // ---- 命令事件 ----
        /// <summary>启动游戏：用当前选中的版本。</summary>
        public event EventHandler LaunchRequested;
        /// <summary>只结束本启动器启动的那个游戏进程（不会误杀别的 Java/游戏）。</summary>
        public event EventHandler StopRequested;
        /// <summary>
        /// Raised by the 「版本 / 下载」 jump button with empty args; the panel does not navigate by
        /// itself.
        /// </summary>
        public event EventHandler OpenVersionsRequested;
        public event EventHandler OpenSettingsRequested;
        /// <summary>启动并进服：输入框里的房间号或 host:port 在这里传出去。</summary>
        public event EventHandler<string> JoinRequested;
        /// <summary>启动并开房：壳先开房并起隧道，隧道在线后再自动启动游戏。</summary>
        public event EventHandler LaunchRoomRequested;
        /// <summary>
        /// Raised only by the cancel button in the progress card. SetProgress enables that button
        /// only while a non-null progress is shown.
        /// </summary>
        public event EventHandler CancelDownloadRequested;

        // ---- 只读状态 ----
        /// <summary>当前选中的版本 id；下拉框为空时返回空串。</summary>
        public string SelectedVersion { get { return selectedId; } }

        // ---- 控件 ----
        ComboBox versionCombo;
        /// <summary>
        /// Warning under the combo box; ApplyVersionUi shows it exactly when versionIds is empty.
        /// </summary>
        TextBlock emptyVersionText;
        Button btnStart;
        Button btnStartRoom;
        /// <summary>
        /// Collapsed until SetRunning(true). ApplyVersionUi shows and enables it only while running
        /// is true.
        /// </summary>
        Button btnStop;
        /// <summary>
        /// Its trimmed text is what JoinRequested carries; the fill button can overwrite it with
        /// lastJoinAddr.
        /// </summary>
        TextBox joinAddrInput;
        Button btnJoinStart;
        Button btnJoinFill;
        Button btnCancelDownload;
        /// <summary>
        /// One message line shared by every SetStatus call; later calls replace earlier text, and
        /// empty text collapses it.
        /// </summary>
        TextBlock statusText;
        TextBlock javaHintText;

        /// <summary>
        /// roomEmptyText and roomRows are never visible together: SetRoom shows the guide when
        /// there is no code and no address, and the rows otherwise.
        /// </summary>
        TextBlock roomEmptyText;
        StackPanel roomRows;
        TextBlock roomCodeValue;
        TextBlock roomAddrValue;
        /// <summary>
        /// Each capsule, dot and text trio comes from the out parameters of UiKit.Capsule, and
        /// SetCapsule recolours and relabels them together.
        /// </summary>
        Border tunnelCapsule;
        Ellipse tunnelDot;
        TextBlock tunnelText;
        Border connCapsule;
        Ellipse connDot;
        TextBlock connText;

        /// <summary>
        /// Hidden until SetProgress receives a non-null progress, and hidden again on null.
        /// </summary>
        Grid progressCard;
        TextBlock progressStage;
        TextBlock progressPercentText;
        TextBlock progressDetailText;
        /// <summary>
        /// The fill width is derived from this bar's ActualWidth, so it has to be recomputed on
        /// progress updates and on resize.
        /// </summary>
        Grid progressBar;
        Border progressFill;

        // ---- 状态 ----
        string selectedId = "";
        /// <summary>
        /// True only while SetVersions rebuilds the combo, so the SelectionChanged events fired by
        /// clearing and re-selecting items do not reach OnVersionChanged.
        /// </summary>
        bool suppressVersionEvent;
        /// <summary>
        /// Parallel lists: combo index i is versionIds[i] and versionLabels[i]. The placeholder
        /// entry shown when empty has no id, so versionIds.Count is the real count of versions.
        /// </summary>
        readonly List<string> versionIds = new List<string>();
        readonly List<string> versionLabels = new List<string>();
        /// <summary>
        /// Trimmed join address from the latest SetRoom call, possibly ""; the fill button copies
        /// it into the input.
        /// </summary>
        string lastJoinAddr = "";
        /// <summary>
        /// busy comes from SetBusy and running from SetRunning; either one disables all three start
        /// buttons.
        /// </summary>
        bool busy;
        bool running;
        /// <summary>
        /// Last percent from SetProgress, kept so ApplyProgressBar can redraw the fill when the bar
        /// is resized.
        /// </summary>
        double progressPercent;

        /// <summary>
        /// Creates every control and stores the ones later methods touch in fields, which is why
        /// the setters null-check them. It ends by syncing button states and the empty room card.
        /// </summary>
        public PanelLaunch()
        {
            StackPanel content = new StackPanel { Margin = new Thickness(24, 18, 24, 20) };

            TextBlock pageTitle = UiKit.PageTitle("启动");
            // Automation ids give each control a stable name for UI Automation lookups,
            // independent of its visible text.
            AutomationProperties.SetAutomationId(pageTitle, "launch-title");
            content.Children.Add(pageTitle);
            TextBlock pageHint = UiKit.Muted("选一个版本，点一下就进游戏；先开房再启动，就是「启动并开房」。");
            pageHint.Margin = new Thickness(0, 4, 0, 0);
            content.Children.Add(pageHint);

            // 选版本 + 启动
            StackPanel startStack = new StackPanel();
            // Star column for the title and an auto column that keeps the tag at the right edge.
            Grid startHeader = new Grid();
            startHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            startHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock startTitle = UiKit.SectionTitle("开始游戏");
            startTitle.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(startTitle, 0);
            startHeader.Children.Add(startTitle);
            Border offlineTag = UiKit.Tag("离线启动", UiKit.BrWarningLight, UiKit.BrWarningDeep);
            offlineTag.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(offlineTag, "launch-offline-tag");
            Grid.SetColumn(offlineTag, 1);
            startHeader.Children.Add(offlineTag);
            startStack.Children.Add(startHeader);
            TextBlock offlineHint = UiKit.Muted("离线模式：仅建议单人 / 自建服务器；正版登录后续版本接入（M4）。");
            offlineHint.Margin = new Thickness(0, 6, 0, 0);
            startStack.Children.Add(offlineHint);

            Grid versionRow = new Grid();
            versionRow.Margin = new Thickness(0, 14, 0, 0);
            // The label column is a fixed 74 px. The empty-version and Java hint lines use a 74 px
            // left margin so they line up under the combo.
            versionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
            versionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock versionLabel = UiKit.FieldLabel("游戏版本");
            versionLabel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(versionLabel, 0);
            versionRow.Children.Add(versionLabel);
            versionCombo = McPanelUi.Combo(360);
            Grid.SetColumn(versionCombo, 1);
            // Every selection change goes through OnVersionChanged, which ignores changes made
            // while suppressVersionEvent is set.
            versionCombo.SelectionChanged += delegate(object s, SelectionChangedEventArgs e) { OnVersionChanged(); };
            AutomationProperties.SetAutomationId(versionCombo, "launch-version");
            versionRow.Children.Add(versionCombo);
            startStack.Children.Add(versionRow);

            emptyVersionText = new TextBlock();
            emptyVersionText.Text = "还没有安装任何版本。先去「版本 / 下载」装一个原版，这里就会出现可选版本。";
            emptyVersionText.FontSize = 12;
            emptyVersionText.Foreground = UiKit.BrWarningDeep;
            emptyVersionText.TextWrapping = TextWrapping.Wrap;
            // The 74 px left margin matches the label column of versionRow.
            emptyVersionText.Margin = new Thickness(74, 8, 0, 0);
            emptyVersionText.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(emptyVersionText, "launch-version-empty");
            startStack.Children.Add(emptyVersionText);

            // Java 提示
            javaHintText = new TextBlock();
            javaHintText.FontSize = 12;
            javaHintText.Foreground = UiKit.BrWarningDeep;
            javaHintText.TextWrapping = TextWrapping.Wrap;
            javaHintText.Margin = new Thickness(74, 8, 0, 0);
            javaHintText.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(javaHintText, "launch-java-hint");
            startStack.Children.Add(javaHintText);

            StackPanel actionRow = new StackPanel();
            actionRow.Orientation = Orientation.Horizontal;
            actionRow.Margin = new Thickness(0, 16, 0, 0);
            btnStart = UiKit.PrimaryButton("启动游戏");
            btnStart.MinWidth = 168;
            btnStart.Height = 44;
            btnStart.MinHeight = 44;
            btnStart.FontSize = 14.5;
            btnStart.FontWeight = FontWeights.SemiBold;
            AutomationProperties.SetAutomationId(btnStart, "launch-start");
            // StartGame(false) ends by raising LaunchRequested.
            btnStart.Click += delegate(object s, RoutedEventArgs e) { StartGame(false); };
            actionRow.Children.Add(btnStart);
            btnStartRoom = UiKit.SecondaryButton("启动并开房");
            btnStartRoom.MinWidth = 148;
            btnStartRoom.Height = 44;
            btnStartRoom.MinHeight = 44;
            btnStartRoom.Margin = new Thickness(10, 0, 0, 0);
            btnStartRoom.FontSize = 14;
            btnStartRoom.ToolTip = "开房 → 隧道在线 → 自动启动游戏（FRP 联动 M5 接入；现在与【启动游戏】相同）";
            AutomationProperties.SetAutomationId(btnStartRoom, "launch-start-room");
            // StartGame(true) ends by raising LaunchRoomRequested instead of LaunchRequested.
            btnStartRoom.Click += delegate(object s, RoutedEventArgs e) { StartGame(true); };
            actionRow.Children.Add(btnStartRoom);
            btnStop = UiKit.GhostButton("停止游戏", UiKit.BrErrorLight, UiKit.BrErrorDeep);
            btnStop.MinWidth = 116;
            btnStop.Height = 44;
            btnStop.MinHeight = 44;
            btnStop.Margin = new Thickness(10, 0, 0, 0);
            btnStop.FontSize = 14;
            btnStop.Foreground = UiKit.BrErrorDeep;
            btnStop.ToolTip = "只结束本启动器启动的游戏进程（不会误杀别的 Java/游戏）";
            // Starts collapsed; ApplyVersionUi reveals it while a game is running.
            btnStop.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(btnStop, "launch-stop");
            // OnStopClicked does nothing unless running is set, so a stale click after the game
            // ends raises nothing.
            btnStop.Click += delegate(object s, RoutedEventArgs e) { OnStopClicked(); };
            actionRow.Children.Add(btnStop);
            startStack.Children.Add(actionRow);

            statusText = new TextBlock();
            statusText.FontSize = 12;
            statusText.TextWrapping = TextWrapping.Wrap;
            statusText.Margin = new Thickness(0, 12, 0, 0);
            statusText.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(statusText, "launch-status");
            startStack.Children.Add(statusText);

            Grid startCard = UiKit.SoftCard(startStack);
            startCard.Margin = new Thickness(0, 14, 0, 0);
            content.Children.Add(startCard);

            // 联机房间卡片
            StackPanel roomStack = new StackPanel();
            Grid roomHeader = new Grid();
            roomHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            roomHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock roomTitle = UiKit.SectionTitle("联机房间");
            roomTitle.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(roomTitle, 0);
            roomHeader.Children.Add(roomTitle);
            Border frpTag = UiKit.Tag("FRP 联动 M5", UiKit.BrAccentLight, UiKit.BrAccent);
            frpTag.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(frpTag, 1);
            roomHeader.Children.Add(frpTag);
            roomStack.Children.Add(roomHeader);

            roomEmptyText = new TextBlock();
            roomEmptyText.Text = "还没有选中的房间。去「我的房间」开一间，或在「连接面板」连上朋友的房；隧道在线后再启动就是「启动并开房」。";
            roomEmptyText.FontSize = 12;
            roomEmptyText.Foreground = UiKit.BrTextMuted;
            roomEmptyText.TextWrapping = TextWrapping.Wrap;
            roomEmptyText.Margin = new Thickness(0, 10, 0, 0);
            AutomationProperties.SetAutomationId(roomEmptyText, "launch-room-empty");
            roomStack.Children.Add(roomEmptyText);

            // Four rows in order: room code, join address, tunnel state, connection state.
            Grid infoGrid = new Grid();
            infoGrid.Margin = new Thickness(0, 12, 0, 0);
            roomCodeValue = UiKit.Value("—");
            roomCodeValue.Foreground = UiKit.BrAccent;
            AutomationProperties.SetAutomationId(roomCodeValue, "launch-room-code");
            UiKit.InfoRow(infoGrid, 0, "房间号", roomCodeValue, 10);
            roomAddrValue = UiKit.Value("—");
            // Long addresses are cut with an ellipsis; SetRoom puts the full address in the
            // tooltip.
            roomAddrValue.TextTrimming = TextTrimming.CharacterEllipsis;
            roomAddrValue.ToolTip = "朋友在游戏里「直接连接」填这个地址";
            AutomationProperties.SetAutomationId(roomAddrValue, "launch-room-addr");
            UiKit.InfoRow(infoGrid, 1, "进房地址", roomAddrValue, 10);
            // The capsule starts neutral; SetRoom at the end of the constructor gives it its first
            // label.
            tunnelCapsule = UiKit.Capsule(UiKit.BrNeutralLight, out tunnelDot, out tunnelText);
            AutomationProperties.SetAutomationId(tunnelCapsule, "launch-tunnel-state");
            UiKit.InfoRow(infoGrid, 2, "隧道", tunnelCapsule, 10);
            connCapsule = UiKit.Capsule(UiKit.BrNeutralLight, out connDot, out connText);
            AutomationProperties.SetAutomationId(connCapsule, "launch-conn-state");
            UiKit.InfoRow(infoGrid, 3, "连接", connCapsule, 0);
            // Info grid and note share one panel, so SetRoom can hide or show both with a single
            // Visibility change.
            roomRows = new StackPanel();
            roomRows.Children.Add(infoGrid);
            TextBlock roomNote = UiKit.Muted("开房 / 连房在「我的房间」和「连接面板」里操作；这条卡片只显示当前房间的状态。");
            roomNote.Margin = new Thickness(0, 10, 0, 0);
            roomRows.Children.Add(roomNote);
            roomStack.Children.Add(roomRows);

            Grid roomCard = UiKit.SoftCard(roomStack);
            roomCard.Margin = new Thickness(0, 14, 0, 0);
            content.Children.Add(roomCard);

            // 启动并进服（朋友）
            StackPanel joinStack = new StackPanel();
            TextBlock joinTitle = UiKit.SectionTitle("启动并进服（朋友）");
            joinStack.Children.Add(joinTitle);
            TextBlock joinHint = UiKit.Muted("粘房主给的进房地址，或直接输房间号（形如 ABCD-123456，会自动查地址），点【启动并进服】：1.20+ 直接进服务器；旧版本会先把地址写进 servers.dat，进游戏后去「多人游戏」点一下。");
            joinHint.Margin = new Thickness(0, 6, 0, 0);
            joinHint.TextWrapping = TextWrapping.Wrap;
            joinStack.Children.Add(joinHint);
            StackPanel joinRow = new StackPanel();
            joinRow.Orientation = Orientation.Horizontal;
            joinRow.Margin = new Thickness(0, 12, 0, 0);
            joinAddrInput = UiKit.Input(false);
            AutomationProperties.SetHelpText(joinAddrInput, "host:port 或房间号（ABCD-123456），例如 node-1.relay.example:27750");
            joinAddrInput.Width = 320;
            joinAddrInput.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(joinAddrInput, "launch-join-addr");
            joinRow.Children.Add(joinAddrInput);
            btnJoinStart = UiKit.PrimaryButton("启动并进服");
            btnJoinStart.MinWidth = 132;
            btnJoinStart.Margin = new Thickness(10, 0, 0, 0);
            btnJoinStart.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(btnJoinStart, "launch-join-start");
            btnJoinStart.ToolTip = "用当前选中的版本启动，并直接进入这个服务器（1.20+）";
            // Trims the input; empty text only shows a warning. Otherwise the text goes out
            // unvalidated, since it may be a room code or host:port. For example "  host:25565 "
            // is sent as "host:25565".
            btnJoinStart.Click += delegate(object s, RoutedEventArgs e)
            {
                string a = joinAddrInput == null || joinAddrInput.Text == null ? "" : joinAddrInput.Text.Trim();
                if (a.Length == 0)
                {
                    SetStatus("先粘一个进房地址（形如 主机:端口）再点【启动并进服】。", MsgKind.Warn);
                    return;
                }
                if (JoinRequested != null) JoinRequested(this, a);
            };
            joinRow.Children.Add(btnJoinStart);
            btnJoinFill = UiKit.SecondaryButton("填入当前房间地址");
            btnJoinFill.MinWidth = 148;
            btnJoinFill.Margin = new Thickness(10, 0, 0, 0);
            btnJoinFill.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(btnJoinFill, "launch-join-fill");
            btnJoinFill.ToolTip = "把「联机房间」卡片里的进房地址填进来";
            // Copies the address stored by the last SetRoom call. A room with a code but no
            // address leaves lastJoinAddr empty, so this only warns.
            btnJoinFill.Click += delegate(object s, RoutedEventArgs e)
            {
                if (joinAddrInput == null) return;
                if (lastJoinAddr.Length == 0)
                {
                    SetStatus("当前没有可用的进房地址：先在「我的房间」开房/连房。", MsgKind.Warn);
                    return;
                }
                joinAddrInput.Text = lastJoinAddr;
            };
            joinRow.Children.Add(btnJoinFill);
            joinStack.Children.Add(joinRow);
            Grid joinCard = UiKit.SoftCard(joinStack);
            joinCard.Margin = new Thickness(0, 14, 0, 0);
            AutomationProperties.SetAutomationId(joinCard, "launch-join-card");
            content.Children.Add(joinCard);

            // 进度
            StackPanel progressStack = new StackPanel();
            Grid progressHeader = new Grid();
            progressHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            progressHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Three columns: title, percent text, cancel button.
            progressHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock progressTitle = UiKit.SectionTitle("下载进度");
            progressTitle.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(progressTitle, 0);
            progressHeader.Children.Add(progressTitle);
            progressPercentText = new TextBlock();
            progressPercentText.Text = "0%";
            progressPercentText.FontSize = 13;
            progressPercentText.FontWeight = FontWeights.SemiBold;
            progressPercentText.Foreground = UiKit.BrAccent;
            progressPercentText.VerticalAlignment = VerticalAlignment.Center;
            progressPercentText.Margin = new Thickness(0, 0, 10, 0);
            AutomationProperties.SetAutomationId(progressPercentText, "launch-progress-percent");
            Grid.SetColumn(progressPercentText, 1);
            progressHeader.Children.Add(progressPercentText);
            btnCancelDownload = UiKit.SmallButton("取消下载");
            // Disabled until SetProgress shows a progress, so cancel cannot fire when nothing is
            // downloading.
            btnCancelDownload.IsEnabled = false;
            btnCancelDownload.ToolTip = "取消正在进行的原版下载 / 加载器下载（Forge 官方安装器不支持中途取消）";
            AutomationProperties.SetAutomationId(btnCancelDownload, "launch-progress-cancel");
            btnCancelDownload.Click += delegate(object s, RoutedEventArgs e)
            {
                if (CancelDownloadRequested != null) CancelDownloadRequested(this, EventArgs.Empty);
            };
            Grid.SetColumn(btnCancelDownload, 2);
            progressHeader.Children.Add(btnCancelDownload);
            progressStack.Children.Add(progressHeader);
            progressStage = new TextBlock();
            progressStage.FontSize = 12;
            progressStage.Foreground = UiKit.BrTextSecondary;
            progressStage.TextWrapping = TextWrapping.Wrap;
            progressStage.Margin = new Thickness(0, 8, 0, 0);
            AutomationProperties.SetAutomationId(progressStage, "launch-progress-stage");
            progressStack.Children.Add(progressStage);
            progressBar = UiKit.ThinBar(out progressFill);
            progressBar.Margin = new Thickness(0, 10, 0, 0);
            // ActualWidth is 0 before the first layout and ApplyProgressBar returns early on 0.
            // This handler draws the fill once a real width exists and rescales it whenever the
            // width changes.
            progressBar.SizeChanged += delegate(object s, SizeChangedEventArgs e) { ApplyProgressBar(); };
            progressStack.Children.Add(progressBar);
            progressDetailText = new TextBlock();
            progressDetailText.FontSize = 12;
            progressDetailText.Foreground = UiKit.BrTextMuted;
            progressDetailText.TextWrapping = TextWrapping.Wrap;
            progressDetailText.Margin = new Thickness(0, 8, 0, 0);
            AutomationProperties.SetAutomationId(progressDetailText, "launch-progress-detail");
            progressStack.Children.Add(progressDetailText);
            progressCard = UiKit.SoftCard(progressStack);
            progressCard.Margin = new Thickness(0, 14, 0, 0);
            // Stays collapsed until SetProgress gets a non-null progress.
            progressCard.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(progressCard, "launch-progress");
            content.Children.Add(progressCard);

            // 跳转
            StackPanel gotoBar = new StackPanel();
            gotoBar.Orientation = Orientation.Horizontal;
            gotoBar.Margin = new Thickness(0, 16, 0, 0);
            Button btnVersions = UiKit.SecondaryButton("版本 / 下载");
            btnVersions.MinWidth = 132;
            AutomationProperties.SetAutomationId(btnVersions, "launch-go-versions");
            btnVersions.Click += delegate(object s, RoutedEventArgs e) { if (OpenVersionsRequested != null) OpenVersionsRequested(this, EventArgs.Empty); };
            gotoBar.Children.Add(btnVersions);
            Button btnSettings = UiKit.SecondaryButton("设置");
            btnSettings.MinWidth = 96;
            btnSettings.Margin = new Thickness(10, 0, 0, 0);
            AutomationProperties.SetAutomationId(btnSettings, "launch-go-settings");
            btnSettings.Click += delegate(object s, RoutedEventArgs e) { if (OpenSettingsRequested != null) OpenSettingsRequested(this, EventArgs.Empty); };
            gotoBar.Children.Add(btnSettings);
            content.Children.Add(gotoBar);

            ScrollViewer scroller = new ScrollViewer();
            scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // With horizontal scrolling disabled, the cards take the viewport width and their
            // wrapping text reflows instead of scrolling sideways.
            scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroller.PanningMode = PanningMode.VerticalOnly;
            // Not focusable, so keyboard focus moves straight to the controls inside.
            scroller.Focusable = false;
            scroller.Background = UiKit.BrTransparent;
            scroller.Content = content;
            Root = scroller;

            // versionIds is still empty here, so the start buttons are disabled and the
            // empty-version warning is visible until SetVersions is called.
            ApplyVersionUi();
            // Blank code and address show the guide text and set both capsules to their neutral
            // "not connected" labels.
            SetRoom("", "", false, false);
        }

        /// <summary>填入已安装版本列表；selected 是想默认选中的版本 id，找不到就选第一个；没版本就清空。</summary>
        public void SetVersions(List<McInstalledVersion> installed, string selected)
        {
            // A null list is treated as empty, which leads to the placeholder branch below.
            if (installed == null) installed = new List<McInstalledVersion>();
            versionIds.Clear(); versionLabels.Clear();
            for (int i = 0; i < installed.Count; i++)
            {
                McInstalledVersion v = installed[i];
                // Entries with a null item, null id or empty id are skipped from both lists
                // together, so the lists stay parallel and every selectable entry has an id.
                if (v == null || v.Id == null || v.Id.Length == 0) continue;
                versionIds.Add(v.Id); versionLabels.Add(VersionLabel(v));
            }
            // Set before Items.Clear, which can fire SelectionChanged as the selection is lost.
            suppressVersionEvent = true;
            versionCombo.Items.Clear();
            if (versionLabels.Count == 0)
            {
                // The placeholder fills index 0 but versionIds stays empty. The combo is disabled
                // so it cannot be chosen, and selectedId becomes "".
                versionCombo.Items.Add("（没有已安装的版本）");
                versionCombo.SelectedIndex = 0; versionCombo.IsEnabled = false;
                selectedId = "";
            }
            else
            {
                for (int i = 0; i < versionLabels.Count; i++) versionCombo.Items.Add(versionLabels[i]);
                // Defaults to the first entry. For ids [a, b, c], selected "b" gives idx 1 and
                // selectedId "b", while "z", "" or null give idx 0 and "a". A duplicated id
                // resolves to its first index.
                int idx = 0;
                if (selected != null && selected.Length > 0)
                {
                    int hit = versionIds.IndexOf(selected);
                    if (hit >= 0) idx = hit;
                }
                versionCombo.SelectedIndex = idx; versionCombo.IsEnabled = true;
                selectedId = versionIds[idx];
            }
            // Cleared only after the selection is set, so this programmatic change never runs
            // OnVersionChanged. ApplyVersionUi is therefore called explicitly.
            suppressVersionEvent = false;
            ApplyVersionUi();
        }

        /// <summary>更新「联机房间」卡片：有地址就显示、没有就显示引导；隧道 / 连接状态分别点胶囊。</summary>
        public void SetRoom(string code, string joinAddr, bool tunnelOnline, bool connected)
        {
            // Null becomes "" and whitespace is trimmed, so "   " counts as no code.
            string c = code == null ? "" : code.Trim();
            string a = joinAddr == null ? "" : joinAddr.Trim();
            // Stored even when empty, so the fill button warns instead of copying an old address.
            lastJoinAddr = a;
            // Either a code or an address counts as a room. With a code only, the rows show and
            // the address line shows the muted placeholder.
            bool hasRoom = c.Length > 0 || a.Length > 0;
            if (roomEmptyText != null) roomEmptyText.Visibility = hasRoom ? Visibility.Collapsed : Visibility.Visible;
            if (roomRows != null) roomRows.Visibility = hasRoom ? Visibility.Visible : Visibility.Collapsed;
            if (roomCodeValue != null) roomCodeValue.Text = c.Length > 0 ? c : "—";
            if (roomAddrValue != null)
            {
                roomAddrValue.Text = a.Length > 0 ? a : "还没连上，地址要连上才有";
                roomAddrValue.Foreground = a.Length > 0 ? UiKit.BrText : UiKit.BrTextMuted;
                // The tooltip shows the full address, since the text may be cut; null removes it
                // when there is no address.
                roomAddrValue.ToolTip = a.Length > 0 ? a : null;
            }
            // The tunnel and connection capsules are set independently, so a tunnel can show
            // online while the connection shows not connected.
            if (tunnelOnline) SetCapsule(tunnelCapsule, tunnelDot, tunnelText, "隧道在线", UiKit.BrSuccessLight, UiKit.BrSuccess, UiKit.BrSuccessDeep);
            else SetCapsule(tunnelCapsule, tunnelDot, tunnelText, "隧道未连接", UiKit.BrNeutralLight, UiKit.BrTextMuted, UiKit.BrTextSecondary);
            if (connected) SetCapsule(connCapsule, connDot, connText, "已连接", UiKit.BrSuccessLight, UiKit.BrSuccess, UiKit.BrSuccessDeep);
            else SetCapsule(connCapsule, connDot, connText, "未连接", UiKit.BrNeutralLight, UiKit.BrTextMuted, UiKit.BrTextSecondary);
        }

        /// <summary>
        /// Null or empty text collapses the line; the colour comes from McPanelUi.KindBrush for the
        /// given kind.
        /// </summary>
        public void SetStatus(string text, MsgKind kind)
        {
            if (statusText == null) return;
            string t = text == null ? "" : text;
            statusText.Text = t;
            statusText.Foreground = McPanelUi.KindBrush(kind);
            statusText.Visibility = t.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>进度；null 隐藏。</summary>
        public void SetProgress(McProgress p)
        {
            if (progressCard == null) return;
            // Null hides the card and disables cancel, which leaves the last shown values in place
            // for the next display.
            if (p == null)
            {
                progressCard.Visibility = Visibility.Collapsed;
                if (btnCancelDownload != null) btnCancelDownload.IsEnabled = false;
                return;
            }
            progressCard.Visibility = Visibility.Visible;
            if (btnCancelDownload != null) btnCancelDownload.IsEnabled = true;
            string stage = McPanelUi.StageName(p.Stage);
            // The message, when present, is appended to the stage name after a " · " separator.
            if (p.Message != null && p.Message.Length > 0) stage = stage + " · " + p.Message;
            progressStage.Text = stage;
            int pct = p.Percent;
            // Stage "done" forces 100 whatever Percent says. For example Percent 97 with stage
            // "done" shows 100%.
            if (p.Stage == "done") pct = 100;
            progressPercent = pct;
            progressPercentText.Text = pct + "%";
            // Redraws now; if the bar has not been laid out yet, the SizeChanged handler draws it
            // later from progressPercent.
            ApplyProgressBar();
            // Counts and sizes read "files done/total · bytes done / bytes total", with sizes
            // formatted by McUtil.FormatBytes.
            string detail = "文件 " + p.FilesDone + "/" + p.FilesTotal + " · "
                + McUtil.FormatBytes(p.BytesDone) + " / " + McUtil.FormatBytes(p.BytesTotal);
            string speed = McUtil.FormatSpeed(p.SpeedBps);
            // Speed is appended only when FormatSpeed returns a non-empty string.
            if (speed.Length > 0) detail = detail + " · " + speed;
            progressDetailText.Text = detail;
        }

        /// <summary>正在启动 / 准备，期间禁按钮。</summary>
        public void SetBusy(bool launching)
        {
            // Besides disabling the start buttons, busy changes the main button caption to its
            // "starting" text.
            busy = launching;
            ApplyVersionUi();
        }

        /// <summary>游戏在后台跑时调（壳子报进程状态）。</summary>
        public void SetRunning(bool isRunning)
        {
            running = isRunning;
            ApplyVersionUi();
            // Only the running state writes a message. SetRunning(false) leaves the previous
            // status until the next SetStatus call.
            if (running) SetStatus("游戏运行中。进存档后按 Esc → 对局域网开放，朋友就能进来了。", MsgKind.Good);
        }

        void OnStopClicked()
        {
            // Stop only sends the request; running stays set until the host calls
            // SetRunning(false).
            if (!running) return;
            SetStatus("正在结束游戏…", MsgKind.Info);
            if (StopRequested != null) StopRequested(this, EventArgs.Empty);
        }

        /// <summary>Java 匹配提示；传 null / 空白就隐藏。</summary>
        public void SetJavaHint(string text)
        {
            if (javaHintText == null) return;
            // Whitespace-only text trims to "" and hides the hint.
            string t = text == null ? "" : text.Trim();
            javaHintText.Text = t;
            javaHintText.Visibility = t.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        void OnVersionChanged()
        {
            // Skips the selection changes that SetVersions makes itself.
            if (suppressVersionEvent) return;
            int idx = versionCombo.SelectedIndex;
            // An index outside versionIds, meaning the placeholder at 0 or -1 for no selection,
            // gives "".
            if (idx >= 0 && idx < versionIds.Count) selectedId = versionIds[idx]; else selectedId = "";
            ApplyVersionUi();
        }

        void StartGame(bool withRoom)
        {
            // Ignores calls while busy. The running state is not checked here; ApplyVersionUi
            // disables the buttons instead.
            if (busy) return;
            if (versionIds.Count == 0) { SetStatus("还没有装任何版本：先去「版本 / 下载」装一个原版。", MsgKind.Warn); return; }
            // The status is written before the event is raised, so any status the handler sets
            // replaces it.
            if (withRoom) SetStatus("正在开房并起隧道，隧道在线后自动启动游戏…", MsgKind.Info);
            else SetStatus("正在准备启动…", MsgKind.Info);
            // A room launch raises only LaunchRoomRequested, never LaunchRequested as well.
            if (withRoom)
            {
                if (LaunchRoomRequested != null) LaunchRoomRequested(this, EventArgs.Empty);
                return;
            }
            if (LaunchRequested != null) LaunchRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns early before btnStart exists. The start, room and join buttons are enabled only
        /// with at least one version and neither busy nor running set.
        /// </summary>
        void ApplyVersionUi()
        {
            if (btnStart == null) return;
            bool has = versionIds.Count > 0;
            btnStart.IsEnabled = has && !busy && !running;
            if (btnJoinStart != null) btnJoinStart.IsEnabled = has && !busy && !running;
            btnStartRoom.IsEnabled = has && !busy && !running;
            // Only the main button's caption reflects busy; the room button keeps its text.
            btnStart.Content = busy ? "启动中…" : "启动游戏";
            if (btnStop != null)
            {
                btnStop.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
                btnStop.IsEnabled = running;
            }
            emptyVersionText.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            // ShowOnDisabled lets the "install a version first" tooltip appear even though the
            // button is disabled then.
            ToolTipService.SetShowOnDisabled(btnStart, true);
            btnStart.ToolTip = has ? null : "还没有安装版本：先去「版本 / 下载」装一个";
            ToolTipService.SetShowOnDisabled(btnStartRoom, true);
            // This replaces the tooltip set in the constructor, picking its text from whether any
            // version exists.
            btnStartRoom.ToolTip = has ? "开房 → 隧道在线 → 自动启动游戏（隧道没起时会先起隧道）" : "还没有安装版本：先去「版本 / 下载」装一个";
        }

        void ApplyProgressBar()
        {
            // Returns early when the bar or fill is missing.
            if (progressBar == null || progressFill == null) return;
            double w = progressBar.ActualWidth;
            // A zero width before layout returns early; SizeChanged calls again once a width
            // exists.
            if (w <= 0) return;
            double pct = progressPercent;
            // Clamps to 0..100 before scaling. With width 400, 25 gives 100 px, 130 gives the full
            // 400, and -5 gives 0.
            if (pct < 0) pct = 0;
            if (pct > 100) pct = 100;
            progressFill.Width = w * pct / 100.0;
        }

        /// <summary>
        /// Tolerates null parts and updates whichever of background, dot fill and label are
        /// present.
        /// </summary>
        static void SetCapsule(Border capsule, Ellipse dot, TextBlock text, string label, Brush bg, Brush dotBrush, Brush fg)
        {
            if (capsule != null) capsule.Background = bg;
            if (dot != null) dot.Fill = dotBrush;
            if (text != null) { text.Text = label; text.Foreground = fg; }
        }

        /// <summary>
        /// Builds the combo label from the id plus optional parts. For id "1.20.1" with a non-empty
        /// type name, JavaMajor 17 and Complete false, the result is "1.20.1 · &lt;type name&gt; ·
        /// Java 17 · 不完整".
        /// </summary>
        static string VersionLabel(McInstalledVersion v)
        {
            string s = v.Id;
            string ty = McPanelUi.TypeName(v.Type);
            // The type part is omitted when McPanelUi.TypeName returns an empty string.
            if (ty.Length > 0) s = s + " · " + ty;
            if (v.JavaMajor > 0) s += " · Java " + v.JavaMajor;
            if (!v.Complete) s += " · 不完整";
            return s;
        }
    }
}
