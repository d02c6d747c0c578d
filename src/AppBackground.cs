using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace McRoomLauncher
{
    // Animated backdrop layer: a dark diagonal base gradient, a faint golden sky at
    // the top, slowly drifting gold glow ellipses, a radial vignette and a sparse
    // field of rising gold dust.
    //
    // Input safety:
    //  * The layer is inserted as the first child of the given grid at Row 0 /
    //    Column 0 with RowSpan / ColumnSpan SpanAll, so it covers the whole grid.
    //  * ZIndex is an explicit -10, below the other children.
    //  * IsHitTestVisible=false on the layer and every shape inside, so clicks and
    //    hit-testing pass straight through to the controls above it.
    //
    // Performance:
    //  * 36 small dust dots, animated through their RenderTransform and Opacity only.
    //  * 3 glow ellipses plus one wide glow band with mostly transparent radial
    //    gradients, animated through RenderTransform and Opacity only.
    //  * No per-frame callback and no effects.
    public static class AppBackground
    {
        private const int DustCount = 36;
        // Row / column span large enough to cover every row and column of the host grid.
        private const int SpanAll = 999;

        // Installs the layer as a child of `root` at Row 0 / Column 0 with
        // RowSpan/ColumnSpan SpanAll and ZIndex -10. Backgrounds under `root` that
        // use the shared UiKit.BrBackground brush are made transparent so the layer
        // shows through, and the animations start once the layer is loaded.
        public static void Install(Grid root)
        {
            // A null grid is ignored silently, so callers need no check of their own.
            if (root == null) return;
            try
            {
                // BuildLayer fills this list with every glow and dust shape. The SizeChanged and
                // Loaded handlers read it later to place those shapes relative to the current
                // layer size.
                var anchors = new List<Anchor>();
                var layer = BuildLayer(anchors);
                layer.ClipToBounds = true;
                layer.IsHitTestVisible = false;
                layer.HorizontalAlignment = HorizontalAlignment.Stretch;
                layer.VerticalAlignment = VerticalAlignment.Stretch;
                Grid.SetRow(layer, 0);
                Grid.SetColumn(layer, 0);
                Grid.SetRowSpan(layer, SpanAll);
                Grid.SetColumnSpan(layer, SpanAll);
                // Explicit -10, inserted at the front of root's children; no sibling is moved.
                Panel.SetZIndex(layer, -10);
                // Inserting at index 0 keeps the layer first in child order. Together with the
                // ZIndex of -10 it is drawn beneath every existing sibling.
                root.Children.Insert(0, layer);

                // The storyboard is built here, but it only starts in the Loaded handler, once the
                // layer has a size.
                var board = BuildStoryboard(layer);

                // Opaque backgrounds are cleared once, on the first size change or on Loaded.
                bool cleared = false;
                // Anchors are placed again on every resize, so each shape keeps its relative
                // position when the window is resized.
                layer.SizeChanged += (s, e) =>
                {
                    LayoutAnchors(anchors, layer);
                    if (!cleared)
                    {
                        cleared = true;
                        ClearOpaqueBackgrounds(root);
                    }
                };
                layer.Loaded += (s, e) =>
                {
                    LayoutAnchors(anchors, layer);
                    // Loaded clears the backgrounds no matter what the flag says. Setting the flag
                    // here stops a later SizeChanged from walking the tree a second time.
                    cleared = true;
                    ClearOpaqueBackgrounds(root);
                    // Passing the layer as the containing object lets the storyboard resolve the
                    // "glowN" / "dustN" names registered on it. Any failure to start is swallowed,
                    // which leaves a static backdrop.
                    try { board.Begin((FrameworkElement)layer, false); } catch { }
                };
            }
            catch
            {
                // Background must never crash the window it is installed into.
            }
        }

        // A shape placed on a canvas at a position relative to the layer size.
        private class Anchor
        {
            public FrameworkElement El;
            public double RelX;
            public double RelY;
            public Anchor(FrameworkElement el, double relX, double relY)
            {
                El = el;
                RelX = relX;
                RelY = relY;
            }
        }

        private static void LayoutAnchors(List<Anchor> anchors, FrameworkElement layer)
        {
            double w = layer.ActualWidth;
            double h = layer.ActualHeight;
            if (w < 1 || h < 1) return; // Loaded can fire before the first layout pass.
            for (int i = 0; i < anchors.Count; i++)
            {
                var a = anchors[i];
                if (a == null || a.El == null) continue;
                // A shape without an explicit Width or Height reports NaN, which is counted as 0,
                // so its top-left corner sits on the anchor point. Example: RelX 0.16, layer width
                // 1000, ellipse width 780 gives Left = 160 - 390 = -230.
                double ew = a.El.Width;
                double eh = a.El.Height;
                if (double.IsNaN(ew)) ew = 0;
                if (double.IsNaN(eh)) eh = 0;
                Canvas.SetLeft(a.El, a.RelX * w - ew / 2.0);
                Canvas.SetTop(a.El, a.RelY * h - eh / 2.0);
            }
        }

        // ---------------------------------------------------------------
        // Internal
        // ---------------------------------------------------------------

        // Walks the visual tree beneath `node` recursively and makes every Panel /
        // Border / Control whose background is the shared UiKit.BrBackground
        // instance transparent. Other brushes are left untouched.
        private static void ClearOpaqueBackgrounds(DependencyObject node)
        {
            if (node == null) return;
            int count = 0;
            try { count = VisualTreeHelper.GetChildrenCount(node); }
            catch { return; }
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                var p = child as Panel;
                var b = child as Border;
                var c = child as Control;
                Brush bg = null;
                if (p != null) bg = p.Background;
                else if (b != null) bg = b.Background;
                else if (c != null) bg = c.Background;
                // The comparison is by reference, so a separate brush with the same colour stays
                // opaque. Only the shared UiKit.BrBackground instance is cleared.
                if (bg != null && ReferenceEquals(bg, UiKit.BrBackground))
                {
                    if (p != null) p.Background = Brushes.Transparent;
                    else if (b != null) b.Background = Brushes.Transparent;
                    else if (c != null) c.Background = Brushes.Transparent;
                }
                // The walk continues into every child, whether or not that child's background was
                // cleared. This includes the backdrop layer itself, which uses other brushes and
                // is left as it is.
                if (child != null) ClearOpaqueBackgrounds(child);
            }
        }

        // Three-stop diagonal base gradient from a warm near-black to a darker
        // near-black.
        private static Brush BaseBrush()
        {
            var g = new LinearGradientBrush();
            g.StartPoint = new Point(0.0, 0.0);
            g.EndPoint = new Point(1.0, 1.0);
            g.GradientStops.Add(new GradientStop(UiKit.Parse("#0A0806"), 0.0));
            g.GradientStops.Add(new GradientStop(UiKit.Parse("#080706"), 0.45));
            g.GradientStops.Add(new GradientStop(UiKit.Parse("#050403"), 1.0));
            g.Freeze();
            return g;
        }

        // Very faint golden sky at the top fading out downwards.
        private static Brush SkyBrush()
        {
            var g = new LinearGradientBrush();
            g.StartPoint = new Point(0.5, 0.0);
            g.EndPoint = new Point(0.5, 1.0);
            g.GradientStops.Add(new GradientStop(Color.FromArgb(22, 217, 180, 95), 0.0));  // ~8.6% alpha at very top
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, 217, 180, 95), 0.42));   // gone by ~42% height
            g.Freeze();
            return g;
        }

        // Soft radial vignette: transparent around the upper centre, darkening
        // toward the edges.
        private static Brush VignetteBrush()
        {
            var g = new RadialGradientBrush();
            g.Center = new Point(0.5, 0.44);
            g.GradientOrigin = new Point(0.5, 0.44);
            g.RadiusX = 0.82; g.RadiusY = 0.92;
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.26));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(74, 0, 0, 0), 0.78));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(156, 0, 0, 0), 1.0));
            g.Freeze();
            return g;
        }
        // Gold radial glow fading to transparent at the rim.
        // Frozen brush, one per glow ellipse.
        private static Brush GoldGlowBrush(double alpha, double spread)
        {
            var g = new RadialGradientBrush();
            g.Center = new Point(0.5, 0.5);
            g.GradientOrigin = new Point(0.5, 0.5);
            // Spread 1.0 puts the transparent rim exactly on the ellipse edge. With 1.6 the edge
            // falls at gradient offset 1/1.6 = 0.625, between the 0.38 and 0.72 stops, so the band
            // is cut off before it fades out completely.
            // A relative radius of 0.5 reaches the edge of the bounding box, so spread is halved.
            g.RadiusX = spread * 0.5; g.RadiusY = spread * 0.5;
            var c = UiKit.Parse("#D9B45F");
            // Alpha is truncated to a byte. For alpha 0.20 the stops are 51, 28 and 9; for the
            // band's 0.07 they are 17, 9 and 3.
            g.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(255 * alpha), c.R, c.G, c.B), 0.0));
            g.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(255 * alpha * 0.55), c.R, c.G, c.B), 0.38));
            g.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(255 * alpha * 0.18), c.R, c.G, c.B), 0.72));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1.0));
            g.Freeze();
            return g;
        }

        // Solid gold fill used for the dust dots.
        private static Brush DustBrush(byte r, byte g, byte b)
        {
            var s = new SolidColorBrush(Color.FromArgb(255, r, g, b));
            s.Freeze();
            return s;
        }

        // Builds the whole layer once: base gradient > golden sky > glow ellipses >
        // vignette > dust dots. Every shape has IsHitTestVisible=false.
        // The glow ellipses and dust dots sit on their own canvases so the
        // storyboard can find them.
        private static Grid BuildLayer(List<Anchor> anchors)
        {
            var root = new Grid();
            root.Background = BaseBrush();

            // Golden sky paint (static).
            var sky = new System.Windows.Shapes.Rectangle();
            sky.Fill = SkyBrush();
            sky.IsHitTestVisible = false;
            root.Children.Add(sky);

            // Glow ellipses, animated by the storyboard.
            var glowPane = new Canvas();
            glowPane.IsHitTestVisible = false;
            root.Children.Add(glowPane);
            AddGlow(glowPane, anchors, relX: 0.16, relY: 0.06, w: 780, h: 780, opacity: 0.20,
                    seconds: 46, dx: 90, dy: 60);
            AddGlow(glowPane, anchors, relX: 0.90, relY: 0.46, w: 900, h: 820, opacity: 0.15,
                    seconds: 58, dx: -70, dy: 46);
            // relY 1.02 puts this centre just below the bottom edge; the layer's ClipToBounds cuts
            // off the part outside.
            AddGlow(glowPane, anchors, relX: 0.22, relY: 1.02, w: 760, h: 700, opacity: 0.11,
                    seconds: 52, dx: 64, dy: -42);
            // Single wide, flat haze band across the upper middle (also breathes).
            AddGlowBand(glowPane, anchors, relX: 0.52, relY: 0.30, w: 1500, h: 190, opacity: 0.07,
                        seconds: 64, dx: -120, dy: 22);

            // Vignette over the glows (static).
            var vig = new System.Windows.Shapes.Rectangle();
            vig.Fill = VignetteBrush();
            vig.IsHitTestVisible = false;
            root.Children.Add(vig);

            // Dust dots above the glow and vignette.
            var dustPane = new Canvas();
            dustPane.IsHitTestVisible = false;
            root.Children.Add(dustPane);
            BuildDust(dustPane, anchors);

            return root;
        }

        private static void AddGlow(Canvas host, List<Anchor> anchors, double relX, double relY, double w, double h,
                                   double opacity, double seconds, double dx, double dy)
        {
            var ellipse = new Ellipse();
            ellipse.Width = w;
            ellipse.Height = h;
            ellipse.Fill = GoldGlowBrush(opacity, 1.0);
            ellipse.Opacity = 1.0;
            ellipse.IsHitTestVisible = false;
            ellipse.RenderTransform = new TranslateTransform(0, 0);
            // A three-element double[] Tag is how BuildStoryboard recognises a glow. Dust uses six
            // elements, and the two lengths must stay different.
            ellipse.Tag = GlowDrift(seconds, dx, dy);
            host.Children.Add(ellipse);
            anchors.Add(new Anchor(ellipse, relX, relY));
        }

        private static void AddGlowBand(Canvas host, List<Anchor> anchors, double relX, double relY, double w, double h,
                                        double opacity, double seconds, double dx, double dy)
        {
            var ellipse = new Ellipse();
            ellipse.Width = w;
            ellipse.Height = h;
            ellipse.Fill = GoldGlowBrush(opacity, 1.6);
            ellipse.Opacity = 1.0;
            ellipse.IsHitTestVisible = false;
            ellipse.RenderTransform = new TranslateTransform(0, 0);
            ellipse.Tag = GlowDrift(seconds, dx, dy);
            host.Children.Add(ellipse);
            anchors.Add(new Anchor(ellipse, relX, relY));
        }

        // double[3] = { periodSeconds, toX, toY } tag for a glow ellipse.
        private static double[] GlowDrift(double seconds, double dx, double dy)
        {
            return new[] { seconds, dx, dy };
        }

        // Sparse dust field: 36 round dots of 1.4..4.2px, each with its own rise
        // period, rise distance, peak opacity and horizontal sway. The random
        // generator has a fixed seed so the look is the same on every run.
        private static void BuildDust(Canvas host, List<Anchor> anchors)
        {
            // The same seed always gives the same dots. Adding, removing or reordering a
            // NextDouble call below changes every dot after it.
            var rnd = new Random(20261024);
            var colors = new[] { DustBrush(232, 212, 150), DustBrush(217, 180, 95), DustBrush(240, 223, 180) };
            for (int i = 0; i < DustCount; i++)
            {
                double size = 1.4 + rnd.NextDouble() * 2.8; // 1.4..4.2px round dot
                double relX = rnd.NextDouble();
                double relY = rnd.NextDouble();
                double peakOpacity = 0.07 + rnd.NextDouble() * 0.13; // low-contrast twinkle
                double riseSeconds = 26 + rnd.NextDouble() * 22;
                double travel = 240 + rnd.NextDouble() * 300;
                double swayPx = 8 + rnd.NextDouble() * 20;
                double swaySeconds = 7 + rnd.NextDouble() * 9;

                var dot = new Ellipse();
                dot.Width = size;
                dot.Height = size;
                // The three colours take turns: dot i uses colour i % 3.
                dot.Fill = colors[i % colors.Length];
                dot.Opacity = 0.0; // storyboard animates visible opacity
                dot.IsHitTestVisible = false;
                dot.RenderTransform = new TranslateTransform(0, 0);
                // The order is { riseSeconds, travel, peakOpacity, swayPx, swaySeconds, index },
                // and BuildStoryboard reads it by these positions.
                dot.Tag = new[] { riseSeconds, travel, peakOpacity, swayPx, swaySeconds, (double)i };
                host.Children.Add(dot);
                anchors.Add(new Anchor(dot, relX, relY));
            }
        }

        // One storyboard for the whole layer, running forever:
        //  * For each glow ellipse: a slow X sweep over its period, a Y sweep over
        //    1.17x its period and an opacity breath 0.82..1 over 0.37x its period,
        //    all sine-eased and auto-reversed.
        //  * For each dust dot: a linear rise over its rise period, an opacity
        //    fade-in to its peak by 18%, held until 72% and faded out by the end,
        //    plus a sine-eased horizontal sway.
        // No per-frame CompositionTarget / DispatcherTimer anywhere.
        private static Storyboard BuildStoryboard(Grid layer)
        {
            var bb = new Storyboard();
            // Each animation targets a name registered on the layer.
            int idx = 0;
            // Both passes scan every canvas in the layer. Only the Tag length decides whether a
            // shape counts as a glow or as dust.
            for (int c = 0; c < layer.Children.Count; c++)
            {
                var pane = layer.Children[c] as Canvas;
                if (pane == null) continue;
                for (int i = 0; i < pane.Children.Count; i++)
                {
                    var ellipse = pane.Children[i] as Ellipse;
                    if (ellipse == null) continue;
                    var tag = ellipse.Tag as double[];
                    if (tag == null || tag.Length != 3) continue;
                    // The counter keeps names unique within this layer, because RegisterName does
                    // not accept the same name twice.
                    string name = "glow" + idx; idx++;
                    layer.RegisterName(name, ellipse);
                    // Slow sweep on the horizontal axis.
                    var sweepX = new DoubleAnimation(0, tag[1], new Duration(TimeSpan.FromSeconds(tag[0])));
                    sweepX.AutoReverse = true;
                    sweepX.RepeatBehavior = RepeatBehavior.Forever;
                    sweepX.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
                    Storyboard.SetTargetName(sweepX, name);
                    Storyboard.SetTargetProperty(sweepX, new PropertyPath("RenderTransform.X"));
                    bb.Children.Add(sweepX);
                    // Sweep on the vertical axis with a different period, so the
                    // movement does not repeat in sync with the horizontal one.
                    var sweepY = new DoubleAnimation(0, tag[2], new Duration(TimeSpan.FromSeconds(tag[0] * 1.17)));
                    sweepY.AutoReverse = true;
                    sweepY.RepeatBehavior = RepeatBehavior.Forever;
                    sweepY.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
                    Storyboard.SetTargetName(sweepY, name);
                    Storyboard.SetTargetProperty(sweepY, new PropertyPath("RenderTransform.Y"));
                    bb.Children.Add(sweepY);
                    // Gentle overall breathing by modulating opacity 82%..100%.
                    var breathe = new DoubleAnimation(0.82, 1.0, new Duration(TimeSpan.FromSeconds(tag[0] * 0.37)));
                    breathe.AutoReverse = true;
                    breathe.RepeatBehavior = RepeatBehavior.Forever;
                    breathe.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
                    Storyboard.SetTargetName(breathe, name);
                    Storyboard.SetTargetProperty(breathe, new PropertyPath("Opacity"));
                    bb.Children.Add(breathe);
                }
            }

            int dIdx = 0;
            for (int c = 0; c < layer.Children.Count; c++)
            {
                var pane = layer.Children[c] as Canvas;
                if (pane == null) continue;
                for (int i = 0; i < pane.Children.Count; i++)
                {
                    var ellipse = pane.Children[i] as Ellipse;
                    if (ellipse == null) continue;
                    var tag = ellipse.Tag as double[];
                    if (tag == null || tag.Length != 6) continue;
                    string name = "dust" + dIdx; dIdx++;
                    layer.RegisterName(name, ellipse);
                    var period = new Duration(TimeSpan.FromSeconds(tag[0]));

                    // Linear rise by the dot's travel distance.
                    var up = new DoubleAnimationUsingKeyFrames();
                    up.Duration = period;
                    up.RepeatBehavior = RepeatBehavior.Forever;
                    up.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
                    // A negative Y moves the dot upward by `travel` pixels (240..540).
                    up.KeyFrames.Add(new LinearDoubleKeyFrame(-tag[1], KeyTime.FromPercent(1.0)));
                    Storyboard.SetTargetName(up, name);
                    Storyboard.SetTargetProperty(up, new PropertyPath("RenderTransform.Y"));
                    bb.Children.Add(up);

                    // Opacity follows the same period: fade in, hold at the peak, fade out.
                    var opacityLoop = new DoubleAnimationUsingKeyFrames();
                    opacityLoop.Duration = period;
                    opacityLoop.RepeatBehavior = RepeatBehavior.Forever;
                    opacityLoop.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
                    opacityLoop.KeyFrames.Add(new LinearDoubleKeyFrame(tag[2], KeyTime.FromPercent(0.18)));
                    opacityLoop.KeyFrames.Add(new LinearDoubleKeyFrame(tag[2], KeyTime.FromPercent(0.72)));
                    opacityLoop.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1.0)));
                    Storyboard.SetTargetName(opacityLoop, name);
                    Storyboard.SetTargetProperty(opacityLoop, new PropertyPath("Opacity"));
                    bb.Children.Add(opacityLoop);

                    // Small horizontal-only wander, independent of the rise.
                    var sway = new DoubleAnimation(-tag[3], tag[3], new Duration(TimeSpan.FromSeconds(tag[4])));
                    sway.AutoReverse = true;
                    sway.RepeatBehavior = RepeatBehavior.Forever;
                    sway.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
                    Storyboard.SetTargetName(sway, name);
                    Storyboard.SetTargetProperty(sway, new PropertyPath("RenderTransform.X"));
                    bb.Children.Add(sway);
                }
            }

            return bb;
        }
    }
}
