/*
 * Shows a borderless modal dialog that signs a user in to the portal with a QQ number and either
 * an emailed six-digit code or a password. The constructor builds the whole control tree in code
 * and wires its events. Text changes, mode switches, timer ticks and server replies all end in
 * RefreshButtons, which recomputes the buttons from the sending, loggingIn, countdown and pwMode
 * flags. Requests run on the thread pool, and their replies come back through the Dispatcher to
 * AfterSend or AfterLogin. A successful login fills Token, User, HasPassword and SavedPassword,
 * sets DialogResult to true and closes the window.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace McRoomLauncher
{
    /// <summary>
    /// 登录窗：
    ///   头 = 标题 + 关闭 ✕（→ Cancel）；
    ///   两种登录方式：「先填 QQ → 发送验证码 → 填 6 位码 → 登录」或「QQ + 密码 → 登录」；
    ///   发送后 60 秒倒计时禁用重发，失败给出报错，成功后 DialogResult=true 并携带 Token 给启动器。
    /// 另有「忘记密码」直达重置窗。
    /// </summary>
    public class LoginWindow : Window
    {
        /// <summary>
        /// Both boxes accept digits only, because Sanitize strips everything else and caps them at
        /// 12 and 6 characters on every change.
        /// </summary>
        readonly TextBox boxQq, boxCode;
        readonly Button btnSend, btnLogin, btnRetry;
        readonly TextBlock hint;
        /// <summary>
        /// Ticks once a second while countdown is positive. It serves both the 60-second resend
        /// cooldown and any wait requested by a 429 reply.
        /// </summary>
        readonly DispatcherTimer timer;
        readonly TextBlock desc;
        readonly Button tabCode, tabPw;
        readonly StackPanel pageCode, pagePw;
        /// <summary>
        /// boxPassword and boxPlain hold the same password. Only one is visible at a time, and
        /// SyncPlain copies the value between them whenever showingPlain changes.
        /// </summary>
        readonly PasswordBox boxPassword;
        readonly TextBox boxPlain;
        readonly Button btnEye;
        readonly CheckBox chkAuto;
        /// <summary>
        /// Seconds left before another code can be sent, or, in password mode, before another login
        /// attempt. Zero means there is no wait. AfterSend and the 429 branch of AfterLogin set it,
        /// and each timer tick counts it down.
        /// </summary>
        int countdown = 0;
        /// <summary>
        /// Each is true while its request is in flight. RefreshButtons disables the buttons while
        /// either is set, and DoLogin also returns early on loggingIn so a second Enter cannot
        /// start a second request.
        /// </summary>
        bool sending, loggingIn;
        bool pwMode;      // 当前是密码登录模式
        bool showingPlain;
        int lastAction;   // 0=发验证码  1=登录
        /// <summary>
        /// These are results read by the caller after the dialog closes. Only AfterLogin sets them,
        /// on a successful reply, except ViaPassword, which DoLogin sets when a login starts.
        /// </summary>
        public PortalUser User;
        public string Token = "";
        public bool Succeeded;
        public bool HasPassword;
        public string SavedPassword = "";   // 勾选「记住」且用密码登录时，供启动器做 DPAPI 持久化
        public bool ViaPassword;
        /// <summary>
        /// Holds the password while a login is in flight, and only when the remember box was
        /// ticked. It moves to SavedPassword only on success; otherwise ClearSecrets empties it.
        /// </summary>
        string pendingPw = "";

        /// <param name="autoLoginPreset">为 true 时预先勾选「记住账号密码，下次自动登录」。</param>
        public LoginWindow(string presetQq) : this(presetQq, false) { }
        public LoginWindow(string presetQq, bool autoLoginPreset)
        {
            Title = "登录 · MC 联机门户";
            Width = 460; Height = 492; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = UiKit.BrBackground;
            SnapsToDevicePixels = true; UseLayoutRounding = true;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            // A zero caption height and zero borders remove the system frame. The custom bar below
            // supplies dragging and the close button.
            var wchr = new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false };
            WindowChrome.SetWindowChrome(this, wchr);

            var bar = new Grid { Height = 48, Background = UiKit.BrCard };
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var brand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
            var wmark = UiKit.WhaleMark(20, UiKit.BrAccent, UiKit.BrWhite); wmark.Margin = new Thickness(0, 0, 8, 0);
            brand.Children.Add(wmark);
            brand.Children.Add(new TextBlock { Text = "登录 · MC 联机门户", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = UiKit.BrText, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(brand, 0); bar.Children.Add(brand);
            var close = UiKit.CaptionButton("✕", UiKit.BrErrorLight, UiKit.BrErrorDeep);
            close.VerticalAlignment = VerticalAlignment.Center; close.Margin = new Thickness(0, 0, 10, 0);
            AutomationProperties.SetAutomationId(close, "login-close");
            close.Click += delegate { Cancel(); };
            Grid.SetColumn(close, 1); bar.Children.Add(close);
            bar.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
            { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) { try { DragMove(); } catch { } } };

            var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };

            // —— 登录方式切换：验证码 / 密码（样式沿用唯一主色，当前项用主色描边高亮）——
            var tabs = new StackPanel { Orientation = Orientation.Horizontal };
            tabCode = UiKit.SecondaryButton("验证码登录");
            AutomationProperties.SetAutomationId(tabCode, "login-tab-code");
            tabCode.Click += delegate { SwitchMode(false); };
            tabs.Children.Add(tabCode);
            tabPw = UiKit.SecondaryButton("密码登录");
            AutomationProperties.SetAutomationId(tabPw, "login-tab-pw");
            tabPw.Margin = new Thickness(8, 0, 0, 0);
            tabPw.Click += delegate { SwitchMode(true); };
            tabs.Children.Add(tabPw);
            panel.Children.Add(tabs);

            desc = new TextBlock();
            desc.FontSize = 12; desc.Foreground = UiKit.BrTextSecondary; desc.TextWrapping = TextWrapping.Wrap;
            desc.Margin = new Thickness(0, 12, 0, 0);
            AutomationProperties.SetAutomationId(desc, "login-desc");
            panel.Children.Add(desc);

            var qqLabel = UiKit.FieldLabel("QQ 号"); qqLabel.HorizontalAlignment = HorizontalAlignment.Left;
            qqLabel.Margin = new Thickness(0, 14, 0, 6);
            panel.Children.Add(qqLabel);
            // MaxLength and Sanitize both cap the QQ box at 12 digits.
            boxQq = UiKit.Input(false); boxQq.MaxLength = 12;
            AutomationProperties.SetAutomationId(boxQq, "login-qq");
            // When Sanitize rewrites Text, TextChanged fires again. The second pass finds nothing
            // to strip, so the rewriting stops there.
            boxQq.TextChanged += delegate { Sanitize(boxQq, 12); RefreshButtons(); };
            panel.Children.Add(boxQq);

            // —— 验证码页 ——
            pageCode = new StackPanel();
            var codeRow = new Grid(); codeRow.Margin = new Thickness(0, 14, 0, 6);
            codeRow.ColumnDefinitions.Add(new ColumnDefinition());
            codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var codeLabel = UiKit.FieldLabel("验证码"); codeLabel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(codeLabel, 0); codeRow.Children.Add(codeLabel);
            btnSend = UiKit.SmallButton("发送验证码");
            AutomationProperties.SetAutomationId(btnSend, "login-send");
            btnSend.Click += delegate { SendCode(); };
            Grid.SetColumn(btnSend, 1); codeRow.Children.Add(btnSend);
            pageCode.Children.Add(codeRow);
            boxCode = UiKit.Input(false); boxCode.MaxLength = 6;
            AutomationProperties.SetAutomationId(boxCode, "login-code");
            boxCode.TextChanged += delegate { Sanitize(boxCode, 6); RefreshButtons(); };
            pageCode.Children.Add(boxCode);
            // 「忘记密码」入口
            var forgot = UiKit.GhostButton("忘记密码？", UiKit.BrHoverSoft, UiKit.BrAccent);
            AutomationProperties.SetAutomationId(forgot, "login-forgot");
            forgot.HorizontalAlignment = HorizontalAlignment.Left;
            forgot.Margin = new Thickness(-10, 6, 0, 0);
            forgot.Click += delegate { OpenForgot(); };
            pageCode.Children.Add(forgot);
            panel.Children.Add(pageCode);

            // —— 密码页 ——
            pagePw = new StackPanel();
            var pwLabel = UiKit.FieldLabel("密码"); pwLabel.HorizontalAlignment = HorizontalAlignment.Left;
            pwLabel.Margin = new Thickness(0, 14, 0, 6);
            pagePw.Children.Add(pwLabel);
            var pwRow = new Grid();
            pwRow.ColumnDefinitions.Add(new ColumnDefinition());
            pwRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            boxPassword = UiKit.Pw(false);
            AutomationProperties.SetAutomationId(boxPassword, "login-password");
            boxPassword.PasswordChanged += delegate { RefreshButtons(); };
            boxPassword.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Return) DoLogin(); };
            Grid.SetColumn(boxPassword, 0); pwRow.Children.Add(boxPassword);
            boxPlain = UiKit.Input(false);
            boxPlain.MaxLength = 64;
            boxPlain.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(boxPlain, "login-password-plain");
            boxPlain.TextChanged += delegate { RefreshButtons(); };
            boxPlain.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Return) DoLogin(); };
            Grid.SetColumn(boxPlain, 0); pwRow.Children.Add(boxPlain);
            btnEye = UiKit.SmallButton("显示");
            AutomationProperties.SetAutomationId(btnEye, "login-eye");
            btnEye.MinWidth = 64; btnEye.Margin = new Thickness(8, 0, 0, 0);
            btnEye.Click += delegate { ToggleEye(); };
            Grid.SetColumn(btnEye, 1); pwRow.Children.Add(btnEye);
            pagePw.Children.Add(pwRow);
            // 在「密码登录」页保留链接入口（确保该路径可达性不受影响）
            var forgotPw = UiKit.SecondaryButton("忘记密码？");
            AutomationProperties.SetAutomationId(forgotPw, "login-forgot-pw");
            forgotPw.Foreground = UiKit.BrAccent; forgotPw.BorderBrush = UiKit.BrAccentLight;
            forgotPw.HorizontalAlignment = HorizontalAlignment.Left;
            forgotPw.Margin = new Thickness(0, 10, 0, 0);
            forgotPw.Click += delegate { OpenForgot(); };
            pagePw.Children.Add(forgotPw);
            chkAuto = UiKit.CheckBox("记住账号密码，下次自动登录");
            // Pre-ticking the box only matters in password mode, because SwitchMode hides it in
            // code mode and DoLogin reads it only for password logins.
            chkAuto.IsChecked = autoLoginPreset;
            chkAuto.Margin = new Thickness(0, 10, 0, 0);
            chkAuto.ToolTip = "密码用 Windows 用户级加密（DPAPI）存在这台电脑上，只有当前 Windows 账户能解开；换电脑或换 Windows 账户后会自动失效，届时重新登录即可。想取消就去「连接」页取消勾选，或退出登录。";
            AutomationProperties.SetAutomationId(chkAuto, "login-remember");
            pagePw.Children.Add(chkAuto);
            panel.Children.Add(pagePw);

            hint = new TextBlock { FontSize = 12, Foreground = UiKit.BrTextSecondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), MinHeight = 34 };
            AutomationProperties.SetAutomationId(hint, "login-hint");
            panel.Children.Add(hint);

            var btnRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            btnRow.ColumnDefinitions.Add(new ColumnDefinition());
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnLogin = UiKit.PrimaryButton("登录");
            AutomationProperties.SetAutomationId(btnLogin, "login-submit");
            btnLogin.Click += delegate { DoLogin(); };
            Grid.SetColumn(btnLogin, 0); btnRow.Children.Add(btnLogin);
            btnRetry = UiKit.SecondaryButton("重试");
            AutomationProperties.SetAutomationId(btnRetry, "login-retry");
            btnRetry.Margin = new Thickness(10, 0, 0, 0);
            btnRetry.Visibility = Visibility.Collapsed;
            // The retry button replays whichever action last failed with a network error, as
            // recorded in lastAction by ShowRetry.
            btnRetry.Click += delegate { HideRetry(); if (lastAction == 0) SendCode(); else DoLogin(); };
            Grid.SetColumn(btnRetry, 1); btnRow.Children.Add(btnRetry);
            panel.Children.Add(btnRow);

            var root = new StackPanel();
            root.Children.Add(bar);
            root.Children.Add(panel);
            Content = root;

            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // For example, after a fresh send countdown is 60. Each tick lowers it by one, and on
            // the tick that reaches 0 the timer stops. RefreshButtons then re-enables sending and
            // rewrites both button labels.
            timer.Tick += delegate
            {
                if (countdown > 0) countdown--;
                if (countdown <= 0) { timer.Stop(); btnSend.Content = "发送验证码"; }
                else btnSend.Content = countdown + " 秒后重发";
                RefreshButtons();
            };
            // Assigning Text here runs the TextChanged handler, so a preset with non-digits is
            // sanitized as well.
            if (presetQq != null && presetQq.Trim().Length > 0) boxQq.Text = presetQq.Trim();
            // The window always opens in code mode. That also hides the remember box and sets the
            // description text.
            SwitchMode(false);
            RefreshButtons();
            Loaded += delegate { FocusFirst(); };
            // Closing runs on every path out of the window, including Cancel and a successful
            // login, so password text never outlives the dialog.
            Closing += delegate { ClearSecrets(); };
        }

        /// <summary>首个焦点：验证码模式→QQ；密码模式→密码框（或明文框）。</summary>
        void FocusFirst()
        {
            // CaretIndex is moved to the end so that a preset QQ number can be extended rather
            // than typed over.
            if (pwMode) FocusPw();
            else { boxQq.Focus(); boxQq.CaretIndex = boxQq.Text.Length; }
        }

        /// <summary>切换验证码 / 密码登录：换页 · 重设说明文字与按钮 · 当前项高亮。</summary>
        void SwitchMode(bool passwordMode)
        {
            // Forcing showingPlain to false means a newly shown password page always starts
            // masked.
            pwMode = passwordMode;
            showingPlain = false;
            pageCode.Visibility = pwMode ? Visibility.Collapsed : Visibility.Visible;
            pagePw.Visibility = pwMode ? Visibility.Visible : Visibility.Collapsed;
            if (chkAuto != null) chkAuto.Visibility = pwMode ? Visibility.Visible : Visibility.Collapsed;
            desc.Text = pwMode
                ? "第一次用？先用验证码登录，登录后设置密码。"
                : "用 QQ 号接收邮箱验证码登录；登录后才能看到自己的房间。";
            ApplyTabLook(tabCode, !pwMode);
            ApplyTabLook(tabPw, pwMode);
            btnEye.Content = "显示";
            // With showingPlain just reset to false, this copies the plain box back into the
            // PasswordBox if the plain box was showing. Typed text therefore survives switching
            // modes whichever box it was typed in.
            SyncPlain();
            RefreshButtons();
        }
        /// <summary>
        /// The active tab gets the accent background, text and border plus semibold weight; the
        /// inactive tab gets the card and border brushes.
        /// </summary>
        static void ApplyTabLook(Button b, bool active)
        {
            b.Background = active ? UiKit.BrAccentLight : UiKit.BrCard;
            b.Foreground = active ? UiKit.BrAccent : UiKit.BrText;
            b.BorderBrush = active ? UiKit.BrAccent : UiKit.BrBorder;
            b.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }
        /// <summary>
        /// Reads from whichever password control is current, so callers never need to know which
        /// box is visible.
        /// </summary>
        string PwText() { return showingPlain ? boxPlain.Text : boxPassword.Password; }
        void FocusPw() { if (showingPlain) { boxPlain.Focus(); boxPlain.CaretIndex = boxPlain.Text.Length; } else boxPassword.Focus(); }
        /// <summary>
        /// Flips between masked and plain text, relabels the button, moves the value across with
        /// SyncPlain and returns focus to the visible box.
        /// </summary>
        void ToggleEye() { showingPlain = !showingPlain; btnEye.Content = showingPlain ? "隐藏" : "显示"; SyncPlain(); FocusPw(); }
        /// <summary>把当前值同步到「正显示」的那个控件上，切换前不把内容丢掉。</summary>
        void SyncPlain()
        {
            if (showingPlain)
            {
                // Copies the masked value into the plain box before showing it, so revealing the
                // password keeps what was typed.
                boxPlain.Text = boxPassword.Password;
                boxPlain.Visibility = Visibility.Visible;
                boxPassword.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Copying in both directions keeps the two password controls equal at every
                // toggle, so PwText returns the same value whichever one is visible. Only a shown
                // plain box holds the current text; a hidden one is stale.
                if (boxPlain.Visibility == Visibility.Visible) boxPassword.Password = boxPlain.Text;
                boxPlain.Visibility = Visibility.Collapsed;
                boxPassword.Visibility = Visibility.Visible;
            }
        }
        /// <summary>登录窗密码内存只短存，关闭/取消时清。</summary>
        void ClearSecrets() { boxPassword.Clear(); boxPlain.Text = ""; pendingPw = ""; }
        /// <summary>打开「忘记密码」窗，QQ 号经构造参数带入；重置成功后切到密码登录。</summary>
        void OpenForgot()
        {
            // The trimmed QQ number is passed in so the reset window can start with it already
            // filled.
            var w = new ResetPasswordWindow(boxQq.Text.Trim());
            w.Owner = this;
            // An exception from ShowDialog is swallowed, and w.Succeeded decides what happens
            // next.
            try { w.ShowDialog(); } catch { }
            if (w.Succeeded)
            {
                SwitchMode(true);
                Info(w.Message.Length > 0 ? w.Message : "密码已重置，请用新密码登录。", false);
                // Clearing after the mode switch empties any old password, so the user types the
                // new one.
                ClearSecrets();
                FocusPw();
            }
        }

        /// <summary>Esc=取消 · Enter=登录（验证码模式下未填码时改为发送验证码）。</summary>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Handled at the window level before any control sees the key. For Return, a login
            // runs if it is possible. Otherwise, in code mode with an empty code and sending
            // allowed, a code is sent instead. For example, with a valid QQ and an empty code box,
            // the login button is disabled, so Enter requests a code.
            if (e.Key == System.Windows.Input.Key.Escape) { Cancel(); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Return)
            {
                if (btnLogin.IsEnabled) DoLogin();
                else if (!pwMode && btnSend.IsEnabled && boxCode.Text.Trim().Length == 0) SendCode();
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Setting DialogResult throws when the window was not opened with ShowDialog. The catch
        /// lets Close still run in that case.
        /// </summary>
        void Cancel() { Succeeded = false; ClearSecrets(); try { DialogResult = false; } catch { } Close(); }

        /// <summary>
        /// Keeps digits in their order, up to max. For example, "12a3 45" with max 6 becomes
        /// "12345", and "12345678" with max 6 becomes "123456". The box is written only when the
        /// value changed, with the caret moved to the end.
        /// </summary>
        static void Sanitize(TextBox box, int max)
        {
            var t = box.Text ?? ""; var sb = new StringBuilder();
            for (int i = 0; i < t.Length && sb.Length < max; i++) if (t[i] >= '0' && t[i] <= '9') sb.Append(t[i]);
            string v = sb.ToString();
            if (v != t) { box.Text = v; box.CaretIndex = v.Length; }
        }

        void RefreshButtons()
        {
            // A QQ number needs at least 4 digits. Sanitize already limits it to 12.
            bool qqOk = boxQq.Text.Trim().Length >= 4;
            bool codeOk = boxCode.Text.Trim().Length == 6;
            bool pwOk = PwText().Length > 0;
            // 发送按钮的可用状态不看登录方式
            btnSend.IsEnabled = !sending && !loggingIn && countdown <= 0 && qqOk;
            // In password mode countdown also blocks login, so a 429 from a password attempt
            // enforces the wait. In code mode only a complete 6-digit code is required, and
            // countdown affects only the send button.
            btnLogin.IsEnabled = !sending && !loggingIn && qqOk && (pwMode ? (pwOk && countdown <= 0) : codeOk);
            if (loggingIn) btnLogin.Content = "登录中…";
            else if (pwMode && countdown > 0) btnLogin.Content = countdown + " 秒后可再试";
            else btnLogin.Content = "登录";
            btnEye.IsEnabled = !loggingIn;
            btnSend.Content = sending ? "发送中…" : (countdown > 0 ? countdown + " 秒后重发" : "发送验证码");
        }
        /// <summary>
        /// Records which action the retry button will replay: 0 sends a code, 1 logs in.
        /// </summary>
        void ShowRetry(int action) { lastAction = action; btnRetry.Visibility = Visibility.Visible; }
        void HideRetry() { btnRetry.Visibility = Visibility.Collapsed; }
        void Info(string text, bool isError)
        {
            hint.Foreground = isError ? UiKit.BrError : UiKit.BrTextSecondary;
            hint.Text = text ?? "";
        }

        /// <summary>
        /// The QQ check is repeated here because Enter and the retry button can call this directly,
        /// not only the enabled send button.
        /// </summary>
        void SendCode()
        {
            string qq = boxQq.Text.Trim();
            if (qq.Length < 4) { Info("先填 QQ 号（4–12 位数字）", true); RefreshButtons(); return; }
            sending = true; HideRetry();
            Info("正在向门户要验证码…", false);
            RefreshButtons();
            // The portal call runs off the UI thread. AfterSend is marshalled back because it
            // touches controls.
            ThreadPool.QueueUserWorkItem(delegate
            {
                PortalReply r = PortalClient.AuthCode(qq);
                Dispatcher.BeginInvoke(new Action(delegate { AfterSend(r); }));
            });
        }
        /// <summary>
        /// A successful reply starts the fixed 60-second resend cooldown, whatever ttlSec says.
        /// ttlSec defaults to 300 and only appears in the hint text.
        /// </summary>
        void AfterSend(PortalReply r)
        {
            sending = false;
            if (r.Ok)
            {
                int ttl = MiniJson.Int(r.Body, "ttlSec", 300);
                string sentTo = MiniJson.Str(r.Body, "sentTo");
                string devCode = MiniJson.Str(r.Body, "devCode");
                countdown = 60; timer.Start();
                // A 6-character devCode in the reply goes straight into the code box, which runs
                // Sanitize and enables login.
                if (devCode.Length == 6)
                {
                    boxCode.Text = devCode;
                    Info("已发送至 " + (sentTo.Length > 0 ? sentTo : "邮箱") + "；开发模式已自动填入验证码（服务端 mail.mode=log）", false);
                }
                else
                {
                    Info("已发送至 " + (sentTo.Length > 0 ? sentTo : "邮箱") + "，" + ttl + " 秒内有效", false);
                }
            }
            else if (r.Is429)
            {
                // Uses the server's RetryAfterSec when it is positive and falls back to 60 seconds
                // otherwise.
                countdown = r.RetryAfterSec > 0 ? r.RetryAfterSec : 60; timer.Start();
                Info(r.Error, true);
            }
            else
            {
                Info(r.Error, true);
                // Only network failures offer a retry. Other errors just show the server's
                // message.
                if (r.NetworkFail) ShowRetry(0);
            }
            RefreshButtons();
        }
        void DoLogin()
        {
            if (loggingIn) return;
            string qq = boxQq.Text.Trim();
            if (qq.Length < 4) { Info("先填 QQ 号（4–12 位数字）", true); return; }
            if (pwMode)
            {
                string pw = PwText();
                if (pw.Length == 0) { Info("先填密码", true); FocusPw(); return; }
                // The password is kept for saving only when the remember box is ticked. An empty
                // value tells the caller there is nothing to store.
                pendingPw = (chkAuto != null && chkAuto.IsChecked == true) ? pw : "";
                ViaPassword = true; loggingIn = true; HideRetry();
                Info("正在登录…", false); RefreshButtons();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    PortalReply r = PortalClient.AuthPassword(qq, pw);
                    // The worker uses its own captured copy of the password, so later edits in the
                    // dialog do not change the request.
                    pw = null;
                    Dispatcher.BeginInvoke(new Action(delegate { AfterLogin(r); }));
                });
                return;
            }
            string code = boxCode.Text.Trim();
            if (code.Length != 6) { Info("验证码是 6 位数字", true); return; }
            // Resets pendingPw so that a code login never carries a password from an earlier
            // password attempt.
            ViaPassword = false; pendingPw = "";
            loggingIn = true; HideRetry();
            Info("正在登录…", false);
            RefreshButtons();
            ThreadPool.QueueUserWorkItem(delegate
            {
                PortalReply r = PortalClient.AuthLogin(qq, code);
                Dispatcher.BeginInvoke(new Action(delegate { AfterLogin(r); }));
            });
        }
        void AfterLogin(PortalReply r)
        {
            // loggingIn is reset before the result is checked, so the buttons come back even when
            // the reply is a failure.
            loggingIn = false;
            RefreshButtons();
            if (r.Ok)
            {
                string token = PortalParse.LoginToken(r.Body);
                // An Ok reply without a token counts as a failure. The window stays open with an
                // error and no retry button.
                if (token.Length == 0) { Info("门户没有返回登录令牌，请稍后再试", true); return; }
                Token = token;
                User = PortalParse.User(r.Body);
                // HasPassword is true if either the parsed user or a top-level hasPassword flag in
                // the body says so.
                HasPassword = User.HasPassword || MiniJson.Bool(r.Body, "hasPassword");
                Succeeded = true;
                // SavedPassword must be taken before ClearSecrets runs, because ClearSecrets
                // empties pendingPw.
                SavedPassword = pendingPw; pendingPw = "";
                ClearSecrets();
                try { DialogResult = true; } catch { }
                Close();
            }
            else
            {
                Info(r.Error, true);
                // A rate-limited login starts the same countdown as a send, which in password mode
                // disables login until the timer reaches zero.
                if (r.Is429) { countdown = r.RetryAfterSec > 0 ? r.RetryAfterSec : 60; timer.Start(); RefreshButtons(); }
                if (r.NetworkFail) ShowRetry(1);
            }
        }
    }
}
