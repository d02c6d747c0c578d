/*
 * Builds a borderless dialog in code and steers the reset flow with three flags: sending while a
 * code request is out, busy while the reset request is out, and done after success. Both portal
 * calls run on the thread pool and return their PortalReply through Dispatcher.BeginInvoke to
 * AfterSend or AfterReset, which update the flags, the hint line and the countdown. Refresh works
 * out every button's enabled state and caption from those flags, the countdown and the QQ box, so
 * it is called after each change. A one-second timer runs the resend wait, and Succeeded and
 * Message hold the outcome when the dialog closes.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace McRoomLauncher
{
    /// 忘记密码：QQ 收验证码 → 填 6 位码 + 新密码两遍 → 重置。
    ///
    /// 成功后不发令牌，登录窗切到密码登录让用户用新密码重新登录。
    public class ResetPasswordWindow : Window
    {
        private readonly TextBox boxQq;
        private readonly TextBox boxCode;
        private readonly PasswordBox boxNew;
        private readonly PasswordBox boxNew2;
        private readonly TextBlock hint;
        private readonly Button btnSend;
        private readonly Button btnSubmit;
        private readonly Button btnCancel;
        private readonly DispatcherTimer timer;

        /// <summary>
        /// Seconds left before another code may be requested: 60 after a successful send, or the
        /// server's retry wait after a 429; the timer lowers it to 0.
        /// </summary>
        private int countdown;
        private bool sending;
        private bool busy;
        private bool done;      // 已重置成功，正等着自动关

        /// <summary>
        /// Set true only by a successful reset; Dismiss sets it false.
        /// </summary>
        public bool Succeeded;
        public string Message = "";

        public ResetPasswordWindow(string presetQq)
        {
            Title = "重置密码 · MC 联机门户";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = UiKit.BrBackground;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            // Caption height 0 and zero borders remove the system frame, so window dragging is
            // done by the title bar's mouse handler.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false,
            });

            // ---- 标题栏 ----
            var titleBar = new Grid { Height = 48, Background = UiKit.BrCard };
            titleBar.ColumnDefinitions.Add(new ColumnDefinition());
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel
            {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(18, 0, 0, 0),
            };
            var mark = UiKit.WhaleMark(20, UiKit.BrAccent, UiKit.BrWhite);
            mark.Margin = new Thickness(0, 0, 8, 0);
            left.Children.Add(mark);
            left.Children.Add(new TextBlock
            {
                Text = Title, FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = UiKit.BrText, VerticalAlignment = VerticalAlignment.Center,
            });
            Grid.SetColumn(left, 0);
            titleBar.Children.Add(left);
            var btnClose = UiKit.CaptionButton("✕", UiKit.BrErrorLight, UiKit.BrErrorDeep);
            btnClose.VerticalAlignment = VerticalAlignment.Center;
            btnClose.Margin = new Thickness(0, 0, 10, 0);
            AutomationProperties.SetAutomationId(btnClose, "reset-close");
            btnClose.Click += (s, e) => Dismiss();
            Grid.SetColumn(btnClose, 1);
            titleBar.Children.Add(btnClose);
            titleBar.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // DragMove throws if the left button is no longer pressed when it runs, hence
                    // the try.
                    try { DragMove(); } catch { }
                }
            };

            // ---- 内容 ----
            var content = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };
            content.Children.Add(UiKit.Muted("用 QQ 收验证码，验证通过后设置新密码。"));

            content.Children.Add(Label("QQ 号", 16));
            boxQq = UiKit.Input(false);
            boxQq.MaxLength = 12;
            AutomationProperties.SetAutomationId(boxQq, "reset-qq");
            // Each edit is filtered to at most 12 digits, then Refresh re-checks whether sending
            // is allowed (it needs at least 4 characters).
            boxQq.TextChanged += delegate { Sanitize(boxQq, 12); Refresh(); };
            content.Children.Add(boxQq);

            var codeRow = new Grid { Margin = new Thickness(0, 14, 0, 6) };
            codeRow.ColumnDefinitions.Add(new ColumnDefinition());
            codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var codeLabel = UiKit.FieldLabel("验证码");
            codeLabel.VerticalAlignment = VerticalAlignment.Center;
            codeRow.Children.Add(codeLabel);
            btnSend = UiKit.SmallButton("发送验证码");
            AutomationProperties.SetAutomationId(btnSend, "reset-send");
            btnSend.Click += delegate { SendCode(); };
            Grid.SetColumn(btnSend, 1);
            codeRow.Children.Add(btnSend);
            content.Children.Add(codeRow);
            boxCode = UiKit.Input(false);
            boxCode.MaxLength = 6;
            AutomationProperties.SetAutomationId(boxCode, "reset-code");
            // No Refresh here, because no button state depends on the code box.
            boxCode.TextChanged += delegate { Sanitize(boxCode, 6); };
            content.Children.Add(boxCode);

            content.Children.Add(Label("新密码", 14));
            boxNew = UiKit.Pw(false);
            AutomationProperties.SetAutomationId(boxNew, "reset-new");
            content.Children.Add(boxNew);
            content.Children.Add(Label("再输一遍", 14));
            boxNew2 = UiKit.Pw(false);
            AutomationProperties.SetAutomationId(boxNew2, "reset-new2");
            content.Children.Add(boxNew2);

            hint = new TextBlock
            {
                FontSize = 12, Foreground = UiKit.BrTextSecondary, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0), MinHeight = 34,
            };
            AutomationProperties.SetAutomationId(hint, "reset-hint");
            content.Children.Add(hint);

            var buttons = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnCancel = UiKit.SecondaryButton("取消");
            AutomationProperties.SetAutomationId(btnCancel, "reset-cancel");
            btnCancel.Margin = new Thickness(0, 0, 10, 0);
            btnCancel.Click += (s, e) => Dismiss();
            Grid.SetColumn(btnCancel, 1);
            buttons.Children.Add(btnCancel);
            btnSubmit = UiKit.PrimaryButton("重置密码");
            AutomationProperties.SetAutomationId(btnSubmit, "reset-submit");
            btnSubmit.Click += (s, e) => Submit();
            Grid.SetColumn(btnSubmit, 2);
            buttons.Children.Add(btnSubmit);
            content.Children.Add(buttons);

            var root = new StackPanel();
            root.Children.Add(titleBar);
            root.Children.Add(content);
            Content = root;

            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick lowers the countdown by one and refreshes the send caption, e.g. 60
            // becomes "59 秒后重发"; at 0 the timer stops and the normal caption returns.
            timer.Tick += delegate
            {
                if (countdown > 0) countdown--;
                if (countdown <= 0) timer.Stop();
                Refresh();
            };
            // Assigning Text raises TextChanged, so the preset also passes through Sanitize and
            // Refresh.
            if (presetQq != null) boxQq.Text = presetQq.Trim();
            Refresh();

            Loaded += delegate
            {
                // A QQ box that already holds 4 or more characters is taken as filled, so focus
                // goes straight to the code box.
                if (boxQq.Text.Length >= 4) boxCode.Focus();
                else { boxQq.Focus(); boxQq.CaretIndex = boxQq.Text.Length; }
            };
            // Esc 取消；任一输入框里回车 = 提交
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; Dismiss(); }
                else if (e.Key == Key.Return && !(e.OriginalSource is Button)) { e.Handled = true; Submit(); }
            };
            Closing += delegate
            {
                // On any close the countdown timer stops and both password boxes are emptied.
                timer.Stop();
                boxNew.Clear();
                boxNew2.Clear();
            };
        }

        private static TextBlock Label(string text, double top)
        {
            var l = UiKit.FieldLabel(text);
            l.HorizontalAlignment = HorizontalAlignment.Left;
            // top is the gap above the label; the gap below is always 6.
            l.Margin = new Thickness(0, top, 0, 6);
            return l;
        }

        // 只留 ASCII 数字，最多 max 位（同登录窗）
        private static void Sanitize(TextBox box, int max)
        {
            var t = box.Text ?? "";
            var sb = new StringBuilder();
            // Keeps digits in order until max is reached, e.g. "12a34 5" with max 6 becomes
            // "12345".
            for (int i = 0; i < t.Length && sb.Length < max; i++) if (t[i] >= '0' && t[i] <= '9') sb.Append(t[i]);
            string v = sb.ToString();
            // Text is written back only when it changed, because the write raises TextChanged
            // again; the second pass finds nothing to remove and stops.
            if (v != t) { box.Text = v; box.CaretIndex = v.Length; }
        }

        private void Info(string text, bool bad)
        {
            hint.Text = text ?? "";
            // bad picks the error brush, otherwise the secondary text brush.
            hint.Foreground = bad ? UiKit.BrErrorDeep : UiKit.BrTextSecondary;
        }

        private void Refresh()
        {
            // Sending needs no request in flight, no success yet, a finished countdown and at
            // least 4 QQ characters.
            btnSend.IsEnabled = !sending && !busy && !done && countdown <= 0 && boxQq.Text.Trim().Length >= 4;
            btnSend.Content = sending ? "发送中…" : (countdown > 0 ? countdown + " 秒后重发" : "发送验证码");
            btnSubmit.IsEnabled = !busy && !done;
            btnSubmit.Content = busy ? "正在重置…" : "重置密码";
            // Cancel is locked in the same states in which Dismiss ignores calls.
            btnCancel.IsEnabled = !busy && !done;
        }

        private void Dismiss()
        {
            // 请求还没回来、或已成功正要自动关时不响应
            if (busy || done) return;
            Succeeded = false;
            // Setting DialogResult throws on a window not shown with ShowDialog, so it and Close
            // are each wrapped.
            try { DialogResult = false; } catch { }
            try { Close(); } catch { }
        }

        private void SendCode()
        {
            if (sending || busy || done) return;
            string qq = boxQq.Text.Trim();
            if (qq.Length < 4) { Info("先填 QQ 号（4–12 位数字）", true); boxQq.Focus(); return; }
            sending = true;
            Info("正在向门户要验证码…", false);
            Refresh();
            // The request runs off the UI thread; sending, already set, keeps a second click from
            // starting another request until AfterSend clears it.
            ThreadPool.QueueUserWorkItem(delegate
            {
                PortalReply r = PortalClient.AuthCode(qq);
                Dispatcher.BeginInvoke(new Action(delegate { AfterSend(r); }));
            });
        }

        private void AfterSend(PortalReply r)
        {
            sending = false;
            if (r.Ok)
            {
                // ttlSec is only used in the hint text, with 300 when the reply lacks it.
                int ttl = MiniJson.Int(r.Body, "ttlSec", 300);
                string sentTo = MiniJson.Str(r.Body, "sentTo");
                string devCode = MiniJson.Str(r.Body, "devCode");
                // The 60-second resend lock starts after any successful send.
                countdown = 60; timer.Start();
                // A six-character devCode in the reply is typed into the code box for the user,
                // and focus moves on to the new password.
                if (devCode.Length == 6)
                {
                    boxCode.Text = devCode;
                    Info("已发送至 " + (sentTo.Length > 0 ? sentTo : "邮箱") + "；开发模式已自动填入验证码（服务端 mail.mode=log）", false);
                    boxNew.Focus();
                }
                else
                {
                    Info("已发送至 " + (sentTo.Length > 0 ? sentTo : "邮箱") + "，" + ttl + " 秒内有效", false);
                    boxCode.Focus();
                }
            }
            else if (r.Is429)
            {
                // On 429 the wait is the server's retry time, or 60 s when none is given, and the
                // send button stays locked until it runs out.
                countdown = r.RetryAfterSec > 0 ? r.RetryAfterSec : 60; timer.Start();
                Info(r.Error, true);
            }
            else Info(r.Error, true);
            Refresh();
        }

        private void Submit()
        {
            if (busy || done) return;
            string qq = boxQq.Text.Trim();
            string code = boxCode.Text.Trim();
            string pw = boxNew.Password;
            // 按字段顺序检查，只提示并聚焦第一个不对的
            if (qq.Length < 4) { Info("先填 QQ 号（4–12 位数字）", true); boxQq.Focus(); return; }
            // Exactly 6 characters; Sanitize has already limited the box to digits.
            if (code.Length != 6) { Info("验证码是 6 位数字", true); boxCode.Focus(); return; }
            if (pw.Length == 0) { Info("新密码不能是空的", true); boxNew.Focus(); return; }
            // The confirmation box is selected so the next keystrokes replace it.
            if (pw != boxNew2.Password) { Info("两次输入的密码不一样", true); boxNew2.Focus(); boxNew2.SelectAll(); return; }

            busy = true;
            Info("正在重置…", false);
            Refresh();
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The worker uses pw as it was read on the UI thread, captured by the closure.
                PortalReply r = PortalClient.AuthPasswordReset(qq, code, pw);
                // 用完立刻丢掉暂存的密码
                pw = null;
                Dispatcher.BeginInvoke(new Action(delegate { AfterReset(r); }));
            });
        }

        private void AfterReset(PortalReply r)
        {
            // busy is cleared and the buttons refreshed before branching, so every failure path
            // leaves the form usable again.
            busy = false;
            Refresh();
            if (r.Ok)
            {
                Succeeded = true;
                // done blocks Dismiss, SendCode and Submit and disables all buttons until the
                // delayed close.
                done = true;
                Message = MiniJson.Str(r.Body, "message");
                if (Message.Length == 0) Message = "密码已重置，请用新密码登录。";
                // The code and both passwords are cleared right away rather than only in Closing.
                boxCode.Text = "";
                boxNew.Clear();
                boxNew2.Clear();
                Info(Message, false);
                // Replaces the secondary colour Info just set with the success colour.
                hint.Foreground = UiKit.BrSuccessDeep;
                // 成功提示停留 900 ms 再关，期间按钮都不可用
                Refresh();
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                t.Tick += delegate
                {
                    t.Stop();
                    // DialogResult true reports success to a ShowDialog caller; the try covers a
                    // window not shown as a dialog.
                    try { DialogResult = true; } catch { }
                    try { Close(); } catch { }
                };
                t.Start();
                return;
            }
            if (r.Is429)
            {
                // A rate-limited reset also starts the countdown, which locks the send button.
                countdown = r.RetryAfterSec > 0 ? r.RetryAfterSec : 60; timer.Start();
                Info(Merge("操作太频繁了，稍后再试", r.Error), true);
                Refresh();
                return;
            }
            Info(r.Error, true);
            // An error code that contains "CODE" moves focus to the code box with its text
            // selected for retyping.
            if (r.Code.IndexOf("CODE", StringComparison.Ordinal) >= 0) { boxCode.Focus(); boxCode.SelectAll(); }
        }

        /// <summary>服务端的话有新内容才附上（同设置密码窗）。</summary>
        private static string Merge(string human, string server)
        {
            // For example, Merge("操作太频繁了，稍后再试", "slow down") appends the server text in
            // parentheses; an empty, null or identical server text gives human alone.
            if (server == null || server.Length == 0) return human;
            if (server == human) return human;
            return human + "（服务端：" + server + "）";
        }
    }
}
