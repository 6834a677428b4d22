/*
 * Creates DMX devices from DDF metadata or saved project items, and works out how many DMX
 * addresses a device uses. The count comes from the dmxaddresscount attribute when positive;
 * otherwise the XML tree is walked recursively for the highest channel attributes, and matrix and
 * radix elements are widened by their cell or segment count. Loading a saved device reopens its
 * DDF resource to compute the count again, and any failure there is reported to the IO context
 * instead of being thrown.
 */
using System;
using System.Linq;
using System.Xml;
using LumosLIB.Kernel.Devices;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Tools;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Devices.Factory
{
    /// <summary>
    /// Used for loading dmx device from projects, libs.
    /// </summary>
    internal sealed class DMXDeviceFactory : AbstractDDFDeviceFactory
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(DMXDeviceFactory));

        /// <summary>
        /// Registering "" as a type name makes DDF files with no type attribute count as DMX
        /// devices in the base scan.
        /// </summary>
        public DMXDeviceFactory()
            : base(DMXDevice.DMX_DEVICE_TYPE_NAME, "")
        {
        }

        public override IDevice createNewInstance(DeviceMetadata m, IDevice parent)
        {
            // Copies the file name, model and address count from the metadata; the type match here
            // is case-sensitive.
            if(DeviceTypeNames.Contains(m.Type))
            {
                var d = new DMXDevice(Guid.NewGuid().ToString(), parent);
                d.DDFSourceFile = m.XmlFile;
                d.Name = "new " + m.Model;
                d.DMXAddressCount = m.DMXAddressCount;
                return d;
            }
            throw new NotSupportedException("Unable to create a Device for Type: " + m.Type);
        }

        public override IDevice createSavedInstance(ManagedTreeItem item, LumosIOContext context, IDevice parent)
        {
            if (!item.Name.Equals(DMXDevice.DMX_DEVICE_TYPE_NAME))
                throw new NotSupportedException("Unable to create a Device for Type: " + item.Name);

            var devID = item.getValue<string>("ID");

            if (string.IsNullOrEmpty(devID))
                throw ItemLoadException.UnableToLoad("ID", "DMXDevice");

            var d = new DMXDevice(devID, parent);
            ((ILumosSaveable)d).loadFromManagedTree(item, context);

            //DMXAddressCount erechnen
            try
            {
                // The count is recomputed from the DDF file named by the loaded device, so this
                // step must come after loadFromManagedTree.
                using (var ddf = ResourceManager.getInstance().loadResource(EResourceDataType.DEVICE, d.DDFSourceFile).ToMS())
                {
                    var doc = new XmlDocument();
                    doc.Load(ddf);
                    d.DMXAddressCount = getDMXAddressCount(doc.DocumentElement);
                }
            }
            catch (Exception e)
            {
                // Any exception while reading or parsing the DDF becomes an IOError on the
                // context, and the device is still returned.
                context.PushIOError(new IOError(EErrorType.ERROR, Translatable._("Unable to determine DMXAddressCount"),
                    "Device", e));
            }

            return d;
        }

        /// <summary>
        /// A positive explicit attribute wins; otherwise the computed count is used, with at least
        /// 1 returned, so a file with no channel attributes still gets one address.
        /// </summary>
        protected override int getDMXAddressCount(XmlElement root)
        {
            var s = base.getDMXAddressCount(root);
            if (s > 0)
                return s;
            return Math.Max(getDMXAddressCountInternal(root), 1);
        }

        /// <summary>
        /// For each integer channel attribute on an element the count is channel + 1; for example
        /// dmxchannel 4 and finedmxchannel 5 give 6. The maximum over the element and all its
        /// descendants is returned, or 0 if none has a channel.
        /// </summary>
        private int getDMXAddressCountInternal(XmlElement root)
        {
            int size = 0;
            var attrs = new string[] { "dmxchannel", "finedmxchannel", "ultradmxchannel", "ultrafinedmxchannel" };
            foreach (var value in attrs.Select(c => root.GetAttributeIgnoreCase(c)).NotNullOrEmpty())
            {
                int temp;
                if (!value.TryConvertToInt32(out temp))
                    continue;

                // Only an element named matrix or radix is extended, and the extension starts from
                // each of its own channel attributes.
                if ("matrix".EqualsIgnoreCase(root.Name, true))
                {
                    var t = getDMXAddressCountForMatrix(root);
                    if (t.HasValue)
                        temp += t.Value - 1;
                }
                else if ("radix".EqualsIgnoreCase(root.Name, true))
                {
                    var t = getDMXAddressCountForRadix(root);
                    if (t > 1)
                        temp += t - 1;
                }

                // Worked example: a matrix with dmxchannel 10 and 18 cells gives temp 10 + 17 =
                // 27, so the size becomes 28, covering channels 10 to 27.
                size = Math.Max(size, temp + 1);
            }

            // Child elements are searched recursively and only raise the count, never lower it.
            foreach (XmlElement subnode in root.ChildNodes.GetChildNodes())
            {
                var temp = getDMXAddressCountInternal(subnode);
                size = Math.Max(size, temp);
            }

            return size;
        }

        /// <summary>
        /// Returns null unless both rows and columns are integers; a monochrome matrix under either
        /// attribute spelling uses one address per cell.
        /// </summary>
        private int? getDMXAddressCountForMatrix(XmlNode matrixNode)
        {
            int rows, colums;
            if (matrixNode.GetAttributeIgnoreCase("rows").TryConvertToInt32(out rows)
                && matrixNode.GetAttributeIgnoreCase("columns").TryConvertToInt32(out colums))
            {
                bool mono = "true".EqualsIgnoreCase(matrixNode.GetAttributeIgnoreCase("monochrome"), true)
                    || "true".EqualsIgnoreCase(matrixNode.GetAttributeIgnoreCase("monocrome"), true);

                // For example 2 rows by 3 columns give 6 cells.
                int size = rows * colums;

                if (!mono)
                {
                    //manchmal sind auch nicht vorhandene Offeset Attribute mit -1 ausgewiesen, z.B.: 127.ddf Color 1
                    int minOffset = matrixNode.Attributes.Cast<XmlAttribute>().
                        Where(a => a.Name.EndsWith("offset", StringComparison.InvariantCultureIgnoreCase)).
                        Select(a => a.Value.TryConvertToInt32()).NotNull().Select(c => c + 1).Append(3).Max();

                    // Cells are multiplied by the largest offset + 1, with 3 as the floor; with no
                    // offset attributes 6 cells give 18, while offsets 0 to 3 give 4 per cell and
                    // 24.
                    size *= minOffset;
                }
                return size;
            }
            return null;
        }

        /// <summary>
        /// Sums the segments of every ring child; a ring without a parsable segments attribute
        /// counts its segment children instead.
        /// </summary>
        private int getDMXAddressCountForRadix(XmlNode radixNode)
        {
            int size = 0;

            foreach (var ring in radixNode.ChildNodes.GetChildNodes().Where(c => c.Name.EqualsIgnoreCase("ring", true)))
            {
                var count = ring.GetAttributeIgnoreCase("segments").TryConvertToInt32();
                if (!count.HasValue)//wenn nicht vorhanden, muss so viele Segmente wie segment-Nodes haben
                    count = ring.ChildNodes.GetChildNodes().Count(c => c.Name.EqualsIgnoreCase("segment", true));

                size += count.Value;
            }


            bool mono = "true".EqualsIgnoreCase(radixNode.GetAttributeIgnoreCase("monochrome"), true)
                || "true".EqualsIgnoreCase(radixNode.GetAttributeIgnoreCase("monocrome"), true);

            // As with matrices, a non-monochrome radix is multiplied by the largest offset + 1, at
            // least 3; rings of 8 and 12 segments give 20, or 60 in color.
            if (!mono)
            {
                //manchmal sind auch nicht vorhandene Offeset Attribute mit -1 ausgewiesen, z.B.: 127.ddf Color 1
                int minOffset = radixNode.Attributes.Cast<XmlAttribute>().
                    Where(a => a.Name.EndsWith("offset", StringComparison.InvariantCultureIgnoreCase)).
                    Select(a => a.Value.TryConvertToInt32()).NotNull().Select(c => c + 1).Append(3).Max();

                size *= minOffset;
            }

            return size;
        }
    }
}
