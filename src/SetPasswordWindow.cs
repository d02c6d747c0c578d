/*
 * Builds a borderless WPF dialog that sets or changes the account password and reports the outcome
 * through public fields that the caller reads after it closes. The constructor builds the whole UI
 * in code: the old-password box appears only when changing a password. Enter in any box, or the
 * save button, runs Submit. Submit checks the input locally, then sends the request on a
 * thread-pool thread and marshals the reply back through Ui to AfterSave. The busy flag is shared
 * by Submit, Dismiss, Refresh and the Closing handler, and it keeps the window open and the
 * buttons locked until the reply arrives.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace McRoomLauncher
{
    /// 设置 / 修改登录密码。
    ///
    /// 输入框用 PasswordBox，模板换成完整的 PasswordBox 控件模板（PART_ContentHost 是 ScrollViewer）。
    /// 两次输入有一处不一致就不发请求。
    public class SetPasswordWindow : Window
    {
        /// <summary>
        /// Session token passed to PortalClient.AuthPasswordSet. A null argument becomes an empty
        /// string, so the request never receives null.
        /// </summary>
        private readonly string token;
        /// <summary>
        /// Chooses between changing (true) and setting (false) a password. It drives the title, the
        /// intro text, the old-password field, the cancel label and the success message.
        /// </summary>
        private readonly bool needOld;
        private readonly PasswordBox boxOld;
        private readonly PasswordBox boxNew;
        private readonly PasswordBox boxNew2;
        private readonly TextBlock hint;
        private readonly Button btnSave;
        private readonly Button btnCancel;

        /// <summary>
        /// True from a valid Submit until AfterSave runs. While it is set, Submit and Dismiss
        /// return early and the Closing handler cancels every close.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only by the success timer, so the Closing handler leaves Skipped as it is on that
        /// path.
        /// </summary>
        private bool closing;

        /// <summary>
        /// Results for the caller, valid after the window closes. Only one of Succeeded, Skipped or
        /// SessionBad is normally meaningful, depending on how the dialog ended.
        /// </summary>
        public bool Succeeded;
        public bool Skipped;           // 可跳过的窗口里关掉了 —— 登录照常继续
        public bool SessionBad;        // 401：会话在服务端不存在了，调用方该弹回登录页走真实登录
        public string ServerError = "";
        public string Message = "";
        public string NewPassword = "";  // 保存成功后记下新密码，回传给登录窗口直接登录用

        public SetPasswordWindow(string sessionToken, bool withOldPassword)
        {
            token = sessionToken ?? "";
            needOld = withOldPassword;
            Title = needOld ? "修改密码 · MC 联机门户" : "设置密码 · MC 联机门户";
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
            TextOptions.SetTextRenderingMode(this, System.Windows.Media.TextRenderingMode.ClearType);
            // CaptionHeight 0 removes the system drag area, so dragging is handled by the title
            // bar's MouseLeftButtonDown below.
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
            var heading = new TextBlock
            {
                Text = Title, FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = UiKit.BrText, VerticalAlignment = VerticalAlignment.Center,
            };
            left.Children.Add(heading);
            Grid.SetColumn(left, 0);
            titleBar.Children.Add(left);

            var btnClose = UiKit.CaptionButton("✕", UiKit.BrErrorLight, UiKit.BrErrorDeep);
            btnClose.VerticalAlignment = VerticalAlignment.Center;
            btnClose.Margin = new Thickness(0, 0, 10, 0);
            AutomationProperties.SetAutomationId(btnClose, "pw-close");
            btnClose.Click += (s, e) => Dismiss();
            Grid.SetColumn(btnClose, 1);
            titleBar.Children.Add(btnClose);
            titleBar.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // DragMove throws when the left button is not down. The state check plus the
                    // empty catch keep a stray click from raising an exception.
                    try { DragMove(); } catch { }
                }
            };

            // ---- 内容 ----
            var content = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };
            var intro = new TextBlock
            {
                Text = needOld
                    ? "改完就用新密码登录；忘了密码可以在登录窗点【忘记密码？】重设。"
                    : "至少 8 位，之后可以直接用密码登录，不用每次收验证码。",
                FontSize = 12, Foreground = UiKit.BrTextSecondary, TextWrapping = TextWrapping.Wrap,
            };
            content.Children.Add(intro);

            boxOld = null;
            if (needOld)
            {
                var lOld = UiKit.FieldLabel("旧密码");
                lOld.HorizontalAlignment = HorizontalAlignment.Left;
                lOld.Margin = new Thickness(0, 16, 0, 6);
                content.Children.Add(lOld);
                boxOld = Pw();
                AutomationProperties.SetAutomationId(boxOld, "pw-old");
                // Enter in any of the three boxes submits, the same as clicking Save.
                boxOld.KeyDown += (s, e) => { if (e.Key == Key.Return) Submit(); };
                content.Children.Add(boxOld);
            }
            var lNew = UiKit.FieldLabel(needOld ? "新密码" : "新密码");
            lNew.HorizontalAlignment = HorizontalAlignment.Left;
            lNew.Margin = new Thickness(0, needOld ? 14 : 16, 0, 6);
            content.Children.Add(lNew);
            boxNew = Pw();
            AutomationProperties.SetAutomationId(boxNew, "pw-new");
            boxNew.KeyDown += (s, e) => { if (e.Key == Key.Return) Submit(); };
            content.Children.Add(boxNew);
            var lNew2 = UiKit.FieldLabel("再输一遍");
            lNew2.HorizontalAlignment = HorizontalAlignment.Left;
            lNew2.Margin = new Thickness(0, 14, 0, 6);
            content.Children.Add(lNew2);
            boxNew2 = Pw();
            AutomationProperties.SetAutomationId(boxNew2, "pw-new2");
            boxNew2.KeyDown += (s, e) => { if (e.Key == Key.Return) Submit(); };
            content.Children.Add(boxNew2);

            hint = new TextBlock
            {
                FontSize = 12, Foreground = UiKit.BrTextSecondary, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0), MinHeight = 34,
            };
            AutomationProperties.SetAutomationId(hint, "pw-hint");
            content.Children.Add(hint);

            var buttons = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            // The first column takes the remaining width, which pushes Cancel and Save to the
            // right edge.
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnCancel = UiKit.SecondaryButton(needOld ? "取消" : "以后再说");
            AutomationProperties.SetAutomationId(btnCancel, "pw-cancel");
            btnCancel.Margin = new Thickness(0, 0, 10, 0);
            btnCancel.Click += (s, e) => Dismiss();
            Grid.SetColumn(btnCancel, 1);
            buttons.Children.Add(btnCancel);
            btnSave = UiKit.PrimaryButton("保存");
            AutomationProperties.SetAutomationId(btnSave, "pw-save");
            btnSave.Click += (s, e) => Submit();
            Grid.SetColumn(btnSave, 2);
            buttons.Children.Add(btnSave);
            content.Children.Add(buttons);

            var root = new StackPanel();
            root.Children.Add(titleBar);
            root.Children.Add(content);
            Content = root;

            Loaded += (s, e) =>
            {
                // Focus goes to the first field shown: the old-password box when changing,
                // otherwise the new-password box.
                if (needOld) boxOld.Focus(); else boxNew.Focus();
            };
            // PreviewKeyDown fires on the window before the focused box sees the key, so Esc
            // dismisses from any field. Dismiss ignores it while busy.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Dismiss(); };
            Closing += (s, e) =>
            {
                // 各路关闭（保存成功后自动关、Esc、叉号、父窗口关）最后都经过这一处
                // While a save is in flight the window stays open, like Dismiss, so the reply decides.
                if (busy) { e.Cancel = true; return; }
                // Any close not started by the success timer recomputes Skipped. For example,
                // clicking ✕ during the 900 ms after a success leaves Succeeded true, so Skipped
                // becomes false even though Dismiss had set it to true.
                if (!closing) Skipped = !Succeeded;
                ClearBoxes();
            };
        }

        /// <summary>
        /// Creates one styled password box with a 64-character limit and the rounded template
        /// below. Each call builds a fresh template instance.
        /// </summary>
        private static PasswordBox Pw()
        {
            return new PasswordBox
            {
                FontSize = 14, Foreground = UiKit.BrText, Background = UiKit.BrCard,
                BorderBrush = UiKit.BrBorder, BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 0, 12, 0), MinHeight = 40, MaxLength = 64,
                PasswordChar = '●', VerticalContentAlignment = VerticalAlignment.Center,
                SnapsToDevicePixels = true, UseLayoutRounding = true,
                Template = PwTemplate(),
            };
        }

        // PasswordBox 的完整控件模板：圆角边框里放 PART_ContentHost
        private static ControlTemplate PwTemplate()
        {
            var ct = new ControlTemplate(typeof(PasswordBox));
            // TemplateBindings forward the box's own Background, BorderBrush, BorderThickness and
            // Padding to the border, so the values set in Pw take effect.
            var bd = new FrameworkElementFactory(typeof(Border), "bd");
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            // PasswordBox places its editing surface in the template part named PART_ContentHost.
            // Without a ScrollViewer under that exact name, typed characters would have nowhere to
            // render.
            var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            host.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
            host.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(host);
            ct.VisualTree = bd;
            return ct;
        }

        /// <summary>
        /// Shows a status line. When bad is true it uses the error colour; otherwise it uses the
        /// normal secondary colour.
        /// </summary>
        private void Info(string text, bool bad)
        {
            hint.Text = text;
            hint.Foreground = bad ? UiKit.BrErrorDeep : UiKit.BrTextSecondary;
        }

        /// <summary>
        /// Syncs both buttons with busy. Both are disabled and Save shows progress text during a
        /// request.
        /// </summary>
        private void Refresh()
        {
            btnSave.IsEnabled = !busy;
            btnSave.Content = busy ? "正在保存…" : "保存";
            btnCancel.IsEnabled = !busy;
        }

        private void ClearBoxes()
        {
            if (boxOld != null) boxOld.Clear();
            boxNew.Clear();
            boxNew2.Clear();
        }

        private void Dismiss()
        {
            // A request in flight must finish first, so that AfterSave decides whether the window
            // closes.
            if (busy) return;
            Skipped = true;
            // Skipped is set before Close, so the Closing handler sees a user dismissal. The catch
            // absorbs a Close that fails, for example when the window is already closing.
            try { Close(); } catch { }
        }

        // 响应在后台线程回来，任何窗口操作都必须回到 UI 线程
        private void Ui(System.Action a)
        {
            // Off the UI thread the action is queued asynchronously and returns at once. On the UI
            // thread it runs inline before Ui returns.
            if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke(DispatcherPriority.Normal, a);
            else a();
        }

        private void Submit()
        {
            if (busy) return;
            string oldPw = boxOld == null ? "" : boxOld.Password;
            string pw = boxNew.Password;
            string pw2 = boxNew2.Password;
            // Checks run in a fixed order: a missing old password (only when changing), then an
            // empty new password, then a mismatch between the two new entries. Only the first
            // failure is shown, and focus moves to that field.
            if (needOld && oldPw.Length == 0)
            {
                Info("先填旧密码", true);
                boxOld.Focus();
            }
            else if (pw.Length == 0)
            {
                Info("新密码不能是空的", true);
                boxNew.Focus();
            }
            else if (pw != pw2)
            {
                Info("两次输入的密码不一样", true);
                boxNew2.Focus();
                boxNew2.SelectAll();
            }
            else
            {
                // busy must be set before the work item is queued, so that a second Enter, a
                // Cancel or a window close cannot race the request.
                busy = true;
                SessionBad = false;          // 重新提交前重置弹回登录页的标志
                Info("正在保存…", false);
                Refresh();

                // Local copies are taken for the background delegate, so the worker does not read
                // the window's fields off the UI thread.
                string tok = token;
                bool wantOld = needOld;
                string newPw = pw;
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
                {
                    // Runs on a pool thread. When not changing a password, an empty string is sent
                    // as the old password.
                    PortalReply r = PortalClient.AuthPasswordSet(pw, wantOld ? oldPw : "", tok);
                    // 使用后立刻清空暂存密码
                    oldPw = null;
                    pw = null;
                    string savedPw = newPw;
                    // The new password is handed to AfterSave via savedPw before newPw is nulled,
                    // so the caller can log in with it directly.
                    Ui(() => AfterSave(r, savedPw));
                    newPw = null;
                });
            }
        }

        /// <summary>
        /// Always runs on the UI thread. It clears busy first and re-enables the buttons, then
        /// branches on the reply: success, 401, a specific server code, 429, or any other error.
        /// </summary>
        private void AfterSave(PortalReply r, string newPw)
        {
            busy = false;
            Refresh();
            if (r.Ok)
            {
                ClearBoxes();
                Succeeded = true;
                NewPassword = newPw ?? "";
                Message = needOld ? "密码已修改。" : "密码已设置。下次可以直接用密码登录了。";
                hint.Text = Message;
                hint.Foreground = UiKit.BrSuccessDeep;
                // The buttons are locked again after Refresh, so nothing can be pressed during the
                // short success display.
                btnSave.IsEnabled = false;
                btnCancel.IsEnabled = false;
                // A 900 ms pause lets the success message be seen before the window closes itself.
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    closing = true;
                    // Setting DialogResult throws when the window was not opened with ShowDialog.
                    // The separate try still lets Close run in that case.
                    try { DialogResult = true; } catch { }
                    try { Close(); } catch { }
                };
                t.Start();
                return;
            }

            if (r.Is401)
            {
                // The boxes are kept and the window stays open. The caller reads SessionBad and
                // ServerError after the user closes it.
                SessionBad = true;
                ServerError = r.Error;
                Info(r.Error, true);
                return;
            }
            string code = r.Code;
            // Server codes are checked before Is429, so a reply carrying BAD_OLD_PASSWORD or
            // SAME_PASSWORD shows those messages even if it is also a 429.
            if (code == "BAD_OLD_PASSWORD")
            {
                Info(Merge("旧密码不对", r.Error), true);
                if (boxOld != null) { boxOld.Focus(); boxOld.SelectAll(); }
            }
            else if (code == "SAME_PASSWORD")
            {
                Info(Merge("新密码不能和旧密码一样", r.Error), true);
                boxNew.Focus();
            }
            else if (r.Is429)
            {
                Info(Merge("操作太频繁了，稍后再试", r.Error), true);
            }
            else
            {
                Info(r.Error, true);
                boxNew.Focus();
            }
        }

        /// <summary>
        /// Combines a local message with the server's text. An empty or null server text returns
        /// the local message unchanged, as does a server text equal to it; otherwise the result is,
        /// for example, "旧密码不对（服务端：wrong）".
        /// </summary>
        private static string Merge(string human, string server)
        {
            if (server == null || server.Length == 0) return human;
            if (server == human) return human;
            return human + "（服务端：" + server + "）";
        }
    }
}
