/*
 * Builds the home page in code as a scrollable column of four cards: status, room details, quick
 * actions and recent log. It exposes only Root, a set of events and some setters, and keeps no
 * connection state of its own. The Build helpers store the controls in fields that the setters
 * later change, so the setters work only after the constructor has run. Clicks are passed on as
 * events or as the Action callbacks given to the constructor. The hosting window repaints the page
 * through SetAccount, SetRoom, SetState, SetBusy, SetCopyEnabled and SetLogTail.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace McRoomLauncher
{
    /// <summary>
    /// 首页：一眼看清现在能不能进、还剩多久。
    ///   · 连不上 → 给"登录"按钮
    ///   · 已登录没房 → 给"我的房间 / 网页面板"入口
    ///   · 已开房 → 给大按钮；进房地址可一键复制；连上后还能把「房号+地址+说明」一键复制给朋友
    /// 本面板不承载任何业务规则；连接逻辑由响应事件的上层窗口执行。
    /// </summary>
    public class PanelHome
    {
        /// <summary>
        /// Every control field is assigned once, in the constructor or a Build helper, and after
        /// that only its text, colour, visibility or enabled state changes.
        /// </summary>
        private TextBlock stateText;           // 已开房 / 还没开房
        private TextBlock stateDesc;           // 副标题说明
        private StackPanel loggedOutBox;       // 未登录时显示
        private StackPanel roomBox;            // 已登录后显示
        private TextBlock roomEmptyText;       // 没房时的单行引导
        private Grid roomCard;
        private TextBlock roomCode;
        private TextBlock roomName;
        private TextBlock roomAddr;            // 进房地址
        private TextBlock roomRemain;          // 剩余时长
        private Button btnConnect;             // 连接房间
        /// <summary>
        /// Holds the TextBlock found in the connect button's Content. The click handler reads its
        /// text to choose between connect and disconnect. If the content is not a TextBlock this
        /// stays null, and every click raises ConnectRequested.
        /// </summary>
        private TextBlock btnConnectText;
        private Button btnCopyAddr;            // 复制进房地址按钮
        private Button btnCopyInvite;          // 复制邀请文字（房号+地址+说明）
        private TextBox logTail;               // 最近日志

        // —— 上抛事件 ——
        public event EventHandler LoginRequested;       // 去登录
        /// <summary>
        /// ConnectRequested and DisconnectRequested come from the same button, and the label that
        /// SetRoom last wrote decides which one is raised.
        /// </summary>
        public event EventHandler ConnectRequested;     // 一键连房
        public event EventHandler DisconnectRequested;  // 断开（已连状态下点同一按钮）
        public event EventHandler CopyAddrRequested;    // 复制进房地址
        public event EventHandler CopyInviteRequested;  // 复制邀请文字

        /// <summary>
        /// Set once, to the ScrollViewer, at the end of the constructor; the host places this
        /// element in its own layout.
        /// </summary>
        public FrameworkElement Root;

        /// <summary>
        /// Any of the three callbacks may be null: the click handlers check onOpenPanel and
        /// onGotoRooms before calling them, and BuildRecentLog attaches no handler when
        /// onShowAllLog is null.
        /// </summary>
        public PanelHome(Action onOpenPanel, Action onGotoRooms, Action onShowAllLog)
        {
            var stack = new StackPanel { Margin = new Thickness(24, 18, 24, 20) };

            stack.Children.Add(UiKit.PageTitle("首页"));
            var sub = UiKit.Muted("一眼看清现在能不能进、还剩多久");
            sub.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(sub);

            // ---------- 大状态块 ----------
            var statePanel = new StackPanel();
            // Shows its initial text until the host first calls SetState.
            stateText = new TextBlock
            {
                Text = "未连接",
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiKit.BrText,
                UseLayoutRounding = true,
            };
            // The automation id lets UI Automation clients find this control by a fixed name,
            // whatever text it shows.
            AutomationProperties.SetAutomationId(stateText, "home-state");
            statePanel.Children.Add(stateText);

            // Wrapping is turned on because SetState can put description text of any length here.
            stateDesc = UiKit.Body("登录后选择房间就能连");
            stateDesc.Margin = new Thickness(0, 8, 0, 0);
            stateDesc.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(stateDesc, "home-state-desc");
            statePanel.Children.Add(stateDesc);

            var stateCard = UiKit.SoftCard(statePanel);
            stateCard.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(stateCard);

            // ---------- 房间信息卡 ----------
            roomCard = UiKit.SoftCard(BuildRoomBox(onGotoRooms));
            roomCard.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(roomCard);

            // ---------- 快捷操作 ----------
            var quick = UiKit.SoftCard(BuildQuick(onOpenPanel, onGotoRooms));
            quick.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(quick);

            // ---------- 最近日志 ----------
            var logCard = UiKit.SoftCard(BuildRecentLog(onShowAllLog));
            logCard.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(logCard);

            // The horizontal scroll bar is disabled so content is measured against the viewport
            // width and wrapped text wraps instead of growing sideways; Focusable false keeps the
            // viewer itself out of keyboard focus.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                PanningMode = PanningMode.VerticalOnly,
                Focusable = false,
                Background = UiKit.BrTransparent,
                Content = stack,
            };
            Root = scroll;
        }

        /// <summary>
        /// Both loggedOutBox and roomBox start visible, so both show until the host first calls
        /// SetAccount, which collapses one of them.
        /// </summary>
        private UIElement BuildRoomBox(Action onGotoRooms)
        {
            var box = new StackPanel();

            // 未登录态
            loggedOutBox = new StackPanel();
            var loginHint = UiKit.Body("登录后才能看到属于你的房间。");
            loggedOutBox.Children.Add(loginHint);
            var btnLogin = UiKit.PrimaryButton("登录");
            AutomationProperties.SetAutomationId(btnLogin, "home-login");
            btnLogin.HorizontalAlignment = HorizontalAlignment.Left;
            btnLogin.Margin = new Thickness(0, 12, 0, 0);
            // The null check is needed because the event has no handler until the host subscribes;
            // without it a click would throw.
            btnLogin.Click += (s, e) => { if (LoginRequested != null) LoginRequested(this, EventArgs.Empty); };
            loggedOutBox.Children.Add(btnLogin);
            box.Children.Add(loggedOutBox);

            // 已登录态
            roomBox = new StackPanel();

            // 没房时显示一行引导，SetRoom 切换它的显隐。
            roomEmptyText = UiKit.Body("还没有房间。管理员在网页端开好房后，这里 30 秒内会自动出现。");
            roomEmptyText.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(roomEmptyText, "home-room-empty");
            roomBox.Children.Add(roomEmptyText);

            var roomGrid = new Grid();
            roomCode = UiKit.Value("—");
            UiKit.InfoRow(roomGrid, 0, "房号", roomCode, 10);

            roomName = UiKit.Value("—");
            UiKit.InfoRow(roomGrid, 1, "房间名", roomName, 10);

            // 进房地址 + 复制按钮（一行）
            var addrHost = new Grid();
            // The first column is star-sized and gets the remaining width, while the button column
            // fits its content, so the copy button stays whole and the address is trimmed instead.
            addrHost.ColumnDefinitions.Add(new ColumnDefinition());
            addrHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            roomAddr = UiKit.Value("—");
            roomAddr.TextTrimming = TextTrimming.CharacterEllipsis;   // 地址比容器窄时省略
            roomAddr.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(roomAddr, "home-room-addr");
            Grid.SetColumn(roomAddr, 0);
            addrHost.Children.Add(roomAddr);

            btnCopyAddr = UiKit.SmallButton("复制地址");
            btnCopyAddr.Margin = new Thickness(10, 0, 0, 0);
            btnCopyAddr.ToolTip = "把进房地址复制到剪贴板（发给朋友）";
            AutomationProperties.SetAutomationId(btnCopyAddr, "home-copy-addr");
            btnCopyAddr.Click += (s, e) => { if (CopyAddrRequested != null) CopyAddrRequested(this, EventArgs.Empty); };
            Grid.SetColumn(btnCopyAddr, 1);
            addrHost.Children.Add(btnCopyAddr);

            UiKit.InfoRow(roomGrid, 2, "进房地址", addrHost, 10);

            roomRemain = UiKit.Value("—");
            UiKit.InfoRow(roomGrid, 3, "剩余时长", roomRemain, 0);
            roomBox.Children.Add(roomGrid);

            // 按钮行
            var grid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 连接 / 断开 共享同一个按钮（用 btnConnectText 改文字）
            btnConnect = UiKit.PrimaryButton("连接房间");
            btnConnect.MinWidth = 112;
            AutomationProperties.SetAutomationId(btnConnect, "home-connect");
            // The check is an exact string comparison with the label that SetRoom writes for the
            // connected state. If either string changes without the other, the button only ever
            // raises ConnectRequested.
            btnConnect.Click += (s, e) =>
            {
                if (btnConnectText != null && btnConnectText.Text == "断开联机")
                {
                    if (DisconnectRequested != null) DisconnectRequested(this, EventArgs.Empty);
                }
                else
                {
                    if (ConnectRequested != null) ConnectRequested(this, EventArgs.Empty);
                }
            };
            // This is captured after the handler is attached, which is fine because the handler
            // reads the field at click time, not when it is created.
            btnConnectText = btnConnect.Content as TextBlock;
            Grid.SetColumn(btnConnect, 0);
            grid.Children.Add(btnConnect);

            var btnRooms = UiKit.SecondaryButton("查看全部");
            btnRooms.MinWidth = 96;
            btnRooms.Margin = new Thickness(10, 0, 0, 0);
            AutomationProperties.SetAutomationId(btnRooms, "home-goto-rooms");
            btnRooms.ToolTip = "去「我的房间」面板看全部房间";
            btnRooms.Click += (s, e) => { if (onGotoRooms != null) onGotoRooms(); };
            Grid.SetColumn(btnRooms, 1);
            grid.Children.Add(btnRooms);

            roomBox.Children.Add(grid);

            box.Children.Add(roomBox);
            return box;
        }

        /// <summary>
        /// The invite button starts enabled and only SetCopyEnabled changes it; SetRoom never
        /// touches it.
        /// </summary>
        private UIElement BuildQuick(Action onOpenPanel, Action onGotoRooms)
        {
            var box = new StackPanel();
            var label = UiKit.SectionTitle("快捷操作");
            label.Margin = new Thickness(0, 0, 0, 12);
            box.Children.Add(label);

            // 上排：邀请朋友用
            btnCopyInvite = UiKit.SoftButton("复制邀请文字");
            btnCopyInvite.HorizontalAlignment = HorizontalAlignment.Left;
            btnCopyInvite.ToolTip = "把房号 + 进房地址 + 使用说明一起复制（发给朋友）";
            AutomationProperties.SetAutomationId(btnCopyInvite, "home-copy-invite");
            btnCopyInvite.Click += (s, e) => { if (CopyInviteRequested != null) CopyInviteRequested(this, EventArgs.Empty); };
            box.Children.Add(btnCopyInvite);

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };

            var btnPanel = UiKit.SecondaryButton("打开网页面板");
            btnPanel.MinWidth = 112;
            btnPanel.ToolTip = "在浏览器里打开门户（管理员在网页端开房/关房）";
            AutomationProperties.SetAutomationId(btnPanel, "home-open-panel");
            btnPanel.Click += (s, e) => { if (onOpenPanel != null) onOpenPanel(); };
            row.Children.Add(btnPanel);

            var btnRooms = UiKit.SecondaryButton("查看我的房间");
            btnRooms.MinWidth = 112;
            btnRooms.Margin = new Thickness(10, 0, 0, 0);
            AutomationProperties.SetAutomationId(btnRooms, "home-goto-rooms-2");
            btnRooms.Click += (s, e) => { if (onGotoRooms != null) onGotoRooms(); };
            row.Children.Add(btnRooms);

            var btnMobile = UiKit.SecondaryButton("下载手机版");
            btnMobile.MinWidth = 112;
            btnMobile.Margin = new Thickness(10, 0, 0, 0);
            // The tooltip and the click handler each build the same download address from
            // PortalClient.Base, so changing the path means editing both places.
            btnMobile.ToolTip = "用默认浏览器下载安卓安装包（手机用户在手机上打开同一地址也能直接装）："
                + PortalClient.Base + "/dl/android/mcroom-assistant-latest.apk";
            AutomationProperties.SetAutomationId(btnMobile, "home-download-mobile");
            btnMobile.Click += (s, e) =>
            {
                try
                {
                    // With UseShellExecute set to true, the shell opens the address in the default
                    // browser. Any exception from the launch is swallowed, so the click just does
                    // nothing visible.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PortalClient.Base + "/dl/android/mcroom-assistant-latest.apk")
                    {
                        UseShellExecute = true,
                    });
                }
                catch
                {
                }
            };
            row.Children.Add(btnMobile);

            box.Children.Add(row);
            return box;
        }

        /// <summary>
        /// Returns a header row with a "show all" button above a fixed-height, read-only log box
        /// that SetLogTail fills.
        /// </summary>
        private UIElement BuildRecentLog(Action onShowAllLog)
        {
            var box = new StackPanel();
            var title = new Grid();
            title.ColumnDefinitions.Add(new ColumnDefinition());
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = UiKit.SectionTitle("最近日志");
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 0);
            title.Children.Add(label);

            var btnAll = UiKit.SmallButton("查看全部");
            AutomationProperties.SetAutomationId(btnAll, "home-show-log");
            Grid.SetColumn(btnAll, 1);
            title.Children.Add(btnAll);
            box.Children.Add(title);

            // The box is read-only and wraps text, so its content comes only from SetLogTail and
            // never from typing.
            logTail = UiKit.Input(true);
            logTail.IsReadOnly = true;
            logTail.AcceptsReturn = true;
            logTail.TextWrapping = TextWrapping.Wrap;   // 只读日志按可用宽度换行
            logTail.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;   // 不显示滚动条，但能滚到末尾
            logTail.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            logTail.FontFamily = new FontFamily("Consolas");
            logTail.FontSize = 11.5;
            logTail.Height = 92;
            logTail.Margin = new Thickness(0, 12, 0, 0);
            logTail.Visibility = Visibility.Collapsed;   // 没日志时不占空间
            AutomationProperties.SetAutomationId(logTail, "home-log-tail");
            box.Children.Add(logTail);

            if (onShowAllLog != null) btnAll.Click += (s, e) => onShowAllLog();

            return box;
        }

        // ==================== 状态更新 ====================

        public void SetState(string text, string desc, MsgKind kind)
        {
            // A null text or desc becomes an empty string. Good, Warn and Bad each pick their own
            // deep brush, and any other kind falls back to the normal text brush.
            stateText.Text = text ?? "";
            Brush b = UiKit.BrText;
            if (kind == MsgKind.Good) b = UiKit.BrSuccessDeep;
            else if (kind == MsgKind.Warn) b = UiKit.BrWarningDeep;
            else if (kind == MsgKind.Bad) b = UiKit.BrErrorDeep;
            stateText.Foreground = b;

            stateDesc.Text = desc ?? "";
        }

        public void SetAccount(PortalUser user)
        {
            // A null user counts as logged out. Only the visibility of the two boxes changes here;
            // room contents stay as SetRoom last left them.
            bool loggedIn = user != null;
            loggedOutBox.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
            roomBox.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetRoom(RoomInfo r, string joinAddr, bool connected)
        {
            // With no room, the connect and copy-address buttons are disabled and the label is
            // reset, so a stale "disconnect" label cannot remain after the room disappears.
            if (r == null)
            {
                // 没房时显示单行引导，各项回到「—」。
                roomEmptyText.Visibility = Visibility.Visible;
                roomCode.Text = "—";
                roomName.Text = "—";
                roomAddr.Text = "—";
                roomRemain.Text = "—";
                btnConnect.IsEnabled = false;
                // The label is fetched from the button's Content again on each call instead of
                // relying on the earlier capture.
                btnConnectText = btnConnect.Content as TextBlock;
                if (btnConnectText != null) btnConnectText.Text = "连接房间";
                btnCopyAddr.IsEnabled = false;
                return;
            }

            roomEmptyText.Visibility = Visibility.Collapsed;   // 有房就藏掉"还没有房间"那条单行引导
            roomCode.Text = r.Code;
            // A null or empty room name shows a fixed placeholder instead of a blank cell.
            roomName.Text = !string.IsNullOrEmpty(r.Name) ? r.Name : "(未命名房间)";
            // 显示"进房地址"：优先传入的实际地址；
            // 否则退回房间记录的 JoinAddr；都没有就说明连上后才有地址。
            roomAddr.Text = !string.IsNullOrEmpty(joinAddr) ? joinAddr
                : (r.JoinAddr.Length > 0 ? r.JoinAddr : "还没连上，地址要连上才有");
            // The remaining-time text comes entirely from HumanText.RoomRemaining; this panel does
            // not format durations itself.
            roomRemain.Text = HumanText.RoomRemaining(r);
            // Enabling the button here is the only way it becomes usable again after SetBusy(true)
            // disables it.
            btnConnect.IsEnabled = true;
            btnConnectText = btnConnect.Content as TextBlock;
            if (btnConnectText != null) btnConnectText.Text = connected ? "断开联机" : "连接房间";
            // 地址就绪（非占位文字）才能复制
            bool addrReady = roomAddr.Text != "还没连上，地址要连上才有" && roomAddr.Text != "—";
            btnCopyAddr.IsEnabled = addrReady;
        }

        public void SetLogTail(string text)
        {
            if (logTail == null) return;
            // 无日志：不占空间
            string t = text == null ? "" : text.TrimEnd();
            logTail.Text = t;
            logTail.Visibility = t.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // The box hides its vertical scroll bar and has a fixed height of 92, so scrolling to
            // the end keeps the newest lines in view when the text is taller than that.
            logTail.ScrollToEnd();
        }

        // 把 button 设为 busy（禁用）
        public void SetBusy(bool busy)
        {
            if (btnConnect == null) return;
            // SetBusy(false) changes nothing; the button stays disabled until the next SetRoom
            // call with a room.
            if (busy) btnConnect.IsEnabled = false;
            // 恢复逻辑由 SetRoom 侧根据 room 状态判断；这里只提供禁用能力
        }

        // 独立设置“复制”按钮可用性
        public void SetCopyEnabled(bool hasAddr)
        {
            // Both copy buttons get the same value, and whichever of this method or SetRoom runs
            // last decides the copy-address button's state.
            if (btnCopyAddr != null) btnCopyAddr.IsEnabled = hasAddr;
            if (btnCopyInvite != null) btnCopyInvite.IsEnabled = hasAddr;
        }
    }
}
