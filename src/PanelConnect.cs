// 「加入游戏」页：登录 → 选房间 → 连接。
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using W = System.Windows;

namespace McRoomLauncher {
  /// <summary>
  /// Builds the "join game" page as one scrollable WPF tree: a traffic card, a logged-out
  /// placeholder card, the room-picking form, a room info card, an invite card and a collapsible
  /// log box. The panel does not act on clicks itself; each button only raises an event, and the
  /// host pushes state back through the public setters. SetLoggedIn, SetLoggedOut, SetRooms,
  /// SetSelected and SetConnected each finish with ApplyMode, which recomputes visibility and the
  /// enabled state of connect and disconnect from enteredForm, connected and the selected room.
  /// SetRoomInfo and SetStatus only write text. Separately, a one-second DispatcherTimer polls
  /// TrafficProvider and redraws the traffic card.
  /// </summary>
  public class PanelConnect {
    /// <summary>
    /// The outer ScrollViewer, assigned at the end of the constructor; the host is expected to
    /// place this element, not the inner page.
    /// </summary>
    public FrameworkElement Root;
    private readonly StackPanel form;
    public readonly StackPanel RoomList;
    public readonly TextBlock RoomEmpty;
    private readonly Grid loCard;           // 未登录时代替表单显示的卡片
    private Grid formCard;                  // 包住房间/端口/连接按钮/状态的卡片，未登录时整块折叠隐藏
    public readonly TextBox TxtPort;
    public readonly Button BtnConnect;
    public readonly Button BtnDisconnect;

    public readonly Button BtnLogin;        // 未登录卡片里的登录按钮
    public readonly Button BtnCopyAddr;     // 信息卡里的「复制地址」
    public readonly Button BtnCopyInvite;   // 邀请卡里的「复制邀请文字」
    public readonly Button BtnLogToggle;    // 展开/折叠日志
    public readonly TextBlock LogChevron;
    public readonly TextBox TxtLog;
    public readonly CheckBox ChkRemember;   // 勾选 = 在本机记住登录状态
    public readonly CheckBox ChkAuto;       // 只有一间 active 房时自动连接
    public readonly CheckBox ChkAutoLogin; // 本机保存加密密码，下次打开自动进主界面（Windows 用户级加密）
    public readonly TextBlock StatusText;
    public readonly TextBlock RoomValue;     // 房号卡片
    public readonly TextBlock NameValue;
    public readonly TextBlock AddrValue;
    public readonly TextBlock RemainValue;
    public readonly TextBlock LoggedOutHint;

    public event EventHandler ConnectRequested;
    public event EventHandler DisconnectRequested;
    public event EventHandler LoginRequested;
    /// <summary>
    /// Carries the clicked room's Code, and is raised only after SetSelected has already restyled
    /// the buttons and rerun ApplyMode.
    /// </summary>
    public event EventHandler<string> RoomPicked;
    public event EventHandler CopyAddrRequested;
    public event EventHandler CopyInviteRequested;
    public event EventHandler ToggleLogRequested;

    /// <summary>
    /// Replaced wholesale by SetRooms, which substitutes an empty list for null, so loops over it
    /// never meet a null list.
    /// </summary>
    private List<RoomInfo> rooms = new List<RoomInfo>();
    /// <summary>
    /// Empty string means no room is chosen; it is matched against RoomInfo.Code by plain string
    /// equality.
    /// </summary>
    private string selectedCode = "";
    /// <summary>
    /// Mirrors the host's connection state; it only affects the enabled state of the connect and
    /// disconnect buttons.
    /// </summary>
    private bool connected;

    // ---- 本软件联机流量（连接中页底部）----
    // 卡片自己用 1 秒定时器轮询读数，切页不用推送。
    public Func<TrafficView> TrafficProvider;
    public TextBlock TrafficSessionValue;   // 本次房间：↑ %1 ↓ %2
    public TextBlock TrafficTotalValue;     // 累计总量：↑ %1 ↓ %2
    public TextBlock TrafficRateText;       // 实时速率：↑ Xk/s ↓ Xk/s · 连接 N
    private TextBlock trafficHintText;      // 卡片右上角的小提示（已断开/统计中）
    /// <summary>
    /// A DispatcherTimer fires on the UI thread that created it, so RefreshTraffic can write the
    /// TextBlocks directly.
    /// </summary>
    private DispatcherTimer trafficTimer;

    /// <summary>
    /// Children are added top to bottom in display order, so the order of the Add calls is the
    /// on-screen order.
    /// </summary>
    public PanelConnect() {
      StackPanel page = new StackPanel { Margin = new Thickness(24, 18, 24, 20) };
      page.Children.Add(UiKit.PageTitle("连接面板"));
      TextBlock sub = UiKit.Muted("选房间 → 起隧道 → 观测到点自动断开，机制和以前一样");
      sub.Margin = new Thickness(0, 4, 0, 0);
      page.Children.Add(sub);
      // The traffic card sits above both the login placeholder and the form, and ApplyMode never
      // hides it, so it shows whether or not the user is logged in.
      page.Children.Add(BuildTrafficCard());

      // 登录占位（默认显示）
      StackPanel loPanel = new StackPanel();
      LoggedOutHint = UiKit.Body("登录后才能选房间、起隧道。");
      LoMargin(LoggedOutHint);
      loPanel.Children.Add(LoggedOutHint);
      BtnLogin = UiKit.PrimaryButton("登录");
      AutomationProperties.SetAutomationId(BtnLogin, "connect-login");
      BtnLogin.HorizontalAlignment = HorizontalAlignment.Left;
      BtnLogin.Margin = new Thickness(0, 12, 0, 0);
      // Raising is null-checked, so with no subscriber the click does nothing.
      BtnLogin.Click += (s, e) => { if (LoginRequested != null) LoginRequested(this, EventArgs.Empty); };
      loPanel.Children.Add(BtnLogin);
      loCard = UiKit.SoftCard(loPanel);
      loCard.Margin = new Thickness(0, 14, 0, 0);
      page.Children.Add(loCard);

      // 已登录表单
      form = new StackPanel();
      // 选择区
      Grid g = new Grid();
      g.ColumnDefinitions.Add(new ColumnDefinition());
      g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      TextBlock l1 = UiKit.FieldLabel("选择房间");
      l1.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(l1, 0);
      g.Children.Add(l1);
      StackPanel checks = new StackPanel();
      checks.Orientation = Orientation.Horizontal;
      checks.VerticalAlignment = VerticalAlignment.Center;
      ChkRemember = UiKit.CheckBox("记住登录");
      // Starts checked; the panel never reads this box itself, so the host decides what the
      // checked state means.
      ChkRemember.IsChecked = true;
      ChkRemember.ToolTip = "在这台电脑上记住登录状态（凭据加密保存）";
      AutomationProperties.SetAutomationId(ChkRemember, "connect-remember");
      checks.Children.Add(ChkRemember);
      ChkAuto = UiKit.CheckBox("下次自动连接");
      ChkAuto.ToolTip = "启动后若只有一间 active 房就自动连上";
      ChkAuto.Margin = new Thickness(16, 0, 0, 0);
      AutomationProperties.SetAutomationId(ChkAuto, "connect-auto");
      checks.Children.Add(ChkAuto);
      ChkAutoLogin = UiKit.CheckBox("下次自动登录");
      ChkAutoLogin.ToolTip = "勾上后：本机保存账号密码（Windows 用户级加密，只有当前 Windows 账户能解开），下次打开直接进主界面；取消勾选会立刻删掉本机保存的密码。";
      ChkAutoLogin.Margin = new Thickness(16, 0, 0, 0);
      AutomationProperties.SetAutomationId(ChkAutoLogin, "connect-autologin");
      checks.Children.Add(ChkAutoLogin);
      Grid.SetColumn(checks, 1);
      g.Children.Add(checks);
      g.Margin = new Thickness(0, 0, 0, 8);
      form.Children.Add(g);

      // 房间列表
      Border listBox = new Border {
        BorderBrush = UiKit.BrBorder, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14), Background = UiKit.BrCard,
        Padding = new Thickness(8, 8, 8, 8), SnapsToDevicePixels = true,
      };
      StackPanel listHost = new StackPanel();
      // RoomEmpty and RoomList share listHost; SetRooms shows exactly one of them depending on
      // whether the list is empty.
      RoomList = new StackPanel { };
      RoomEmpty = UiKit.Muted("没有可连的房间：等管理员在网页端开好房，或点「我的房间」刷新。");
      AutomationProperties.SetAutomationId(RoomEmpty, "connect-room-empty");
      listHost.Children.Add(RoomEmpty);
      listHost.Children.Add(RoomList);
      listBox.Child = listHost;
      AutomationProperties.SetAutomationId(listBox, "connect-room-host");
      form.Children.Add(listBox);

      // MC 端口 + 连接按钮同一行（两者是一组操作）
      Grid portRow = new Grid { Margin = new Thickness(0, 14, 0, 0) };
      portRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
      portRow.ColumnDefinitions.Add(new ColumnDefinition());
      portRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      TextBlock l2 = UiKit.FieldLabel("MC 端口");
      l2.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(l2, 0);
      portRow.Children.Add(l2);
      StackPanel portRight = new StackPanel { Orientation = Orientation.Horizontal };
      TxtPort = UiKit.Input(false);
      TxtPort.Width = 92;
      // 把显式高度定死，和「连接房间」按钮同高。
      TxtPort.Height = 32;
      TxtPort.MinHeight = 32;
      TxtPort.FontSize = 13;
      // Caps input at five characters, which is enough for 65535; the text is not parsed or
      // checked anywhere in this panel.
      TxtPort.MaxLength = 5;
      TxtPort.Padding = new Thickness(10, 0, 10, 0);
      TxtPort.VerticalAlignment = VerticalAlignment.Center;
      AutomationProperties.SetAutomationId(TxtPort, "connect-port");
      portRight.Children.Add(TxtPort);
      TextBlock portHint = UiKit.Muted("本机 MC 的端口，默认 25565；改过才填");
      portHint.Margin = new Thickness(10, 0, 0, 0);
      portHint.VerticalAlignment = VerticalAlignment.Center;
      portRight.Children.Add(portHint);
      Grid.SetColumn(portRight, 1);
      portRow.Children.Add(portRight);
      BtnConnect = UiKit.PrimaryButton("连接房间");
      BtnConnect.MinWidth = 112;
      BtnConnect.Margin = new Thickness(10, 0, 0, 0);
      BtnConnect.IsEnabled = false; // ApplyMode 会按当前房间状态更新
      AutomationProperties.SetAutomationId(BtnConnect, "connect-start");
      BtnConnect.Click += (s, e) => { if (ConnectRequested != null) ConnectRequested(this, EventArgs.Empty); };
      Grid.SetColumn(BtnConnect, 2);
      portRow.Children.Add(BtnConnect);
      form.Children.Add(portRow);

      StatusText = UiKit.Muted("选一间 active 房间，再点「连接房间」");
      StatusText.Margin = new Thickness(0, 10, 0, 0);
      StatusText.Foreground = UiKit.BrTextSecondary;
      StatusText.TextWrapping = TextWrapping.Wrap;
      AutomationProperties.SetAutomationId(StatusText, "connect-status");
      form.Children.Add(StatusText);

      // The form is collapsed both directly and through this card in ApplyMode, so the card's
      // border and padding disappear as well.
      formCard = UiKit.SoftCard(form);
      formCard.Margin = new Thickness(0, 14, 0, 0);
      page.Children.Add(formCard);

      StackPanel info = new StackPanel();
      TextBlock t1 = UiKit.SectionTitle("房间信息");
      t1.Margin = new Thickness(0, 0, 0, 12);
      info.Children.Add(t1);
      Grid ig = new Grid();
      RoomValue = UiKit.Value("—");
      // InfoRow places each label/value pair in the row given by the index; rows 0 to 3 are used
      // here, with the address row last.
      UiKit.InfoRow(ig, 0, "房号", RoomValue, 10);
      NameValue = UiKit.Value("—");
      UiKit.InfoRow(ig, 1, "房间名", NameValue, 10);
      RemainValue = UiKit.Value("—");
      UiKit.InfoRow(ig, 2, "剩余时长", RemainValue, 10);
      // 进房地址一行：地址 + 复制按钮同行
      Grid addrRow = new Grid();
      addrRow.ColumnDefinitions.Add(new ColumnDefinition());
      addrRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      AddrValue = UiKit.Value("—");
      // Trimming keeps a long address on one line so it cannot push the copy button out of its
      // Auto column.
      AddrValue.TextTrimming = TextTrimming.CharacterEllipsis;
      AddrValue.VerticalAlignment = VerticalAlignment.Center;
      AutomationProperties.SetAutomationId(AddrValue, "connect-addr");
      Grid.SetColumn(AddrValue, 0);
      addrRow.Children.Add(AddrValue);
      BtnCopyAddr = UiKit.SmallButton("复制地址");
      BtnCopyAddr.Margin = new Thickness(10, 0, 0, 0);
      BtnCopyAddr.ToolTip = "把进房地址复制到剪贴板（发给朋友）";
      AutomationProperties.SetAutomationId(BtnCopyAddr, "connect-copy-addr");
      BtnCopyAddr.Click += (s, e) => { if (CopyAddrRequested != null) CopyAddrRequested(this, EventArgs.Empty); };
      Grid.SetColumn(BtnCopyAddr, 1);
      addrRow.Children.Add(BtnCopyAddr);
      UiKit.InfoRow(ig, 3, "进房地址", addrRow, 0);
      info.Children.Add(ig);
      BtnDisconnect = UiKit.SecondaryButton("断开联机");
      BtnDisconnect.MinWidth = 120;
      BtnDisconnect.HorizontalAlignment = HorizontalAlignment.Left;
      BtnDisconnect.Margin = new Thickness(0, 14, 0, 0);
      BtnDisconnect.IsEnabled = false; // SetConnected(true) 才可点
      AutomationProperties.SetAutomationId(BtnDisconnect, "connect-stop");
      BtnDisconnect.Click += (s, e) => { if (DisconnectRequested != null) DisconnectRequested(this, EventArgs.Empty); };
      info.Children.Add(BtnDisconnect);
      Grid infoCard = UiKit.SoftCard(info);
      infoCard.Margin = new Thickness(0, 14, 0, 0);
      page.Children.Add(infoCard);

      // invite
      StackPanel invite = new StackPanel();
      TextBlock t2 = UiKit.CardTitle("把地址发给朋友就能进（朋友不用装任何东西）");
      invite.Children.Add(t2);
      TextBlock hint = UiKit.Muted("朋友游戏里点【多人游戏 → 直接连接】，把地址粘进去就行");
      hint.Margin = new Thickness(0, 6, 0, 0);
      invite.Children.Add(hint);
      BtnCopyInvite = UiKit.SoftButton("复制邀请文字");
      BtnCopyInvite.HorizontalAlignment = HorizontalAlignment.Left;
      BtnCopyInvite.Margin = new Thickness(0, 12, 0, 0);
      // ApplyMode does not touch this button, so only the host, through the public field, can
      // enable it.
      BtnCopyInvite.IsEnabled = false; // 连上房间才有内容可复制
      AutomationProperties.SetAutomationId(BtnCopyInvite, "connect-copy-invite");
      BtnCopyInvite.Click += (s, e) => { if (CopyInviteRequested != null) CopyInviteRequested(this, EventArgs.Empty); };
      invite.Children.Add(BtnCopyInvite);
      Grid inviteCard = UiKit.SoftCard(invite);
      inviteCard.Margin = new Thickness(0, 14, 0, 0);
      page.Children.Add(inviteCard);

      // 日志：默认收起
      BtnLogToggle = UiKit.GhostButton("", UiKit.BrHoverSoft, UiKit.BrText);
      BtnLogToggle.HorizontalAlignment = HorizontalAlignment.Left;
      BtnLogToggle.Padding = new Thickness(8, 0, 10, 0);
      BtnLogToggle.Margin = new Thickness(0, 12, 0, 0);
      AutomationProperties.SetAutomationId(BtnLogToggle, "connect-log-toggle");
      StackPanel toggleLabel = new StackPanel { Orientation = Orientation.Horizontal };
      TextBlock toggleText = UiKit.FieldLabel("运行日志");
      toggleText.Foreground = UiKit.BrTextSecondary;
      toggleLabel.Children.Add(toggleText);
      // Public so whoever handles ToggleLogRequested can change the arrow; the panel never alters
      // the chevron or TxtLog's visibility itself.
      LogChevron = UiKit.FieldLabel("▸");
      LogChevron.Margin = new Thickness(8, 0, 0, 0);
      toggleLabel.Children.Add(LogChevron);
      BtnLogToggle.Content = toggleLabel;
      BtnLogToggle.Click += (s, e) => { if (ToggleLogRequested != null) ToggleLogRequested(this, EventArgs.Empty); };
      page.Children.Add(BtnLogToggle);

      TxtLog = UiKit.Input(true);
      TxtLog.IsReadOnly = true;
      TxtLog.AcceptsReturn = true;
      TxtLog.TextWrapping = TextWrapping.Wrap;
      TxtLog.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
      TxtLog.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
      TxtLog.FontFamily = new System.Windows.Media.FontFamily("Consolas");
      TxtLog.MinHeight = 140;
      TxtLog.Height = 140;
      TxtLog.Margin = new Thickness(0, 8, 0, 0);
      // Starts collapsed to match the right-pointing chevron.
      TxtLog.Visibility = Visibility.Collapsed;
      AutomationProperties.SetAutomationId(TxtLog, "connect-log");
      page.Children.Add(TxtLog);

      // ScrollViewer 放最上层（内容在它里面滚动）
      ScrollViewer root = new ScrollViewer();
      root.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
      root.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
      root.PanningMode = PanningMode.VerticalOnly;
      // Not focusable, so the scroll container does not take keyboard focus away from the controls
      // inside it.
      root.Focusable = false;
      root.Background = UiKit.BrTransparent;
      root.Content = page;
      Root = root;

      trafficTimer = new DispatcherTimer();
      trafficTimer.Interval = TimeSpan.FromSeconds(1);
      trafficTimer.Tick += (s, e) => RefreshTraffic();
      trafficTimer.Start();

      // Called last because ApplyMode reads form, loCard, formCard, BtnLogin and LoggedOutHint,
      // which must all be assigned by now; the page therefore opens on the login placeholder.
      SetLoggedOut();
    }

    // 指标行：小标签 + 数值（+ 可选的小淡字「速率/小计」）
    private static Grid MetricRow(string label, TextBlock value, TextBlock extra) {
      Grid g = new Grid();
      g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
      g.ColumnDefinitions.Add(new ColumnDefinition());
      g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      TextBlock l = UiKit.FieldLabel(label);
      l.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(l, 0);
      g.Children.Add(l);
      value.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(value, 1);
      g.Children.Add(value);
      if (extra != null) {
        extra.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(extra, 2);
        g.Children.Add(extra);
      }
      return g;
    }

    /// <summary>
    /// Called from the constructor before the login and form cards are built; as a side effect it
    /// assigns trafficHintText and the three public Traffic TextBlocks, and it returns only the
    /// wrapping card.
    /// </summary>
    private FrameworkElement BuildTrafficCard() {
      StackPanel page = new StackPanel();
      // 卡片标题行
      Grid header = new Grid();
      header.ColumnDefinitions.Add(new ColumnDefinition());
      header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      TextBlock title = UiKit.CardTitle("本软件联机流量");
      Grid.SetColumn(title, 0);
      header.Children.Add(title);
      trafficHintText = UiKit.Muted("未连接");
      trafficHintText.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(trafficHintText, 1);
      header.Children.Add(trafficHintText);
      page.Children.Add(header);

      TrafficSessionValue = UiKit.Value("↑ 0 B    ↓ 0 B");
      TrafficRateText = UiKit.Muted("未连接");
      Grid sessionRow = MetricRow("本次房间", TrafficSessionValue, TrafficRateText);
      sessionRow.Margin = new Thickness(0, 10, 0, 0);
      page.Children.Add(sessionRow);
      TrafficTotalValue = UiKit.Value("↑ 0 B    ↓ 0 B");
      Grid totalRow = MetricRow("累计总量", TrafficTotalValue, null);
      totalRow.Margin = new Thickness(0, 8, 0, 0);
      page.Children.Add(totalRow);

      TextBlock note = UiKit.Muted("统计口径：frpc 隧道经本机中转的字节数（↑ 房主发出 / ↓ 朋友发来），跨启动累计");
      note.Margin = new Thickness(0, 10, 0, 0);
      note.TextWrapping = TextWrapping.Wrap;
      page.Children.Add(note);

      AutomationProperties.SetAutomationId(TrafficSessionValue, "connect-traffic-session");
      AutomationProperties.SetAutomationId(TrafficTotalValue, "connect-traffic-total");
      AutomationProperties.SetAutomationId(TrafficRateText, "connect-traffic-rate");
      Grid card = UiKit.SoftCard(page);
      card.Margin = new Thickness(0, 14, 0, 0);
      AutomationProperties.SetAutomationId(card, "connect-traffic-card");
      return card;
    }

    /// <summary>
    /// Redraws the card from one TrafficView snapshot. If the provider is missing, throws or
    /// returns null, the tick is skipped and the previous text stays on screen.
    /// </summary>
    private void RefreshTraffic() {
      if (TrafficProvider == null || TrafficSessionValue == null) return;
      TrafficView v = null;
      try { v = TrafficProvider(); } catch { return; }
      if (v == null) return;
      TrafficSessionValue.Text = "↑ " + TrafficRelay.Format(v.SessionOut) + "    ↓ " + TrafficRelay.Format(v.SessionIn);
      TrafficTotalValue.Text = "↑ " + TrafficRelay.Format(v.TotalOut) + "    ↓ " + TrafficRelay.Format(v.TotalIn);
      // With Active true and Conns 3, the rate line reads "实时 ↑<out rate>  ↓<in rate>  · 连接 3";
      // when Active is false, both the rate line and the header hint fall back to "未连接", while the
      // byte totals still update.
      if (v.Active) {
        TrafficRateText.Text = "实时 ↑" + TrafficRelay.FormatRate(v.RateOut) + "  ↓" + TrafficRelay.FormatRate(v.RateIn) + "  · 连接 " + v.Conns;
        if (trafficHintText != null) trafficHintText.Text = "实时统计中";
      } else {
        TrafficRateText.Text = "未连接";
        if (trafficHintText != null) trafficHintText.Text = "未连接";
      }
    }

    public string SelectedCode { get { return selectedCode; } }

    /// <summary>
    /// Only flips the flag; rooms, selection and the connected state are kept, so a later
    /// SetLoggedIn shows the same list again.
    /// </summary>
    public void SetLoggedOut() {
      enteredForm = false;
      ApplyMode();
    }
    public void SetLoggedIn() { enteredForm = true; ApplyMode(); }

    /// <summary>
    /// Rebuilds the room list and resolves the selection. Example: with rooms A (inactive), B
    /// (active) and C (active), keepSelected "X" is not found, so B is preselected; keepSelected
    /// "A" is found and kept even though A is inactive, which leaves BtnConnect disabled.
    /// </summary>
    public void SetRooms(List<RoomInfo> list, string keepSelected, bool isConnected) {
      rooms = list ?? new List<RoomInfo>();
      connected = isConnected;
      // 保留的选中房不在列表里时，预选第一间 active 房
      selectedCode = keepSelected ?? "";
      bool found = false;
      // The loop only records a match and does not stop; the first matching room is what
      // SelectedRoom later returns.
      for (int i = 0; i < rooms.Count; i++) if (rooms[i].Code == selectedCode) found = true;
      if (!found) {
        selectedCode = "";
        for (int i = 0; i < rooms.Count; i++) if (rooms[i].IsActive) { selectedCode = rooms[i].Code; break; }
      }
      // Clear must come before the rebuild because BuildRoomButton reads RoomList.Children.Count
      // to give only the first button a zero top margin.
      RoomList.Children.Clear();
      for (int i = 0; i < rooms.Count; i++) RoomList.Children.Add(BuildRoomButton(rooms[i]));
      // These visibilities are set here because ApplyMode returns early while logged out and would
      // not refresh RoomEmpty then.
      RoomEmpty.Visibility = rooms.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
      RoomList.Visibility = rooms.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
      ApplyMode();
    }

    /// <summary>
    /// Highlights by comparing each button's Tag with the code. An unknown code highlights nothing,
    /// SelectedRoom returns null and the connect button is disabled.
    /// </summary>
    public void SetSelected(string code) {
      selectedCode = code ?? "";
      for (int i = 0; i < RoomList.Children.Count; i++) {
        Button b = RoomList.Children[i] as Button;
        if (b == null) continue;
        Style(b, (b.Tag as string) == selectedCode);
      }
      ApplyMode();
    }

    public void SetConnected(bool isConnected) { connected = isConnected; ApplyMode(); }

    /// <summary>
    /// The address is chosen in this order: joinAddr if it is non-empty, then the room's own
    /// JoinAddr, then "—". With a null room, only joinAddr is used and the other fields reset to
    /// "—".
    /// </summary>
    public void SetRoomInfo(RoomInfo r, string joinAddr) {
      if (r == null) {
        RoomValue.Text = "—"; NameValue.Text = "—"; RemainValue.Text = "—";
        AddrValue.Text = (joinAddr != null && joinAddr.Length > 0) ? joinAddr : "—";
        return;
      }
      RoomValue.Text = r.Code;
      NameValue.Text = (r.Name != null && r.Name.Length > 0) ? r.Name : "(未命名房间)";
      RemainValue.Text = HumanText.RoomRemaining(r);
      AddrValue.Text = (joinAddr != null && joinAddr.Length > 0) ? joinAddr : r.JoinAddr.Length > 0 ? r.JoinAddr : "—";
    }

    /// <summary>
    /// A null text becomes an empty string; isError only switches the colour, and the text is kept
    /// either way.
    /// </summary>
    public void SetStatus(string text, bool isError) {
      StatusText.Text = text ?? "";
      StatusText.Foreground = isError ? UiKit.BrError : UiKit.BrTextSecondary;
    }

    /// <summary>
    /// Returns the first room whose Code equals selectedCode, or null when nothing matches,
    /// including when selectedCode is empty and no room has an empty code.
    /// </summary>
    public RoomInfo SelectedRoom() {
      for (int i = 0; i < rooms.Count; i++) if (rooms[i].Code == selectedCode) return rooms[i];
      return null;
    }

    /// <summary>
    /// False by default; only SetLoggedIn and SetLoggedOut change it.
    /// </summary>
    private bool enteredForm;

    /// <summary>
    /// All visibility follows one flag, so the placeholder and the form are never shown together.
    /// The button states below are only recomputed while logged in.
    /// </summary>
    private void ApplyMode() {
      // 未登录：整个表单折叠隐藏（只剩登录占位卡）
      bool showForm = enteredForm;
      form.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
      loCard.Visibility = showForm ? Visibility.Collapsed : Visibility.Visible;
      if (formCard != null) formCard.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
      BtnLogin.Visibility = showForm ? Visibility.Collapsed : Visibility.Visible;
      LoggedOutHint.Visibility = showForm ? Visibility.Collapsed : Visibility.Visible;
      if (!showForm) return;
      // Connect needs no current connection and a selected room that is active; once connected it
      // stays disabled even with a valid selection, and only disconnect is enabled.
      BtnConnect.IsEnabled = !connected && SelectedActive() != null;
      BtnDisconnect.IsEnabled = connected;
      // The label is reset on every call, so any text the host writes into BtnConnect.Content
      // lasts only until the next ApplyMode.
      BtnConnect.Content = "连接房间";
      RoomEmpty.Visibility = rooms.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private RoomInfo SelectedActive() {
      RoomInfo r = SelectedRoom();
      return (r != null && r.IsActive) ? r : null;
    }

    /// <summary>
    /// Each row shows code, name and a status line. Inactive rooms are disabled so they cannot be
    /// clicked, although SetRooms can still keep one selected through keepSelected.
    /// </summary>
    private Button BuildRoomButton(RoomInfo r) {
      StackPanel sp = new StackPanel();
      sp.Orientation = Orientation.Horizontal;
      sp.VerticalAlignment = VerticalAlignment.Center;
      TextBlock code = new TextBlock();
      code.Text = r.Code;
      code.FontSize = 13;
      code.FontWeight = System.Windows.FontWeights.SemiBold;
      code.Foreground = UiKit.BrAccent;
      code.VerticalAlignment = VerticalAlignment.Center;
      sp.Children.Add(code);
      TextBlock name = new TextBlock();
      name.Text = (r.Name != null && r.Name.Length > 0) ? r.Name : "(未命名房间)";
      name.FontSize = 12;
      name.Foreground = UiKit.BrText;
      name.Margin = new Thickness(10, 0, 0, 0);
      name.VerticalAlignment = VerticalAlignment.Center;
      sp.Children.Add(name);
      TextBlock sub = new TextBlock();
      sub.Text = r.IsActive ? "在线 · 剩 " + HumanText.RoomRemaining(r) : r.StatusText;
      sub.FontSize = 12;
      sub.Foreground = r.IsActive ? UiKit.BrTextSecondary : UiKit.BrTextMuted;
      sub.Margin = new Thickness(10, 0, 0, 0);
      sub.VerticalAlignment = VerticalAlignment.Center;
      sp.Children.Add(sub);

      Button card = UiKit.RowButton(sp);
      card.Tag = r.Code;
      card.Height = 34;
      card.MinHeight = 34;
      // The first button gets no top gap and later ones get 6, based on how many buttons are
      // already in RoomList.
      card.Margin = new Thickness(0, RoomList.Children.Count == 0 ? 0 : 6, 0, 0);
      card.IsEnabled = r.IsActive;
      AutomationProperties.SetAutomationId(card, "connect-room-" + r.Code);
      // The accessible name repeats the visible code, name and status so automation can identify
      // the row without reading its child TextBlocks.
      AutomationProperties.SetName(card, r.Code + " " +
        (string.IsNullOrEmpty(r.Name) ? "(未命名房间)" : r.Name) + " · " +
        (r.IsActive ? "在线 · 剩 " + HumanText.RoomRemaining(r) : r.StatusText));
      // The lambda captures r, so each button reports its own room's code even after the list is
      // rebuilt.
      card.Click += (s, e) => {
        SetSelected(r.Code);
        if (RoomPicked != null) RoomPicked(this, r.Code);
      };
      // Sets the initial highlight from selectedCode, which SetRooms has resolved before building
      // the buttons.
      Style(card, r.Code == selectedCode);
      return card;
    }

    /// <summary>
    /// Selection is shown only through background and border brushes; the thickness is set every
    /// time so both states keep the same layout size.
    /// </summary>
    private static void Style(Button b, bool selected) {
      b.Background = selected ? UiKit.BrAccentLight : UiKit.BrCard;
      b.BorderBrush = selected ? UiKit.BrAccent : UiKit.BrBorder;
      b.BorderThickness = new Thickness(1);
    }
    /// <summary>
    /// Gives the logged-out hint a small top gap inside the placeholder card.
    /// </summary>
    private static void LoMargin(FrameworkElement el) { el.Margin = new Thickness(0, 4, 0, 0); }
  }
}
