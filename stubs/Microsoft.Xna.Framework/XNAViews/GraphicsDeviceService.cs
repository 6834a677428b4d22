// Stand-in for the XNA WinForms helper GraphicsDeviceService (org.symefen.lumos.XNAViews): one graphics device shared by all windows.
using System;
using Microsoft.Xna.Framework.Graphics;

namespace org.symefen.lumos.XNAViews
{
    public class GraphicsDeviceService : IGraphicsDeviceService
    {
        private static readonly object sync = new object();
        private static GraphicsDeviceService singletonInstance;

        private GraphicsDeviceService()
        {
            GraphicsDevice = new GraphicsDevice(GraphicsProfile.HiDef);
        }

        /// <summary>Raised when the device is replaced; the stand-in's device is never replaced.</summary>
        public event EventHandler GraphicsDeviceChanged;

        public GraphicsDevice GraphicsDevice { get; private set; }

        /// <summary>The shared service; the device is created by the first caller (any window handle, any size).</summary>
        public static GraphicsDeviceService AddRef(IntPtr windowHandle, int width, int height)
        {
            lock (sync)
            {
                if (singletonInstance == null)
                    singletonInstance = new GraphicsDeviceService();
                return singletonInstance;
            }
        }
    }
}
