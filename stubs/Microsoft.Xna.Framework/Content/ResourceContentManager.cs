// Stand-in for the XNA renderer's ResourceContentManager (Microsoft.Xna.Framework.Content): takes the compiled assets from a .resx ResourceManager.
using System;
using System.IO;
using System.Resources;

namespace Microsoft.Xna.Framework.Content
{
    public class ResourceContentManager : ContentManager
    {
        private readonly ResourceManager resource;

        public ResourceContentManager(IServiceProvider servicesProvider, ResourceManager resource) : base(servicesProvider)
        {
            this.resource = resource ?? throw new ArgumentNullException(nameof(resource));
        }

        protected override Stream OpenStream(string assetName)
        {
            var bytes = resource.GetObject(assetName) as byte[];
            if (bytes == null)
                throw new ContentLoadException($"Error loading \"{assetName}\". Resource not found.");
            return new MemoryStream(bytes);
        }
    }
}
