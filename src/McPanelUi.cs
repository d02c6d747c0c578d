/*
 * Builds the launcher's light, pill-shaped WPF ComboBox entirely in code, and supplies small
 * helpers that turn result kinds, version types and launch stages into brushes or Chinese labels,
 * trim timestamps to dates, and size a memory allocation from physical RAM. Combo creates the box,
 * takes its control template from ComboTemplate (which embeds ComboToggleTemplate for the
 * clickable pill), and takes its item look from ComboItemStyle; Fill then loads string labels into
 * it. SuggestMemoryMb relies on PhysicalMemoryGb, which queries Windows through the
 * GlobalMemoryStatusEx import and the MemoryStatusEx struct. No state is kept between calls, so
 * every Combo call builds fresh templates and styles, and all colours come from UiKit brushes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace McRoomLauncher
{
    // 启动器面板的通用控件：浅色身份卡中的胶囊下拉框、操作结果小字提示、版本类型/阶段名、
    // 物理内存与推荐分配。下拉框使用自定义模板：浅色胶囊主体，点击标题行在下方弹出
    // 同样浅色圆角的候选列表。
    internal static class McPanelUi
    {
        // 启动器面板使用的下拉框构造器。完全沿用启动器的浅色山雀主题。
        public static ComboBox Combo(double width)
        {
            ComboBox c = new ComboBox();
            c.FontSize = 13;
            c.Foreground = UiKit.BrText;
            c.Background = UiKit.BrCard;
            c.BorderBrush = UiKit.BrBorder;
            c.BorderThickness = new Thickness(1);
            c.Height = 40;
            c.MinHeight = 40;
            c.MaxDropDownHeight = 280;
            // Typing while the box has focus does not jump the selection to a matching item.
            c.IsTextSearchEnabled = false;
            c.HorizontalAlignment = HorizontalAlignment.Left;
            c.VerticalAlignment = VerticalAlignment.Center;
            c.SnapsToDevicePixels = true;
            c.UseLayoutRounding = true;
            // A width of zero or less leaves Width unset, so the box sizes from its layout instead
            // of a fixed value.
            if (width > 0) c.Width = width;
            c.Template = ComboTemplate();
            c.ItemContainerStyle = ComboItemStyle();
            return c;
        }

        // 整齐替换下拉框的条目。选中项被强制选一个，避免 SelectedIndex 在空列表场景出问题。
        public static void Fill(ComboBox c, List<string> labels, int selected)
        {
            if (c == null || labels == null) return;
            // Clearing first means a repeated Fill never accumulates items, and any previous
            // selection goes with them.
            c.Items.Clear();
            for (int i = 0; i < labels.Count; i++) c.Items.Add(labels[i]);
            // An empty list returns before SelectedIndex is touched, so the box stays with no
            // selection.
            if (labels.Count == 0) return;
            // An out-of-range index falls back to the first item; with 3 labels and selected = 5,
            // index 0 is chosen.
            if (selected < 0 || selected >= labels.Count) selected = 0;
            c.SelectedIndex = selected;
        }

        // 模板由胶囊主体 + 自定义标题栏 + 弹出列表组成。Popup 宽度跟随主体，
        // 展开后把候选项放在下方的浅色圆角盒内。
        private static ControlTemplate ComboTemplate()
        {
            ControlTemplate t = new ControlTemplate(typeof(ComboBox));

            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));

            // The ToggleButton fills the whole grid and receives every click. It is not focusable,
            // so keyboard focus stays on the ComboBox itself.
            FrameworkElementFactory toggle = new FrameworkElementFactory(typeof(ToggleButton), "toggle");
            toggle.SetValue(Control.BackgroundProperty, UiKit.BrCard);
            toggle.SetValue(Control.BorderBrushProperty, UiKit.BrBorder);
            toggle.SetValue(Control.BorderThicknessProperty, new Thickness(1));
            toggle.SetValue(Control.TemplateProperty, ComboToggleTemplate());
            toggle.SetValue(ToggleButton.FocusableProperty, false);
            // Press mode opens the list on mouse-down rather than on release.
            toggle.SetValue(ToggleButton.ClickModeProperty, ClickMode.Press);
            toggle.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            // The two-way binding keeps the toggle's checked state and the ComboBox's
            // IsDropDownOpen in step in both directions, so a programmatic close also unchecks the
            // pill.
            Binding open = new Binding("IsDropDownOpen");
            open.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
            open.Mode = BindingMode.TwoWay;
            toggle.SetValue(ToggleButton.IsCheckedProperty, open);
            root.AppendChild(toggle);

            // The right margin of 32 keeps long labels clear of the arrow glyph, which sits 12
            // from the right edge.
            FrameworkElementFactory contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
            contentPresenter.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 32, 0));
            contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Hit testing is off here and on the arrow, so clicks on the text or glyph fall
            // through to the toggle underneath.
            contentPresenter.SetValue(UIElement.IsHitTestVisibleProperty, false);
            // SelectionBoxItem is the ComboBox's copy of the selected content, so the pill shows
            // the chosen label.
            contentPresenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
            contentPresenter.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemTemplateProperty));
            root.AppendChild(contentPresenter);

            FrameworkElementFactory arrow = new FrameworkElementFactory(typeof(TextBlock), "arrow");
            arrow.SetValue(TextBlock.TextProperty, "▾");
            arrow.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe UI Symbol, Microsoft YaHei UI"));
            arrow.SetValue(TextBlock.FontSizeProperty, 11.0);
            arrow.SetValue(TextBlock.ForegroundProperty, UiKit.BrTextSecondary);
            arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            arrow.SetValue(UIElement.IsHitTestVisibleProperty, false);
            root.AppendChild(arrow);

            // PART_Popup is the part name ComboBox looks for in its template to manage the
            // drop-down.
            FrameworkElementFactory popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
            // Transparency lets the rounded corners of the inner border show without a rectangular
            // backdrop.
            popup.SetValue(Popup.AllowsTransparencyProperty, true);
            popup.SetValue(Popup.PopupAnimationProperty, PopupAnimation.Fade);
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetValue(Popup.VerticalOffsetProperty, 4.0);
            // With StaysOpen false, a click outside closes the popup, and the two-way IsOpen
            // binding writes that back to IsDropDownOpen.
            popup.SetValue(Popup.StaysOpenProperty, false);
            Binding popupOpen = new Binding("IsDropDownOpen");
            popupOpen.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
            popupOpen.Mode = BindingMode.TwoWay;
            popup.SetValue(Popup.IsOpenProperty, popupOpen);
            // The popup takes the ComboBox's rendered width, so the list lines up exactly under
            // the pill.
            Binding popupWidth = new Binding("ActualWidth");
            popupWidth.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
            popup.SetValue(FrameworkElement.WidthProperty, popupWidth);

            FrameworkElementFactory drop = new FrameworkElementFactory(typeof(Border), "drop");
            drop.SetValue(Border.BackgroundProperty, UiKit.BrCard);
            drop.SetValue(Border.BorderBrushProperty, UiKit.BrBorder);
            drop.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            drop.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            drop.SetValue(Border.PaddingProperty, new Thickness(6));
            // Both the border and the ScrollViewer are capped by MaxDropDownHeight (280 from
            // Combo); longer lists scroll vertically inside the rounded box.
            drop.SetValue(FrameworkElement.MaxHeightProperty, new TemplateBindingExtension(ComboBox.MaxDropDownHeightProperty));
            FrameworkElementFactory host = new FrameworkElementFactory(typeof(ScrollViewer));
            host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            host.SetValue(FrameworkElement.MaxHeightProperty, new TemplateBindingExtension(ComboBox.MaxDropDownHeightProperty));
            // ItemsPresenter is where the ComboBoxItems are generated, each styled by
            // ComboItemStyle.
            host.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            drop.AppendChild(host);
            popup.AppendChild(drop);
            root.AppendChild(popup);

            t.VisualTree = root;

            // When disabled, the inherited TextElement foreground on the named presenter greys out
            // the selected label.
            Trigger disabled = new Trigger();
            disabled.Property = UIElement.IsEnabledProperty;
            disabled.Value = false;
            disabled.Setters.Add(new Setter(TextElement.ForegroundProperty, UiKit.BrTextMuted, "cp"));
            t.Triggers.Add(disabled);

            return t;
        }

        // 自定义标题栏外观：浅色胶囊 + 翠蓝边（展开时）/ 悬停按钮灰，
        // 让下拉框和启动器其它控件使用同一套形状 / 色调语言。
        private static ControlTemplate ComboToggleTemplate()
        {
            ControlTemplate t = new ControlTemplate(typeof(ToggleButton));

            // The border is named so the triggers below can restyle it. Its brushes and thickness
            // are template-bound to the values set on the toggle in ComboTemplate.
            FrameworkElementFactory body = new FrameworkElementFactory(typeof(Border), "bd");
            body.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            body.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            body.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            body.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            body.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            t.VisualTree = body;

            Trigger hover = new Trigger();
            hover.Property = UIElement.IsMouseOverProperty;
            hover.Value = true;
            hover.Setters.Add(new Setter(Border.BackgroundProperty, UiKit.BrHoverSoft, "bd"));
            t.Triggers.Add(hover);

            // Checked means the drop-down is open, so the outline switches to the accent colour
            // while the list is shown.
            Trigger checkedTrigger = new Trigger();
            checkedTrigger.Property = ToggleButton.IsCheckedProperty;
            checkedTrigger.Value = true;
            checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, UiKit.BrAccent, "bd"));
            t.Triggers.Add(checkedTrigger);

            // Added after the hover and checked triggers, so when states overlap the disabled
            // colours win, because later WPF triggers take precedence.
            Trigger disabled = new Trigger();
            disabled.Property = UIElement.IsEnabledProperty;
            disabled.Value = false;
            disabled.Setters.Add(new Setter(Border.BackgroundProperty, UiKit.BrNeutralLight, "bd"));
            disabled.Setters.Add(new Setter(Border.BorderBrushProperty, UiKit.BrBorder, "bd"));
            t.Triggers.Add(disabled);

            return t;
        }

        // 候选项样式：浅色文本 + 圆角高亮反馈 + 翠蓝选中态。
        private static Style ComboItemStyle()
        {
            Style item = new Style(typeof(ComboBoxItem));
            ControlTemplate template = new ControlTemplate(typeof(ComboBoxItem));
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Border), "bd");
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            root.SetValue(Border.PaddingProperty, new Thickness(10, 7, 10, 7));
            // A transparent rather than null background keeps the whole padded area hit-testable
            // and lets the triggers swap the colour.
            root.SetValue(Border.BackgroundProperty, UiKit.BrTransparent);
            root.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.AppendChild(cp);
            template.VisualTree = root;
            Trigger trHighlight = new Trigger();
            trHighlight.Property = ComboBoxItem.IsHighlightedProperty;
            trHighlight.Value = true;
            trHighlight.Setters.Add(new Setter(Border.BackgroundProperty, UiKit.BrHoverSoft, "bd"));
            template.Triggers.Add(trHighlight);
            // Declared after the highlight trigger, so an item that is both highlighted and
            // selected shows the selected accent background.
            Trigger trSelected = new Trigger();
            trSelected.Property = Selector.IsSelectedProperty;
            trSelected.Value = true;
            trSelected.Setters.Add(new Setter(Border.BackgroundProperty, UiKit.BrAccentLight, "bd"));
            // No target name, so this sets the item's own Foreground, which its ContentPresenter
            // text inherits.
            trSelected.Setters.Add(new Setter(Control.ForegroundProperty, UiKit.BrAccent));
            template.Triggers.Add(trSelected);
            item.Setters.Add(new Setter(Control.TemplateProperty, template));
            item.Setters.Add(new Setter(Control.ForegroundProperty, UiKit.BrText));
            item.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
            item.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            item.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1)));
            return item;
        }

        // 操作结果：小字灰（普通）/ Success/Warning/Error 绿橙红前景（结果）。
        public static Brush KindBrush(MsgKind kind)
        {
            // Every other kind, including the plain one, falls through to the secondary grey.
            if (kind == MsgKind.Good) return UiKit.BrSuccessDeep;
            if (kind == MsgKind.Warn) return UiKit.BrWarningDeep;
            if (kind == MsgKind.Bad) return UiKit.BrErrorDeep;
            return UiKit.BrTextSecondary;
        }

        // 条目内部存储值为官方英文标识；这里只把已经确认的官方标识转换成固定中文，
        // 其余取值（含大小写 / 空白变体）返回空串。
        public static string TypeName(string type)
        {
            // Comparisons are exact and case-sensitive; null and every unlisted value map to the
            // empty string.
            if (type == null) return "";
            if (type == "release") return "正式版";
            if (type == "snapshot") return "快照";
            if (type == "old_beta") return "远古 Beta";
            if (type == "old_alpha") return "远古 Alpha";
            return "";
        }

        // ISO 发布时间只保留日期段；转换本地时区，无法解析时退回原 10 字符兜底。
        public static string DateOnly(string iso)
        {
            if (iso == null || iso.Length == 0) return "";
            try
            {
                DateTime dt;
                // AssumeUniversal treats strings without an offset as UTC, and AdjustToUniversal
                // yields a UTC value, so ToLocalTime shifts by the machine's offset. For example,
                // 2019-04-23T20:00:00Z on a UTC+8 machine becomes 2019-04-24.
                if (DateTime.TryParse(iso,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                        out dt))
                {
                    return dt.ToLocalTime().ToString("yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch { }
            // If parsing fails, the first 10 characters are used, for example "2019-04-23" from a
            // longer string; shorter strings come back whole.
            return iso.Length >= 10 ? iso.Substring(0, 10) : iso;
        }

        // 启动阶段枚举值转成简洁中文，未知值原样返回。
        public static string StageName(string stage)
        {
            if (stage == null || stage.Length == 0) return "准备中";
            // Trimming and lower-casing let " Assets " match, but an unknown stage is returned in
            // its original, untrimmed form.
            string s = stage.Trim().ToLowerInvariant();
            if (s == "manifest") return "读取版本清单";
            if (s == "detail") return "下载版本信息";
            if (s == "client") return "下载客户端 jar";
            if (s == "libraries") return "下载依赖库";
            if (s == "assets") return "下载资源文件";
            if (s == "logconfig") return "下载日志配置";
            if (s == "loader") return "安装加载器";
            if (s == "done") return "完成";
            return stage;
        }

        // 通过 GlobalMemoryStatusEx 读取总物理内存（GB）。失败时返回 0。
        public static double PhysicalMemoryGb()
        {
            try
            {
                MemoryStatusEx ms = new MemoryStatusEx();
                // The struct size (two uints plus seven ulongs, 64 bytes) must be written to
                // Length before the call.
                ms.Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
                // A false return or a zero total skips the conversion and falls through to 0.
                if (GlobalMemoryStatusEx(ref ms) && ms.TotalPhys > 0)
                {
                    // Bytes to GiB; 17179869184 bytes gives 16.0.
                    return ms.TotalPhys / (1024.0 * 1024 * 1024);
                }
            }
            catch { }
            return 0.0;
        }

        // 推荐分配：总内存 ≤8G 用 2048，≤16G 用 4096，其余用 6144；同时受总内存 ×0.6 约束，
        // 避免在只有 4~6G 物理内存的机器上把 6144 直接写进启动参数造成首次启动失败。
        public static int SuggestMemoryMb()
        {
            double gb = PhysicalMemoryGb();
            // When memory cannot be read, 4096 is returned with no cap applied.
            if (gb <= 0) return 4096;
            int mb;
            if (gb <= 8) mb = 2048; else if (gb <= 16) mb = 4096; else mb = 6144;
            // The cap is 60% of total memory in MB. At 2 GB it is 1228, which replaces the 2048
            // tier. At 6 GB it is 3686, so 2048 stays. Above 16 GB it is at least 10069, so 6144
            // stays.
            int cap = (int)(gb * 1024 * 0.6);
            // A cap of 512 or less is ignored, so below roughly 0.83 GB the tier value of 2048 is
            // returned unchanged.
            if (cap > 512 && mb > cap) mb = cap;
            return mb;
        }

        /// <summary>
        /// Sequential layout keeps the fields in the order and sizes the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        /// <summary>
        /// Returns false on failure, which PhysicalMemoryGb checks before reading TotalPhys.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
    }
}
