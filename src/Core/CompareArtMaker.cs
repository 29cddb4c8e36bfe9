/*
 * Make works out one scale factor from the output width and records file paths and pixel offsets
 * in a CompareArt. It then builds each still as a WPF element (Label, Handle, Mark) and hands it
 * to Save, which lays the element out at its natural size and writes a transparent PNG.
 * BeforeAfter.MakeAsync gets these through its art delegate, places them with the recorded offsets
 * through Graph, and deletes the files afterwards. WPF elements have to be created on an STA
 * thread, so Make must be called from one.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace FrameLift.Core
{
    /// <summary>
    /// The stills the compare is cut from: the two labels, the seam handle and the mark, drawn in WPF
    /// and saved as PNG files in the temp folder, all scaled to the output width.
    /// </summary>
    public static class CompareArtMaker
    {
        public static CompareArt Make(int w, int h)
        {
            // Sizes are tuned for a 1080-wide frame and scaled by k. At w = 720, k ≈ 0.667, so
            // LabelPad = round(29.3) = 29 and HandleWidth = Even(80) = 80.
            var k = w / 1080.0;
            var tmp = Path.Combine(Path.GetTempPath(), "FrameLift");
            Directory.CreateDirectory(tmp);
            // Eight hex digits of a GUID make it unlikely that the four files of one run share
            // names with another run's files in the shared temp folder.
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Vertical offsets follow the height, not k: with h = 1920 the labels sit 230 px from
            // the top and the mark 384 px above the bottom. HandleWidth is kept even so that
            // Graph's w/2 centring on the seam comes out as a whole pixel.
            var art = new CompareArt
            {
                Before = Path.Combine(tmp, "cmp-" + tag + "-before.png"),
                After = Path.Combine(tmp, "cmp-" + tag + "-after.png"),
                Handle = Path.Combine(tmp, "cmp-" + tag + "-handle.png"),
                Mark = Path.Combine(tmp, "cmp-" + tag + "-mark.png"),
                HandleWidth = Even(120 * k),
                LabelPad = (int)Math.Round(44.0 * k),
                LabelTop = (int)Math.Round(h * 0.12),
                MarkLeft = (int)Math.Round(44.0 * k),
                MarkBottom = (int)Math.Round(h * 0.20),
            };

            var magenta = new LinearGradientBrush(Color.FromRgb(37, 244, 238), Color.FromRgb(254, 44, 85), 0);
            Save(Label("BEFORE", k, new SolidColorBrush(Color.FromArgb(0xD0, 0x0B, 0x08, 0x16))), art.Before);
            Save(Label("AFTER", k, magenta), art.After);
            Save(Handle(art.HandleWidth, h, k), art.Handle);
            Save(Mark(k), art.Mark);
            return art;
        }

        /// <summary>
        /// Rounds to the nearest even integer, with 2 as the minimum. Math.Round rounds halves to
        /// even, so x = 1 gives 0, which is raised to 2.
        /// </summary>
        static int Even(double x) => Math.Max(2, (int)Math.Round(x / 2.0) * 2);

        /// <summary>
        /// The border shrinks to its text plus padding because Save measures it without limits. On
        /// small outputs the border thickness never drops below one pixel.
        /// </summary>
        static FrameworkElement Label(string text, double k, Brush bg)
        {
            return new Border
            {
                Background = bg,
                CornerRadius = new CornerRadius(16 * k),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(Math.Max(1, 2 * k)),
                Padding = new Thickness(26 * k, 10 * k, 26 * k, 12 * k),
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = Brushes.White,
                    FontSize = 40 * k,
                    FontWeight = FontWeights.Black,
                    FontFamily = new FontFamily("Segoe UI"),
                    Margin = new Thickness(0),
                },
            };
        }

        /// <summary>
        /// The grid is exactly width by h, so the still covers the full frame height. The line has
        /// no Height, so it stretches from top to bottom, centred horizontally. The knob is a
        /// d-by-d square whose corner radius of d/2 makes it a centred circle. A shadow depth of 0
        /// spreads each shadow evenly around its shape.
        /// </summary>
        static FrameworkElement Handle(int width, int h, double k)
        {
            var g = new Grid { Width = width, Height = h };
            g.Children.Add(new Border
            {
                Width = Math.Max(2, 6 * k),
                Background = Brushes.White,
                Effect = new DropShadowEffect { Color = Colors.White, BlurRadius = 24 * k, ShadowDepth = 0, Opacity = 0.9 },
            });
            var d = 88 * k;
            g.Children.Add(new Border
            {
                Width = d,
                Height = d,
                CornerRadius = new CornerRadius(d / 2),
                Background = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 18 * k, ShadowDepth = 0, Opacity = 0.45 },
                Child = new TextBlock
                {
                    Text = "\uE76F",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 34 * k,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x14, 0x30)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
            return g;
        }

        /// <summary>
        /// A horizontal row of two text runs on a translucent rounded backing, sized to its content
        /// the same way the labels are.
        /// </summary>
        static FrameworkElement Mark(double k)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock
            {
                Text = "FrameLift",
                Foreground = Brushes.White,
                FontSize = 30 * k,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Segoe UI"),
            });
            row.Children.Add(new TextBlock
            {
                Text = "  ·  solbenor.app",
                Foreground = new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
                FontSize = 30 * k,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI"),
            });
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xA6, 0x0B, 0x08, 0x16)),
                CornerRadius = new CornerRadius(14 * k),
                Padding = new Thickness(20 * k, 8 * k, 20 * k, 10 * k),
                Child = row,
            };
        }

        /// <summary>
        /// Measuring with infinite space gives the element's natural size. RenderTargetBitmap draws
        /// the element as it is laid out, so Arrange and UpdateLayout must run first. At 96 DPI one
        /// layout unit is one pixel, so the PNG is the desired size rounded up, at least 2 by 2.
        /// Pbgra32 keeps the transparency that the overlays depend on.
        /// </summary>
        static void Save(FrameworkElement el, string path)
        {
            el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var s = el.DesiredSize;
            el.Arrange(new Rect(s));
            el.UpdateLayout();
            var w = Math.Max(2, (int)Math.Ceiling(s.Width));
            var h = Math.Max(2, (int)Math.Ceiling(s.Height));
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(el);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = File.Create(path)) enc.Save(fs);
        }
    }
}
