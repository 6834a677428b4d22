/*
 * Builds a device that only carries a single generic matrix beam. Its save and load position is
 * placed after every existing device that its matrix patching refers to.
 */
using Lumos.GUI.Windows.LiveView;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// Wrapper Device, that just contains one matrix
    /// </summary>
    internal sealed class MatrixDevice : AbstractDevice
    {
        public static readonly String MATRIX_DEVICE_TYPE_NAME = "MatrixDevice";
        private static readonly LumosLIB.Kernel.Log.ILumosLog log = LumosLIB.Kernel.Log.LumosLogger.getInstance(typeof(MatrixDevice));

        public MatrixDevice(String id)
            : base(id, null)
        {
            // A minimal description document is built in memory, a root element holding one
            // genericmatrix element, so the beam is parsed from it. Missing HAL nodes are not
            // ignored, and XML parse exceptions are not rethrown.
            XmlDocument ownerDoc = new XmlDocument();
            XmlNode devicenode = ownerDoc.CreateElement("root");
            devicenode.AppendChild(ownerDoc.CreateElement("genericmatrix"));
            DDFParseContext ctx = new DDFParseContext(devicenode);
            ctx.IgnoreMissingHALNodes = false;
            ctx.NotPropagateXMLParseException = true;

            // The matrix is the device's only beam, numbered 1.
            DeviceBeam beam = new DeviceBeam(this, 1, ctx);
            addBeam(beam);
            SetDeviceConfig("defaultdisplaystyle", EDeviceDisplayType.matrix.ToString());
        }

        public override String Type
        {
            get { return MATRIX_DEVICE_TYPE_NAME; }
        }

        public override bool IsWrappingDevice { get { return true; } }

        public override int SaveLoadOrder
        {
            get
            {
                // The fallback order is one above the base order. It is used when there is no
                // patching property, its Patching parameter is not a MatrixPatching, or no patched
                // device resolves.
                int minOrder = base.SaveLoadOrder + 1;
                IDeviceProperty prop = Properties.FirstOrDefault(c => c.PropertyType == EPropertyType.Patching);

                if (prop == null)
                    return minOrder;

                MatrixPatching patching = prop.getParameter("Patching") as MatrixPatching;

                if (patching == null)
                    return minOrder;

                // Patch entries whose device ID does not resolve to a device are dropped by
                // NotNull.
                List<IDevice> dev = patching.AllPatches.Select(c => DeviceManager.getInstance().GetDeviceByID(c.DeviceID)).NotNull().ToList();

                if (dev.Count == 0)
                    return minOrder;

                // The matrix sorts after its highest patched device. For example, patched devices
                // with orders 2 and 5 give 6.
                int highestOrder = dev.Max(c => c.SaveLoadOrder) + 1;

                return highestOrder;
            }
        }
    }
}
