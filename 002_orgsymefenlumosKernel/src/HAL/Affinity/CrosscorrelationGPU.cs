/*
 * Scores how alike each pair of gobo images is by rendering them on the GPU. A hidden, zero-size
 * form exists only to supply a window handle for the XNA graphics device. The constructor sets up
 * the device, sprite batch and shader, and Init turns the gobo images into textures and keeps the
 * correlation repository. DoCorrelation then finds the pairs the repository lacks and draws each
 * pair at many rotations and scales into a grid. It shrinks that grid to one value per cell and
 * stores a score, derived from the smallest value, in both directions. Init must run before
 * DoCorrelation, because both rely on the texture dictionary and the repository it sets.
 */
using log4net;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.XNA;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.XNAViews;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DrawingB = System.Drawing.Bitmap;
using MPoint = System.Drawing.Point;
using Matrix = Microsoft.Xna.Framework.Matrix;

namespace org.symefen.lumos.Kernel.HAL.Affinity
{
    [SuppressMessage("ReSharper", "StringLiteralTypo")]
    [SuppressMessage("ReSharper", "CommentTypo")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    [DesignerCategory("Code")]
    internal class CrosscorrelationGPU : Form, ICrosscorrelation
    {
        /// <summary>
        /// Ceiling for a reduced cell value: a minimum of 0 gives a score of 100, and a minimum
        /// equal to MAX_VALUE gives 0.
        /// </summary>
        public static readonly double MAX_VALUE = 3.0;

        private const int GOBOCOUNTPERBLOCK = 5;

        private static readonly ILumosLog log = LumosLogger.getInstance<CrosscorrelationGPU>();

        /// <summary>
        /// Obtained in Initialize with this form's handle and registered in Services, so the
        /// content manager can reach the device.
        /// </summary>
        private GraphicsDeviceService deviceService;
        private SpriteBatch spriteBatch;
        private Effect shader;
        private SamplerState correlationSampler;

        /// <summary>
        /// One wide and one small target per pair in a batch of five. Wide targets hold the full
        /// grid of transformed drawings, and small ones hold one value per grid cell. Both lists
        /// are rebuilt at the start of every DoCorrelation call.
        /// </summary>
        private readonly List<RenderTarget2D> targetsWide = new List<RenderTarget2D>();
        private readonly List<RenderTarget2D> targetsSmall = new List<RenderTarget2D>();

        private ServiceContainer Services;
        /// <summary>
        /// Step sizes for the scale sweep (percent, clamped to 1..20) and the rotation sweep
        /// (degrees, clamped to 1..180). Together they fix how many grid cells each pair needs.
        /// </summary>
        private readonly Int32 ScaleDelta;
        private readonly Int32 RotationDelta;

        /// <summary>
        /// Filled in Init. All textures share one width and height, which sizes every grid cell.
        /// </summary>
        private Dictionary<org.symefen.lumos.Kernel.PropertyType.Gobo, Texture2D> gobos;

        private CorrelationRepository _repo;

        /// <summary>
        /// The form stays invisible, borderless and out of the taskbar because it only owns a
        /// window handle. Initialize must run after the deltas and Services are set, since it reads
        /// Handle and Services.
        /// </summary>
        public CrosscorrelationGPU(Int32 scaleDelta, Int32 rotationDelta) : base()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.Size = new System.Drawing.Size(0, 0);
            this.Visible = false;
            this.ScaleDelta = scaleDelta.Limit(1, 20);
            this.RotationDelta = rotationDelta.Limit(1, 180);
            this.Services = new ServiceContainer();
            this.Initialize();
        }

        private void Initialize()
        {
            // Reading Handle forces the window handle to be created, so the device can be bound to
            // it.
            this.deviceService = GraphicsDeviceService.AddRef(this.Handle, 0, 0);
            this.Services.AddService<IGraphicsDeviceService>(this.deviceService);
            // The render targets use SurfaceFormat.Single, which the XNA Reach profile does not
            // offer, so only HiDef devices can run this code.
            if (this.deviceService.GraphicsDevice.GraphicsProfile == GraphicsProfile.Reach)
            {
                throw new NotSupportedException("Only HiDef-compatible GPUs are supported.");
            }
            // The effect is loaded by name from the program's embedded resources, through the
            // service container registered above.
            var manager = new ResourceContentManager(this.Services, org.symefen.lumos.Properties.Resources.ResourceManager);
            this.spriteBatch = new SpriteBatch(this.deviceService.GraphicsDevice);
            this.shader = manager.Load<Effect>("Goborelation");
        }

        public void Init(IReadOnlyDictionary<Gobo, System.Drawing.Image> loadedGobos, CorrelationRepository repo)
        {
            if (repo == null)
                throw new ArgumentNullException(nameof(repo));

            if (loadedGobos == null)
                throw new ArgumentNullException("loadedGobos");

            this._repo = repo;

            // Every gobo must share one size, because the grid cells and render targets are all
            // sized from the first texture.
            if (!loadedGobos.Values.Select(c => c.Width).Same())
                throw new ArgumentException("Some Gobos Width is different!");

            if (!loadedGobos.Values.Select(c => c.Height).Same())
                throw new ArgumentException("Some Gobos Height is different!");

            this.gobos = new Dictionary<org.symefen.lumos.Kernel.PropertyType.Gobo, Texture2D>();
            foreach (var gobo in loadedGobos)
            {
                // An image that is not already a Bitmap is copied into a temporary Bitmap, which
                // is disposed right after conversion, so BitmapToTexture always receives a Bitmap.
                var bitmap = gobo.Value as System.Drawing.Bitmap;
                if (bitmap != null)
                    this.gobos[gobo.Key] = this.BitmapToTexture(bitmap);
                else
                    using (var copy = new System.Drawing.Bitmap(gobo.Value))
                        this.gobos[gobo.Key] = this.BitmapToTexture(copy);
            }
        }

        /// <summary>
        /// An early return leaves the remaining pairs unscored in the repository, so a later call
        /// picks them up again through HasCorrelation. status.Counter grows by 2 for each stored
        /// pair.
        /// </summary>
        public void DoCorrelation(CorrelationStatus status)
        {
            log.Info("Using GPU while Correlating.");
            log.Info("Correlating {0} Gobos", gobos.Count);

            var correlatedGobos = new List<Tuple<Gobo, Gobo>>();

            var goboList = gobos.Keys.ToList();
            // Builds unordered pairs, including each gobo paired with itself, and skips those the
            // repository already holds. With gobos A, B and C and nothing stored, this gives AA,
            // AB, AC, BB, BC and CC.
            for (int i = 0; i < goboList.Count; i++)
            {
                for (int j = i; j < goboList.Count; j++)
                {
                    var gobo1 = goboList[i];
                    var gobo2 = goboList[j];

                    if (!this._repo.HasCorrelation(gobo1, gobo2))
                        correlatedGobos.Add(new Tuple<Gobo, Gobo>(gobo1, gobo2));
                }
            }

            if (correlatedGobos.Count == 0)
                return;

            if (status.Break)
                return;

            if (deviceService.GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal)
                return;

            // a is the number of rotation and scale steps per pair, one grid cell each, and x by y
            // is a near-square grid that holds them. Example: ScaleDelta 5 and RotationDelta 10
            // give 8 * 36 = 288. Then x = ceil(sqrt 288) = 17, and since 17 * 16 = 272 is less
            // than 288, y stays 17, giving 289 cells with one unused.
            int a = ((40 + ScaleDelta - 1) / ScaleDelta) * ((360 + RotationDelta - 1) / RotationDelta);
            int x = (int)Math.Ceiling(Math.Sqrt(a));
            int y = x * (x - 1) >= a ? x - 1 : x;

            deviceService.GraphicsDevice.Clear(Color.Black);

            // Builds a top-left-origin orthographic projection over x*32 by y*32 units, shifted by
            // half a pixel, and hands it to the shader as its vertex matrix.
            var projection = Matrix.CreateOrthographicOffCenter(0, x * 32, y * 32, 0, 0, 1);
            var halfPixelOffset = Matrix.CreateTranslation(-0.5f, -0.5f, 0);
            shader.Parameters["MatrixTransformVertex"].SetValue(halfPixelOffset * projection);

            // Targets from a previous call are disposed before new ones are made, since their size
            // depends on the deltas and the gobo size.
            this.targetsWide.ForEach(t => t.Dispose());
            this.targetsWide.Clear();
            this.targetsSmall.ForEach(t => t.Dispose());
            this.targetsSmall.Clear();

            var goboTex = this.gobos.First().Value;
            // Five of each, matching the batch size below. Wide targets are x by y cells of gobo
            // size, and small targets are x by y pixels.
            for (int i = 0; i < 5; i++)
            {
                this.targetsWide.Add(new RenderTarget2D(deviceService.GraphicsDevice, x * goboTex.Width, y * goboTex.Height, true, SurfaceFormat.Single, DepthFormat.None));
                this.targetsSmall.Add(new RenderTarget2D(deviceService.GraphicsDevice, x, y, false, SurfaceFormat.Single, DepthFormat.None));
            }

            int num = 0;
            // The sampler is built once, reused by later calls and released in Dispose.
            if (this.correlationSampler == null)
                this.correlationSampler = new SamplerState()
                {
                    Filter = TextureFilter.Linear,
                    AddressU = TextureAddressMode.Clamp,
                    AddressV = TextureAddressMode.Clamp
                };
            var sampler = this.correlationSampler;

            const int NUMBER_RENDER_TARGETS = 5;

            // Readback buffer sized to the whole small target and reused for every pair.
            float[] data = new float[x * y];
            // Processes full batches of five pairs. With 12 pairs, batches num 0 and 1 cover pairs
            // 0 to 9, and the loop exits with num 2, leaving pairs 10 and 11 for the remainder
            // block after the loop.
            while(((num + 1) * NUMBER_RENDER_TARGETS) <= correlatedGobos.Count)
            {
                // Cancellation and a lost or reset device are checked before each batch, never in
                // the middle of one.
                if (status.Break)
                    return;

                if (deviceService.GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal)
                    return;

                // The shared XNA lock is held across drawing and readback, so other code locking
                // on the same object cannot use the device in between.
                lock (XNATools.XNASynchronizationObject)
                {
                    spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, sampler, null, null, shader);
                    for (int j = 0; j < NUMBER_RENDER_TARGETS; j++)
                    {
                        // Index into the whole pair list: batch num starts at num * 5.
                        var goboTuple = correlatedGobos[j + (num * NUMBER_RENDER_TARGETS)];

                        // The shader receives both gobos, but the sprite drawn is the first gobo,
                        // and the per-cell pixel transform below varies it.
                        shader.Parameters["tex1"].SetValue(this.gobos[goboTuple.Item1]);
                        shader.Parameters["tex2"].SetValue(this.gobos[goboTuple.Item2]);

                        deviceService.GraphicsDevice.SetRenderTarget(this.targetsWide[j]);
                        deviceService.GraphicsDevice.Clear(Color.Black);

                        int offsetX = 0;
                        int offsetY = 0;
                        // Walks rotations and then scales, in the same order and count used for a.
                        // It fills cells left to right and wraps to the next row after x cells.
                        for (int i = 0; i < 360; i += RotationDelta)
                        {
                            for (int k = -20; k < 20; k += ScaleDelta)
                            {
                                // k runs from -20 up to but not including 20, so with ScaleDelta 5
                                // the scales are 0.80, 0.85 ... 1.15.
                                float scale = 1f + (float)k / 100f;
                                Matrix transform = Matrix.Identity;
                                // Moves the centre of the unit texture space to the origin,
                                // rotates, scales and moves it back, so each cell turns and scales
                                // about the texture centre.
                                transform *= Matrix.CreateTranslation(new Vector3(-0.5f, -0.5f, 0f));
                                transform *= Matrix.CreateRotationZ(MathHelper.ToRadians(i));
                                transform *= Matrix.CreateScale(scale, scale, 0f);
                                transform *= Matrix.CreateTranslation(new Vector3(0.5f, 0.5f, 0f));
                                shader.Parameters["MatrixTransformPixel"].SetValue(transform);
                                Rectangle destinationRectangle = new Rectangle(offsetX, offsetY, goboTex.Width, goboTex.Height);
                                spriteBatch.Draw(this.gobos[goboTuple.Item1], destinationRectangle, Color.White);
                                offsetX += goboTex.Width;
                                if (offsetX >= x * goboTex.Width)
                                {
                                    offsetY += goboTex.Height;
                                    offsetX = 0;
                                }
                            }
                        }
                    }
                    spriteBatch.End();

                    // Unbinds the wide targets so the next pass can read them as textures.
                    deviceService.GraphicsDevice.SetRenderTarget(null);

                    for (int j = 0; j < NUMBER_RENDER_TARGETS; j++)
                    {
                        // Each grid cell of a wide target is drawn into one pixel of its small
                        // target, so the small target holds one value per rotation and scale step.
                        deviceService.GraphicsDevice.SetRenderTarget(this.targetsSmall[j]);
                        spriteBatch.Begin(SpriteSortMode.Texture, BlendState.Opaque, SamplerState.PointClamp, null, null);

                        int offsetX = 0;
                        int offsetY = 0;
                        for (int i = 0; i < (x * y); i++)
                        {
                            spriteBatch.Draw(this.targetsWide[j], new Rectangle(offsetX, offsetY, 1, 1), new Rectangle(offsetX * goboTex.Width, offsetY * goboTex.Height, goboTex.Width, goboTex.Height), Color.White);
                            offsetX++;
                            if (offsetX >= x)
                            {
                                offsetY += 1;
                                offsetX = 0;
                            }
                        }
                        spriteBatch.End();
                    }
                    deviceService.GraphicsDevice.SetRenderTarget(null);

                    for (int j = 0; j < NUMBER_RENDER_TARGETS; j++)
                    {
                        // Copies the x*y values of this small target back from the GPU into the
                        // shared buffer.
                        this.targetsSmall[j].GetData(data);

                        // Only the first a cells hold results. Trailing cells were only cleared,
                        // so they are left out of the minimum.
                        float min = data.Take(a).Min();

                        var goboTuple = correlatedGobos[j + (num * NUMBER_RENDER_TARGETS)];
                        // The lowest value sets the score: a minimum of 0.3 gives (3 - 0.3) / 3 *
                        // 100 = 90, rounded to two decimals.
                        double correlation = (CrosscorrelationGPU.MAX_VALUE - min) / CrosscorrelationGPU.MAX_VALUE * 100.0;
                        correlation = Math.Round(correlation, 2);
                        // Stored in both orders, so HasCorrelation skips the pair either way next
                        // time.
                        this._repo.AddCorrelationBothWays(goboTuple.Item1, goboTuple.Item2, correlation);

                        // Interlocked keeps the increment atomic against other threads using the
                        // same counter. The 2 matches the two stored directions.
                        Interlocked.Add(ref status.Counter, 2);
                    }
                }

                num++;
            }

            // Same checks as before each batch, now guarding the leftover pairs.
            if (status.Break)
                return;

            if (deviceService.GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal)
                return;

            // Handles the remaining correlatedGobos.Count - num * 5 pairs, between 0 and 4, with
            // the same three passes, using target slots from 0 upward. When the count is a
            // multiple of five, it still begins and ends the sprite batch but draws nothing.
            lock (XNATools.XNASynchronizationObject)
            {
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, sampler, null, null, shader);
                for (int j = 0; j < correlatedGobos.Count - (num * NUMBER_RENDER_TARGETS); j++)
                {
                    var goboTuple = correlatedGobos[num * NUMBER_RENDER_TARGETS + j];

                    shader.Parameters["tex1"].SetValue(this.gobos[goboTuple.Item1]);
                    shader.Parameters["tex2"].SetValue(this.gobos[goboTuple.Item2]);

                    deviceService.GraphicsDevice.SetRenderTarget(this.targetsWide[j]);
                    deviceService.GraphicsDevice.Clear(Color.Blue);

                    int offsetX = 0;
                    int offsetY = 0;
                    for (int i = 0; i < 360; i += RotationDelta)
                    {
                        for (int k = -20; k < 20; k += ScaleDelta)
                        {
                            float scale = 1f + (float)k / 100f;
                            Matrix transform = Matrix.Identity;
                            transform *= Matrix.CreateTranslation(new Vector3(-0.5f, -0.5f, 0f));
                            transform *= Matrix.CreateRotationZ(MathHelper.ToRadians(i));
                            transform *= Matrix.CreateScale(scale, scale, 0f);
                            transform *= Matrix.CreateTranslation(new Vector3(0.5f, 0.5f, 0f));
                            shader.Parameters["MatrixTransformPixel"].SetValue(transform);
                            Rectangle destinationRectangle = new Rectangle(offsetX, offsetY, goboTex.Width, goboTex.Height);
                            spriteBatch.Draw(this.gobos[goboTuple.Item1], destinationRectangle, Color.White);
                            offsetX += goboTex.Width;
                            if (offsetX >= x * goboTex.Width)
                            {
                                offsetY += goboTex.Height;
                                offsetX = 0;
                            }
                        }
                    }
                }
                spriteBatch.End();

                deviceService.GraphicsDevice.SetRenderTarget(null);

                for (int j = 0; j < correlatedGobos.Count - (num * NUMBER_RENDER_TARGETS); j++)
                {
                    deviceService.GraphicsDevice.SetRenderTarget(this.targetsSmall[j]);
                    spriteBatch.Begin(SpriteSortMode.Texture, BlendState.Opaque, SamplerState.PointClamp, null, null);

                    int offsetX = 0;
                    int offsetY = 0;
                    for (int i = 0; i < (x * y); i++)
                    {
                        spriteBatch.Draw(this.targetsWide[j], new Rectangle(offsetX, offsetY, 1, 1), new Rectangle(offsetX * goboTex.Width, offsetY * goboTex.Height, goboTex.Width, goboTex.Height), Color.White);
                        offsetX++;
                        if (offsetX >= x)
                        {
                            offsetY += 1;
                            offsetX = 0;
                        }
                    }
                    spriteBatch.End();
                }
                deviceService.GraphicsDevice.SetRenderTarget(null);

                for (int j = 0; j < correlatedGobos.Count - (num * NUMBER_RENDER_TARGETS); j++)
                {
                    this.targetsSmall[j].GetData(data);

                    float min = data.Take(a).Min();

                    var goboTuple = correlatedGobos[j + (num * NUMBER_RENDER_TARGETS)];
                    double correlation = (CrosscorrelationGPU.MAX_VALUE - min) / CrosscorrelationGPU.MAX_VALUE * 100.0;
                    correlation = Math.Round(correlation, 2);
                    this._repo.AddCorrelationBothWays(goboTuple.Item1, goboTuple.Item2, correlation);

                    Interlocked.Add(ref status.Counter, 2);
                }
            }
        }

        /// <summary>
        /// When disposing, releases the render targets, gobo textures, shader, sprite batch and
        /// sampler. It clears the lists and nulls the fields, so a repeat call finds nothing left
        /// to release, then lets the form dispose its window.
        /// </summary>
        protected override void Dispose([SuppressMessage("ReSharper", "InconsistentNaming")] bool disposing)
        {
            if (disposing)
            {
                this.targetsWide.ForEach(t => t.Dispose());
                this.targetsWide.Clear();
                this.targetsSmall.ForEach(t => t.Dispose());
                this.targetsSmall.Clear();
                var _gobos = this.gobos;
                _gobos?.Values.ForEach(c => c.Dispose());
                this.gobos?.Clear();
                this.shader?.Dispose();
                this.shader = null;
                this.spriteBatch?.Dispose();
                this.spriteBatch = null;
                this.correlationSampler?.Dispose();
                this.correlationSampler = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Encodes the bitmap as PNG into memory, rewinds the stream and lets Texture2D.FromStream
        /// decode it on the device. The stream is disposed, and the returned texture belongs to the
        /// caller.
        /// </summary>
        private Texture2D BitmapToTexture(System.Drawing.Bitmap map)
        {
            Texture2D ret2;
            using (var strm = new MemoryStream())
            {
                map.Save(strm, ImageFormat.Png);
                strm.Position = 0;
                var tex = Texture2D.FromStream(this.deviceService.GraphicsDevice, strm);
                ret2 = tex;
            }
            return ret2;
        }
    }
}
