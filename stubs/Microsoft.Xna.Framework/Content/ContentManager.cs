// Stand-in for the XNA renderer's ContentManager (Microsoft.Xna.Framework.Content): loads compiled effects by asset name.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        public ContentManager(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            RootDirectory = string.Empty;
        }

        public IServiceProvider ServiceProvider { get; private set; }

        public string RootDirectory { get; set; }

        private readonly Dictionary<string, object> loadedAssets = new Dictionary<string, object>();

        /// <summary>
        /// Only Effect assets exist here; the graphics device comes from the IGraphicsDeviceService. An
        /// asset is kept once loaded, and the same object is returned until Unload.
        /// </summary>
        public virtual T Load<T>(string assetName)
        {
            if (string.IsNullOrEmpty(assetName))
                throw new ArgumentNullException(nameof(assetName));
            if (loadedAssets.TryGetValue(assetName, out object loaded))
                return (T)loaded;
            if (typeof(T) != typeof(Effect))
                throw new ContentLoadException($"Error loading \"{assetName}\". Cannot find ContentTypeReader for {typeof(T).Name}.");

            var deviceService = ServiceProvider.GetService(typeof(IGraphicsDeviceService)) as IGraphicsDeviceService;
            if (deviceService == null)
                throw new InvalidOperationException("No Graphics Device Service");

            byte[] code;
            using (var stream = OpenStream(assetName))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                code = ms.ToArray();
            }
            return (T)(loadedAssets[assetName] = new Effect(deviceService.GraphicsDevice, code));
        }

        /// <summary>Disposes every kept asset, so the next Load builds it again.</summary>
        public virtual void Unload()
        {
            foreach (var asset in loadedAssets.Values) (asset as IDisposable)?.Dispose();
            loadedAssets.Clear();
        }

        protected virtual Stream OpenStream(string assetName)
        {
            string path = Path.Combine(RootDirectory, assetName + ".xnb");
            if (!File.Exists(path))
                throw new ContentLoadException($"Error loading \"{assetName}\". File not found.");
            return File.OpenRead(path);
        }
    }

    public class ContentLoadException : Exception
    {
        public ContentLoadException(string message) : base(message)
        {
        }
    }
}
