using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace McRoomLauncher
{
    /// 确认框：标题 + 一段说明 + 【取消】【确定】。ShowDialog 返回 true 才算确认。
    ///
    /// 用来确认关房、删版本这类收不回的操作，所以打开时焦点落在【取消】上。
    public class ConfirmWindow : Window
    {
        private readonly Button btnOk;
        private readonly Button btnCancel;

        public ConfirmWindow(string title, string message, string okText, string cancelText)
        {
            Title = title ?? "";
            Width = 420;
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
            AutomationProperties.SetAutomationId(btnClose, "confirm-close");
            btnClose.Click += (s, e) => Finish(false);
            Grid.SetColumn(btnClose, 1);
            titleBar.Children.Add(btnClose);
            titleBar.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    try { DragMove(); } catch { }
                }
            };

            // ---- 内容 ----
            var content = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };
            var text = new TextBlock
            {
                Text = message ?? "", FontSize = 13, Foreground = UiKit.BrText,
                TextWrapping = TextWrapping.Wrap, LineHeight = 20,
            };
            AutomationProperties.SetAutomationId(text, "confirm-message");
            content.Children.Add(text);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0),
            };
            btnCancel = UiKit.SecondaryButton(cancelText ?? "");
            btnCancel.MinWidth = 88;
            AutomationProperties.SetAutomationId(btnCancel, "confirm-cancel");
            btnCancel.Click += (s, e) => Finish(false);
            buttons.Children.Add(btnCancel);
            btnOk = UiKit.PrimaryButton(okText ?? "");
            btnOk.MinWidth = 88;
            btnOk.Margin = new Thickness(10, 0, 0, 0);
            AutomationProperties.SetAutomationId(btnOk, "confirm-ok");
            btnOk.Click += (s, e) => Finish(true);
            buttons.Children.Add(btnOk);
            content.Children.Add(buttons);

            var root = new StackPanel();
            root.Children.Add(titleBar);
            root.Children.Add(content);
            Content = root;

            // Enter 由获得焦点的按钮自己处理；Esc 等于取消
            Loaded += (s, e) => btnCancel.Focus();
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { e.Handled = true; Finish(false); } };
        }

        private void Finish(bool ok)
        {
            // DialogResult 只在 ShowDialog 打开时可设
            try { DialogResult = ok; } catch { }
            try { Close(); } catch { }
        }
    }
}
