/*
 * Loads a bitmap from the project's resources and puts it on the Bitmap output. The resource name
 * comes from the ResourceName input. The name is taken from a SerializableBitmap, a plain string
 * or an IEnumObject, depending on what the input holds. A load is only attempted when the name
 * differs from the one seen on the previous pass. A failed load is logged and clears the output.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using System;
using System.Linq;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.GUI.Windows.PropertyGrid;

namespace org.symefen.lumos.Kernel.Input.v2.Worker {
    public class BitmapFromResource : AbstractNode {

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(BitmapFromResource));

        public static readonly string NAME = DummyT._("Bitmap from Resource");

        public static readonly string BITMAP_FROM_RESOURCE_TYPE = "__BitmapFromResource";

        #region ResourceManager
        /// <summary>
        /// Gets the Resource Manager.
        /// </summary>
        /// <value>
        /// The Resource Manager.
        /// </value>
        private static IResourceManager RM => ResourceManager.getInstance();
        #endregion
        private IGraphNodeOutputPort bit;
        private IGraphNodeInputPort resourceString;

        /// <summary>
        /// Starts as null. Because string.Equals(null, "") is false, the first pass always attempts
        /// a load, even for an empty name.
        /// </summary>
        private string previousResourceString;

        public BitmapFromResource(GraphNodeID nodeId) : base(
            nodeId,
            BITMAP_FROM_RESOURCE_TYPE,
            KnownCategories.BITMAP
            ) {
            this.Name = NAME;
            Description = DummyT._("Gives you a Bitmap from a knowen Resource");
        }

        public override void AddDefaultPorts() {
            resourceString = Inputs.SingleOrDefault(c => c.Name == "ResourceName") ?? AddInputPort(null, "ResourceName");
            resourceString.ShortName = DummyT._("ResourceName");
            // Declares SerializableBitmap as the input's default parameter type, which is one of
            // the shapes processInternal accepts.
            resourceString.DefaultParameterType = typeof(SerializableBitmap);
            resourceString.ShortDescription = resourceString.Description = DummyT._("This can be any Resource in the Project e.g. Gobo, DeviceIcon, Uploaded File,...");

            bit = Outputs.SingleOrDefault(c => c.Name == "Bitmap") ?? AddOutputPort(null, "Bitmap");
            bit.ShortName = DummyT._("Bitmap");
        }

        protected override void processInternal(NodeProcessContext context) {
            base.processInternal(context);
            var resourceName = string.Empty;

            var _inputString = resourceString?.Value;

            // Any other input type, or null, leaves the name empty.
            switch (_inputString) {
                case SerializableBitmap sb: resourceName = sb.ResourceString; break;
                case string s: resourceName = s; break;
                case IEnumObject io: resourceName = io.ImageFile; break;
            }
            // For an unchanged name the block is skipped and the loaded bitmap stays on the output.
            if (!string.Equals(previousResourceString, resourceName))
            {
                try {
                    // The name is recorded before loading. A name that fails is therefore not
                    // retried until the input switches to another name and back.
                    previousResourceString = resourceName;
                    // The name is turned into a SerializableBitmap through that type's explicit
                    // conversion, and its image is then filled from the resource manager.
                    var ss = (SerializableBitmap)resourceName;
                    ss.getFromResource(ResourceManager.getInstance());
                    bit.Value = ss;
                    return;
                }
                catch (Exception _e) {
                    log.Error(string.Empty,_e);
                    // A failed load clears the output.
                    bit.Value = null;
                }
            }
        }

    }
}
