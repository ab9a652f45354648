/*
 * Tests the plug-in through Host, the way the example program drives it. Most tests build a fresh
 * host with an opaque black primary colour and an all-white palette, apply Name=Value settings in
 * order, and then inspect the metadata, the dialog, the locks or a render into a blank transparent
 * surface. Each render is copied into an [x, y] colour array. The array is judged by counting
 * pixels or by checking mirror and flip symmetry, so thresholds rather than exact images decide
 * each test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using FractalTreeEffect;
using FractalTreeHost;
using PaintDotNet;
using PaintDotNet.IndirectUI;
using Xunit;

namespace FractalTreeEffect.Tests
{
    // One class, so that no two tests run at once: the language test changes the static
    // UICultureEnglishName.
    public class EffectTests
    {
        private static readonly ColorBgra Black = ColorBgra.FromOpaqueInt32 (0);

        /// <summary>
        /// Settings are applied in order and any refusal propagates to the test; a null palette
        /// file gives 96 whites.
        /// </summary>
        private static Host NewHost (params string[] settings)
        {
            var host = new Host (Black, Host.ReadPalette (null));
            foreach (string setting in settings)
                host.Apply (setting);
            return host;
        }

        /// <summary>
        /// One GetPixel per pixel, indexed [x, y] like the maps given to Mismatches.
        /// </summary>
        private static Color[,] Pixels (Surface surface)
        {
            var pixels = new Color[surface.Width, surface.Height];
            for (int x = 0; x < surface.Width; x++)
                for (int y = 0; y < surface.Height; y++)
                    pixels[x, y] = surface.Bitmap.GetPixel (x, y);
            return pixels;
        }

        /// <summary>
        /// The source is a fresh, fully transparent surface, 200 by 150 unless sizes are given.
        /// </summary>
        private static Color[,] RenderBlank (Host host, int width = 200, int height = 150)
        {
            return Pixels (host.Render (new Surface (width, height)));
        }

        // How many pixels differ clearly between a and b seen through map (x, y) -> (x', y').
        private static int Mismatches (Color[,] a, Color[,] b, Func<int, int, Point> map)
        {
            int count = 0;
            for (int x = 0; x < a.GetLength (0); x++)
                for (int y = 0; y < a.GetLength (1); y++)
                {
                    Point p = map (x, y);
                    // Only alpha is compared, and only gaps over 128 count: 255 against 0 counts,
                    // 200 against 100 does not, so partly transparent edge pixels shifting
                    // slightly add little. The map must stay inside b's bounds or the index
                    // throws.
                    if (Math.Abs (a[x, y].A - b[p.X, p.Y].A) > 128)
                        count++;
                }
            return count;
        }

        [Fact]
        public void Load_gives_name_icon_submenu_and_support_info ()
        {
            Host host = NewHost ();
            Assert.Equal (FractalTreeEffectPlugin.StaticName, host.Effect.Name);
            // The menu icon is 16 pixels wide.
            Assert.Equal (16, host.Effect.Image.Width);
            Assert.Equal ("Render", host.Effect.SubMenuName);
            Assert.Equal ("Fractal tree", Host.SupportInfoAttribute.DisplayName);
            IPluginSupportInfo info = Host.SupportInfo;
            Assert.Equal ("MelraRio", info.Author);
            Assert.Equal (typeof(FractalTreeEffectPlugin).Assembly.GetName ().Version, info.Version);
            Assert.Equal (FractalTreeEffectPlugin.StaticCopyright, info.Copyright);
        }

        [Fact]
        public void Dialog_speaks_the_language_of_the_UI_culture ()
        {
            // UICultureEnglishName is static and read as each host is made, so it is saved here
            // and restored in finally; German is expected to give the English texts.
            string before = FractalTreeEffectPlugin.UICultureEnglishName;
            try
            {
                foreach (var (language, level, square) in new[] {
                    ("French", "Niveau     (plus grand = plus lent)", "Carré"),
                    ("Russian", "Уровень     (медленнее при увеличении)", "Квадрат"),
                    ("German", "Level     (higher = slower)", "Square") })
                {
                    FractalTreeEffectPlugin.UICultureEnglishName = language;
                    Host host = NewHost ();
                    Assert.Equal (level, host.ConfigUI.FindControlForPropertyName ("UILevel")
                        .ControlValues[ControlInfoPropertyNames.DisplayName]);
                    Assert.Equal (square, host.ConfigUI.FindControlForPropertyName ("UIEndCaps")
                        .ValueDisplayNames[FractalTreeEffectPlugin.UIEndCapsOptions.UIEndCapsSquare]);
                    Assert.Equal (FractalTreeEffectPlugin.StaticName, host.Window[ControlInfoPropertyNames.WindowTitle].Value);
                    var help = (string) host.Window[ControlInfoPropertyNames.WindowHelpContent].Value;
                    Assert.Contains ($"V{Host.SupportInfo.Version}", help);
                    Assert.Contains (FractalTreeEffectPlugin.StaticDescription, help);
                    Assert.Contains (FractalTreeEffectPlugin.StaticCopyright, help);
                }
            }
            finally
            {
                FractalTreeEffectPlugin.UICultureEnglishName = before;
            }
        }

        [Fact]
        public void Render_draws_the_tree_in_the_primary_colour_over_the_source ()
        {
            // 0x0000FF is opaque blue, matching Color.Blue exactly; the lime source pixel in the
            // corner must come through unchanged.
            var host = new Host (ColorBgra.FromOpaqueInt32 (0x0000FF), Host.ReadPalette (null));
            var source = new Surface (200, 150);
            source.Bitmap.SetPixel (0, 0, Color.Lime);
            Color[,] pixels = Pixels (host.Render (source));
            Assert.Equal (Color.Lime.ToArgb (), pixels[0, 0].ToArgb ());
            int blue = 0;
            // More than 100 exactly blue pixels must lie in the central 100 by 70 region.
            for (int x = 50; x < 150; x++)
                for (int y = 40; y < 110; y++)
                    if (pixels[x, y].ToArgb () == Color.Blue.ToArgb ())
                        blue++;
            Assert.True (blue > 100, $"{blue} blue pixels");
        }

        [Fact]
        public void Palette_colours_the_segments_and_skips_the_white_padding ()
        {
            string file = Path.GetTempFileName ();
            // One comment line and four colours; the other 92 palette slots are white padding.
            File.WriteAllLines (file, new[] { "; four colours", "FFFF0000", "FF00FF00", "FF0000FF", "FFFFFF00" });
            var host = new Host (Black, Host.ReadPalette (file));
            host.Apply ("UIPalette=true");
            host.Apply ("UILevel=8");
            Color[,] pixels = RenderBlank (host);
            // All four colours must appear among fully opaque pixels, and no visible pixel may be
            // pure white, so the padding must not show.
            int[] opaque = pixels.Cast<Color> ().Where (c => c.A == 255).Select (c => c.ToArgb ()).Distinct ().ToArray ();
            foreach (Color colour in new[] { Color.Red, Color.Lime, Color.Blue, Color.Yellow })
                Assert.Contains (colour.ToArgb (), opaque);
            Assert.DoesNotContain (pixels.Cast<Color> (), c => c.A > 0 && c.R == 255 && c.G == 255 && c.B == 255);
        }

        [Fact]
        public void Shadow_adds_dark_translucent_pixels ()
        {
            // Shadow pixels are counted as partly transparent with red below 128; the tree is red,
            // so only shadow should count: none without it, over 200 with it.
            Func<Color[,], int> shadowed = pixels => pixels.Cast<Color> ().Count (c => c.A > 0 && c.A < 255 && c.R < 128);
            Assert.Equal (0, shadowed (RenderBlank (NewHost ("UIColor=FF0000", "UILevel=8"))));
            Assert.True (shadowed (RenderBlank (NewHost ("UIColor=FF0000", "UILevel=8", "UIShadow=true"))) > 200);
        }

        [Fact]
        public void Ticked_links_and_palette_lock_angle_B_length_B_and_colour ()
        {
            // Each pair is a setting and the box that locks it. The target is set to 1 while free
            // (hex 000001 for the colour) and locked by ticking; a new value then throws and 1
            // stays. Unticking frees it again, which the final Apply proves by not throwing.
            foreach (var (target, box) in new[] { ("UIAngleB", "UILinkAngle"), ("UILengthB", "UILinkLength"),
                ("UIColor", "UIPalette") })
            {
                Host host = NewHost ();
                Assert.False (host.Properties[target].ReadOnly);
                host.Apply (target + "=1");
                host.Apply (box + "=true");
                Assert.True (host.Properties[target].ReadOnly);
                Assert.Throws<InvalidOperationException> (() => host.Apply (target + "=2"));
                Assert.Equal (1, host.Properties[target].Value);
                host.Apply (box + "=false");
                host.Apply (target + "=2");
            }
        }

        [Fact]
        public void Values_out_of_range_are_refused ()
        {
            Host host = NewHost ();
            // 26 is above UILevel's range, and hex 1000000 is 16777216, one past FFFFFF; the level
            // keeps its default 15 because validation throws before storing.
            Assert.Throws<ArgumentOutOfRangeException> (() => host.Apply ("UILevel=26"));
            Assert.Throws<ArgumentOutOfRangeException> (() => host.Apply ("UIColor=1000000"));
            Assert.Equal (15, host.Properties["UILevel"].Value);
        }

        [Fact]
        public void Linked_angles_and_lengths_give_a_mirror_symmetric_tree ()
        {
            // A square 200 by 200 canvas mirrored by x -> 199 - x: linked angles and lengths give
            // under 100 mismatches, the default unlinked tree over 1000.
            Color[,] linked = RenderBlank (NewHost ("UILevel=8", "UILinkAngle=true", "UILinkLength=true"), 200, 200);
            Color[,] unlinked = RenderBlank (NewHost ("UILevel=8"), 200, 200);
            Func<int, int, Point> mirror = (x, y) => new Point (199 - x, y);
            Assert.True (Mismatches (linked, linked, mirror) < 100);
            Assert.True (Mismatches (unlinked, unlinked, mirror) > 1000);
        }

        [Fact]
        public void Invert_H_mirrors_and_invert_V_flips ()
        {
            Color[,] plain = RenderBlank (NewHost ("UILevel=8"));
            Color[,] mirrored = RenderBlank (NewHost ("UILevel=8", "UIInvertH=true"));
            Color[,] flipped = RenderBlank (NewHost ("UILevel=8", "UIInvertV=true"));
            // Mirroring uses 199 - x and flipping uses 149 - y for the 200 by 150 canvas; the last
            // check shows the mirrored tree really differs from the plain one in place.
            Assert.True (Mismatches (plain, mirrored, (x, y) => new Point (199 - x, y)) < 100);
            Assert.True (Mismatches (plain, flipped, (x, y) => new Point (x, 149 - y)) < 100);
            Assert.True (Mismatches (plain, mirrored, (x, y) => new Point (x, y)) > 1000);
        }

        [Fact]
        public void Full_area_stretches_the_tree_where_the_default_keeps_its_aspect ()
        {
            // The drawn width is the span between the first and last columns holding any
            // non-transparent pixel on a 400 by 100 canvas; if nothing is drawn, First throws.
            Func<Host, int> drawnWidth = host =>
            {
                Color[,] pixels = RenderBlank (host, 400, 100);
                int[] columns = Enumerable.Range (0, 400)
                    .Where (x => Enumerable.Range (0, 100).Any (y => pixels[x, y].A > 0)).ToArray ();
                return columns.Last () - columns.First ();
            };
            // Keeping the aspect on this wide, low canvas leaves the tree under 250 wide; full
            // area spans over 380 of the 400 columns.
            Assert.True (drawnWidth (NewHost ("UILevel=8")) < 250);
            Assert.True (drawnWidth (NewHost ("UILevel=8", "UIFullArea=true")) > 380);
        }
    }
}
