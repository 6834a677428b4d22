// Stand-in for the XNA renderer's SpriteBatch (Microsoft.Xna.Framework.Graphics): draws textures into the device's current in-memory render target; with no GPU it can't run an Effect's shaders.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public class SpriteBatch : IDisposable
    {
        private static readonly SamplerState defaultSampler = new SamplerState
        {
            Filter = TextureFilter.Linear,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp
        };

        private bool began;
        private SamplerState sampler;

        public SpriteBatch(GraphicsDevice graphicsDevice)
        {
            GraphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
        }

        public GraphicsDevice GraphicsDevice { get; private set; }

        /// <summary>
        /// The blend, depth-stencil and rasterizer states are ignored here, while XNA's SpriteBatch
        /// applies them, and a null blend state there means alpha blending over what the target
        /// already holds.
        /// </summary>
        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState)
        {
            Begin(sortMode, blendState, samplerState, depthStencilState, rasterizerState, null);
        }

        /// <summary>
        /// Every sort mode draws at once (opaque sprites that don't overlap come out the same). A
        /// custom effect is refused rather than skipped, so no made-up picture comes out.
        /// </summary>
        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect)
        {
            if (began)
                throw new InvalidOperationException("End must be called before Begin can be called again.");
            if (effect != null)
                throw new NotSupportedException("Effects need a GPU; this renderer has none.");
            began = true;
            sampler = samplerState ?? defaultSampler;
        }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color)
        {
            Draw(texture, destinationRectangle, null, color);
        }

        /// <summary>
        /// Scales the source part of the texture onto the destination rectangle of the current
        /// render target (point or bilinear sampling, box averaging when a mipmapped texture is
        /// drawn smaller), tinted by color, replacing the target's pixels.
        /// </summary>
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color)
        {
            if (!began)
                throw new InvalidOperationException("Begin must be called before Draw.");
            if (texture == null)
                throw new ArgumentNullException(nameof(texture));
            var target = GraphicsDevice.CurrentRenderTarget;
            // With no render target set, XNA draws to the back buffer; this stub draws nothing,
            // since its back buffer keeps no pixels.
            if (target == null || destinationRectangle.Width <= 0 || destinationRectangle.Height <= 0)
                return;

            var src = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
            float stepX = src.Width / (float)destinationRectangle.Width;
            float stepY = src.Height / (float)destinationRectangle.Height;
            bool average = texture.HasMipMaps && (stepX > 1f || stepY > 1f);
            var tint = new[] { color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f };
            var rgba = new float[4];
            var sum = new float[4];

            for (int dy = Math.Max(0, destinationRectangle.Y); dy < Math.Min(target.Height, destinationRectangle.Y + destinationRectangle.Height); dy++)
            {
                for (int dx = Math.Max(0, destinationRectangle.X); dx < Math.Min(target.Width, destinationRectangle.X + destinationRectangle.Width); dx++)
                {
                    float sx = src.X + (dx - destinationRectangle.X) * stepX;
                    float sy = src.Y + (dy - destinationRectangle.Y) * stepY;
                    if (average)
                        box(texture, sx, sy, Math.Max(1f, stepX), Math.Max(1f, stepY), rgba, sum);
                    else
                        sample(texture, sx + stepX / 2f, sy + stepY / 2f, rgba, sum);
                    target.SetPixel(dx, dy, rgba[0] * tint[0], rgba[1] * tint[1], rgba[2] * tint[2], rgba[3] * tint[3]);
                }
            }
        }

        /// <summary>Mean of the texels in the area starting at (x, y).</summary>
        private void box(Texture2D texture, float x, float y, float width, float height, float[] result, float[] texel)
        {
            Array.Clear(result, 0, 4);
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            int x1 = Math.Max(x0 + 1, (int)Math.Ceiling(x + width)), y1 = Math.Max(y0 + 1, (int)Math.Ceiling(y + height));
            for (int ty = y0; ty < y1; ty++)
            {
                for (int tx = x0; tx < x1; tx++)
                {
                    texture.ReadPixel(tx, ty, sampler.AddressU, sampler.AddressV, texel);
                    for (int i = 0; i < 4; i++)
                        result[i] += texel[i];
                }
            }
            int n = (x1 - x0) * (y1 - y0);
            for (int i = 0; i < 4; i++)
                result[i] /= n;
        }

        /// <summary>The texture at texel position (x, y), by the sampler's filter.</summary>
        private void sample(Texture2D texture, float x, float y, float[] result, float[] texel)
        {
            if (sampler.Filter == TextureFilter.Point)
            {
                texture.ReadPixel((int)Math.Floor(x), (int)Math.Floor(y), sampler.AddressU, sampler.AddressV, result);
                return;
            }
            float fx = x - 0.5f, fy = y - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float ax = fx - x0, ay = fy - y0;
            Array.Clear(result, 0, 4);
            for (int j = 0; j < 2; j++)
            {
                for (int i = 0; i < 2; i++)
                {
                    float w = (i == 0 ? 1f - ax : ax) * (j == 0 ? 1f - ay : ay);
                    if (w == 0f)
                        continue;
                    texture.ReadPixel(x0 + i, y0 + j, sampler.AddressU, sampler.AddressV, texel);
                    for (int k = 0; k < 4; k++)
                        result[k] += texel[k] * w;
                }
            }
        }

        public void End()
        {
            if (!began)
                throw new InvalidOperationException("Begin must be called before End.");
            began = false;
        }

        /// <summary>
        /// XNA's Dispose frees the batch's device resources; this one does nothing, and the batch
        /// stays usable afterwards.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
