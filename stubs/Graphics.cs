// Stand-in for Android.Graphics (Color, Rect, Bitmap, BitmapFactory, YuvImage, Typeface, PorterDuff) and
// Android.Graphics.Drawables.Drawable. Images are System.Drawing bitmaps (libgdiplus under Mono);
// YuvImage holds a real NV21 frame and converts it to RGB for JPEG.
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Android.Graphics
{
    public struct Color
    {
        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(int r, int g, int b, int a) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public int ToArgb() => A << 24 | R << 16 | G << 8 | B;
        public static implicit operator int(Color c) => c.ToArgb();
        public override string ToString() => "#" + ToArgb().ToString("X8");
    }

    public class Rect : Java.Lang.Object
    {
        public int Left, Top, Right, Bottom;
        public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
    }

    public sealed class Typeface : Java.Lang.Object
    {
        /// <summary>
        /// Both are bare objects with no font or style behind them, so DefaultBold cannot be told
        /// apart from Default here, unlike Android, where it is the bold face.
        /// </summary>
        public static readonly Typeface Default = new Typeface(), DefaultBold = new Typeface();
        Typeface() { }
    }

    public static class PorterDuff { public enum Mode { Multiply } }

    public sealed class Bitmap : Java.Lang.Object
    {
        public enum CompressFormat { Jpeg, Png }
        internal readonly System.Drawing.Bitmap Image;
        internal Bitmap(System.Drawing.Bitmap image) { Image = image; }
        public int Width => Image.Width;
        public int Height => Image.Height;
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (format == CompressFormat.Png) Image.Save(stream, ImageFormat.Png); else SaveJpeg(Image, quality, stream);
            return true;
        }
        internal static void SaveJpeg(System.Drawing.Image image, int quality, Stream stream)
        {
            var ps = new EncoderParameters(1);
            ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(0, Math.Min(100, quality)));
            image.Save(stream, ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid), ps);
        }
        /// <summary>The pixels of an image as 32-bit ARGB ints, row by row.</summary>
        internal static int[] Pixels(System.Drawing.Image image, int w, int h)
        {
            using (var b = new System.Drawing.Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (var g = System.Drawing.Graphics.FromImage(b)) g.DrawImage(image, 0, 0, w, h);
                var px = new int[w * h];
                var d = b.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < h; y++) Marshal.Copy(d.Scan0 + y * d.Stride, px, y * w, w);
                b.UnlockBits(d);
                return px;
            }
        }
        internal static System.Drawing.Bitmap FromPixels(int[] px, int w, int h)
        {
            var b = new System.Drawing.Bitmap(w, h, PixelFormat.Format32bppArgb);
            var d = b.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++) Marshal.Copy(px, y * w, d.Scan0 + y * d.Stride, w);
            b.UnlockBits(d);
            return b;
        }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds;
            public int InSampleSize, OutWidth, OutHeight;
        }
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);
        /// <summary>Returns null for data that is no image, or when only the bounds are asked for. The sample
        /// size is rounded down to a power of two.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            System.Drawing.Image img;
            try { img = System.Drawing.Image.FromStream(new MemoryStream(data, offset, length)); }
            catch { if (opts != null) opts.OutWidth = opts.OutHeight = -1; return null; }
            using (img)
            {
                int s = 1;
                while (opts != null && s * 2 <= opts.InSampleSize) s *= 2;
                int w = Math.Max(1, img.Width / s), h = Math.Max(1, img.Height / s);
                if (opts != null) { opts.OutWidth = w; opts.OutHeight = h; if (opts.InJustDecodeBounds) return null; }
                return new Bitmap(Bitmap.FromPixels(Bitmap.Pixels(img, w, h), w, h));
            }
        }
    }

    /// <summary>A camera frame in NV21: the Y plane, then interleaved V and U for each 2x2 block.</summary>
    public class YuvImage : Java.Lang.Object
    {
        internal readonly byte[] data;
        internal readonly int Width, Height;
        public YuvImage(byte[] nv21, int width, int height) { data = nv21; Width = width; Height = height; }

        public bool CompressToJpeg(Rect r, int quality, Stream stream)
        {
            int w = r.Width(), h = r.Height();
            var px = new int[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int X = r.Left + x, Y = r.Top + y, uv = Width * Height + (Y >> 1) * Width + (X & ~1);
                    int l = data[Y * Width + X], v = data[uv] - 128, u = data[uv + 1] - 128;
                    int R = l + (359 * v >> 8), G = l - ((88 * u + 183 * v) >> 8), B = l + (454 * u >> 8);
                    px[y * w + x] = unchecked((int)0xFF000000) | Clamp(R) << 16 | Clamp(G) << 8 | Clamp(B);
                }
            using (var b = Bitmap.FromPixels(px, w, h)) Bitmap.SaveJpeg(b, quality, stream);
            return true;
        }
        static int Clamp(int c) => c < 0 ? 0 : c > 255 ? 255 : c;

        /// <summary>An image as the camera would hand it over: NV21 at the image's size rounded down to even.</summary>
        internal static YuvImage FromImage(System.Drawing.Image image)
        {
            int w = Math.Max(2, image.Width & ~1), h = Math.Max(2, image.Height & ~1);
            var px = Bitmap.Pixels(image, w, h);
            var d = new byte[w * h * 3 / 2];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int p = px[y * w + x], R = p >> 16 & 255, G = p >> 8 & 255, B = p & 255;
                    d[y * w + x] = (byte)((77 * R + 150 * G + 29 * B) >> 8);
                    if (((x | y) & 1) == 0)
                    {
                        int uv = w * h + (y >> 1) * w + x;
                        d[uv] = (byte)Clamp(((128 * R - 107 * G - 21 * B) >> 8) + 128);
                        d[uv + 1] = (byte)Clamp(((-43 * R - 85 * G + 128 * B) >> 8) + 128);
                    }
                }
            return new YuvImage(d, w, h);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        /// <summary>
        /// The empty body leaves the drawable as it was, whereas on Android this call tints the
        /// drawable with the color in the given mode.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode) { }
    }
}
