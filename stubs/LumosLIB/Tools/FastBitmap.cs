// Stand-in for the maker's shared library (LumosLIB): pixel access to a locked bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LumosLIB.Tools
{
    /// <summary>
    /// Locks the bitmap (32 bit ARGB) while it lives; pixels are written in a buffer that goes
    /// back into the bitmap on Dispose when writable.
    /// </summary>
    public sealed class FastBitmap : IDisposable
    {
        private readonly Bitmap bitmap;
        private readonly bool writable;
        private readonly BitmapData data;
        private readonly int[] pixels;
        private bool disposed;

        public FastBitmap(Bitmap bitmap, bool writable)
        {
            this.bitmap = bitmap ?? throw new ArgumentNullException(nameof(bitmap));
            this.writable = writable;
            data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                writable ? ImageLockMode.ReadWrite : ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            pixels = new int[bitmap.Width * bitmap.Height];
            for (int y = 0; y < bitmap.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bitmap.Width, bitmap.Width);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (!writable) throw new InvalidOperationException("FastBitmap is read-only");
            pixels[y * bitmap.Width + x] = color.ToArgb();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (writable)
                for (int y = 0; y < bitmap.Height; y++)
                    Marshal.Copy(pixels, y * bitmap.Width, data.Scan0 + y * data.Stride, bitmap.Width);
            bitmap.UnlockBits(data);
        }
    }
}
