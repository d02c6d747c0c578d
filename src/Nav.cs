/*
 * Builds a vertical stack of sidebar buttons from three parallel arrays, where button i stands for
 * (NavPage)i. A click only reports the page to the callback. The highlight changes only when
 * Select runs, which updates current and repaints every button. Hover handlers read current so
 * that they never override the selected button's accent. The constructor finishes by selecting
 * Launch.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace McRoomLauncher
{
    /// <summary>
    /// 侧栏导航：8 项按钮。
    /// 用普通 Button：没有方向键切换选中这回事，选中只可能来自真实的鼠标点击或真实的键盘 Enter。
    /// </summary>
    public class Nav
    {
        /// <summary>
        /// Glyphs, Titles and Ids are indexed together. Titles.Length sets the button count, and
        /// the order must match NavPage's values because index i is cast straight to NavPage.
        /// </summary>
        private static readonly string[] Glyphs = new string[] { "▶", "⌂", "⇄", "▤", "▦", "✦", "⤓", "⚙" };
        private static readonly string[] Titles = new string[] { "启动", "首页", "连接面板", "我的房间", "资源库", "整合包创作", "版本 / 下载", "设置" };
        private static readonly string[] Ids = new string[] { "nav-launch", "nav-home", "nav-connect", "nav-rooms", "nav-res", "nav-pack", "nav-versions", "nav-settings" };

        private readonly Action<NavPage> onSelect;
        private readonly Button[] items;
        private readonly TextBlock[] icons;
        private readonly TextBlock[] labels;
        /// <summary>
        /// Read by the hover handlers and Select. It changes only inside Select, never on a click.
        /// </summary>
        private NavPage current = NavPage.Launch;

        /// <summary>
        /// Assigned at the end of the constructor with the button stack, for the host to place in
        /// its layout.
        /// </summary>
        public FrameworkElement Root;

        public Nav(Action<NavPage> onSelect)
        {
            this.onSelect = onSelect;
            items = new Button[Titles.Length];
            icons = new TextBlock[Titles.Length];
            labels = new TextBlock[Titles.Length];

            StackPanel panel = new StackPanel();
            for (int i = 0; i < items.Length; i++)
            {
                // The index is copied so each closure captures its own value; all iterations of a
                // for loop share one loop variable.
                int idx = i;
                Button b = UiKit.NavButton();
                AutomationProperties.SetAutomationId(b, Ids[i]);
                b.ToolTip = Titles[i];
                // The click does not call Select, so the highlight moves only if the callback
                // calls Select.
                b.Click += delegate
                {
                    if (this.onSelect != null) this.onSelect((NavPage)idx);
                };
                // 鼠标悬停是否高亮，由实际选中状态决定（与 current 比较）
                b.MouseEnter += delegate { if ((int)current != idx) b.Background = UiKit.BrNavHover; };
                // Only a non-selected button is reset to transparent, so the selected one keeps
                // its accent background when the pointer leaves.
                b.MouseLeave += delegate { if ((int)current != idx) b.Background = UiKit.BrTransparent; };

                StackPanel cont = new StackPanel();
                cont.Orientation = Orientation.Horizontal;
                TextBlock icon = new TextBlock();
                icon.Text = Glyphs[i];
                icon.FontSize = 15;
                icon.FontFamily = new FontFamily("Segoe UI Symbol, Microsoft YaHei UI");
                icon.Width = 22;
                icon.TextAlignment = TextAlignment.Center;
                icon.VerticalAlignment = VerticalAlignment.Center;
                icon.UseLayoutRounding = true;
                TextBlock label = new TextBlock();
                label.Text = Titles[i];
                label.FontSize = 13.5;
                label.VerticalAlignment = VerticalAlignment.Center;
                label.Margin = new Thickness(10, 0, 0, 0);
                label.UseLayoutRounding = true;
                cont.Children.Add(icon);
                cont.Children.Add(label);
                b.Content = cont;

                // Adds a 6-pixel gap above every button except the first.
                if (i > 0) b.Margin = new Thickness(0, 6, 0, 0);

                items[i] = b;
                icons[i] = icon;
                labels[i] = label;
                panel.Children.Add(b);
            }
            Root = panel;

            // 初始：启动
            Select(NavPage.Launch);
        }

        private bool IsCurrent(int i) { return (int)current == i; }

        public NavPage Current
        {
            get { return current; }
        }

        /// <summary>
        /// 代码里改选中项时调用——只更新视觉和 Current，不触发 onSelect 回调
        /// </summary>
        public void Select(NavPage p)
        {
            // Every button is repainted, not just the old and new ones. A button still under the
            // pointer when it loses selection shows transparent until the pointer re-enters it.
            current = p;
            for (int i = 0; i < items.Length; i++)
            {
                bool isCur = IsCurrent(i);
                items[i].Background = isCur ? UiKit.BrAccentLight : UiKit.BrTransparent;
                Brush ic = isCur ? UiKit.BrAccent : UiKit.BrTextSecondary;
                icons[i].Foreground = ic;
                labels[i].Foreground = isCur ? UiKit.BrAccent : UiKit.BrText;
                labels[i].FontWeight = isCur ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
    }
}
