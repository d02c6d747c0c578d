/*
 * Builds, in code, a scrollable WPF panel that lists the signed-in user's rooms and lets them open
 * a room, connect to or disconnect from a selected room, and close rooms they own. Admins also get
 * a read-only card of server-wide statistics. The panel makes no network calls: every button only
 * raises an event, and the host pushes results back through the public Set* methods. Shared state
 * such as the last room list, the selected code, the connected flag, the quota and the close-busy
 * flag is re-applied to the buttons by the private Apply* helpers. Call SetAccount before
 * SetRooms, because owner checks run only when the rows are built.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace McRoomLauncher
{
    /// <summary>房间面板：默认只见「我的房间」+ 开房按钮 + 按房间码连接/断开。管理员额外见全服概览（只读）。</summary>
    public class PanelRooms
    {
        /// <summary>
        /// Summary line for room counts. It is rewritten on every SetRooms call and reset to a
        /// placeholder on logout.
        /// </summary>
        private TextBlock statText;
        private TextBlock staleText;
        private TextBlock emptyText;
        private TextBlock quotaText;
        /// <summary>
        /// Holds one Border per room, built by BuildRow. Each Border's Tag is the room code, which
        /// SetSelected uses to find the selected row.
        /// </summary>
        private StackPanel listBox;
        private StackPanel loggedOutBox;
        private Grid loggedOutCard;
        private Grid adminCard;
        private TextBlock adminText;
        private Button btnConnect;
        private Button btnOpen;
        private Button btnRefresh;
        /// <summary>
        /// Mirrors the tunnel state given by the host. It decides whether the connect button
        /// connects or disconnects.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Set only by SetLoggedIn. SetAdminStats returns early while it is false.
        /// </summary>
        private bool admin;
        /// <summary>
        /// Remembered so that close buttons built later by SetRooms start with the same enabled
        /// state as the ones already shown.
        /// </summary>
        private bool closeBusy;
        /// <summary>
        /// Null means the quota is unknown. ApplyOpenButton then allows opening, and ApplyQuotaLine
        /// hides the quota line.
        /// </summary>
        private QuotaInfo quota;

        /// <summary>
        /// The panel performs none of these actions itself. Each event is only a request that the
        /// host must carry out and then report back through the Set* methods.
        /// </summary>
        public event EventHandler RefreshRequested;
        public event EventHandler LoginRequested;
        public event EventHandler ConnectRequested;
        public event EventHandler DisconnectRequested;
        public event EventHandler<string> RoomPicked;
        public event EventHandler OpenRoomRequested;
        public event EventHandler<string> CloseRoomRequested;

        /// <summary>
        /// Only the close buttons of the current rows are kept here. The list is cleared and
        /// rebuilt together with the rows, so SetCloseBusy never touches buttons from an older
        /// list.
        /// </summary>
        private readonly List<Button> closeButtons = new List<Button>();
        /// <summary>
        /// Empty means nothing is selected. Kept non-null so plain == comparisons against room
        /// codes work without null checks.
        /// </summary>
        private string selectedCode = "";
        private string myQq = "";
        /// <summary>
        /// The last list from SetRooms. SetLoggedIn, the quota and connect logic, and selection all
        /// read it instead of the row controls.
        /// </summary>
        private List<RoomInfo> lastRooms = new List<RoomInfo>();

        /// <summary>
        /// The control the host places in its window: a ScrollViewer that wraps every section built
        /// below.
        /// </summary>
        public FrameworkElement Root;
        public string SelectedCode { get { return selectedCode; } }

        /// <summary>
        /// Builds all sections once, in display order: header, status lines, logged-out card, room
        /// list, action row, then the admin card. Visibility is switched later instead of
        /// rebuilding controls.
        /// </summary>
        public PanelRooms()
        {
            var inner = new StackPanel();
            inner.Margin = new Thickness(24, 18, 24, 20);

            // A. 标题 + 刷新
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var headL = new StackPanel();
            headL.Children.Add(UiKit.PageTitle("我的房间"));
            var sub = UiKit.Muted("可以自己开房，也可以连上已有的房");
            sub.Margin = new Thickness(0, 4, 0, 0);
            headL.Children.Add(sub);
            quotaText = new TextBlock();
            quotaText.FontSize = 12; quotaText.Foreground = UiKit.BrTextSecondary;
            quotaText.Margin = new Thickness(0, 6, 0, 0);
            quotaText.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(quotaText, "rooms-quota");
            headL.Children.Add(quotaText);
            Grid.SetColumn(headL, 0);
            head.Children.Add(headL);
            btnRefresh = UiKit.SecondaryButton("刷新");
            AutomationProperties.SetAutomationId(btnRefresh, "rooms-refresh");
            btnRefresh.VerticalAlignment = VerticalAlignment.Top;
            // Raising with a null check means a click does nothing until the host subscribes.
            btnRefresh.Click += (s, e) => { if (RefreshRequested != null) RefreshRequested(this, EventArgs.Empty); };
            Grid.SetColumn(btnRefresh, 1);
            head.Children.Add(btnRefresh);
            inner.Children.Add(head);

            // A2. 我的房间统计行
            statText = UiKit.Body("我的房间 —");
            statText.Margin = new Thickness(0, 14, 0, 0);
            AutomationProperties.SetAutomationId(statText, "rooms-stat");
            inner.Children.Add(statText);
            // 故障原来整段缺席，用户看到的是「正常的空房间列表」；这条信息一定要出声。
            staleText = new TextBlock();
            staleText.FontSize = 12; staleText.Foreground = UiKit.BrWarning;
            staleText.TextWrapping = TextWrapping.Wrap;
            staleText.Margin = new Thickness(0, 6, 0, 0);
            staleText.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(staleText, "rooms-stale");
            inner.Children.Add(staleText);

            // B. 未登录提示
            loggedOutBox = new StackPanel();
            var lo = UiKit.Body("登录后才能看到属于你的房间。");
            lo.Margin = new Thickness(0, 4, 0, 0);
            loggedOutBox.Children.Add(lo);
            var btnLogin = UiKit.PrimaryButton("登录");
            AutomationProperties.SetAutomationId(btnLogin, "rooms-login");
            btnLogin.HorizontalAlignment = HorizontalAlignment.Left;
            btnLogin.Margin = new Thickness(0, 12, 0, 0);
            btnLogin.Click += (s, e) => { if (LoginRequested != null) LoginRequested(this, EventArgs.Empty); };
            loggedOutBox.Children.Add(btnLogin);
            loggedOutCard = UiKit.SoftCard(loggedOutBox);
            loggedOutCard.Margin = new Thickness(0, 14, 0, 0);
            inner.Children.Add(loggedOutCard);

            // C. 房间列表
            var card = new StackPanel();
            listBox = new StackPanel();
            card.Children.Add(listBox);
            emptyText = UiKit.Body("还没有房间。点【我要开房】自己开一间，或者等管理员在网页端开好（这里 30 秒自动刷新）。");
            emptyText.TextWrapping = TextWrapping.Wrap;
            emptyText.Margin = new Thickness(0, 2, 0, 2);
            AutomationProperties.SetAutomationId(emptyText, "rooms-empty");
            card.Children.Add(emptyText);
            var listCard = UiKit.SoftCard(card);
            listCard.Margin = new Thickness(0, 14, 0, 0);
            inner.Children.Add(listCard);

            // D. 操作行
            var actions = new StackPanel();
            actions.Orientation = Orientation.Horizontal;
            actions.Margin = new Thickness(0, 14, 0, 0);
            btnOpen = UiKit.PrimaryButton("我要开房");
            AutomationProperties.SetAutomationId(btnOpen, "rooms-open");
            btnOpen.Margin = new Thickness(0, 0, 10, 0);
            // Both action buttons start disabled. ApplyOpenButton and ApplyConnectButton enable
            // them from quota, selection and connection state.
            btnOpen.IsEnabled = false;
            btnOpen.Click += (s, e) => { if (OpenRoomRequested != null) OpenRoomRequested(this, EventArgs.Empty); };
            actions.Children.Add(btnOpen);
            btnConnect = UiKit.SecondaryButton("连接房间");
            AutomationProperties.SetAutomationId(btnConnect, "rooms-connect");
            btnConnect.IsEnabled = false;
            btnConnect.Click += (s, e) =>
            {
                // One button serves both directions. The connected flag, not the button's caption,
                // chooses which event is raised.
                if (connected) { if (DisconnectRequested != null) DisconnectRequested(this, EventArgs.Empty); }
                else { if (ConnectRequested != null) ConnectRequested(this, EventArgs.Empty); }
            };
            actions.Children.Add(btnConnect);
            inner.Children.Add(actions);

            // E. 管理员额外区域（开始时隐藏；SetLoggedIn 里按账号权限显示）
            var adminInner = new StackPanel();
            adminInner.Children.Add(UiKit.CardTitle("全服概览"));
            adminText = UiKit.Body("—");
            adminText.Margin = new Thickness(0, 8, 0, 0);
            AutomationProperties.SetAutomationId(adminText, "rooms-admin-stats");
            adminInner.Children.Add(adminText);
            var adminHint = UiKit.Muted("只读统计。自己的房间可在【我的房间】开/关；替别人开房、续时等管理操作请在网页端做。");
            adminHint.Margin = new Thickness(0, 6, 0, 0);
            adminInner.Children.Add(adminHint);
            adminCard = UiKit.SoftCard(adminInner);
            adminCard.Margin = new Thickness(0, 14, 0, 0);
            adminCard.Visibility = Visibility.Collapsed;
            inner.Children.Add(adminCard);

            // Vertical-only scrolling with horizontal scrolling disabled keeps long room names
            // trimmed by their ellipsis instead of widening the panel.
            var scroll = new ScrollViewer();
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroll.PanningMode = PanningMode.VerticalOnly;
            scroll.Focusable = false;
            scroll.Background = UiKit.BrTransparent;
            scroll.Content = inner;
            Root = scroll;

            // The panel always starts in the logged-out layout until the host calls SetLoggedIn.
            SetLoggedOut();
        }

        /// <summary>
        /// Hides everything tied to an account and clears the cached rooms and selection. The next
        /// SetLoggedIn therefore shows the empty-list text until SetRooms supplies data. The quota
        /// object and myQq are kept.
        /// </summary>
        public void SetLoggedOut()
        {
            loggedOutCard.Visibility = Visibility.Visible;
            loggedOutBox.Visibility = Visibility.Visible;
            statText.Visibility = Visibility.Collapsed;
            // The previous account's counts are not shown after the next login.
            statText.Text = "我的房间 —";
            staleText.Visibility = Visibility.Collapsed;
            listBox.Visibility = Visibility.Collapsed;
            emptyText.Visibility = Visibility.Collapsed;
            btnConnect.Visibility = Visibility.Collapsed;
            btnOpen.Visibility = Visibility.Collapsed;
            quotaText.Visibility = Visibility.Collapsed;
            adminCard.Visibility = Visibility.Collapsed;
            btnRefresh.IsEnabled = false;
            lastRooms = new List<RoomInfo>();
            selectedCode = "";
        }

        /// <summary>
        /// Shows the logged-in layout from the cached room list, then re-applies the button and
        /// quota state. SetQuota and SetConnecting calls made while the controls were hidden take
        /// effect here.
        /// </summary>
        public void SetLoggedIn(bool isAdmin)
        {
            admin = isAdmin;
            loggedOutCard.Visibility = Visibility.Collapsed;
            loggedOutBox.Visibility = Visibility.Collapsed;
            statText.Visibility = Visibility.Visible;
            // After SetLoggedOut the cache is empty, so this shows the empty text unless SetRooms
            // already ran after logout.
            bool hasRoom = lastRooms.Count > 0;
            listBox.Visibility = hasRoom ? Visibility.Visible : Visibility.Collapsed;
            emptyText.Visibility = hasRoom ? Visibility.Collapsed : Visibility.Visible;
            btnConnect.Visibility = Visibility.Visible;
            btnOpen.Visibility = Visibility.Visible;
            btnRefresh.IsEnabled = true;
            adminCard.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
            // Clears old statistics so a non-admin login does not carry forward numbers shown to
            // an earlier admin.
            if (!isAdmin) adminText.Text = "—";
            // A connected state set while the button was hidden is applied now.
            ApplyConnectButton();
            ApplyOpenButton();
            ApplyQuotaLine();
        }

        /// <summary>登录账号的 QQ —— 只有自己开的房才显示关闭按钮。</summary>
        public void SetAccount(string qq)
        {
            // Null becomes empty, and an empty value never matches an owner in BuildRow, so no
            // close buttons appear. Already-built rows change only on the next SetRooms.
            myQq = qq ?? "";
        }

        public void SetQuota(QuotaInfo q)
        {
            quota = q;
            ApplyQuotaLine();
        }

        /// <summary>
        /// The quota line is shown only when there is text and the open button is visible. This
        /// keeps it hidden while logged out even if a quota was set.
        /// </summary>
        private void ApplyQuotaLine()
        {
            if (quotaText == null) return;
            string line = quota == null ? "" : quota.Line();
            if (line.Length == 0 || btnOpen.Visibility != Visibility.Visible)
            {
                quotaText.Text = "";
                quotaText.Visibility = Visibility.Collapsed;
            }
            else { quotaText.Text = line; quotaText.Visibility = Visibility.Visible; }
        }

        /// <summary>
        /// Toggles every current close button together. This is likely used while a close request
        /// is in flight, so a second close cannot be sent.
        /// </summary>
        public void SetCloseBusy(bool busy)
        {
            closeBusy = busy;
            for (int i = 0; i < closeButtons.Count; i++) closeButtons[i].IsEnabled = !busy;
        }

        /// <summary>列表数据是陈旧的时候（上次刷新就失败了），得让用户知道。
        /// 不显示的代价是：故障和「没有房间」长得一模一样，而且会持续很久，因为每次打开都先看这里。</summary>
        public void SetStale(string message)
        {
            // Null or empty hides the warning. Any other text is shown as given. SetLoggedIn does
            // not re-show it; only this method and SetLoggedOut change it.
            if (message == null || message.Length == 0) { staleText.Visibility = Visibility.Collapsed; staleText.Text = ""; return; }
            staleText.Text = message;
            staleText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only updates the connection flag and the connect button. The summary line keeps its old
        /// wording until the next SetRooms.
        /// </summary>
        public void SetConnecting(bool isConnected)
        {
            connected = isConnected;
            ApplyConnectButton();
        }

        /// <summary>用接口返回的房间列表刷新。isConnected 由调用方根据 tunnelUp 给出。</summary>
        public void SetRooms(List<RoomInfo> rooms, bool isConnected)
        {
            connected = isConnected;
            // A null list is treated as an empty one, so every later loop can read lastRooms
            // without a null check.
            lastRooms = rooms == null ? new List<RoomInfo>() : rooms;

            // 之前选中的房刷新没了就一起丢掉（比如房间到期被清理了）
            bool keep = false;
            // If the selected room is no longer in the new list, the selection is dropped. This
            // keeps a vanished room from enabling the connect button.
            for (int i = 0; i < lastRooms.Count; i++) if (lastRooms[i].Code == selectedCode) keep = true;
            if (!keep) selectedCode = "";

            // Rows and close buttons are rebuilt from scratch on every refresh, so the two
            // collections stay in step.
            listBox.Children.Clear();
            closeButtons.Clear();
            for (int i = 0; i < lastRooms.Count; i++)
            {
                RoomInfo r = lastRooms[i];
                // The index only gives the first row no top margin.
                listBox.Children.Add(BuildRow(r, i));
            }
            int onlineCount = 0;
            for (int i = 0; i < lastRooms.Count; i++) if (lastRooms[i].IsActive) { onlineCount++; }
            // Example: 3 rooms, 2 active and isConnected true gives a line with 3 rooms, 2 online,
            // and the "currently connected" wording.
            statText.Text = "我的房间 " + lastRooms.Count + " 间（在线 " + onlineCount + " 间） · " + (isConnected ? "当前有连接中的房间" : "当前没有连接中的房间");
            statText.Visibility = Visibility.Visible;
            emptyText.Visibility = lastRooms.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            listBox.Visibility = lastRooms.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            ApplyConnectButton();
            ApplyOpenButton();
            ApplyQuotaLine();
            // Re-applies the remembered busy flag to the new close buttons. BuildRow already does
            // this per button, so this is a second pass with the same result.
            SetCloseBusy(closeBusy);
        }

        /// <summary>开房按钮按名额定。同时允许的数量来自接口；查不到就按默认值顶满。</summary>
        private void ApplyOpenButton()
        {
            // Returns early while logged out. SetLoggedIn calls this again once the button becomes
            // visible.
            if (btnOpen == null) return;
            if (btnOpen.Visibility != Visibility.Visible) return;
            // Unknown quota permits opening. Otherwise QuotaInfo.CanOpenMore decides, and the room
            // count below is used only for the tooltip text.
            bool canOpen = quota == null || quota.CanOpenMore();
            int running = 0;
            for (int i = 0; i < lastRooms.Count; i++) if (lastRooms[i].IsActive) running++;
            btnOpen.IsEnabled = canOpen;
            if (canOpen) btnOpen.ToolTip = null;
            else if (quota != null && quota.Unlimited) btnOpen.ToolTip = null;
            else
            {
                // Example: 2 active rooms and UserMaxActive 0 gives a tooltip saying 2 running
                // with at most 1. Any value below 1, or a null quota, is shown as 1.
                int maxc = quota != null && quota.UserMaxActive >= 1 ? quota.UserMaxActive : 1;
                btnOpen.ToolTip = running + " 间在运行（同时最多 " + maxc + " 间），先【关掉房间】或者等它到期";
            }
            // Without this, WPF shows no tooltip on a disabled button, so the reason for refusing
            // a new room would never appear.
            ToolTipService.SetShowOnDisabled(btnOpen, true);
        }

        /// <summary>展示全服统计（管理员专用）。</summary>
        public void SetAdminStats(PortalStats st, string errorText)
        {
            // Ignored unless an admin is logged in and the card is showing. Results that arrive
            // after logout or for a non-admin leave the card untouched.
            if (!admin || adminCard.Visibility != Visibility.Visible) return;
            if (st == null)
            {
                // A null stats object shows the caller's error text, or a fixed fallback when that
                // text is empty.
                adminText.Text = (errorText != null && errorText.Length > 0) ? errorText : "统计拿不到";
                return;
            }
            adminText.Text = "活跃 " + st.Active + " 间 · 隧道占用 " + st.PoolUsed + "/" + st.PoolTotal + " · 累计开房 " + st.Total + " 间";
        }

        /// <summary>按选中状态 + 隧道状态重新定义连接按钮</summary>
        private void ApplyConnectButton()
        {
            // While the button is hidden nothing is changed. SetLoggedIn calls this again after
            // making it visible.
            if (btnConnect.Visibility != Visibility.Visible) return;
            if (connected)
            {
                btnConnect.Content = "断开联机";
                btnConnect.IsEnabled = true;
            }
            else
            {
                btnConnect.Content = "连接房间";
                // Connecting needs a selected room that is active. Example: the selected room
                // exists but IsActive is false gives null, so the button stays disabled.
                RoomInfo s = SelectedActive();
                btnConnect.IsEnabled = s != null;
            }
        }

        /// <summary>
        /// Finds the cached room whose code equals the selection and that is active. Returns null
        /// when there is no selection or the room is inactive.
        /// </summary>
        private RoomInfo SelectedActive()
        {
            for (int i = 0; i < lastRooms.Count; i++)
            {
                if (lastRooms[i].Code == selectedCode && lastRooms[i].IsActive) return lastRooms[i];
            }
            return null;
        }

        public void SetSelected(string code)
        {
            // Restyles the existing rows in place without rebuilding them. A code with no matching
            // row clears every highlight, though selectedCode still keeps that code.
            selectedCode = code == null ? "" : code;
            // 所有行：选中行高亮 accent-light 底 + accent 细边
            for (int i = 0; i < listBox.Children.Count; i++)
            {
                Border row = listBox.Children[i] as Border;
                if (row == null) continue;
                // The Tag set in BuildRow holds the room code. A row without a string Tag is never
                // highlighted.
                string rc = row.Tag as string;
                ApplyRowStyle(row, rc == selectedCode);
            }
            ApplyConnectButton();
        }

        private Border BuildRow(RoomInfo r, int index)
        {
            // The columns are: code, name and address (which takes the remaining width), status
            // pill, and remaining time. A fifth column is added only when a close button is shown.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock code = new TextBlock();
            code.Text = r.Code;
            code.FontSize = 14;
            code.FontWeight = FontWeights.SemiBold;
            code.Foreground = UiKit.BrAccent;
            code.VerticalAlignment = VerticalAlignment.Center;
            code.UseLayoutRounding = true;

            StackPanel info = new StackPanel();
            info.VerticalAlignment = VerticalAlignment.Center;
            info.Margin = new Thickness(12, 0, 12, 0);
            TextBlock name = new TextBlock();
            name.Text = (r.Name != null && r.Name.Length > 0) ? r.Name : "(未命名房间)";
            name.FontSize = 13.5;
            name.Foreground = UiKit.BrText;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            TextBlock addr = new TextBlock();
            addr.Text = (r.JoinAddr != null && r.JoinAddr.Length > 0) ? r.JoinAddr : "进房地址还没生成";
            addr.FontSize = 12;
            addr.Foreground = UiKit.BrTextSecondary;
            addr.Margin = new Thickness(0, 3, 0, 0);
            addr.TextTrimming = TextTrimming.CharacterEllipsis;
            info.Children.Add(name);
            info.Children.Add(addr);

            StackPanel left = new StackPanel();
            left.VerticalAlignment = VerticalAlignment.Center;
            left.Children.Add(code);

            // Active rooms get the success colours. Every other status gets neutral colours,
            // whatever StatusText says.
            Border pill = UiKit.Tag(r.StatusText,
                r.IsActive ? UiKit.BrSuccessLight : UiKit.BrNeutralLight,
                r.IsActive ? UiKit.BrSuccessDeep : UiKit.BrTextMuted);
            pill.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(pill, 2);

            TextBlock ttl = new TextBlock();
            ttl.Text = HumanText.RoomRemaining(r);
            ttl.FontSize = 12;
            ttl.Foreground = r.IsActive ? UiKit.BrText : UiKit.BrTextMuted;
            ttl.VerticalAlignment = VerticalAlignment.Center;
            ttl.Margin = new Thickness(12, 0, 0, 0);
            ttl.MinWidth = 74;
            ttl.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(ttl, 3);

            Grid.SetColumn(left, 0);
            Grid.SetColumn(info, 1);
            grid.Children.Add(left);
            grid.Children.Add(info);
            grid.Children.Add(pill);
            grid.Children.Add(ttl);

            // The close button appears only for active rooms whose owner equals the logged-in
            // account. It requires a non-empty account, so an unset account never matches an owner
            // that is also empty.
            if (r.IsActive && myQq.Length > 0 && r.OwnerQq == myQq)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Button btnClose = UiKit.SmallButton("关掉房间");
                AutomationProperties.SetAutomationId(btnClose, "rooms-close-" + r.Code);
                btnClose.VerticalAlignment = VerticalAlignment.Center;
                btnClose.Margin = new Thickness(12, 0, 0, 0);
                btnClose.IsEnabled = !closeBusy;
                // The code is copied into a local for the click handler, so the event always
                // carries this row's room code.
                string targetCode = r.Code;
                btnClose.Click += (s, e) => { if (CloseRoomRequested != null) CloseRoomRequested(this, targetCode); };
                closeButtons.Add(btnClose);
                Grid.SetColumn(btnClose, 4);
                grid.Children.Add(btnClose);
            }

            Border row = new Border();
            // The Tag ties the row back to its room for SetSelected.
            row.Tag = r.Code;
            row.CornerRadius = new CornerRadius(10);
            row.Padding = new Thickness(10, 10, 10, 10);
            // Every row except the first gets an 8-pixel gap above it.
            row.Margin = new Thickness(0, index == 0 ? 0 : 8, 0, 0);
            row.Cursor = Cursors.Hand;
            row.Child = grid;
            AutomationProperties.SetAutomationId(row, "rooms-row-" + r.Code);
            // The accessible name repeats the visible parts of the row: code, name or placeholder,
            // status, time left, and the join address when one exists.
            AutomationProperties.SetName(row, r.Code + " " + ((r.Name != null && r.Name.Length > 0) ? r.Name : "(未命名房间)")
                + " · " + r.StatusText + " · " + HumanText.RoomRemaining(r)
                + (r.JoinAddr != null && r.JoinAddr.Length > 0 ? " · " + r.JoinAddr : ""));
            // A click first updates the highlight and connect button, then tells the host which
            // room was picked.
            row.MouseLeftButtonUp += (s, e) =>
            {
                SetSelected(r.Code);
                if (RoomPicked != null) RoomPicked(this, r.Code);
            };
            // A row rebuilt during a refresh keeps its highlight when its code is still selected.
            ApplyRowStyle(row, r.Code == selectedCode);
            return row;
        }

        private static void ApplyRowStyle(Border row, bool selected)
        {
            row.Background = selected ? UiKit.BrAccentLight : UiKit.BrTransparent;
            // The border thickness is the same whether selected or not, so selecting a row changes
            // only colours and never shifts the layout.
            row.BorderThickness = new Thickness(1);
            row.BorderBrush = selected ? UiKit.BrAccent : UiKit.BrBorder;
        }
    }
}
