// Stand-in for the key-panel SDK's key image (OpenMacroBoard.SDK): the pixels of one key, kept in memory.
using System;
using System.Drawing;

namespace OpenMacroBoard.SDK
{
    public sealed class KeyBitmap
    {
        private readonly int[] argb;

        /// <summary>An all black key.</summary>
        public static readonly KeyBitmap Black = new KeyBitmap(1, 1, new[] { Color.Black.ToArgb() });

        public static readonly KeyBitmapFactory Create = new KeyBitmapFactory();

        internal KeyBitmap(int width, int height, int[] argb)
        {
            Width = width;
            Height = height;
            this.argb = argb;
        }

        public int Width { get; }
        public int Height { get; }

        public Color GetPixel(int x, int y)
        {
            if (x < 0 || x >= Width || y < 0 || y >= Height)
                throw new ArgumentOutOfRangeException();
            return Color.FromArgb(argb[y * Width + x]);
        }
    }

    public sealed class KeyBitmapFactory
    {
        internal KeyBitmapFactory()
        {
        }

        /// <summary>Copies the pixels, so later changes to the bitmap don't reach the key.</summary>
        public KeyBitmap FromBitmap(Bitmap bitmap)
        {
            if (bitmap == null)
                throw new ArgumentNullException(nameof(bitmap));
            lock (bitmap)
            {
                var argb = new int[bitmap.Width * bitmap.Height];
                for (int y = 0; y < bitmap.Height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                        argb[y * bitmap.Width + x] = bitmap.GetPixel(x, y).ToArgb();
                return new KeyBitmap(bitmap.Width, bitmap.Height, argb);
            }
        }
    }
}
