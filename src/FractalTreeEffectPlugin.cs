/*
 * Draws a recursive two-way branching tree onto a copy of the source image, as an effect with a
 * configurable dialog. OnSetRenderInfo copies every dialog value into fields and then calls
 * PreRender, which does all the drawing at once. PreRender walks the tree twice with the same
 * parameters: FindBranchBounds measures the world-space extent, and DrawBranch strokes each
 * segment through a Graphics transform that fits those bounds to the layer. The render fields
 * (pens, colours, palette index, shadow size) are set in PreRender and then read and changed by
 * DrawBranch during that same pass, so they must be set first. OnRender only passes each rectangle
 * to Render, which leaves it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace FractalTreeEffect
{
    /// <summary>
    /// The host builds the dialog from OnCreatePropertyCollection and OnCreateConfigUI, then calls
    /// OnSetRenderInfo with the chosen values before it calls OnRender.
    /// </summary>
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Fractal tree")]
    public class FractalTreeEffectPlugin : PropertyBasedEffect
    {
        /// <summary>
        /// Static initializer, so the culture is read once when the type is first used. The French
        /// and Russian checks need an exact match, so a specific culture whose English name has a
        /// region suffix gets the English text.
        /// </summary>
        public static string UICultureEnglishName = System.Globalization.CultureInfo.CurrentUICulture.EnglishName;

        // UI values
        private int UILevel;
        private int UIStartAngle;
        private bool UILinkAngle;
        private int UIAngleA;
        private int UIAngleB;
        private bool UILinkLength;
        private int UILengthA;
        private int UILengthB;
        private int UIStartBW;
        private int UIMargin;
        private int UITransp;
        private bool UIInvertH;
        private bool UIInvertV;
        /// <summary>
        /// Holds the ordinal of the chosen UIEndCapsOptions value, cast back to the enum in
        /// PreRender.
        /// </summary>
        private int UIEndCaps;
        private bool UIFullArea;
        private bool UIPalette;
        /// <summary>
        /// Always opaque here, because FromOpaqueInt32 builds it; PreRender sets the alpha
        /// afterwards.
        /// </summary>
        private ColorBgra UIColor;
        private bool UIShadow;

        // Drawing state
        private float start_thickness;
        /// <summary>
        /// Shadow offset and extra pen width, in world units. PreRender sets it to 2 and DrawBranch
        /// reads it.
        /// </summary>
        private float shadow;
        /// <summary>
        /// Next index into CurrentColors. DrawBranch advances it once per segment and wraps it at
        /// nbcol.
        /// </summary>
        private int palcolor;
        /// <summary>
        /// Number of entries of CurrentColors actually filled from the palette. It is only set when
        /// the palette option is on.
        /// </summary>
        private int nbcol;
        /// <summary>
        /// PreRender disposes and recreates it on each call, then DrawBranch changes its colour and
        /// width for every segment.
        /// </summary>
        private Pen pen1;
        /// <summary>
        /// Points to the same Pen object as pen1, so setting its colour or width also changes pen1.
        /// </summary>
        private Pen pen2;
        /// <summary>
        /// Alpha of the main strokes, taken directly from UITransp (0..255).
        /// </summary>
        private byte transp1;
        /// <summary>
        /// Alpha of the shadow strokes, one third of UITransp.
        /// </summary>
        private byte transp2;
        /// <summary>
        /// Palette colours kept for cycling. It is a fixed 96 slots, and only the first nbcol slots
        /// are meaningful.
        /// </summary>
        private ColorBgra[] CurrentColors;
        /// <summary>
        /// Mutable struct copy. DrawBranch overwrites its alpha and, in palette mode, its colour
        /// before each segment.
        /// </summary>
        private ColorBgra Pen1Color;
        private ColorBgra Pen2Color;

        /// <summary>
        /// Chosen from UICultureEnglishName at the moment it is read. The constructor and the dialog
        /// title both use it.
        /// </summary>
        public static string StaticName
        {
            get
            {
                if (UICultureEnglishName == "French")
                {
                    return "Arbre fractal incurvé";
                }
                else if (UICultureEnglishName == "Russian")
                {
                    return "Фрактальное ветвящееся дерево";
                }
                else
                {
                    return "Fractal curly tree";
                }
            }
        }

        /// <summary>
        /// Each read builds a new Bitmap from an embedded resource named relative to this type's
        /// namespace.
        /// </summary>
        public static Image StaticIcon
        {
            get
            {
                return new Bitmap (typeof(FractalTreeEffectPlugin), "FractalTree.png");
            }
        }

        /// <summary>
        /// Matches on CultureInfo.Name rather than UICultureEnglishName, so the French and Russian
        /// text appears only when the name is exactly "fr" or "ru".
        /// </summary>
        public static string StaticDescription
        {
            get
            {
                // Compares the culture's Name rather than EnglishName, so it only matches the
                // neutral cultures "fr" and "ru".
                switch (System.Globalization.CultureInfo.CurrentUICulture.Name)
                {
                    case "fr":
                        return "Dessine un arbre fractal incurvé.";
                    case "ru":
                        return "Рисование фрактальной фигуры дерева.";
                    default:
                        return "Draw a fractal curly tree.";
                }
            }
        }

        /// <summary>
        /// Chosen by the same EnglishName test as StaticName.
        /// </summary>
        public static string StaticCopyright
        {
            get
            {
                if (UICultureEnglishName == "French")
                {
                    return "Copyright © 2018 par MelraRio\nTous droits réservés.";
                }
                else if (UICultureEnglishName == "Russian")
                {
                    return "Copyright ©MelraRio, 2018\nВсе права защищены.";
                }
                else
                {
                    return "Copyright © 2018 by MelraRio\nAll rights reserved.";
                }
            }
        }

        /// <summary>
        /// Places the effect in the host's Render submenu.
        /// </summary>
        public static string SubmenuName
        {
            get { return SubmenuNames.Render; }
        }

        /// <summary>
        /// EffectFlags.Configurable makes the host show the dialog built below before rendering.
        /// </summary>
        public FractalTreeEffectPlugin() :
            base (StaticName, StaticIcon, SubmenuName, EffectFlags.Configurable)
        {
        }

        /// <summary>
        /// Each member names a property. The rule constructors below refer to some of them by
        /// string, so a rename must change both.
        /// </summary>
        public enum PropertyNames
        {
            UILevel,
            UIStartAngle,
            UILinkAngle,
            UIAngleA,
            UIAngleB,
            UILinkLength,
            UILengthA,
            UILengthB,
            UIStartBW,
            UIMargin,
            UITransp,
            UIInvertH,
            UIInvertV,
            UIEndCaps,
            UIFullArea,
            UIPalette,
            UIColor,
            UIShadow
        }

        /// <summary>
        /// Declaration order gives the ordinals 0..3 that UIEndCaps holds.
        /// </summary>
        public enum UIEndCapsOptions
        {
            UIEndCapsNone,
            UIEndCapsRound,
            UIEndCapsTriangle,
            UIEndCapsSquare
        }

        /// <summary>
        /// Declares every dialog value with its default and allowed range. OnSetRenderInfo reads
        /// them back by the same names.
        /// </summary>
        protected override PropertyCollection OnCreatePropertyCollection()
        {
            // Copies the primary colour and forces it opaque so that it can be stored as the
            // colour property's 24-bit integer default.
            var cp = EnvironmentParameters.PrimaryColor;
            cp.A = 255;

            // The ranges limit the later arithmetic: levels 1 to 25, angles in degrees from -180
            // to 180, lengths and thickness as percentages, and the colour from 0 to 16777215
            // (24-bit RGB with no alpha).
            var props = new List<Property> {
                new Int32Property (PropertyNames.UILevel, 15, 1, 25),

                new Int32Property (PropertyNames.UIStartAngle, 0, -180, 180),

                new BooleanProperty (PropertyNames.UILinkAngle, false),
                new Int32Property (PropertyNames.UIAngleA, 30, -180, 180),
                new Int32Property (PropertyNames.UIAngleB, -90, -180, 180),

                new BooleanProperty (PropertyNames.UILinkLength, false),
                new Int32Property (PropertyNames.UILengthA, 90, 1, 200),
                new Int32Property (PropertyNames.UILengthB, 50, 1, 200),

                new Int32Property (PropertyNames.UIStartBW, 10, 1, 100),

                new Int32Property (PropertyNames.UIMargin, 4, 0, 100),

                new Int32Property (PropertyNames.UITransp, 255, 0, 255),

                new BooleanProperty (PropertyNames.UIInvertH, false),
                new BooleanProperty (PropertyNames.UIInvertV, false),

                StaticListChoiceProperty.CreateForEnum<UIEndCapsOptions> (PropertyNames.UIEndCaps,
                    UIEndCapsOptions.UIEndCapsNone, false),

                new BooleanProperty (PropertyNames.UIFullArea, false),

                new BooleanProperty (PropertyNames.UIPalette, false),

                new Int32Property (PropertyNames.UIColor, ColorBgra.ToOpaqueInt32(cp), 0, 16777215),

                new BooleanProperty (PropertyNames.UIShadow, false)
            };

            // Each rule ties a control's read-only state to a checkbox: angle B to the angle link,
            // length B to the length link, and the colour to the palette option. PreRender ignores
            // those three values in the same cases.
            var rules = new List<PropertyCollectionRule> {
                new ReadOnlyBoundToBooleanRule ("UIAngleB", "UILinkAngle", true),
                new ReadOnlyBoundToBooleanRule ("UILengthB", "UILinkLength", true),
                new ReadOnlyBoundToBooleanRule ("UIColor", "UIPalette", true)
            };

            return new PropertyCollection (props, rules);
        }

        /// <summary>
        /// Starts from the default controls, then renames labels for the current UI culture and
        /// swaps the colour integer for a colour wheel.
        /// </summary>
        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            var configUI = CreateDefaultConfigUI (props);

            // The checkbox header labels are emptied, so only the Description text set further
            // down labels each box.
            configUI.SetPropertyControlValue (PropertyNames.UILinkAngle,
                ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue (PropertyNames.UILinkLength,
                ControlInfoPropertyNames.DisplayName, string.Empty);

            configUI.SetPropertyControlValue (PropertyNames.UIInvertH, ControlInfoPropertyNames.DisplayName,
                string.Empty);
            configUI.SetPropertyControlValue (PropertyNames.UIInvertV, ControlInfoPropertyNames.DisplayName,
                string.Empty);

            configUI.SetPropertyControlValue (PropertyNames.UIFullArea, ControlInfoPropertyNames.DisplayName,
                string.Empty);

            configUI.SetPropertyControlValue (PropertyNames.UIPalette, ControlInfoPropertyNames.DisplayName,
                string.Empty);

            configUI.SetPropertyControlValue (PropertyNames.UIShadow, ControlInfoPropertyNames.DisplayName,
                string.Empty);

            // Lets the colour property be edited as a colour instead of a raw integer.
            configUI.SetPropertyControlType (PropertyNames.UIColor, PropertyControlType.ColorWheel);

            // Fetched once so that each language branch can rename the four end-cap choices.
            PropertyControlInfo UIEndCapsOptionsControl = configUI.FindControlForPropertyName (PropertyNames.UIEndCaps);

            // Uses the same exact EnglishName match as StaticName. Any other culture gets the
            // English labels.
            if (UICultureEnglishName == "French")
            {
                configUI.SetPropertyControlValue (PropertyNames.UILevel, ControlInfoPropertyNames.DisplayName,
                    "Niveau     (plus grand = plus lent)");
                configUI.SetPropertyControlValue (PropertyNames.UIStartAngle, ControlInfoPropertyNames.DisplayName,
                    "Angle de départ");
                configUI.SetPropertyControlValue (PropertyNames.UILinkAngle, ControlInfoPropertyNames.Description,
                    "Lier les angles (B = -A)");
                configUI.SetPropertyControlValue (PropertyNames.UIAngleA, ControlInfoPropertyNames.DisplayName,
                    "Angle A");
                configUI.SetPropertyControlValue (PropertyNames.UIAngleB, ControlInfoPropertyNames.DisplayName,
                    "Angle B");
                configUI.SetPropertyControlValue (PropertyNames.UILinkLength, ControlInfoPropertyNames.Description,
                    "Lier les longueurs (B = A)");
                configUI.SetPropertyControlValue (PropertyNames.UILengthA, ControlInfoPropertyNames.DisplayName,
                    "Longueur A     (plus grand = plus lent)");
                configUI.SetPropertyControlValue (PropertyNames.UILengthB, ControlInfoPropertyNames.DisplayName,
                    "Longueur B     (plus grand = plus lent)");
                configUI.SetPropertyControlValue (PropertyNames.UIStartBW, ControlInfoPropertyNames.DisplayName,
                    "Largeur de départ");
                configUI.SetPropertyControlValue (PropertyNames.UIMargin, ControlInfoPropertyNames.DisplayName,
                    "Marge externe");
                configUI.SetPropertyControlValue (PropertyNames.UITransp, ControlInfoPropertyNames.DisplayName,
                    "Transparence");
                configUI.SetPropertyControlValue (PropertyNames.UIInvertH, ControlInfoPropertyNames.Description,
                    "Inverser horizontal");
                configUI.SetPropertyControlValue (PropertyNames.UIInvertV, ControlInfoPropertyNames.Description,
                    "Inverser vertical");
                configUI.SetPropertyControlValue (PropertyNames.UIEndCaps, ControlInfoPropertyNames.DisplayName,
                    "Style fin de lignes");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsNone, "Aucun");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsRound, "Rond");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsTriangle, "Triangle");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsSquare, "Carré");
                configUI.SetPropertyControlValue (PropertyNames.UIFullArea, ControlInfoPropertyNames.Description,
                    "Utiliser tout l'espace");
                configUI.SetPropertyControlValue (PropertyNames.UIPalette, ControlInfoPropertyNames.Description,
                    "Utiliser la palette de couleurs");
                configUI.SetPropertyControlValue (PropertyNames.UIColor, ControlInfoPropertyNames.DisplayName,
                    "Couleur");
                configUI.SetPropertyControlValue (PropertyNames.UIShadow, ControlInfoPropertyNames.Description,
                    "Ajouer une ombre");
            }
            else if (UICultureEnglishName == "Russian")
            {
                configUI.SetPropertyControlValue (PropertyNames.UILevel, ControlInfoPropertyNames.DisplayName,
                    "Уровень     (медленнее при увеличении)");
                configUI.SetPropertyControlValue (PropertyNames.UIStartAngle, ControlInfoPropertyNames.DisplayName,
                    "Начальный угол");
                configUI.SetPropertyControlValue (PropertyNames.UILinkAngle, ControlInfoPropertyNames.Description,
                    "Связанные углы (B = -A)");
                configUI.SetPropertyControlValue (PropertyNames.UIAngleA, ControlInfoPropertyNames.DisplayName,
                    "Угол A");
                configUI.SetPropertyControlValue (PropertyNames.UIAngleB, ControlInfoPropertyNames.DisplayName,
                    "Угол B");
                configUI.SetPropertyControlValue (PropertyNames.UILinkLength, ControlInfoPropertyNames.Description,
                    "Связанные длины (B = A)");
                configUI.SetPropertyControlValue (PropertyNames.UILengthA, ControlInfoPropertyNames.DisplayName,
                    "Длина A     (медленнее при увеличении)");
                configUI.SetPropertyControlValue (PropertyNames.UILengthB, ControlInfoPropertyNames.DisplayName,
                    "Длина B     (медленнее при увеличении)");
                configUI.SetPropertyControlValue (PropertyNames.UIStartBW, ControlInfoPropertyNames.DisplayName,
                    "Начальная толщина");
                configUI.SetPropertyControlValue (PropertyNames.UIMargin, ControlInfoPropertyNames.DisplayName,
                    "Поля");
                configUI.SetPropertyControlValue (PropertyNames.UITransp, ControlInfoPropertyNames.DisplayName,
                    "Прозрачность");
                configUI.SetPropertyControlValue (PropertyNames.UIInvertH, ControlInfoPropertyNames.Description,
                    "Повернуть по горизонтали");
                configUI.SetPropertyControlValue (PropertyNames.UIInvertV, ControlInfoPropertyNames.Description,
                    "Повернуть по вертикали");
                configUI.SetPropertyControlValue (PropertyNames.UIEndCaps, ControlInfoPropertyNames.DisplayName,
                    "Стиль окончания линий");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsNone, "Нет");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsRound, "Круг");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsTriangle, "Треугольник");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsSquare, "Квадрат");
                configUI.SetPropertyControlValue (PropertyNames.UIFullArea, ControlInfoPropertyNames.Description,
                    "Использовать все пространство (без пропорций)");
                configUI.SetPropertyControlValue (PropertyNames.UIPalette, ControlInfoPropertyNames.Description,
                    "Использовать палитру цветов");
                configUI.SetPropertyControlValue (PropertyNames.UIColor, ControlInfoPropertyNames.DisplayName,
                    "Цвет");
                configUI.SetPropertyControlValue (PropertyNames.UIShadow, ControlInfoPropertyNames.Description,
                    "Добавить тень");
            }
            else
            {
                configUI.SetPropertyControlValue (PropertyNames.UILevel, ControlInfoPropertyNames.DisplayName,
                    "Level     (higher = slower)");
                configUI.SetPropertyControlValue (PropertyNames.UIStartAngle, ControlInfoPropertyNames.DisplayName,
                    "Start Angle");
                configUI.SetPropertyControlValue (PropertyNames.UILinkAngle, ControlInfoPropertyNames.Description,
                    "Link angles (B = -A)");
                configUI.SetPropertyControlValue (PropertyNames.UIAngleA, ControlInfoPropertyNames.DisplayName,
                    "Angle A");
                configUI.SetPropertyControlValue (PropertyNames.UIAngleB, ControlInfoPropertyNames.DisplayName,
                    "Angle B");
                configUI.SetPropertyControlValue (PropertyNames.UILinkLength, ControlInfoPropertyNames.Description,
                    "Link length (B = A)");
                configUI.SetPropertyControlValue (PropertyNames.UILengthA, ControlInfoPropertyNames.DisplayName,
                    "Length A     (higher = slower)");
                configUI.SetPropertyControlValue (PropertyNames.UILengthB, ControlInfoPropertyNames.DisplayName,
                    "Length B     (higher = slower)");
                configUI.SetPropertyControlValue (PropertyNames.UIStartBW, ControlInfoPropertyNames.DisplayName,
                    "Start Thickness");
                configUI.SetPropertyControlValue (PropertyNames.UIMargin, ControlInfoPropertyNames.DisplayName,
                    "Margin");
                configUI.SetPropertyControlValue (PropertyNames.UITransp, ControlInfoPropertyNames.DisplayName,
                    "Transparency");
                configUI.SetPropertyControlValue (PropertyNames.UIInvertH, ControlInfoPropertyNames.Description,
                    "Invert horizontal");
                configUI.SetPropertyControlValue (PropertyNames.UIInvertV, ControlInfoPropertyNames.Description,
                    "Invert vertical");
                configUI.SetPropertyControlValue (PropertyNames.UIEndCaps, ControlInfoPropertyNames.DisplayName,
                    "End caps style");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsNone, "None");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsRound, "Round");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsTriangle, "Triangle");
                UIEndCapsOptionsControl.SetValueDisplayName (UIEndCapsOptions.UIEndCapsSquare, "Square");
                configUI.SetPropertyControlValue (PropertyNames.UIFullArea, ControlInfoPropertyNames.Description,
                    "Use full area (no aspect ratio)");
                configUI.SetPropertyControlValue (PropertyNames.UIPalette, ControlInfoPropertyNames.Description,
                    "Use palette of colors");
                configUI.SetPropertyControlValue (PropertyNames.UIColor, ControlInfoPropertyNames.DisplayName,
                    "Color");
                configUI.SetPropertyControlValue (PropertyNames.UIShadow, ControlInfoPropertyNames.Description,
                    "Add shadow");
            }

            return configUI;
        }

        /// <summary>
        /// Sets the dialog title and the plain-text help content, then lets the base class finish.
        /// </summary>
        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Add help button to effect UI
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.PlainText;
            // Reads the four-part version of this assembly to show in the help text.
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionAndDescription =
                $" V{version.Major}.{version.Minor}.{version.Build}.{version.Revision}\n\n{StaticDescription}\n";
            props[ControlInfoPropertyNames.WindowTitle].Value = StaticName;
            props[ControlInfoPropertyNames.WindowHelpContent].Value = StaticName + versionAndDescription + "\n" + StaticCopyright;
            base.OnCustomizeConfigUIWindowProperties(props);
        }

        // On Effect Token change get parameters
        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs,
            RenderArgs srcArgs)
        {
            // Every field must be filled before the PreRender call below, because PreRender reads
            // only these fields and not the token.
            UILevel = newToken.GetProperty<Int32Property>(PropertyNames.UILevel).Value;
            UIStartAngle = newToken.GetProperty<Int32Property>(PropertyNames.UIStartAngle).Value;
            UILinkAngle = newToken.GetProperty<BooleanProperty>(PropertyNames.UILinkAngle).Value;
            UIAngleA = newToken.GetProperty<Int32Property>(PropertyNames.UIAngleA).Value;
            UIAngleB = newToken.GetProperty<Int32Property>(PropertyNames.UIAngleB).Value;
            UILinkLength = newToken.GetProperty<BooleanProperty>(PropertyNames.UILinkLength).Value;
            UILengthA = newToken.GetProperty<Int32Property>(PropertyNames.UILengthA).Value;
            UILengthB = newToken.GetProperty<Int32Property>(PropertyNames.UILengthB).Value;
            UIStartBW = newToken.GetProperty<Int32Property>(PropertyNames.UIStartBW).Value;
            UIMargin = newToken.GetProperty<Int32Property>(PropertyNames.UIMargin).Value;
            UITransp = newToken.GetProperty<Int32Property>(PropertyNames.UITransp).Value;
            UIInvertH = newToken.GetProperty<BooleanProperty>(PropertyNames.UIInvertH).Value;
            UIInvertV = newToken.GetProperty<BooleanProperty>(PropertyNames.UIInvertV).Value;
            // The choice property returns the enum value as an object. The cast keeps its ordinal
            // (0 to 3).
            UIEndCaps = (int) newToken.GetProperty<StaticListChoiceProperty>(PropertyNames.UIEndCaps).Value;
            UIFullArea = newToken.GetProperty<BooleanProperty>(PropertyNames.UIFullArea).Value;
            UIPalette = newToken.GetProperty<BooleanProperty>(PropertyNames.UIPalette).Value;
            // The colour was stored as an opaque 24-bit integer, so it comes back with alpha 255.
            UIColor = ColorBgra.
                FromOpaqueInt32(newToken.GetProperty<Int32Property>(PropertyNames.UIColor).Value);
            UIShadow = newToken.GetProperty<BooleanProperty>(PropertyNames.UIShadow).Value;

            // Render effect
            PreRender(dstArgs.Surface, srcArgs.Surface);

            // Reached only after the whole tree has been drawn onto the destination surface.
            base.OnSetRenderInfo(newToken,dstArgs,srcArgs);
        } // OnSetRenderInfo

        // Actual rendering operation
        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            // The tree is already on DstArgs.Surface at this point, and Render leaves each
            // rectangle unchanged.
            if (length == 0) return;
            for (int i = startIndex; i < startIndex + length; ++i)
            {
                // Each call covers one rectangle, from startIndex up to startIndex + length - 1.
                Render (DstArgs.Surface, SrcArgs.Surface, rois[i]);
            }
        } // OnRender

        // Draw a head = Full tree
        private void
            PreRender (Surface dst, Surface src)  // Parameters for fractal
        {
            // Zoom setting
            bool zoom_image = true;

            // The trunk starts at the world origin. FindBranchBounds starts its bounds at zero
            // too, so the root is always inside them.
            float centerX = 0;	// Root coordinates
            float centerY = 0;
            float xmin = 0, xmax = 0, ymin = 0, ymax = 0;  // Global boundaries
            // Used by DrawBranch both as the shadow's offset and as extra shadow width.
            shadow = 2;         // Shadow offset and extra width

            // The trunk length in world units. Its absolute size does not change the output,
            // because the transform later scales the bounds to the layer.
            float length = 100; // Trunk length

            // Pen width as a fraction of each segment's length. For example, UIStartBW 10 gives
            // 0.1, so a segment 100 units long gets a pen 10 units wide.
            start_thickness = UIStartBW /
                              100f; // Pen width relative to segment length
            // Adds 90 degrees, so the default start angle of 0 gives π/2, pointing along world +y.
            // The default transform then shows that direction as upward.
            float direction = (float)(UIStartAngle * Math.PI / 180.0 + Math.PI / 2.0); // Initial angle
            float angleA = (float)(UIAngleA * Math.PI / 180.0); // Angle A
            float angleB = (float)(UIAngleB * Math.PI / 180.0); // Angle B
            if (UILinkAngle)
            {
                // Linked angles mirror the branches: with A at 30 degrees, B becomes -30 degrees,
                // whatever value B holds.
                angleB = -angleA;
            }

            // Percent to factor. The default 90 and 50 shrink each child to 0.9 and 0.5 of its
            // parent's length.
            float length_scaleA = (float)(UILengthA / 100.0); // Length A
            float length_scaleB = (float)(UILengthB / 100.0); // Length B
            if (UILinkLength)
            {
                length_scaleB = length_scaleA;
            }

            int level = UILevel; // Fractal nesting level

            int margin = UIMargin; // Extra space

            // UITransp is from 0 to 255, so it fits a byte without clamping.
            transp1 = (byte) UITransp; // Main color 1 Alpha
            // For example, 255 gives 85 for the shadow alpha.
            transp2 = (byte) (UITransp / 3.0f); // Main color 2 Alpha

            // The tree is drawn over a copy of the source, so the untouched pixels keep the
            // original image.
            dst.CopySurface (src);

            // Colors in palette up to 96
            CurrentColors = new ColorBgra[96];

            // The host's current palette, read by index below even when the palette option is off.
            var palette = Services.GetService<IPalettesService>().CurrentPalette;
            // Colors from the palette if that option exist has to be used
            if (UIPalette)
            {
                bool white_rep = false;	// if white 2^nd color, pass
                nbcol = 0;
                // Skip opaque white entries once white has appeared after the first colors
                for (int i = 0; i < CurrentColors.Length; i++)
                {
                    // Only an opaque white after the first three entries sets the flag. Opaque
                    // whites at indexes 0 to 2 do not set it.
                    if (i > 2 && palette[i].A == 255 && palette[i].R == 255 &&
                        palette[i].G == 255 && palette[i].B == 255)
                        white_rep = true;
                    // A colour is kept unless it is opaque white and the flag is set. So once an
                    // opaque white has appeared after index 2, it and every later opaque white are
                    // left out, and nbcol counts what remains.
                    if (palette[i].A != 255 || palette[i].R != 255 || palette[i].G != 255 ||
                        palette[i].B != 255 || !white_rep)
                    {
                        CurrentColors[nbcol] = palette[i];
                        nbcol++;
                    }
                }
            } // If palette

            // Reset so that each render cycles the palette starting from its first kept colour.
            palcolor = 0;

            // Starts from the chosen colour with the main alpha. In palette mode DrawBranch
            // replaces it for each segment.
            Pen1Color = UIColor;
            Pen1Color.A = transp1;
            // The shadow is black at one third of the main alpha. DrawBranch sets it to transp2
            // again before each shadow stroke.
            Pen2Color = Color.Black;
            Pen2Color.A = (byte)(transp1 / 3); // Shadow darker

            // Calculate the bounds of the tree
            FindBranchBounds (centerX, centerY, direction, level, length, angleA, angleB,
                length_scaleA, length_scaleB,
                ref xmin, ref xmax, ref ymin, ref ymax);
            // The margin is added in world units here, and the device rectangle below is also
            // inset by the margin in pixels.
            xmin -= margin;
            xmax += margin;
            ymin -= margin;
            ymax += margin;
            // The measured tree extent plus margin, the source rectangle of the transform.
            RectangleF world_rect = new RectangleF (xmin, ymin, xmax - xmin, ymax - ymin);
            // The destination is the layer minus the margin on every side.
            RectangleF device_rect = new RectangleF (margin, margin, dst.Width - 2 * margin, dst.Height - 2 * margin);

            // All drawing goes straight onto the destination surface through this Graphics. The
            // transform set next applies to every DrawBranch stroke.
            using (Graphics gr = new RenderArgs (dst).Graphics)
            {
                // World rectangle yet calculated, draw on all surface of the calque
                gr.SmoothingMode = SmoothingMode.AntiAlias;	// Anti Aliasing

                // Calculate transformation from world to device
                // zoom_image is always true here, so ticking full area always stretches the bounds
                // to device_rect, and leaving it unticked keeps the aspect ratio.
                if (!UIFullArea)
                    // Don't distort: ensure world_rect has the same aspect ratio as device_rect
                    SetTransformationWithoutDistortion (gr, world_rect, device_rect,
                        UIInvertH, !UIInvertV);
                else
                    // Distort: don't care that that world_rect has different aspect ratio than device_rect
                if (UIFullArea == zoom_image)
                {
                    // Maps world_rect straight onto device_rect, so the tree stretches to fill the
                    // layer whatever its shape.
                    SetTransformation (gr, world_rect, device_rect, UIInvertH, !UIInvertV);
                }

                // Create pen
                pen1?.Dispose ();
                // The width of 1 is only a starting value. DrawBranch sets the width for each
                // segment from its length.
                pen1 = new Pen (Pen1Color, 1);
                pen1.LineJoin = LineJoin.Round;
                // None keeps the default flat caps.
                switch ((UIEndCapsOptions) UIEndCaps)
                {
                    case UIEndCapsOptions.UIEndCapsRound:
                        pen1.StartCap = LineCap.Round;
                        pen1.EndCap = LineCap.Round;
                        break;
                    case UIEndCapsOptions.UIEndCapsTriangle:
                        pen1.StartCap = LineCap.Triangle;
                        pen1.EndCap = LineCap.Triangle;
                        break;
                    case UIEndCapsOptions.UIEndCapsSquare:
                        pen1.StartCap = LineCap.Square;
                        pen1.EndCap = LineCap.Square;
                        break;
                }

                // Both names now refer to one Pen, so the shadow colour set here, and in
                // DrawBranch, lands on pen1 until DrawBranch restores it before each segment.
                pen2 = pen1;
                pen2.Color = Pen2Color;

                // Draw shadow and outline.
                // We draw shadow and outline together because otherwise shadow of some parts of the tree
                // would be drawn on the top of another parts.
                DrawBranch (gr, centerX, centerY, direction, level, length, angleA, angleB,
                    length_scaleA, length_scaleB);
            }
        }

        // Tiles for clic operation
        private void Render (Surface dst, Surface src, Rectangle rect)
        {

        } // Render

        // Return a distance between two points
        private float Distance (PointF point1, PointF point2)
        {
            // Plain Euclidean distance. DrawBranch uses it to get each segment's length for its
            // pen width.
            float dx = point1.X - point2.X;
            float dy = point1.Y - point2.Y;
            return (float) Math.Sqrt (dx * dx + dy * dy);
        }

        // Find extreme points of the tree
        private void FindBranchBounds (float x, float y, float direction, int level, float length, float angleA, float angleB,
            float length_scaleA, float length_scaleB, ref float xmin, ref float xmax, ref float ymin, ref float ymax)
        {
            // Stops the walk when the host cancels. The bounds found so far are kept.
            if (IsCancelRequested)
                return;

            // Stops descent once a segment would be shorter than 0.1 world units, even if levels
            // remain. This limits work when the scales are small.
            if (length < 0.1)
                return;

            // Only segment end points widen the bounds. Each start point is either the origin or
            // an earlier end point, so it is already counted. Pen width is not counted; the margin
            // is what leaves room for it.
            x += (float) (length * Math.Cos (direction));
            if (xmin > x)
                xmin = x;
            if (xmax < x)
                xmax = x;
            y += (float) (length * Math.Sin (direction));
            if (ymin > y)
                ymin = y;
            if (ymax < y)
                ymax = y;

            // Level n visits one segment plus two subtrees of level n-1, so up to 2^(n+1)-1
            // segments in all. For example, level 15 gives 65535, which is why higher levels are
            // slower.
            if (level > 0)
            {
                FindBranchBounds (x, y, direction + angleA, level - 1, length * length_scaleA, angleA, angleB,
                    length_scaleA, length_scaleB,
                    ref xmin, ref xmax, ref ymin, ref ymax);
                FindBranchBounds (x, y, direction + angleB, level - 1, length * length_scaleB, angleA, angleB,
                    length_scaleA, length_scaleB,
                    ref xmin, ref xmax, ref ymin, ref ymax);
            }
        }

        // Draw one branch
        private void DrawBranch (Graphics gr, float x, float y, float direction, int level, float length,
            float angleA, float angleB,
            float length_scaleA, float length_scaleB)
        {
            // Must follow the same recursion as FindBranchBounds so that every stroke lands inside
            // the measured bounds.
            if (IsCancelRequested)
                return;
            // Separate end-point variables keep the shadow's computation apart from the main
            // segment's, which moves x and y itself below.
            float x1 = x, y1 = y, x2 = x, y2 = y;

            if (length < 0.1)
                return;

            // Shadow draw (optional)
            if (UIShadow)
            {
                // Both shadow ends shift by -shadow on each axis, so the shadow has the same
                // length as its segment. Its direction on screen depends on the inversion
                // settings.
                PointF p1s = new PointF (x1 - shadow, y1 - shadow);
                x2 += (float) (length * Math.Cos (direction));
                y2 += (float) (length * Math.Sin (direction));
                PointF p2s = new PointF (x2 - shadow, y2 - shadow);

                Pen2Color.A = transp2;	// Fade the shadow
                pen2.Color = Pen2Color;
                // Wider than the main stroke by the shadow amount. For example, a segment 100
                // units long at 0.1 gets a shadow 2 + 10 = 12 units wide.
                pen2.Width = shadow + Distance (p1s, p2s) * start_thickness;
                gr.DrawLine (pen2, p1s, p2s);
            }

            // Segment draw
            PointF p1, p2;
            p1 = new PointF (x, y);
            x += (float) (length * Math.Cos (direction));
            y += (float) (length * Math.Sin (direction));
            p2 = new PointF (x, y);

            // Restores the main colour on the shared pen, which the shadow stroke above may have
            // set to black.
            Pen1Color.A = transp1;
            pen1.Color = Pen1Color;
            if (UIPalette)
            {
                // Takes the next kept palette colour and wraps to the first after nbcol colours.
                // For example, with 3 kept colours, segments use 0, 1, 2, 0, and so on, in the
                // order the recursion draws them.
                Pen1Color = CurrentColors[palcolor++];
                Pen1Color.A = transp1;	// Apply transparency
                pen1.Color = Pen1Color;
                if (palcolor > nbcol - 1)
                    palcolor = 0;	// Back to first when reaching max
            }

            // The width tapers in step with the length. A parent 100 units long with a 0.9 child
            // gives widths 10 and 9 at ratio 0.1.
            pen1.Width = Distance (p1, p2) * start_thickness;
            gr.DrawLine (pen1, p1, p2);

            // Sub levels drawn if wanted
            if (level > 0)
            {
                // Branch A is drawn fully, with all its descendants, before branch B. Palette
                // colours and overlaps follow this depth-first order.
                DrawBranch (gr, x, y, direction + angleA, level - 1, length * length_scaleA, angleA, angleB, length_scaleA, length_scaleB);
                DrawBranch (gr, x, y, direction + angleB, level - 1, length * length_scaleB, angleA, angleB, length_scaleA, length_scaleB);
            }
        }

        // Set the transformation we need to draw the full tree
        private void SetTransformationWithoutDistortion (Graphics gr, RectangleF world_rect, RectangleF device_rect,
            bool invert_x, bool invert_y)
        {
            // Width over height, for both rectangles.
            float world_aspect = world_rect.Width / world_rect.Height;
            float device_aspect = device_rect.Width / device_rect.Height;

            float center_x = world_rect.X + world_rect.Width / 2;
            float center_y = world_rect.Y + world_rect.Height / 2;

            // Adjust one dimension of world_rect so it has the same aspect ratio as device_rect
            if (world_aspect > device_aspect)
            {
                // The world is too wide for the device, so the height is grown around the same
                // centre. For example, a 200×100 world on a 100×100 device becomes 200×200.
                float new_height = world_rect.Width / device_aspect;
                world_rect = new RectangleF (
                    world_rect.Left, center_y - new_height / 2, world_rect.Width, new_height);
            }
            else
            {
                // Otherwise the width is grown around the centre instead, keeping the height.
                float new_width = device_aspect * world_rect.Height;
                world_rect = new RectangleF (
                    center_x - new_width / 2, world_rect.Top, new_width, world_rect.Height);
            }

            // Call another SetTransformation() method after we adjusted world_rect so it has the same
            // aspect as device_rect.
            SetTransformation (gr, world_rect, device_rect, invert_x, invert_y);
        }

        // Set whole tree transformation
        private void SetTransformation (Graphics gr, RectangleF world_rect, RectangleF device_rect,
            bool invert_x, bool invert_y)
        {
            // GDI+ builds the matrix from three device points, where the world rectangle's
            // top-left, top-right and bottom-left corners should land.
            PointF[] dest_points = new PointF[3];
            dest_points[0] = new PointF (device_rect.Left, device_rect.Top);
            dest_points[1] = new PointF (device_rect.Right, device_rect.Top);
            dest_points[2] = new PointF (device_rect.Left, device_rect.Bottom);

            // Swapping left and right mirrors the world across the device's vertical axis.
            if (invert_x)
            {
                dest_points[0].X = device_rect.Right;
                dest_points[1].X = device_rect.Left;
                dest_points[2].X = device_rect.Right;
            }

            // Swapping top and bottom makes world +y point up on screen. PreRender passes
            // !UIInvertV, so this is the default.
            if (invert_y)
            {
                dest_points[0].Y = device_rect.Bottom;
                dest_points[1].Y = device_rect.Bottom;
                dest_points[2].Y = device_rect.Top;
            }

            // Replaces any earlier transform. Every later DrawLine on this Graphics uses world
            // coordinates.
            gr.Transform = new Matrix (world_rect, dest_points);
        }
    }
}
