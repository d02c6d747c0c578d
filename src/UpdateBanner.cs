/*
 * Builds an update banner in code: a left column with title, notes, a progress bar and stage text,
 * and a right column with six buttons. The banner takes no update action itself: clicks only raise
 * events, and the owner answers by calling one of the Show methods. Retry reuses
 * UpdateNowRequested and dismiss reuses LaterRequested, so only four events exist. Root starts
 * collapsed; every Show method calls SetState, which sets the colours and makes it visible, and
 * Hide collapses it again. Each Show method sets the visibility of all six buttons and of the
 * notes/progress parts, so states never leave leftovers from each other.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace McRoomLauncher
{
    // 更新横幅：显示检查结果、新版说明、下载进度和失败信息，并提供对应的操作按钮。
    public class UpdateBanner
    {
        private readonly Border shell;
        private readonly TextBlock title;
        private readonly TextBlock notes;
        private readonly TextBlock stage;
        private readonly Grid progressGrid;
        private readonly ColumnDefinition barLeft;
        private readonly ColumnDefinition barRight;
        private readonly Border barFill;
        private readonly StackPanel progressBox;
        private readonly Button btnNow;
        private readonly Button btnLater;
        private readonly Button btnQuit;
        private readonly Button btnCancel;
        private readonly Button btnRetry;
        private readonly Button btnDismiss;

        // 由使用方挂到窗口里的根元素。
        public FrameworkElement Root;

        public event EventHandler UpdateNowRequested;
        public event EventHandler LaterRequested;
        public event EventHandler QuitRequested;
        public event EventHandler CancelRequested;

        public UpdateBanner()
        {
            shell = new Border();
            shell.BorderThickness = new Thickness(0, 0, 0, 1);
            shell.Padding = new Thickness(24, 12, 24, 12);
            shell.SnapsToDevicePixels = true;
            // Automation ids give UI Automation clients stable handles for the banner and each of
            // its parts.
            AutomationProperties.SetAutomationId(shell, "update-banner");

            Grid grid = new Grid();
            ColumnDefinition c0 = new ColumnDefinition();
            c0.Width = new GridLength(1, GridUnitType.Star);
            grid.ColumnDefinitions.Add(c0);
            ColumnDefinition c1 = new ColumnDefinition();
            c1.Width = GridLength.Auto;
            grid.ColumnDefinitions.Add(c1);

            StackPanel left = new StackPanel();
            title = UiKit.Body("");
            title.FontWeight = FontWeights.SemiBold;
            title.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(title, "update-title");
            left.Children.Add(title);

            notes = UiKit.Muted("");
            notes.TextWrapping = TextWrapping.Wrap;
            notes.Margin = new Thickness(0, 4, 0, 0);
            AutomationProperties.SetAutomationId(notes, "update-notes");
            left.Children.Add(notes);

            progressBox = new StackPanel();
            progressBox.Margin = new Thickness(0, 8, 0, 0);

            progressGrid = new Grid();
            progressGrid.Height = 6;
            // A set width: left-aligned with only empty borders inside, the grid would size to 0.
            progressGrid.Width = 420;
            progressGrid.HorizontalAlignment = HorizontalAlignment.Left;
            Border track = new Border();
            track.Background = UiKit.BrPoolTrack;
            track.CornerRadius = new CornerRadius(999);
            progressGrid.Children.Add(track);

            Grid barGrid = new Grid();
            barLeft = new ColumnDefinition();
            barLeft.Width = new GridLength(0, GridUnitType.Star); // 起点 0 ≡ 进度条不可见
            barGrid.ColumnDefinitions.Add(barLeft);
            barRight = new ColumnDefinition();
            // The fill sits in column 0, so the width split between barLeft and barRight is the
            // displayed progress; SetPercent changes both together.
            barRight.Width = new GridLength(100, GridUnitType.Star);
            barGrid.ColumnDefinitions.Add(barRight);
            barFill = new Border();
            barFill.Background = UiKit.BrAccent;
            barFill.CornerRadius = new CornerRadius(999);
            AutomationProperties.SetAutomationId(barFill, "update-bar");
            Grid.SetColumn(barFill, 0);
            barGrid.Children.Add(barFill);
            progressGrid.Children.Add(barGrid);
            progressBox.Children.Add(progressGrid);

            stage = UiKit.Muted("");
            stage.Margin = new Thickness(0, 6, 0, 0);
            stage.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(stage, "update-stage");
            progressBox.Children.Add(stage);
            left.Children.Add(progressBox);

            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            StackPanel right = new StackPanel();
            right.Orientation = Orientation.Horizontal;
            right.VerticalAlignment = VerticalAlignment.Center;
            right.Margin = new Thickness(16, 0, 0, 0);

            btnNow = UiKit.PrimaryButton("立即更新");
            btnNow.Margin = new Thickness(0, 0, 8, 0);
            btnNow.Click += (s, e) => { Fire(UpdateNowRequested); };
            AutomationProperties.SetAutomationId(btnNow, "update-now");
            right.Children.Add(btnNow);

            btnLater = UiKit.SecondaryButton("稍后");
            btnLater.Click += (s, e) => { Fire(LaterRequested); };
            AutomationProperties.SetAutomationId(btnLater, "update-later");
            right.Children.Add(btnLater);

            btnQuit = UiKit.SecondaryButton("退出");
            btnQuit.Click += (s, e) => { Fire(QuitRequested); };
            AutomationProperties.SetAutomationId(btnQuit, "update-quit");
            right.Children.Add(btnQuit);

            btnCancel = UiKit.SecondaryButton("取消");
            btnCancel.Click += (s, e) => { Fire(CancelRequested); };
            AutomationProperties.SetAutomationId(btnCancel, "update-cancel");
            right.Children.Add(btnCancel);

            btnRetry = UiKit.PrimaryButton("重试");
            btnRetry.Margin = new Thickness(0, 0, 8, 0);
            btnRetry.Click += (s, e) => { Fire(UpdateNowRequested); };
            AutomationProperties.SetAutomationId(btnRetry, "update-retry");
            right.Children.Add(btnRetry);

            btnDismiss = UiKit.SecondaryButton("知道了");
            btnDismiss.Click += (s, e) => { Fire(LaterRequested); };
            AutomationProperties.SetAutomationId(btnDismiss, "update-dismiss");
            right.Children.Add(btnDismiss);

            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            shell.Child = grid;
            Root = shell;
            Root.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// With no subscriber the click does nothing instead of throwing.
        /// </summary>
        private void Fire(EventHandler h) { if (h != null) h(this, EventArgs.Empty); }

        /// <summary>
        /// Flags follow the field order: now, later, quit, cancel, retry, dismiss.
        /// </summary>
        private void Buttons(bool now, bool later, bool quit, bool cancel, bool retry, bool dismiss)
        {
            btnNow.Visibility = now ? Visibility.Visible : Visibility.Collapsed;
            btnLater.Visibility = later ? Visibility.Visible : Visibility.Collapsed;
            btnQuit.Visibility = quit ? Visibility.Visible : Visibility.Collapsed;
            btnCancel.Visibility = cancel ? Visibility.Visible : Visibility.Collapsed;
            btnRetry.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
            btnDismiss.Visibility = dismiss ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetState(Brush bg, Brush border)
        {
            shell.Background = bg;
            shell.BorderBrush = border;
            Root.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Out-of-range input is clamped first, so 130 shows a full bar and -5 an empty one. For 37
        /// the columns become 37* and 63*, so the fill covers 37% of the 420-pixel track, about 155
        /// pixels.
        /// </summary>
        private void SetPercent(int percent)
        {
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            barLeft.Width = new GridLength(percent, GridUnitType.Star);
            barRight.Width = new GridLength(100 - percent, GridUnitType.Star);
        }

        public void Hide() { Root.Visibility = Visibility.Collapsed; }

        /// <summary>
        /// No buttons are shown while checking, so the user can't trigger anything until the owner
        /// moves to another state.
        /// </summary>
        public void ShowChecking(string text)
        {
            SetState(UiKit.BrAccentLight, UiKit.BrAccent);
            title.Text = text;
            notes.Text = "";
            notes.Visibility = Visibility.Collapsed;
            progressBox.Visibility = Visibility.Collapsed;
            Buttons(false, false, false, false, false, false);
        }

        /// <summary>
        /// Mandatory updates swap "稍后" for "退出", so the only choices are updating or leaving. An
        /// empty note text is replaced by a placeholder line.
        /// </summary>
        public void ShowAvailable(UpdateInfo info, bool mandatory)
        {
            SetState(UiKit.BrAccentLight, UiKit.BrAccent);
            title.Text = mandatory ? "发现新版本 v" + info.Version + "（必须更新）" : "发现新版本 v" + info.Version;
            string n = info.NotesText();
            notes.Text = n.Length > 0 ? n : "（这次更新没有写说明）";
            notes.Visibility = Visibility.Visible;
            progressBox.Visibility = Visibility.Collapsed;
            if (mandatory) Buttons(true, false, true, false, false, false);
            else Buttons(true, true, false, false, false, false);
        }

        public void ShowProgress(string text, int percent)
        {
            SetState(UiKit.BrAccentLight, UiKit.BrAccent);
            title.Text = "正在更新";
            notes.Visibility = Visibility.Collapsed;
            progressBox.Visibility = Visibility.Visible;
            SetPercent(percent);
            // The percent suffix appears only strictly between 0 and 100: ("下载", 37) shows
            // "下载（37%）", while 0 and 100 show the text alone.
            stage.Text = (percent > 0 && percent < 100) ? text + "（" + percent + "%）" : text;
            Buttons(false, false, false, true, false, false);
            // Re-enabled on every progress update, so a disabled state set elsewhere doesn't carry
            // into a new round.
            btnCancel.IsEnabled = true;
        }

        /// <summary>
        /// Warning colours, fixed text and only the "知道了" button. Dismissing raises LaterRequested.
        /// </summary>
        public void ShowSetupFallback()
        {
            SetState(UiKit.BrWarningLight, UiKit.BrWarning);
            title.Text = "安装目录不可写，改用安装包升级";
            notes.Text = "这个目录（例如 Program Files）需要管理员权限才能改，启动器不会硬替换，改为下载官方安装包并打开它，按向导完成升级即可。";
            notes.Visibility = Visibility.Visible;
            progressBox.Visibility = Visibility.Collapsed;
            Buttons(false, false, false, false, false, true);
        }

        /// <summary>
        /// With retry true, "重试" (raising UpdateNowRequested) appears next to "知道了"; otherwise only
        /// dismissal is offered.
        /// </summary>
        public void ShowFailed(string text, bool retry)
        {
            SetState(UiKit.BrErrorLight, UiKit.BrError);
            title.Text = "更新没有完成";
            notes.Text = text;
            notes.Visibility = Visibility.Visible;
            progressBox.Visibility = Visibility.Collapsed;
            if (retry) Buttons(false, false, false, false, true, true);
            else Buttons(false, false, false, false, false, true);
        }

        public void ShowUpToDate(string version)
        {
            SetState(UiKit.BrSuccessLight, UiKit.BrSuccess);
            title.Text = "已经是最新版本 v" + version;
            notes.Text = "";
            notes.Visibility = Visibility.Collapsed;
            progressBox.Visibility = Visibility.Collapsed;
            Buttons(false, false, false, false, false, true);
        }

        // 只显示一行提示和“知道了”按钮。
        public void ShowInfo(string text)
        {
            SetState(UiKit.BrAccentLight, UiKit.BrAccent);
            title.Text = text;
            notes.Text = "";
            notes.Visibility = Visibility.Collapsed;
            progressBox.Visibility = Visibility.Collapsed;
            Buttons(false, false, false, false, false, true);
        }
    }
}
