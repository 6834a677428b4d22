/*
 * Defines a wrapping device with one beam built from a synthetic XML tree holding a single
 * colorbridge element. It orders itself after the devices patched into its pixel matrix.
 * SaveLoadOrder resolves those devices through DeviceManager by ID, so only devices registered at
 * the time the order is read raise it.
 */
using System.Linq;
using System.Xml;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Project;

namespace org.symefen.lumos.Kernel.Devices {
    internal sealed class ColorBridgeDevice : AbstractDevice {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (ColorBridgeDevice));

        public static readonly string COLOR_BRIDGE_DEVICE_TYPE_NAME = "ColorBridgeDevice";

        public ColorBridgeDevice(string id) : base(id, null) {
            var doc = new XmlDocument();
            var xmlNode = doc.CreateElement("root");
            xmlNode.AppendChild(doc.CreateElement("colorbridge"));
            // Unlike the desk lamp device, missing HAL nodes are not ignored here.
            var beam = new DeviceBeam(this, 1, new DDFParseContext(xmlNode) {
                IgnoreMissingHALNodes = false,
                NotPropagateXMLParseException = true
                }
                );
            addBeam(beam);
        }

        public override string Type => COLOR_BRIDGE_DEVICE_TYPE_NAME;

        public override bool IsWrappingDevice => true;


        public override int SaveLoadOrder {
            get {
                // Fallback when there is no pixel matrix, no patching or no resolvable device: one
                // above the base order.
                var beforeV = base.SaveLoadOrder + 1;
                var pixelMatrixProperty = Properties.FirstOrDefault(p => p.PropertyType==EPropertyType.PIXELMATRIX);
                if (pixelMatrixProperty == null)
                    return beforeV;
                var patching = pixelMatrixProperty.getParameter("Patching") as DevicePatching;
                if (patching == null)
                    return beforeV;
                // Patch IDs that do not resolve to a device are dropped.
                var devices = patching.AllPatches.Select(patchId => DeviceManager.getInstance().GetDeviceByID(patchId)).NotNull().ToList();
                if (devices.Count == 0)
                    return beforeV;
                // For example, patched devices with orders 3 and 5 give 6, so this device comes
                // after every device it wraps.
                var afterV = devices.Max(d => d.SaveLoadOrder) + 1;
                return afterV;
            }
        }
    }
}
