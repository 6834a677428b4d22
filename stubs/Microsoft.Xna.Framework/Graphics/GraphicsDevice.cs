// Stand-in for the XNA renderer's GraphicsDevice (Microsoft.Xna.Framework.Graphics): no GPU, it renders into in-memory textures.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public class GraphicsDevice : IDisposable
    {
        public GraphicsDevice(GraphicsProfile graphicsProfile)
        {
            GraphicsProfile = graphicsProfile;
            GraphicsDeviceStatus = GraphicsDeviceStatus.Normal;
        }

        public GraphicsProfile GraphicsProfile { get; private set; }

        public GraphicsDeviceStatus GraphicsDeviceStatus { get; private set; }

        /// <summary>Target of Clear and of sprite drawing; null is the (invisible) back buffer.</summary>
        internal RenderTarget2D CurrentRenderTarget { get; private set; }

        public void SetRenderTarget(RenderTarget2D renderTarget)
        {
            CurrentRenderTarget = renderTarget;
        }

        public void Clear(Color color)
        {
            CurrentRenderTarget?.Fill(color);
        }

        public void Reset()
        {
            CurrentRenderTarget = null;
            GraphicsDeviceStatus = GraphicsDeviceStatus.Normal;
        }

        public void Dispose()
        {
            CurrentRenderTarget = null;
        }
    }
}
