/*
 * Shows a borderless modal dialog that collects a room name and a duration, sends the open-room
 * request on a thread-pool worker, and reports the result through public fields for the caller to
 * read after it closes. The constructor builds a custom title bar and a form card, offering hour
 * choices from 1 up to the cap taken from the quota. Submit sets the submitting flag and queues
 * the request. Ui then moves the reply back to the UI thread and into AfterOpen. AfterOpen either
 * fills Room, FreshQuota and Succeeded and closes with DialogResult true, or writes a message into
 * the hint line; on a quota or 429 reply it also starts a one-second countdown. The submitting and
 * cooldown fields are shared by Submit, the key handler, Cancel, RefreshButtons and the timer, and
 * together they decide whether another request may start.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;

namespace McRoomLauncher
{
    /// <summary>开房对话框。WPF 做，圆角白底 + 鲸鱼 + 主题色。</summary>
    public class OpenRoomWindow : Window
    {
        private readonly TextBox boxName;
        private readonly ComboBox boxHours;
        private readonly TextBlock hint;
        private readonly TextBlock quotaNote;
        private readonly Button btnOk;
        private readonly Button btnCancel;
        private readonly DispatcherTimer timer;

        /// <summary>
        /// True from the moment Submit queues a request until AfterOpen handles its reply; while
        /// set, Submit, Cancel and the Enter key do nothing.
        /// </summary>
        private bool submitting;
        /// <summary>
        /// Seconds left before another submit is allowed, with 0 meaning no wait; it is set only in
        /// AfterOpen and counted down by the timer.
        /// </summary>
        private int cooldown;
        /// <summary>
        /// Number of hour choices offered; it is 0 when there is no quota or HoursCap returns less
        /// than 1.
        /// </summary>
        private int maxHours;

        public RoomInfo Room;            // 开成功时的新房
        public RoomInfo ExistingRoom;    // ALREADY_ACTIVE 时顺手拿回来的那间
        public QuotaInfo FreshQuota;     // 开成功时 open 响应里带的最新配额
        /// <summary>
        /// Set only on an OK reply, together with DialogResult true.
        /// </summary>
        public bool Succeeded;
        /// <summary>
        /// Written in Submit before the reply arrives, so after a failed request it still holds the
        /// hours that were tried.
        /// </summary>
        public int Hours = 1;

        /// <summary>
        /// Never null, because a null session token is stored as an empty string.
        /// </summary>
        private readonly string token;

        public OpenRoomWindow(string nickname, QuotaInfo quota, string sessionToken)
        {
            token = sessionToken == null ? "" : sessionToken;
            Title = "开房 · MC 联机门户";
            Width = 470;
            SizeToContent = SizeToContent.Height;
            // No window style plus a WindowChrome with zero caption, resize border and glass frame
            // removes the system frame; the grid built below acts as the title bar instead.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = UiKit.BrBackground;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

            WindowChrome chrome = new WindowChrome();
            chrome.CaptionHeight = 0;
            chrome.ResizeBorderThickness = new Thickness(0);
            chrome.GlassFrameThickness = new Thickness(0);
            chrome.UseAeroCaptionButtons = false;
            WindowChrome.SetWindowChrome(this, chrome);

            // Title bar 48 pixels high: the brand fills the star column and the close button sits
            // in the auto-sized column.
            Grid root = new Grid();
            root.Height = 48;
            root.Background = UiKit.BrCard;
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel brand = new StackPanel();
            brand.Orientation = Orientation.Horizontal;
            brand.VerticalAlignment = VerticalAlignment.Center;
            brand.Margin = new Thickness(18, 0, 0, 0);
            Viewbox whale = UiKit.WhaleMark(20, UiKit.BrAccent, UiKit.BrWhite);
            whale.Margin = new Thickness(0, 0, 8, 0);
            brand.Children.Add(whale);
            TextBlock brandText = new TextBlock();
            brandText.Text = "开房 · MC 联机门户";
            brandText.FontSize = 15;
            brandText.FontWeight = FontWeights.SemiBold;
            brandText.Foreground = UiKit.BrText;
            brandText.VerticalAlignment = VerticalAlignment.Center;
            brand.Children.Add(brandText);
            Grid.SetColumn(brand, 0);
            root.Children.Add(brand);

            // The close button takes the same Cancel path as the Cancel button, so it does nothing
            // while a request is running.
            Button closeBtn = UiKit.CaptionButton("✕", UiKit.BrErrorLight, UiKit.BrErrorDeep);
            closeBtn.VerticalAlignment = VerticalAlignment.Center;
            closeBtn.Margin = new Thickness(0, 0, 10, 0);
            AutomationProperties.SetAutomationId(closeBtn, "openroom-close");
            closeBtn.Click += delegate { Cancel(); };
            Grid.SetColumn(closeBtn, 1);
            root.Children.Add(closeBtn);
            // Dragging the title bar moves the window. DragMove throws if the left button is not
            // down, so the state is checked first and any exception is swallowed.
            root.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    try { DragMove(); } catch { }
                }
            };

            StackPanel card = new StackPanel();
            card.Margin = new Thickness(24, 18, 24, 20);

            TextBlock nameLabel = UiKit.FieldLabel("房名");
            card.Children.Add(nameLabel);
            boxName = UiKit.Input(false);
            boxName.MaxLength = 24;
            boxName.Margin = new Thickness(0, 6, 0, 0);
            // Default name is the trimmed nickname followed by the suffix; a null nickname leaves
            // only the suffix.
            boxName.Text = (nickname == null ? "" : nickname.Trim()) + "的房间";
            AutomationProperties.SetAutomationId(boxName, "openroom-name");
            card.Children.Add(boxName);

            TextBlock hoursLabel = UiKit.FieldLabel("时长");
            hoursLabel.Margin = new Thickness(0, 14, 0, 0);
            card.Children.Add(hoursLabel);
            boxHours = new ComboBox();
            boxHours.Height = 40; boxHours.Width = 200; boxHours.HorizontalAlignment = HorizontalAlignment.Left;
            boxHours.Margin = new Thickness(0, 6, 0, 0);
            boxHours.FontSize = 14; boxHours.Foreground = UiKit.BrText; boxHours.Background = UiKit.BrCard;
            boxHours.BorderBrush = UiKit.BrBorder; boxHours.BorderThickness = new Thickness(1);
            boxHours.Padding = new Thickness(0);
            boxHours.SnapsToDevicePixels = true; boxHours.UseLayoutRounding = true;
            // Replaces the stock ComboBox look with the rounded template and item style built at
            // the end of this class.
            boxHours.Template = ComboTemplate();
            boxHours.ItemContainerStyle = ComboItemStyle();
            AutomationProperties.SetAutomationId(boxHours, "openroom-hours");
            card.Children.Add(boxHours);

            // Items are added so that index + 1 equals the hours, which SelectedHours relies on.
            // For example, a cap of 6 gives indexes 0..5, and a UI default of 9 is clamped to 6,
            // selecting index 5.
            maxHours = quota == null ? 0 : quota.HoursCap();
            if (maxHours >= 1)
            {
                for (int h = 1; h <= maxHours; h++) boxHours.Items.Add(h + " 小时");
                int def = quota == null ? 1 : quota.DefaultHoursForUi();
                if (def < 1) def = 1;
                if (def > maxHours) def = maxHours;
                boxHours.SelectedIndex = def - 1;
            }
            else
            {
                // Fallback when there is no cap: one disabled entry at index 0, so SelectedHours
                // yields 1.
                boxHours.Items.Add("1 小时");
                boxHours.SelectedIndex = 0;
                boxHours.IsEnabled = false;
            }

            quotaNote = UiKit.Muted("");
            quotaNote.Margin = new Thickness(0, 6, 0, 0);
            AutomationProperties.SetAutomationId(quotaNote, "openroom-quotanote");
            card.Children.Add(quotaNote);
            // An unlimited quota takes precedence over a daily-left count, and only one of the two
            // is appended.
            if (maxHours >= 1)
            {
                string extra = "";
                if (quota != null && quota.Unlimited) extra = "；管理员开房数量与次数不限";
                else if (quota != null && quota.HasDailyLeft) extra = "；今天还能开 " + quota.DailyLeft + " 次";
                quotaNote.Text = "最长可开 " + maxHours + " 小时" + extra + "。";
            }
            else
            {
                quotaNote.Text = "拿不到时长上限，先按 1 小时开（其它时长暂不可选）。";
            }

            TextBlock tip = UiKit.Muted("房开好后，把进房地址发给朋友，点【连接房间】就能玩。");
            tip.Margin = new Thickness(0, 12, 0, 0);
            card.Children.Add(tip);

            // Shared status line, hidden until Info gives it text; Info also picks its color.
            hint = new TextBlock();
            hint.FontSize = 12;
            hint.Foreground = UiKit.BrErrorDeep;
            hint.TextWrapping = TextWrapping.Wrap;
            hint.Margin = new Thickness(0, 12, 0, 0);
            hint.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(hint, "openroom-hint");
            card.Children.Add(hint);

            StackPanel btns = new StackPanel();
            btns.Orientation = Orientation.Horizontal;
            btns.HorizontalAlignment = HorizontalAlignment.Right;
            btns.Margin = new Thickness(0, 18, 0, 0);
            btnCancel = UiKit.SecondaryButton("取消");
            AutomationProperties.SetAutomationId(btnCancel, "openroom-cancel");
            btnCancel.Click += delegate { Cancel(); };
            btns.Children.Add(btnCancel);
            btnOk = UiKit.PrimaryButton("确认开房");
            btnOk.Margin = new Thickness(10, 0, 0, 0);
            AutomationProperties.SetAutomationId(btnOk, "openroom-submit");
            btnOk.Click += delegate { Submit(); };
            btns.Children.Add(btnOk);
            card.Children.Add(btns);

            Grid page = new Grid();
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(root, 0);
            page.Children.Add(root);
            Grid.SetRow(card, 1);
            page.Children.Add(card);
            Content = page;

            // 429 倒计时
            timer = new DispatcherTimer();
            // Ticks once a second, but only after AfterOpen starts it for a quota or 429 reply.
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += delegate
            {
                // Each tick removes one second. At zero the timer stops, a neutral ready message
                // is shown, and RefreshButtons restores the normal OK label.
                if (cooldown > 0) cooldown--;
                if (cooldown <= 0) { timer.Stop(); Info("可以再试了。", false); }
                RefreshButtons();
            };
            // A closed dialog stops its countdown.
            Closed += delegate { timer.Stop(); };

            // Focus and caret move only when hour choices exist; the caret goes to the end so that
            // typing extends the default name.
            if (boxName.Text.Length > 0 && maxHours >= 1)
            {
                Loaded += delegate
                {
                    // Focus is set in Loaded because the controls cannot take focus before the
                    // window is shown.
                    boxName.Focus(); boxName.CaretIndex = boxName.Text.Length;
                };
            }
        }

        /// <summary>
        /// Preview runs before the focused control sees the key, so Enter submits even from inside
        /// the name box.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Escape always goes to Cancel, which ignores it while a request is running.
            if (e.Key == Key.Escape) { Cancel(); e.Handled = true; return; }
            // Enter is left to the ComboBox while its list is open, so it picks an item there
            // instead of submitting.
            if (e.Key == Key.Return && !submitting && cooldown == 0 && !boxHours.IsDropDownOpen)
            {
                Submit();
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        private void Cancel()
        {
            if (submitting) return;
            // Setting DialogResult throws unless the window was opened with ShowDialog; the
            // exception is swallowed so Close still runs.
            try { DialogResult = false; } catch { }
            Close();
        }

        private int SelectedHours()
        {
            // With no selection the result falls back to 1 hour; otherwise the index maps to hours
            // as built in the constructor.
            if (boxHours.SelectedIndex < 0) return 1;
            return boxHours.SelectedIndex + 1;
        }

        private void Submit()
        {
            // Guards against a second request during one in flight or during a cooldown.
            if (submitting || cooldown > 0) return;
            if (!PortalClient.Configured) { Info("没配置门户地址，开不了房。", true); return; }
            // The flag is set and the buttons refreshed before the worker is queued, so a quick
            // second click or Enter cannot queue another request.
            submitting = true;
            Info("正在开房…", false);
            RefreshButtons();
            // Name and hours are read here on the UI thread, because the worker delegate must not
            // touch the controls.
            string name = boxName.Text == null ? "" : boxName.Text.Trim();
            int hours = SelectedHours();
            Hours = hours;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                PortalReply r;
                try { r = PortalClient.RoomsOpen(name, hours, token); }
                catch (Exception ex) { r = new PortalReply { NetworkFail = true, Error = "开房请求出错：" + ex.Message }; }
                // Hands the reply back to the dispatcher thread, where AfterOpen may update the
                // controls.
                Ui(delegate { AfterOpen(r); });
            });
        }

        private void AfterOpen(PortalReply r)
        {
            // Cleared first so that every return path below leaves the dialog usable again.
            submitting = false;
            if (r.Ok)
            {
                // The room comes from the "room" section. A null parse is replaced by an empty
                // RoomInfo, and an empty code falls back to the top-level "code" field.
                Room = PortalParse.Room(MiniJson.Section(r.Body, "room"));
                FreshQuota = PortalParse.OpenQuota(r.Body);
                if (Room == null) Room = new RoomInfo();
                if (Room.Code.Length == 0) Room.Code = MiniJson.Str(r.Body, "code");
                Succeeded = true;
                try { DialogResult = true; } catch { }
                Close();
                return;
            }
            // Re-enables the buttons after any failed request, before the specific message is
            // chosen.
            RefreshButtons();
            if (r.Code == "ALREADY_ACTIVE")
            {
                ExistingRoom = PortalParse.Room(MiniJson.Section(r.Body, "room"));
                // The existing room's code is shown in brackets only when one could be parsed.
                string code = ExistingRoom != null && ExistingRoom.Code.Length > 0 ? "（" + ExistingRoom.Code + "）" : "";
                Info("你已经有一间房了" + code + "。先【关掉房间】或者等它到期。服务端：" + r.Error, true);
                return;
            }
            if (r.Code == "NO_TUNNEL")
            {
                Info("隧道都在用，稍后再试。服务端：" + r.Error, true);
                return;
            }
            if (r.Code == "QUOTA_EXCEEDED" || r.Is429)
            {
                // The wait is the reply's RetryAfterSec when positive, otherwise 60 seconds. For
                // example, 3725 seconds reads as "约 1 小时 2 分" in both the hint and the button.
                cooldown = r.RetryAfterSec > 0 ? r.RetryAfterSec : 60;
                Info("今天的开房次数用完了，" + HumanCool(cooldown) + "后可以再试。服务端：" + r.Error, true);
                timer.Start();
                RefreshButtons();
                return;
            }
            if (r.Code == "BAD_NAME")
            {
                Info("房名不行，改一下再试。服务端：" + r.Error, true);
                // Selecting the whole name lets the user retype it at once.
                boxName.Focus(); boxName.SelectAll();
                return;
            }
            if (r.Code == "BAD_HOURS")
            {
                QuotaInfo q = PortalParse.Limits(r.Body);
                // Takes UserMaxHours from the reply's limits when it is at least 1; otherwise the
                // previous cap is kept.
                maxHours = q.UserMaxHours >= 1 ? q.UserMaxHours : maxHours;
                Info("时长不行，换一个再试。服务端：" + r.Error, true);
                boxHours.Focus();
                return;
            }
            // Any other code shows the server's error text unchanged; a null error hides the hint.
            Info(r.Error, true);
        }

        private void RefreshButtons()
        {
            if (btnOk == null) return;
            // OK is enabled only when idle with no cooldown. Its label shows the submitting text,
            // then the remaining wait, and otherwise the normal caption.
            btnOk.IsEnabled = !submitting && cooldown == 0;
            btnOk.Content = submitting ? "正在开房…" : (cooldown > 0 ? (HumanCool(cooldown) + "后可再试") : "确认开房");
            // Cancel is disabled only while a request is in flight, not during a cooldown.
            btnCancel.IsEnabled = !submitting;
        }

        /// <summary>
        /// Rounds down to the two largest units. Examples: 3600 gives "约 1 小时", 90 gives "约 1 分 30
        /// 秒", 45 gives "45 秒", and 0 or less gives an empty string.
        /// </summary>
        private static string HumanCool(int sec)
        {
            if (sec <= 0) return "";
            if (sec >= 3600) { int h = sec / 3600; int m = (sec % 3600) / 60; return m > 0 ? ("约 " + h + " 小时 " + m + " 分") : ("约 " + h + " 小时"); }
            if (sec >= 60) { int m = sec / 60; int s = sec % 60; return s > 0 ? ("约 " + m + " 分 " + s + " 秒") : ("约 " + m + " 分"); }
            return sec + " 秒";
        }

        private void Info(string text, bool bad)
        {
            // Null or empty text hides the line; the bad flag picks the error color over the
            // secondary text color.
            hint.Text = text == null ? "" : text;
            hint.Foreground = bad ? UiKit.BrErrorDeep : UiKit.BrTextSecondary;
            hint.Visibility = (text == null || text.Length == 0) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Queues the action without waiting; if queueing throws, the error is swallowed and the
        /// action never runs.
        /// </summary>
        private void Ui(Action a) { try { Dispatcher.BeginInvoke(DispatcherPriority.Normal, a); } catch { } }

        /// <summary>
        /// Layers four parts in one Grid: a rounded border that draws the background, a transparent
        /// full-size toggle, the selected-item presenter with a chevron, and the drop-down popup.
        /// </summary>
        private static ControlTemplate ComboTemplate()
        {
            ControlTemplate t = new ControlTemplate(typeof(ComboBox));
            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));
            FrameworkElementFactory box = new FrameworkElementFactory(typeof(Border), "bd");
            box.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            box.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            box.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            box.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            grid.AppendChild(box);
            ControlTemplate toggleTemplate = new ControlTemplate(typeof(ToggleButton));
            FrameworkElementFactory toggleBg = new FrameworkElementFactory(typeof(Border));
            toggleBg.SetValue(Border.BackgroundProperty, UiKit.BrTransparent);
            toggleTemplate.VisualTree = toggleBg;
            // The toggle covers the whole box and its IsChecked is two-way bound to
            // IsDropDownOpen, so a press anywhere opens or closes the list. It is not focusable,
            // so keyboard focus stays on the ComboBox.
            FrameworkElementFactory toggle = new FrameworkElementFactory(typeof(ToggleButton), "toggle");
            toggle.SetValue(Control.TemplateProperty, toggleTemplate);
            toggle.SetValue(UIElement.FocusableProperty, false);
            toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
            toggle.SetValue(Control.BackgroundProperty, UiKit.BrTransparent);
            toggle.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            System.Windows.Data.Binding isOpen = new System.Windows.Data.Binding("IsDropDownOpen");
            isOpen.RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent);
            isOpen.Mode = System.Windows.Data.BindingMode.TwoWay;
            toggle.SetValue(ToggleButton.IsCheckedProperty, isOpen);
            grid.AppendChild(toggle);
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter), "content");
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
            content.SetValue(FrameworkElement.MarginProperty, new Thickness(14, 0, 34, 0));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The presenter and chevron ignore hit testing, so clicks on them fall through to the
            // toggle underneath.
            content.SetValue(UIElement.IsHitTestVisibleProperty, false);
            grid.AppendChild(content);
            FrameworkElementFactory chevron = new FrameworkElementFactory(typeof(TextBlock), "chev");
            chevron.SetValue(TextBlock.TextProperty, "▾");
            chevron.SetValue(TextBlock.FontSizeProperty, 12.0);
            chevron.SetValue(TextBlock.ForegroundProperty, UiKit.BrTextMuted);
            chevron.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            chevron.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            chevron.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 14, 0));
            chevron.SetValue(UIElement.IsHitTestVisibleProperty, false);
            grid.AppendChild(chevron);
            // ComboBox looks up its popup by the name PART_Popup. The popup width is bound to the
            // box's ActualWidth so the list lines up under it.
            FrameworkElementFactory popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
            popup.SetValue(Popup.AllowsTransparencyProperty, true);
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetValue(Popup.PopupAnimationProperty, PopupAnimation.Slide);
            popup.SetValue(FrameworkElement.WidthProperty, new TemplateBindingExtension(FrameworkElement.ActualWidthProperty));
            popup.SetValue(Popup.IsOpenProperty, new TemplateBindingExtension(ComboBox.IsDropDownOpenProperty));
            FrameworkElementFactory dropBox = new FrameworkElementFactory(typeof(Border));
            dropBox.SetValue(Border.BackgroundProperty, UiKit.BrCard);
            dropBox.SetValue(Border.BorderBrushProperty, UiKit.BrBorder);
            dropBox.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            dropBox.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            dropBox.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
            dropBox.SetValue(Border.PaddingProperty, new Thickness(6));
            dropBox.SetValue(UIElement.EffectProperty, UiKit.SoftShadow());
            // ItemsPresenter hosts the generated ComboBoxItems, which take their look from
            // ComboItemStyle.
            FrameworkElementFactory items = new FrameworkElementFactory(typeof(ItemsPresenter));
            dropBox.AppendChild(items);
            popup.AppendChild(dropBox);
            grid.AppendChild(popup);
            t.VisualTree = grid;
            return t;
        }

        /// <summary>
        /// Gives each drop-down row a rounded border whose background and padding are
        /// template-bound. A hover trigger aimed at the "ibd" border paints the light accent color.
        /// </summary>
        private static Style ComboItemStyle()
        {
            Style style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 13.5));
            style.Setters.Add(new Setter(Control.ForegroundProperty, UiKit.BrText));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 0, 12, 0)));
            style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 32.0));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            ControlTemplate temp = new ControlTemplate(typeof(ComboBoxItem));
            FrameworkElementFactory row = new FrameworkElementFactory(typeof(Border), "ibd");
            row.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            row.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            row.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(ContentPresenter));
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            row.AppendChild(text);
            temp.VisualTree = row;
            Trigger hover = new Trigger();
            hover.Property = UIElement.IsMouseOverProperty;
            hover.Value = true;
            hover.Setters.Add(new Setter(Control.BackgroundProperty, UiKit.BrAccentLight, "ibd"));
            temp.Triggers.Add(hover);
            style.Setters.Add(new Setter(Control.TemplateProperty, temp));
            return style;
        }
    }
}
