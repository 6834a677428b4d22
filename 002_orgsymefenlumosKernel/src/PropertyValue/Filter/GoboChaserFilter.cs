/*
 * Chases through a list of gobos for devices that have a gobo property, using the shared
 * list-based chaser logic of its base class with no fader, so gobos switch instead of blending. It
 * also draws an animated icon that cycles through gobo images.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.HAL.Lists;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Fade;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public class GoboChaserFilter : AbstractListBasedChaserFilter<LumosGobo>
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(GoboChaserFilter));
        private const string GOBO_LIST = "Gobo List";

        /// <summary>
        /// Passes null as the fourth base argument, so this filter sets no value there.
        /// </summary>
        private GoboChaserFilter(IDWrapper goboList, bool useDeviceIndex, Object duration, Object indexOffset, String playMode)
            : base(goboList, useDeviceIndex, duration, null, indexOffset, playMode)
        {
        }

        public GoboChaserFilter()
            : this(IDWrapper.Empty, true, 2000.0, 0.0, "Normal")
        {
        }

        public override string Name { get { return "Gobo Chaser"; } }

        override protected ILumosLog Log { get { return log; } }

        /// <summary>
        /// No fader, so gobos change in steps rather than blending.
        /// </summary>
        override protected IPropertyValueFader Fader { get { return null; } }

        override protected string ElementListParameterName { get { return GOBO_LIST; } }

        override protected string ElementListType { get { return GoboItemList.GOBOLIST_TYPE; } }

        public override bool canFilter(AttachableParameterBag bag, IDevicePropertyBase prop)
        {
            // Accepts only device properties whose type instance is a gobo type; the parameter bag
            // is not checked.
            return prop is IDeviceProperty && ((IDeviceProperty)prop).getTypeInstance() is GoboType;

        }

        override protected AbstractFilter cloneAbstractFilter()
        {
            GoboChaserFilter clone = new GoboChaserFilter(ElementList, UseDeviceIndex, Duration, IndexOffset, PlayMode);
            return clone;
        }

        override protected LumosGobo ConvertToT(IEnumObject o)
        {
            return o.ToLumosGobo(false);
        }

        public override bool SupportsAnimation { get { return true; } }

        override protected Bitmap getPicture(int iconSize, long timeInMs)
        {
            Bitmap result = new Bitmap(iconSize, iconSize);
            // The icon advances one gobo every 250 ms.
            long time = timeInMs / 250;
            IList<string> items = GoboItemList.DefaultGobos;
            // The configured list is drawn only if at least two of its entries resolve to gobos;
            // otherwise the default gobos are shown.
            if (ElementListInternal.Count > 1)
            {
                var goboList = ElementListInternal.Select(c => c.ToGobo(false)).NotNull().Select(c => c.GoboName).ToList();
                if (goboList.Count > 1)
                    items = goboList;
            }

            // Gobo names double as resource names for the image lookup.
            var filename = items[(int)(time % items.Count)];

            var data = ResourceManager.getInstance().loadResource(EResourceDataType.IMAGE, filename);
            // If the image resource is not found, the icon stays blank.
            if (data != null)
            {
                using (Graphics g = Graphics.FromImage(result))
                {
                    using (var ms = data.ToMS())
                    using (var img = Image.FromStream(ms))
                    {
                        // Drawn one pixel beyond each edge so the scaled image covers the whole
                        // bitmap.
                        g.DrawImage(img, new Rectangle(-1, -1, iconSize + 1, iconSize + 1));
                    }
                }
            }
            return result;
        }
    }
}
