/*
 * Builds the launcher's WPF look in code. A set of frozen, shared brushes feeds factory methods
 * that return ready-styled text blocks, buttons, input boxes, a check box, cards, pills, a thin
 * progress bar, a label/value grid row and a brand mark. Buttons, text boxes and the check box
 * each get their own ControlTemplate built with FrameworkElementFactory. The template triggers
 * target named parts ("bd", "cp", "box", "tick") rather than the control itself. Callers can keep
 * references to the returned parts, such as a capsule's dot and text or a bar's fill, and restyle
 * them later.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace McRoomLauncher
{
    /// <summary>
    /// 启动器统一的配色与控件工厂（黑金主题，主窗口背后是 AppBackground 的近黑金色底）。
    /// 画刷是共享的冻结实例：AppBackground 按引用比较 BrBackground，不能每次 new。
    /// 按钮的悬停/按下/禁用都写在模板触发器里（指向 "bd"），调用方设的本地值不会被样式压掉。
    /// </summary>
    public static class UiKit
    {
        // ---- 画刷（必须在任何用到它们的静态字段之前声明）----
        public static readonly SolidColorBrush BrBackground = Solid("#0B0907");
        public static readonly SolidColorBrush BrSidebar = Solid("#D90E0B08");
        public static readonly SolidColorBrush BrCard = Solid("#17130E");
        public static readonly SolidColorBrush BrBorder = Solid("#2E271D");
        public static readonly SolidColorBrush BrText = Solid("#F2EADB");
        public static readonly SolidColorBrush BrTextSecondary = Solid("#BDB29F");
        public static readonly SolidColorBrush BrTextMuted = Solid("#857B6B");
        /// <summary>
        /// The accent is reused across the kit: primary button fill, hover and focus borders,
        /// checked box fill, text selection and the progress fill.
        /// </summary>
        public static readonly SolidColorBrush BrAccent = Solid("#D9B45F");
        /// <summary>
        /// SoftButton uses this for both its background and its border, so the border only shows
        /// once hover swaps it to the accent.
        /// </summary>
        public static readonly SolidColorBrush BrAccentLight = Solid("#2A2314");
        public static readonly SolidColorBrush BrWhite = Solid("#FFFFFF");
        public static readonly SolidColorBrush BrHoverSoft = Solid("#241E16");
        public static readonly SolidColorBrush BrNavHover = Solid("#1C1812");
        public static readonly SolidColorBrush BrNeutralLight = Solid("#221D17");
        /// <summary>
        /// Used here only as the ThinBar track under the accent fill.
        /// </summary>
        public static readonly SolidColorBrush BrPoolTrack = Solid("#2B251C");
        public static readonly SolidColorBrush BrSuccess = Solid("#3FBF7F");
        public static readonly SolidColorBrush BrSuccessLight = Solid("#142A1E");
        public static readonly SolidColorBrush BrSuccessDeep = Solid("#7BD9A6");
        public static readonly SolidColorBrush BrWarning = Solid("#E3A23B");
        public static readonly SolidColorBrush BrWarningLight = Solid("#2E2312");
        public static readonly SolidColorBrush BrWarningDeep = Solid("#F0C36A");
        public static readonly SolidColorBrush BrError = Solid("#E5564E");
        public static readonly SolidColorBrush BrErrorLight = Solid("#341614");
        public static readonly SolidColorBrush BrErrorDeep = Solid("#FF8C84");
        // 透明但可命中（标题栏拖动靠命中测试）
        public static readonly SolidColorBrush BrTransparent = Solid("#00FFFFFF");

        /// <summary>#RRGGBB / #AARRGGBB 转颜色；坏输入给透明色，不抛异常。</summary>
        public static Color Parse(string hex)
        {
            // ConvertFromString throws on malformed text such as "#12". The empty catch swallows
            // that, and the type test rejects any non-Color result, so both paths end at
            // Transparent instead of an exception.
            try
            {
                object o = ColorConverter.ConvertFromString(hex);
                if (o is Color) return (Color)o;
            }
            catch { }
            return Colors.Transparent;
        }

        private static SolidColorBrush Solid(string hex)
        {
            // Freeze makes the brush immutable, so one instance can be shared by every element and
            // read from any thread; changing a field's Color afterwards would throw.
            SolidColorBrush b = new SolidColorBrush(Parse(hex));
            b.Freeze();
            return b;
        }

        // ================= 文字 =================

        private static TextBlock Text(string text, double size, bool semiBold, Brush fg)
        {
            // Shared base for all the text helpers. Null text becomes "", the weight stays at the
            // default unless semiBold is set, and layout rounding keeps glyph edges on whole
            // pixels.
            TextBlock t = new TextBlock();
            t.Text = text ?? "";
            t.FontSize = size;
            if (semiBold) t.FontWeight = FontWeights.SemiBold;
            t.Foreground = fg;
            t.UseLayoutRounding = true;
            return t;
        }

        public static TextBlock Title(string text)
        {
            // 15.5 px semibold, vertically centred so it lines up inside a horizontal bar next to
            // buttons.
            TextBlock t = Text(text, 15.5, true, BrText);
            t.VerticalAlignment = VerticalAlignment.Center;
            return t;
        }

        public static TextBlock PageTitle(string text) { return Text(text, 22, true, BrText); }

        public static TextBlock SectionTitle(string text) { return Text(text, 15, true, BrText); }

        public static TextBlock CardTitle(string text)
        {
            TextBlock t = Text(text, 14, true, BrText);
            // Wraps, so a long card title grows downward instead of being cut off.
            t.TextWrapping = TextWrapping.Wrap;
            return t;
        }

        public static TextBlock FieldLabel(string text) { return Text(text, 13, true, BrTextSecondary); }

        public static TextBlock Body(string text)
        {
            TextBlock t = Text(text, 13, false, BrText);
            t.TextWrapping = TextWrapping.Wrap;
            return t;
        }

        public static TextBlock Muted(string text)
        {
            TextBlock t = Text(text, 12, false, BrTextMuted);
            t.TextWrapping = TextWrapping.Wrap;
            return t;
        }

        public static TextBlock Value(string text)
        {
            // NoWrap is set explicitly, so a long value is clipped at its cell edge rather than
            // adding lines, unlike Body and Muted which wrap.
            TextBlock t = Text(text, 13.5, true, BrText);
            t.TextWrapping = TextWrapping.NoWrap;
            return t;
        }

        // ================= 按钮 =================

        // 圆角边框 "bd" + ContentPresenter；触发器按 悬停 → 按下 → 禁用 的顺序加，后加的优先
        private static ControlTemplate ButtonTemplate(double radius, Trigger hover, double disabledOpacity)
        {
            // Builds a fresh template for each button. It is a Border named "bd" whose background,
            // border brush and thickness are template-bound to the Button, holding a
            // ContentPresenter "cp" whose margin comes from the Button's Padding. The trigger
            // setters write to "bd", so they change what is drawn without touching the Button's
            // own property values.
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border), "bd");
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            // The corner radius is fixed into the template, not bound, so changing it later needs
            // a new template.
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            bd.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
            cp.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            // With access-key recognition off, an underscore in a string caption is shown as typed
            // rather than becoming a mnemonic.
            cp.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
            bd.AppendChild(cp);
            t.VisualTree = bd;

            // hover may be null, as NavButton passes. When several active triggers set the same
            // property, the later one wins. For PrimaryButton, hover sets "bd" Opacity to 0.9 and
            // pressed sets 0.85, so a held button shows 0.85. The disabled trigger comes last and
            // outranks both.
            if (hover != null) t.Triggers.Add(hover);
            Trigger pressed = new Trigger();
            pressed.Property = ButtonBase.IsPressedProperty;
            pressed.Value = true;
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "bd"));
            t.Triggers.Add(pressed);
            Trigger disabled = new Trigger();
            disabled.Property = UIElement.IsEnabledProperty;
            disabled.Value = false;
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, disabledOpacity, "bd"));
            t.Triggers.Add(disabled);
            return t;
        }

        /// <summary>
        /// Makes a single-setter IsMouseOver trigger aimed at a named template part; callers may
        /// append further setters, as CaptionButton does.
        /// </summary>
        private static Trigger Hover(DependencyProperty property, object value, string target)
        {
            Trigger tr = new Trigger();
            tr.Property = UIElement.IsMouseOverProperty;
            tr.Value = true;
            tr.Setters.Add(new Setter(property, value, target));
            return tr;
        }

        private static Button MakeButton(Brush bg, Brush border, double borderWidth, Brush fg, double size,
            double minHeight, Thickness padding, double radius, Trigger hover)
        {
            // Supplies the default disabled opacity of 0.45; only RowButton passes its own value.
            return MakeButton(bg, border, borderWidth, fg, size, minHeight, padding, radius, hover, 0.45);
        }

        private static Button MakeButton(Brush bg, Brush border, double borderWidth, Brush fg, double size,
            double minHeight, Thickness padding, double radius, Trigger hover, double disabledOpacity)
        {
            // Sets the properties the template binds to (Background, BorderBrush, BorderThickness,
            // Padding, content alignment), plus font size, minimum height and the hand cursor. A
            // null FocusVisualStyle drops the dashed keyboard-focus rectangle. Each call builds
            // its own template around the trigger it is given.
            Button b = new Button();
            b.Background = bg;
            b.BorderBrush = border;
            b.BorderThickness = new Thickness(borderWidth);
            b.Foreground = fg;
            b.FontSize = size;
            b.MinHeight = minHeight;
            b.Padding = padding;
            b.HorizontalContentAlignment = HorizontalAlignment.Center;
            b.VerticalContentAlignment = VerticalAlignment.Center;
            b.Cursor = Cursors.Hand;
            b.FocusVisualStyle = null;
            b.SnapsToDevicePixels = true;
            b.UseLayoutRounding = true;
            b.Template = ButtonTemplate(radius, hover, disabledOpacity);
            return b;
        }

        /// <summary>主按钮：内容是 TextBlock（首页的连接按钮按 TextBlock 读写文字）。</summary>
        public static Button PrimaryButton(string text)
        {
            // Accent fill and border with white text; on hover only the "bd" opacity drops to 0.9
            // and no colours change. The caption TextBlock inherits FontWeight and Foreground from
            // the Button, so text later written into it keeps the styling.
            Button b = MakeButton(BrAccent, BrAccent, 1, BrWhite, 13, 32, new Thickness(18, 0, 18, 0), 14,
                Hover(UIElement.OpacityProperty, 0.9, "bd"));
            b.FontWeight = FontWeights.SemiBold;
            TextBlock caption = new TextBlock();
            caption.Text = text ?? "";
            b.Content = caption;
            return b;
        }

        public static Button SecondaryButton(string text)
        {
            // Card-coloured with the regular border; hover recolours only the border of "bd" to
            // the accent.
            Button b = MakeButton(BrCard, BrBorder, 1, BrText, 13, 32, new Thickness(16, 0, 16, 0), 14,
                Hover(Border.BorderBrushProperty, BrAccent, "bd"));
            b.Content = text ?? "";
            return b;
        }

        public static Button SmallButton(string text)
        {
            // Same as SecondaryButton, with font 12, minimum height 28, narrower padding and
            // radius 12.
            Button b = MakeButton(BrCard, BrBorder, 1, BrText, 12, 28, new Thickness(12, 0, 12, 0), 12,
                Hover(Border.BorderBrushProperty, BrAccent, "bd"));
            b.Content = text ?? "";
            return b;
        }

        public static Button SoftButton(string text)
        {
            // Background and border share BrAccentLight, so the border is invisible until hover
            // turns it accent; the text is accent and semibold.
            Button b = MakeButton(BrAccentLight, BrAccentLight, 1, BrAccent, 13, 32, new Thickness(14, 0, 14, 0), 14,
                Hover(Border.BorderBrushProperty, BrAccent, "bd"));
            b.FontWeight = FontWeights.SemiBold;
            b.Content = text ?? "";
            return b;
        }

        /// <summary>无底无边的文字按钮，悬停时铺 hoverBg。</summary>
        public static Button GhostButton(string text, Brush hoverBg, Brush fg)
        {
            // Border width is zero, so only the background reacts to hover. BrTransparent still
            // takes hit tests, so the whole padded area stays clickable.
            Button b = MakeButton(BrTransparent, BrTransparent, 0, fg, 13, 30, new Thickness(10, 0, 10, 0), 10,
                Hover(Border.BackgroundProperty, hoverBg, "bd"));
            b.Content = text ?? "";
            return b;
        }

        /// <summary>标题栏上的 – / ✕：悬停时底色 hoverBg、字色 hoverFg。</summary>
        public static Button CaptionButton(string glyph, Brush hoverBg, Brush hoverFg)
        {
            // One trigger carries two setters: the "bd" background, and the inherited
            // TextElement.Foreground on the presenter "cp". A string glyph shown by the
            // presenter's generated TextBlock therefore picks up hoverFg.
            Trigger hover = Hover(Border.BackgroundProperty, hoverBg, "bd");
            hover.Setters.Add(new Setter(System.Windows.Documents.TextElement.ForegroundProperty, hoverFg, "cp"));
            // MinHeight 0 together with the fixed 34×30 size keeps every caption button the same
            // size whatever glyph it holds.
            Button b = MakeButton(BrTransparent, BrTransparent, 0, BrTextSecondary, 13, 0, new Thickness(0), 10, hover);
            b.Width = 34;
            b.Height = 30;
            // The family string lists a fallback, so glyphs missing from the first font are taken
            // from the second.
            b.FontFamily = new FontFamily("Segoe UI Symbol, Microsoft YaHei UI");
            b.Content = glyph ?? "";
            return b;
        }

        /// <summary>侧栏按钮：悬停由 Nav 自己改 Background，这里不加悬停触发器。</summary>
        public static Button NavButton()
        {
            // Fixed 40 px height, left-aligned content and Stretch width make each item fill the
            // sidebar column. No hover trigger is passed, so any hover look comes from the caller
            // changing Background, which the template binds.
            Button b = MakeButton(BrTransparent, BrTransparent, 0, BrText, 13, 0, new Thickness(12, 0, 12, 0), 12, null);
            b.Height = 40;
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            return b;
        }

        /// <summary>整行可点的列表项：内容横向撑满。</summary>
        public static Button RowButton(UIElement content)
        {
            // Content stretches horizontally, so a layout inside it, such as a Grid with a star
            // column, can push items to the right edge. Disabled rows fade to 0.55 rather than the
            // default 0.45.
            Button b = MakeButton(BrCard, BrBorder, 1, BrText, 13, 0, new Thickness(10, 6, 10, 6), 12,
                Hover(Border.BorderBrushProperty, BrAccent, "bd"), 0.55);
            b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.Content = content;
            return b;
        }

        // ================= 输入 =================

        // TextBox / PasswordBox 共用：圆角边框 "bd" 里放 PART_ContentHost，聚焦时描主色边
        private static ControlTemplate BoxTemplate(Type type, double radius)
        {
            // Padding is bound onto the Border, not the host, so it insets the text area inside
            // the rounded frame. There is no hover state; only focus and disabled change the look.
            ControlTemplate t = new ControlTemplate(type);
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border), "bd");
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            bd.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            // TextBox / PasswordBox 只认这个名字的编辑区
            FrameworkElementFactory host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            host.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
            // The host follows VerticalContentAlignment, which Input sets to Top for multiline
            // boxes and to Center for single-line boxes.
            host.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            bd.AppendChild(host);
            t.VisualTree = bd;
            Trigger focus = new Trigger();
            // While the TextBox or PasswordBox holds keyboard focus, the frame border turns
            // accent; it returns to the bound BorderBrush when focus leaves.
            focus.Property = UIElement.IsKeyboardFocusedProperty;
            focus.Value = true;
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, BrAccent, "bd"));
            t.Triggers.Add(focus);
            Trigger disabled = new Trigger();
            disabled.Property = UIElement.IsEnabledProperty;
            disabled.Value = false;
            // Only the frame "bd" fades; the control's own Opacity is left alone.
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55, "bd"));
            t.Triggers.Add(disabled);
            return t;
        }

        public static TextBox Input(bool multiline)
        {
            // Single-line boxes get MinHeight 40, horizontal padding only and centred text.
            // Multiline boxes accept Enter, wrap, start at the top, scroll vertically when needed
            // and use radius 12 instead of 14.
            TextBox b = new TextBox();
            b.Foreground = BrText;
            b.Background = BrCard;
            b.BorderBrush = BrBorder;
            b.BorderThickness = new Thickness(1);
            b.CaretBrush = BrText;
            // Selection uses the accent so highlighted text stands out on the dark card
            // background.
            b.SelectionBrush = BrAccent;
            b.FontSize = 14;
            b.SnapsToDevicePixels = true;
            b.UseLayoutRounding = true;
            if (multiline)
            {
                b.AcceptsReturn = true;
                b.TextWrapping = TextWrapping.Wrap;
                b.VerticalContentAlignment = VerticalAlignment.Top;
                b.Padding = new Thickness(10, 8, 10, 8);
                b.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            else
            {
                b.MinHeight = 40;
                b.Padding = new Thickness(12, 0, 12, 0);
                b.VerticalContentAlignment = VerticalAlignment.Center;
            }
            b.Template = BoxTemplate(typeof(TextBox), multiline ? 12 : 14);
            return b;
        }

        /// <summary>密码框（PasswordBox 没有多行，参数不起作用）。</summary>
        public static PasswordBox Pw(bool multiline)
        {
            // Same frame, colours, height and padding as a single-line Input. MaxLength 64 caps
            // what can be typed, and each character is drawn as PasswordChar.
            PasswordBox b = new PasswordBox();
            b.FontSize = 14;
            b.Foreground = BrText;
            b.Background = BrCard;
            b.BorderBrush = BrBorder;
            b.BorderThickness = new Thickness(1);
            b.CaretBrush = BrText;
            b.SelectionBrush = BrAccent;
            b.Padding = new Thickness(12, 0, 12, 0);
            b.MinHeight = 40;
            b.MaxLength = 64;
            b.PasswordChar = '●';
            b.VerticalContentAlignment = VerticalAlignment.Center;
            b.SnapsToDevicePixels = true;
            b.UseLayoutRounding = true;
            b.Template = BoxTemplate(typeof(PasswordBox), 14);
            return b;
        }

        /// <summary>勾选框：16×16 圆角小方块，勾上时主色底 + 白勾。</summary>
        public static CheckBox CheckBox(string text)
        {
            // The type is written out in full because, inside this class, the bare name CheckBox
            // is also this method.
            System.Windows.Controls.CheckBox c = new System.Windows.Controls.CheckBox();
            c.Content = text ?? "";
            c.Foreground = BrText;
            c.FontSize = 13;
            c.VerticalContentAlignment = VerticalAlignment.Center;
            c.Cursor = Cursors.Hand;
            c.FocusVisualStyle = null;

            // The template is built from scratch: a horizontal StackPanel holding a 16×16 Border
            // "box" with the tick Path inside, followed by the content presenter 8 px to its
            // right.
            ControlTemplate t = new ControlTemplate(typeof(System.Windows.Controls.CheckBox));
            FrameworkElementFactory row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            // A transparent background makes the whole row, including the gap between box and
            // label, respond to the mouse.
            row.SetValue(Panel.BackgroundProperty, BrTransparent);
            FrameworkElementFactory box = new FrameworkElementFactory(typeof(Border), "box");
            box.SetValue(FrameworkElement.WidthProperty, 16.0);
            box.SetValue(FrameworkElement.HeightProperty, 16.0);
            box.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            box.SetValue(Border.BackgroundProperty, BrCard);
            box.SetValue(Border.BorderBrushProperty, BrBorder);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            FrameworkElementFactory tick = new FrameworkElementFactory(typeof(Path), "tick");
            tick.SetValue(Path.DataProperty, Geometry.Parse("M3,8 L6.5,11.5 L13,4.5"));
            tick.SetValue(Shape.StrokeProperty, BrWhite);
            tick.SetValue(Shape.StrokeThicknessProperty, 2.0);
            // The tick starts collapsed and is shown only by the IsChecked=true trigger; a null
            // IsChecked matches no trigger and looks unchecked.
            tick.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            box.AppendChild(tick);
            row.AppendChild(box);
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            cp.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
            row.AppendChild(cp);
            t.VisualTree = row;

            Trigger hover = Hover(Border.BorderBrushProperty, BrAccent, "box");
            t.Triggers.Add(hover);
            Trigger on = new Trigger();
            on.Property = ToggleButton.IsCheckedProperty;
            on.Value = true;
            // When checked, the box fill and border both become accent, so the white tick is drawn
            // on a solid accent square.
            on.Setters.Add(new Setter(Border.BackgroundProperty, BrAccent, "box"));
            on.Setters.Add(new Setter(Border.BorderBrushProperty, BrAccent, "box"));
            on.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "tick"));
            t.Triggers.Add(on);
            Trigger disabled = new Trigger();
            disabled.Property = UIElement.IsEnabledProperty;
            disabled.Value = false;
            // This setter names no target, so it fades the whole CheckBox, label included, not
            // only the box.
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            t.Triggers.Add(disabled);
            c.Template = t;
            return c;
        }

        // ================= 容器与装饰 =================

        /// <summary>圆角卡片：Grid 里一层卡片底（阴影在单独的底板上，不糊字）+ 内容边框。</summary>
        public static Grid SoftCard(UIElement content)
        {
            // Two Borders share the Grid's single cell. The back one only casts the shadow and
            // ignores the mouse; the front one draws the border, the 20/18 padding and the
            // content. Both use radius 20, so the shadow outline matches the card.
            Grid g = new Grid();
            Border shadow = new Border();
            shadow.Background = BrCard;
            shadow.CornerRadius = new CornerRadius(20);
            shadow.Effect = SoftShadow();
            shadow.IsHitTestVisible = false;
            g.Children.Add(shadow);
            Border card = new Border();
            card.Background = BrCard;
            card.BorderBrush = BrBorder;
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(20);
            card.Padding = new Thickness(20, 18, 20, 18);
            card.SnapsToDevicePixels = true;
            card.Child = content;
            g.Children.Add(card);
            return g;
        }

        /// <summary>小胶囊标签；Child 是 TextBlock（调用方会改它的文字）。</summary>
        public static Border Tag(string text, Brush bg, Brush fg)
        {
            // A radius of 999 is far beyond half the height of any pill, so the ends are fully
            // round. Left alignment stops the tag from stretching across its parent.
            Border b = new Border();
            b.Background = bg;
            b.CornerRadius = new CornerRadius(999);
            b.Padding = new Thickness(8, 2, 8, 2);
            b.HorizontalAlignment = HorizontalAlignment.Left;
            TextBlock t = Text(text, 11.5, true, fg);
            b.Child = t;
            return b;
        }

        /// <summary>状态胶囊：圆点 + 文字，调用方之后改底色、点色和文字。</summary>
        public static Border Capsule(Brush bg, out Ellipse dot, out TextBlock text)
        {
            // The dot and text are returned through out parameters, so the caller can recolour and
            // relabel them later without searching the tree. It starts with empty text and a muted
            // dot.
            Border b = new Border();
            b.Background = bg;
            b.CornerRadius = new CornerRadius(999);
            b.Padding = new Thickness(10, 4, 12, 4);
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.VerticalAlignment = VerticalAlignment.Center;
            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Horizontal;
            dot = new Ellipse();
            dot.Width = 8;
            dot.Height = 8;
            dot.Fill = BrTextMuted;
            dot.Margin = new Thickness(0, 0, 6, 0);
            dot.VerticalAlignment = VerticalAlignment.Center;
            sp.Children.Add(dot);
            text = Text("", 12, false, BrTextSecondary);
            text.VerticalAlignment = VerticalAlignment.Center;
            sp.Children.Add(text);
            b.Child = sp;
            return b;
        }

        /// <summary>细进度条：轨道 + 填充；调用方按百分比改 fill.Width。</summary>
        public static Grid ThinBar(out Border fill)
        {
            // Track and fill overlap in one 6 px row. The fill is left-aligned with Width 0, so
            // nothing shows until the caller sets a width: at 40% on a track 300 px wide,
            // fill.Width becomes 120.
            Grid g = new Grid();
            g.Height = 6;
            g.HorizontalAlignment = HorizontalAlignment.Stretch;
            Border track = new Border();
            track.Background = BrPoolTrack;
            track.CornerRadius = new CornerRadius(3);
            g.Children.Add(track);
            fill = new Border();
            fill.Background = BrAccent;
            fill.CornerRadius = new CornerRadius(3);
            fill.HorizontalAlignment = HorizontalAlignment.Left;
            fill.Width = 0;
            g.Children.Add(fill);
            return g;
        }

        /// <summary>「标签 | 值」一行；空网格先补 76px | * 两列，行不够就补 Auto 行。</summary>
        public static void InfoRow(Grid grid, int row, string label, UIElement value, double gapBelow)
        {
            // A null grid is ignored. Columns are added only to a grid that has none, so a grid
            // with its own columns keeps them.
            if (grid == null) return;
            if (grid.ColumnDefinitions.Count == 0)
            {
                ColumnDefinition c0 = new ColumnDefinition();
                c0.Width = new GridLength(76);
                grid.ColumnDefinitions.Add(c0);
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            // Rows are padded up to the requested index. On an empty grid, row 2 adds three Auto
            // rows (0, 1, 2), and later calls for lower rows add nothing.
            while (grid.RowDefinitions.Count <= row)
            {
                RowDefinition r = new RowDefinition();
                r.Height = GridLength.Auto;
                grid.RowDefinitions.Add(r);
            }
            TextBlock l = FieldLabel(label);
            l.VerticalAlignment = VerticalAlignment.Center;
            // gapBelow becomes the bottom margin of both the label and the value, so both cells
            // keep the same gap under the row.
            l.Margin = new Thickness(0, 0, 0, gapBelow);
            Grid.SetRow(l, row);
            Grid.SetColumn(l, 0);
            grid.Children.Add(l);
            // A null value leaves a label-only row.
            if (value == null) return;
            FrameworkElement fe = value as FrameworkElement;
            // Only the bottom margin is replaced; the left, top and right margins the caller set
            // on the value survive. A value that is not a FrameworkElement gets no gap.
            if (fe != null) fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top, fe.Margin.Right, gapBelow);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }

        /// <summary>品牌小鲸鱼：圆角底块 + 鲸鱼剪影 + 眼睛 + 两道喷水。</summary>
        public static Viewbox WhaleMark(double size, Brush primary, Brush secondary)
        {
            // Everything is drawn on a 24×24 canvas, and the Viewbox scales it uniformly to
            // size×size, so size 48 doubles every coordinate. primary colours the tile and the
            // eye, secondary the body and the spout strokes, so the eye reads as a hole in the
            // body. Each drawn part ignores hit testing.
            Canvas c = new Canvas();
            c.Width = 24;
            c.Height = 24;
            Border tile = new Border();
            tile.Width = 24;
            tile.Height = 24;
            tile.CornerRadius = new CornerRadius(6);
            tile.Background = primary;
            tile.IsHitTestVisible = false;
            c.Children.Add(tile);
            Path body = new Path();
            body.Data = Geometry.Parse("M4,13 C4,9.5 7.5,7.5 12,7.5 C15.5,7.5 18.5,9 19.5,11 L22,9 L21.5,14.5 L19.5,13.2 C18.5,16.2 15.5,18 11.5,18 C7,18 4,16 4,13 Z");
            body.Fill = secondary;
            body.IsHitTestVisible = false;
            c.Children.Add(body);
            Ellipse eye = new Ellipse();
            eye.Width = 1.6;
            eye.Height = 1.6;
            eye.Fill = primary;
            eye.IsHitTestVisible = false;
            Canvas.SetLeft(eye, 7.2);
            Canvas.SetTop(eye, 11);
            c.Children.Add(eye);
            Path spout = new Path();
            spout.Data = Geometry.Parse("M10,6.5 C9.5,5 8.5,4 7.5,3.5 M11,6.5 C11.5,5 12.5,4 13.5,3.5");
            spout.Stroke = secondary;
            spout.StrokeThickness = 1.2;
            spout.StrokeStartLineCap = PenLineCap.Round;
            spout.StrokeEndLineCap = PenLineCap.Round;
            spout.IsHitTestVisible = false;
            c.Children.Add(spout);
            Viewbox v = new Viewbox();
            v.Width = size;
            v.Height = size;
            v.Stretch = Stretch.Uniform;
            v.Child = c;
            return v;
        }

        /// <summary>柔和投影（冻结实例，可放进模板工厂）。</summary>
        public static DropShadowEffect SoftShadow()
        {
            // Returns a new frozen effect on every call. Direction 270 casts the shadow straight
            // down, offset by 3 with blur 18 at 18% opacity.
            DropShadowEffect e = new DropShadowEffect();
            e.Color = Colors.Black;
            e.BlurRadius = 18;
            e.ShadowDepth = 3;
            e.Direction = 270;
            e.Opacity = 0.18;
            e.Freeze();
            return e;
        }
    }
}
