// Stand-in for part of Paint.NET's plugin API (the host program is not here): the colour type,
// the surface that holds an image's pixels and the render arguments that draw into it.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PaintDotNet
{
    public struct ColorBgra
    {
        public byte B;
        public byte G;
        public byte R;
        public byte A;

        public static ColorBgra FromOpaqueInt32 (int color)
        {
            return new ColorBgra { B = (byte) color, G = (byte) (color >> 8), R = (byte) (color >> 16), A = 255 };
        }

        public static int ToOpaqueInt32 (ColorBgra color)
        {
            return color.B | color.G << 8 | color.R << 16;
        }

        public static implicit operator Color (ColorBgra color)
        {
            return Color.FromArgb (color.A, color.R, color.G, color.B);
        }

        public static implicit operator ColorBgra (Color color)
        {
            return new ColorBgra { B = color.B, G = color.G, R = color.R, A = color.A };
        }
    }

    /// <summary>
    /// An image's pixels, held in a 32-bit ARGB bitmap.
    /// </summary>
    public class Surface
    {
        public Surface (int width, int height)
        {
            Bitmap = new Bitmap (width, height, PixelFormat.Format32bppArgb);
        }

        public Bitmap Bitmap { get; }

        public int Width
        {
            get { return Bitmap.Width; }
        }

        public int Height
        {
            get { return Bitmap.Height; }
        }

        /// <summary>
        /// Copies every pixel of a surface of the same size into this one.
        /// </summary>
        public void CopySurface (Surface source)
        {
            var rect = new Rectangle (0, 0, Width, Height);
            BitmapData from = source.Bitmap.LockBits (rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData to = Bitmap.LockBits (rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var pixels = new byte[from.Stride * Height];
            Marshal.Copy (from.Scan0, pixels, 0, pixels.Length);
            Marshal.Copy (pixels, 0, to.Scan0, pixels.Length);
            source.Bitmap.UnlockBits (from);
            Bitmap.UnlockBits (to);
        }
    }

    public class RenderArgs
    {
        public RenderArgs (Surface surface)
        {
            Surface = surface;
        }

        public Surface Surface { get; }

        /// <summary>
        /// A new Graphics drawing into the surface's pixels; the caller disposes it.
        /// </summary>
        public Graphics Graphics
        {
            get { return Graphics.FromImage (Surface.Bitmap); }
        }
    }
}
