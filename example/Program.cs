// The example program: it stands in for Paint.NET, the host that loads the plug-in, and does the
// host's part: create the effect, show its dialog as text, apply settings, render and save.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using FractalTreeEffect;
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace FractalTreeHost
{
    /// <summary>
    /// One effect as the host holds it: created with the primary colour and palette the host
    /// hands in, with its settings, its dialog and its window properties.
    /// </summary>
    public class Host : IPalettesService
    {
        /// <summary>
        /// The primary colour and a service container offering this host as IPalettesService reach
        /// the effect before its properties, dialog and window properties are created from it.
        /// </summary>
        public Host (ColorBgra primaryColor, IReadOnlyList<ColorBgra> palette)
        {
            CurrentPalette = palette;
            Effect = new FractalTreeEffectPlugin ();
            Effect.EnvironmentParameters.PrimaryColor = primaryColor;
            var services = new ServiceContainer ();
            services.AddService (typeof(IPalettesService), this);
            Effect.Services = services;
            // This one collection is shared: Apply sets it, ConfigUI's controls wrap its very
            // Property objects so Dialog shows applied values and locks, and Render wraps it in
            // the config token.
            Properties = Effect.CreatePropertyCollection ();
            ConfigUI = Effect.CreateConfigUI (Properties);
            Window = Effect.CreateConfigUIWindowProperties ();
        }

        public FractalTreeEffectPlugin Effect { get; }

        public PropertyCollection Properties { get; }

        public ControlInfo ConfigUI { get; }

        public PropertyCollection Window { get; }

        public IReadOnlyList<ColorBgra> CurrentPalette { get; }

        public static PluginSupportInfoAttribute SupportInfoAttribute
        {
            get { return typeof(FractalTreeEffectPlugin).GetCustomAttribute<PluginSupportInfoAttribute> (); }
        }

        public static IPluginSupportInfo SupportInfo
        {
            // Each read creates a new instance of the provider type the attribute names, through
            // its parameterless constructor.
            get { return (IPluginSupportInfo) Activator.CreateInstance (SupportInfoAttribute.PluginSupportInfoProvider); }
        }

        /// <summary>
        /// The dialog as text: title, each setting's label, value and lock, end-cap names, help.
        /// </summary>
        public IEnumerable<string> Dialog ()
        {
            // The indexer matches on ToString, so the enum member WindowTitle finds the property
            // of that name; an absent one throws KeyNotFoundException.
            yield return $"== {Window[ControlInfoPropertyNames.WindowTitle].Value} ==";
            foreach (PropertyControlInfo control in ConfigUI.Controls)
            {
                // DisplayName starts as the property's name, so only a label set to empty falls
                // back to the Description.
                var label = (string) control.ControlValues[ControlInfoPropertyNames.DisplayName];
                if (label.Length == 0)
                    label = (string) control.ControlValues[ControlInfoPropertyNames.Description];
                // Name is padded to 13 characters and label to 45; the read-only mark shows the
                // locks the rules left after the applied settings.
                yield return $"{control.Property.Name,-13} {label,-45} = {Show (control)}" +
                    (control.Property.ReadOnly ? "  (read-only)" : "");
            }
            // Single throws unless exactly one control has that name.
            PropertyControlInfo endCaps = ConfigUI.FindControlForPropertyName (FractalTreeEffectPlugin.PropertyNames.UIEndCaps);
            yield return "End caps: " + string.Join (" | ", endCaps.ValueDisplayNames.Values);
            yield return "-- Help --";
            yield return (string) Window[ControlInfoPropertyNames.WindowHelpContent].Value;
        }

        private static string Show (PropertyControlInfo control)
        {
            // Colour wheel values are shown as six hex digits, 255 giving 0000FF; other values get
            // their registered display name beside them, as end-cap choices do.
            object value = control.Property.Value;
            if (control.ControlType == PropertyControlType.ColorWheel)
                return ((int) value).ToString ("X6");
            string shown;
            return control.ValueDisplayNames.TryGetValue (value, out shown) ? $"{value} ({shown})" : value.ToString ();
        }

        /// <summary>
        /// Sets one "Name=Value"; the property refuses a value out of range or while read-only.
        /// </summary>
        public void Apply (string setting)
        {
            // At most two parts, so a further '=' stays in the value; text without '=' throws
            // FormatException, which Run reports as a refusal.
            string[] parts = setting.Split (new[] { '=' }, 2);
            if (parts.Length != 2)
                throw new FormatException ("expected Name=Value");
            Property property = Properties[parts[0]];
            string text = parts[1];
            // Text is read by the property's kind: bool, an enum member of the choice's type, hex
            // for a colour wheel ("FF0000" is 16711680), decimal otherwise. The setter refuses a
            // read-only property or an out-of-range value before storing; a stored value reruns
            // every rule, which may lock or unlock other settings.
            if (property is BooleanProperty)
                property.Value = bool.Parse (text);
            else if (property is StaticListChoiceProperty)
                property.Value = Enum.Parse (((StaticListChoiceProperty) property).ValueChoices[0].GetType (), text);
            else if (ConfigUI.FindControlForPropertyName (property.Name).ControlType == PropertyControlType.ColorWheel)
                property.Value = int.Parse (text, NumberStyles.HexNumber);
            else
                property.Value = int.Parse (text);
        }

        /// <summary>
        /// Renders the effect with the current settings over the whole of a copy of the source.
        /// </summary>
        public Surface Render (Surface source)
        {
            // The effect draws into a new blank surface of the source's size, with the source as
            // input; the tests check that source pixels show through.
            var dst = new Surface (source.Width, source.Height);
            Effect.SetRenderInfo (new PropertyBasedEffectConfigToken (Properties), new RenderArgs (dst),
                new RenderArgs (source));
            Effect.Render (new[] { new Rectangle (0, 0, dst.Width, dst.Height) }, 0, 1);
            return dst;
        }

        public static Surface Load (string file)
        {
            // SourceCopy makes the file's pixels, alpha included, replace the blank ones rather
            // than blend over them; drawing into a rectangle of the image's pixel size keeps that
            // size whatever the file's resolution.
            using (Image image = Image.FromFile (file))
            {
                var surface = new Surface (image.Width, image.Height);
                using (Graphics graphics = new RenderArgs (surface).Graphics)
                {
                    graphics.CompositingMode = CompositingMode.SourceCopy;
                    graphics.DrawImage (image, new Rectangle (0, 0, image.Width, image.Height));
                }
                return surface;
            }
        }

        /// <summary>
        /// 96 colours: a file's AARRGGBB lines (";" starts a comment), padded with opaque white.
        /// </summary>
        public static ColorBgra[] ReadPalette (string file)
        {
            // A null file gives no lines, hence 96 opaque whites. Trimmed lines that are blank or
            // start with ';' are skipped and the rest parsed as hex AARRGGBB, so FFFF0000 is
            // opaque red; anything after a value makes int.Parse throw. At most 96 are kept, and
            // four colours leave 92 white slots.
            List<ColorBgra> colors = (file == null ? new string[0] : File.ReadAllLines (file))
                .Select (line => line.Trim ())
                .Where (line => line.Length > 0 && !line.StartsWith (";"))
                .Select (line => (ColorBgra) Color.FromArgb (int.Parse (line, NumberStyles.HexNumber)))
                .Take (96).ToList ();
            while (colors.Count < 96)
                colors.Add (Color.White);
            return colors.ToArray ();
        }
    }

    public static class Program
    {
        /// <summary>
        /// Each '--name' with a following argument becomes an option over the defaults; all else is
        /// a Name=Value setting. So "--size 800x600 UILevel=8" gives one option and one setting,
        /// and a trailing "--out" alone becomes a setting that Apply refuses.
        /// </summary>
        public static int Main (string[] args)
        {
            var options = new Dictionary<string, string> { ["--primary"] = "000000", ["--size"] = "400x300",
                ["--out"] = "tree.png" };
            var settings = new List<string> ();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith ("--") && i + 1 < args.Length)
                    options[args[i]] = args[++i];
                else
                    settings.Add (args[i]);
            }
            // Before the effect's type is first touched: it reads the language once, as it starts.
            if (options.ContainsKey ("--lang"))
                CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo (options["--lang"]);
            return Run (options, settings);
        }

        private static int Run (Dictionary<string, string> options, List<string> settings)
        {
            string palette;
            // Without --palette this stays null, and ReadPalette then gives 96 whites.
            options.TryGetValue ("--palette", out palette);
            // Hex RRGGBB with alpha forced to 255: "0000FF" is opaque blue.
            var host = new Host (ColorBgra.FromOpaqueInt32 (int.Parse (options["--primary"], NumberStyles.HexNumber)),
                Host.ReadPalette (palette));
            IPluginSupportInfo info = Host.SupportInfo;
            Console.WriteLine ($"Effect: {host.Effect.Name} (Effects > {host.Effect.SubMenuName}), " +
                $"icon {host.Effect.Image.Width}x{host.Effect.Image.Height}");
            Console.WriteLine ($"Plug-in: {Host.SupportInfoAttribute.DisplayName} - {info.DisplayName} " +
                $"by {info.Author}, version {info.Version}, {info.Copyright}");
            // Order matters, as settings lock and unlock each other: "UIPalette=true
            // UIColor=FF0000" is refused, while the reverse order is accepted. The first refusal
            // ends the run with code 2, before anything is drawn.
            foreach (string setting in settings)
            {
                try
                {
                    host.Apply (setting);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException ||
                                          e is KeyNotFoundException || e is InvalidOperationException)
                {
                    // Only the first line is printed, as an ArgumentOutOfRangeException message
                    // carries the parameter name on further lines.
                    Console.Error.WriteLine ($"refused {setting}: {e.Message.Split ('\n')[0].Trim ()}");
                    return 2;
                }
            }
            foreach (string line in host.Dialog ())
                Console.WriteLine (line);

            Surface source;
            // --in wins over --size; a loaded image sets the output size itself.
            if (options.ContainsKey ("--in"))
            {
                source = Host.Load (options["--in"]);
            }
            else
            {
                // "400x300" gives [400, 300]; a size without 'x' has one part, and size[1] throws.
                int[] size = options["--size"].Split ('x').Select (int.Parse).ToArray ();
                source = new Surface (size[0], size[1]);
            }
            // Written as PNG whatever extension the --out name has.
            host.Render (source).Bitmap.Save (options["--out"], ImageFormat.Png);
            Console.WriteLine ($"Wrote {options["--out"]}");
            return 0;
        }
    }
}
