/*
 * Builds a fixed page with a title and a muted description inside a vertically scrolling viewer
 * exposed as Root; it holds no state and raises no events.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace McRoomLauncher
{
    /// <summary>
    /// 「整合包创作」页：目前只有标题和一行说明，没有任何操作。
    /// </summary>
    public class PanelPack
    {
        public FrameworkElement Root;

        public PanelPack()
        {
            var col = new StackPanel { Margin = new Thickness(24, 18, 24, 20) };
            TextBlock title = UiKit.PageTitle("整合包创作");
            AutomationProperties.SetAutomationId(title, "pack-title");
            col.Children.Add(title);
            var sub = UiKit.Muted("把版本、模组和配置打包成整合包分享给朋友，这一页还在建设中。");
            sub.Margin = new Thickness(0, 4, 0, 0);
            col.Children.Add(sub);

            // Horizontal scrolling is disabled so content is laid out to the viewer's width, and
            // the viewer itself takes no focus.
            var root = new ScrollViewer();
            root.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            root.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            root.PanningMode = PanningMode.VerticalOnly;
            root.Focusable = false;
            root.Background = UiKit.BrTransparent;
            root.Content = col;
            Root = root;
        }
    }
}
