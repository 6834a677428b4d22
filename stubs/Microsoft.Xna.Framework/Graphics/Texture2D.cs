// Stand-in for the XNA renderer's Texture2D (Microsoft.Xna.Framework.Graphics): the pixels are kept in memory (RGBA floats), read back by GetData.
using System;
using System.Drawing;
using System.IO;

namespace Microsoft.Xna.Framework.Graphics
{
    public class Texture2D : IDisposable
    {
        /// <summary>Four floats (r, g, b, a in 0..1) per pixel, row by row.</summary>
        private readonly float[] pixels;

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
            : this(graphicsDevice, width, height, false, SurfaceFormat.Color)
        {
        }

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat format)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height));
            GraphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
            Width = width;
            Height = height;
            // With mipMap set, XNA allocates a full chain of smaller levels; here only the flag is
            // kept and just the full-size level is stored.
            HasMipMaps = mipMap;
            Format = format;
            pixels = new float[width * height * 4];
        }

        public GraphicsDevice GraphicsDevice { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public SurfaceFormat Format { get; private set; }
        public bool IsDisposed { get; private set; }

        /// <summary>Mipmapped textures are averaged when drawn smaller, as their smaller mip levels would be.</summary>
        internal bool HasMipMaps { get; private set; }

        /// <summary>Decodes an image stream (PNG, BMP, JPEG...) read from its current position.</summary>
        public static Texture2D FromStream(GraphicsDevice graphicsDevice, Stream stream)
        {
            using (var bitmap = new Bitmap(stream))
            {
                var tex = new Texture2D(graphicsDevice, bitmap.Width, bitmap.Height);
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        var c = bitmap.GetPixel(x, y);
                        tex.SetPixel(x, y, c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
                    }
                }
                return tex;
            }
        }

        /// <summary>T is Color for SurfaceFormat.Color and float for SurfaceFormat.Single.</summary>
        public void GetData<T>(T[] data) where T : struct
        {
            checkData(data);
            int count = Width * Height;
            if (typeof(T) == typeof(Color))
            {
                var colors = (Color[])(object)data;
                for (int i = 0; i < count; i++)
                    colors[i] = new Color(toByte(pixels[i * 4]), toByte(pixels[i * 4 + 1]), toByte(pixels[i * 4 + 2]), toByte(pixels[i * 4 + 3]));
            }
            else
            {
                var floats = (float[])(object)data;
                for (int i = 0; i < count; i++)
                    floats[i] = pixels[i * 4];
            }
        }

        private void checkData<T>(T[] data)
        {
            if (IsDisposed)
                throw new ObjectDisposedException(GetType().Name);
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            var expected = Format == SurfaceFormat.Single ? typeof(float) : typeof(Color);
            if (typeof(T) != expected)
                throw new InvalidOperationException($"The type {typeof(T).Name} does not match the surface format {Format}.");
            if (data.Length < Width * Height)
                throw new ArgumentException("The array is too small for the texture's data.", nameof(data));
        }

        private static int toByte(float v)
        {
            return (int)(Math.Max(0f, Math.Min(1f, v)) * 255f + 0.5f);
        }

        internal void SetPixel(int x, int y, float r, float g, float b, float a)
        {
            int i = (y * Width + x) * 4;
            if (Format == SurfaceFormat.Single)
            {
                g = 0f;
                b = 0f;
                a = 1f;
            }
            pixels[i] = r;
            pixels[i + 1] = g;
            pixels[i + 2] = b;
            pixels[i + 3] = a;
        }

        internal void Fill(Color color)
        {
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    SetPixel(x, y, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
        }

        /// <summary>The pixel at integer coordinates, wrapped, clamped or mirrored into the texture.</summary>
        internal void ReadPixel(int x, int y, TextureAddressMode modeU, TextureAddressMode modeV, float[] rgba)
        {
            x = address(x, Width, modeU);
            y = address(y, Height, modeV);
            Array.Copy(pixels, (y * Width + x) * 4, rgba, 0, 4);
        }

        private static int address(int v, int size, TextureAddressMode mode)
        {
            switch (mode)
            {
                case TextureAddressMode.Wrap:
                    v %= size;
                    return v < 0 ? v + size : v;
                case TextureAddressMode.Mirror:
                    int period = size * 2;
                    v %= period;
                    if (v < 0)
                        v += period;
                    return v < size ? v : period - 1 - v;
                default:
                    return v < 0 ? 0 : v >= size ? size - 1 : v;
            }
        }

        public void Dispose()
        {
            // Only sets the flag, so later GetData calls throw ObjectDisposedException; nothing is
            // freed, unlike XNA, which releases the texture's device resource.
            IsDisposed = true;
        }
    }
}
