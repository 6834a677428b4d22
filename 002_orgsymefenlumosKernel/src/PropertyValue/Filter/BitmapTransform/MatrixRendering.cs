using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using org.symefen.lumos.XNAViews;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter.BitmapTransform
{
    using Effect = Microsoft.Xna.Framework.Graphics.Effect;
    /// <summary>
    ///     Rendering for matrix and bitmap operations using DirectX (hardware accelerated).
    ///     How to use:
    ///     1. Call initialization function in the FIRST window (not child window) constructor. It initializes device and services, without it you can't render anything.
    ///     All third party renderings and other windows (for example) will share device and services you specified by current window.
    ///     2. Call Render function ANYWHERE in the code.
    ///     Render function automatically detect matrix or bitmap.
    ///     If you want to render bitmap, set matrix to NULL (otherwise matrix will be rendered).
    ///     You can only render to matrix or bitmap, so you need to choose between those two.
    /// </summary>
    [DesignerCategory("Code")]
    public class MatrixRendering : Form
    {
        private ILumosLog Log = LumosLogger.getInstance(typeof(MatrixRendering));

        private GraphicsDeviceService deviceService;
        private SpriteBatch spriteBatch;
        private Texture2D textureIn;
        private Effect shader;

        private ServiceContainer Services;
        private ContentManager content;

        public MatrixRendering()
        {
            // The form only provides a window handle for the device; it has no border, is hidden
            // and has zero size.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            Size = new Size(0, 0);
            Visible = false;

            Services = new ServiceContainer();
        }

        /// <summary>
        /// Initialize device and service parameters
        /// Call this in constructor of calling class, like Form class ctor.
        /// </summary>
        public void Initialize()
        {
            // Create device and setup services
            deviceService = GraphicsDeviceService.AddRef(Handle, 0, 0);
            Services.AddService<IGraphicsDeviceService>(deviceService);

            // Create content object
            content = new ResourceContentManager(Services, Properties.Resources.ResourceManager);

            // Test for HiDef profile
            if (deviceService.GraphicsDevice.GraphicsProfile == GraphicsProfile.Reach)
                throw new NotSupportedException("Only HiDef-compatible GPUs are supported.");

            // Notify class about device changed
            deviceService.GraphicsDeviceChanged += GraphicDeviceChanged;
            // Runs the device-changed handler once by hand so the sprite batch and shader exist
            // before the first Render, since the event only fires on later changes.
            GraphicDeviceChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Loads shader and initializes spriteBatch to 
        /// new device.
        /// </summary>
        private void GraphicDeviceChanged(object sender, EventArgs e)
        {
            // The cache is static, so every instance shares it; its textures belong to the old
            // device and are disposed here before new ones are created for the current device.
            foreach (var v in textureBuffer) v.Value.Dispose();
            textureBuffer.Clear();
            spriteBatch?.Dispose();
            // The content manager keeps what it loaded; unloading disposes the old shader and lets
            // Load build a new one for the current device.
            content.Unload();

            spriteBatch = new SpriteBatch(deviceService.GraphicsDevice);
            shader = content.Load<Effect>("TransformTexture");
        }

        /// <summary>
        /// Renders transformation from a source to target.
        /// The source is a matrix if one is set, otherwise a bitmap.
        /// The target type decides whether a bitmap or a matrix is produced.
        /// </summary>
        /// <param name="param">Source, target and transformation parameters</param>
        public void Render(RenderParams param)
        {
            // A device that has been lost or is not ready has to be reset before anything can be
            // drawn with it.
            if(deviceService.GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal) deviceService.GraphicsDevice.Reset();
            // A null SourceMatrix selects the bitmap source; otherwise the matrix is turned into a
            // bitmap first, which is new on every call, so neither it nor its texture is kept. If
            // texture creation fails, textureIn becomes null.
            if(param.SourceMatrix is null) textureIn = BitmapToTexture(param.SourceImage);
            else using (var matrixBitmap = MatrixTools.CreateBitmapFromMatrix(param.SourceMatrix, 1, 1, 0)) textureIn = BitmapToTexture(matrixBitmap, false);

            deviceService.GraphicsDevice.Clear(Color.Black);

            // Calc the transformation Matrix that will transform the target from the palce it is
            // in to the final location that we want it to be drawn
            var transformProjection = Matrix.CreateOrthographicOffCenter(0, param.TargetWidth, param.TargetHeight, 0, 0, 1);
            // Shifts the vertices by half a pixel so that texels line up with target pixels under
            // this projection.
            var transformPosition = Matrix.CreateTranslation(-0.5f, -0.5f, 0);
            shader.Parameters["MatrixTransformVertex"].SetValue(transformPosition * transformProjection);
            shader.Parameters["texIn"].SetValue(textureIn);

            // Render the target
            using (var target = new RenderTarget2D(deviceService.GraphicsDevice, param.TargetWidth, param.TargetHeight))
            {
                // Transformation matrix in order to transform: [after vertex shader processing] -> [prior pixel shader processing]
                var transform = Matrix.CreateTranslation(new Vector3(-0.5f, -0.5f, 0));
                // Rotation happens after the first translation, so it turns about the texture
                // centre rather than the top-left corner.
                transform *= Matrix.CreateRotationZ(param.Rotation); // Apply rotation
                // Scaling arrives in percent, so a value of 100 leaves the size unchanged and 50
                // halves it.
                transform *= Matrix.CreateScale(param.Scaling.X / 100f, param.Scaling.Y / 100f, 0); // Apply scale (in percent)
                // Maps source texel space onto target size; for a 50-wide source and a 200-wide
                // target, X is scaled by 4.
                transform *= Matrix.CreateScale(target.Width / (float) textureIn.Width, target.Height / (float) textureIn.Height, 0f); // Apply scale target normal: Stretching to targetbitmap
                // Moves the origin from the centre (offset -0.5 at the start) back, minus the
                // rotation point, so rotation and scaling act about that point.
                transform *= Matrix.CreateTranslation(new Vector3(0.5f - param.RotationPoint.X, 0.5f - param.RotationPoint.Y, 0)); // Apply x or y relative transformation

                // The filter and wrap mode come from the caller, and the same wrap mode is used
                // for both axes.
                var sampler = new SamplerState
                    {
                        Filter = param.Filter,
                        AddressU = param.WrapMode,
                        AddressV = param.WrapMode
                    };
                shader.Parameters["MatrixTransformPixel"].SetValue(transform);
                deviceService.GraphicsDevice.SetRenderTarget(target);
                // Opaque blending writes the shader output unchanged, alpha included, over the
                // black clear.
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, sampler, null, null, shader);
                {
                    spriteBatch.Draw(textureIn, new Rectangle(0, 0, target.Width, target.Height),Color.White);
                }
                spriteBatch.End();
                // The render target is released from the device before its data is read back, and
                // it is disposed when the using block ends.
                deviceService.GraphicsDevice.SetRenderTarget(null);

                switch(param.TargetType) 
                {
                     case RenderTargetType.Bitmap: param.TargetImage = TextureToBitmap(target); break;
                     case RenderTargetType.Matrix: param.TargetMatrix = TextureToMatrix(target); break;
                     // Only Bitmap and Matrix targets are produced; any other value throws.
                     default: throw new ArgumentOutOfRangeException();
                }
            }
            // A texture that the cache does not keep is released once it has been drawn.
            if (!textureBuffer.ContainsValue(textureIn)) textureIn.Dispose();
        }

        /// <summary>
        /// Converts texture to bitmap
        /// </summary>
        private Bitmap TextureToBitmap(Texture2D texture)
        {
            // GetData fills the array row by row, so pixel (x, y) is found at index y * Width + x.
            var imageData = new Color[texture.Width * texture.Height];
            texture.GetData(imageData);
            var bitmap = new Bitmap(texture.Width, texture.Height);
            using (var fastBitmap = new FastBitmap(bitmap, true))
                for(var y = 0; y < texture.Height; ++y)
                    for (var x = 0; x < texture.Width; ++x)
                        fastBitmap.SetPixel(x, y, imageData[y * texture.Width + x].FromXnaColor());
            return bitmap;
        }


        /// <summary>
        /// Converts texture to matrix
        /// </summary>
        private PropertyType.Matrix TextureToMatrix(Texture2D texture)
        {
            var imageData = new Color[texture.Width * texture.Height];
            texture.GetData(imageData);
            // The colour grid is indexed as [row, column], which means height comes first.
            var target = new System.Drawing.Color[texture.Height, texture.Width];
            for (var y = 0; y < texture.Height; ++y)
                for (var x = 0; x < texture.Width; ++x)
                    target[y, x] = imageData[y * texture.Width + x].FromXnaColor();
            return PropertyType.Matrix.FromColors(target);
        }


        private static readonly Dictionary<int,Texture2D> textureBuffer = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Converts a bitmap to a texture in loading time.
        /// </summary>
        private Texture2D BitmapToTexture(Bitmap map, bool cache = true)
        {
            var keyMap = map.GetHashCode();
            // The cache is keyed only by the bitmap's hash code, so two bitmaps with equal hash
            // codes share one texture, and changing the pixels of a cached bitmap does not refresh
            // its texture.
            if (textureBuffer.TryGetValue(keyMap, out var newBitmap)) return newBitmap;

            try
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    map.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Position = 0;
                    newBitmap = Texture2D.FromStream(deviceService.GraphicsDevice, ms);
                    // Only textures of more than 10000 pixels are kept; a 100x100 source (exactly
                    // 10000) is converted again on every call, while a 101x100 one is reused.
                    if(cache && newBitmap.Width*newBitmap.Height > 10000) textureBuffer.Add(keyMap, newBitmap);
                }                   
            }
            catch (Exception e)
            {
                // On failure this logs and returns whatever the cache lookup left in newBitmap,
                // usually null.
                Log.Error("Can't create Texture!", e);
            }

            return newBitmap;
        }

    }
}
