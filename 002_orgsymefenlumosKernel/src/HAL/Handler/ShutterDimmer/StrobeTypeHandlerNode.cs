using System.Xml;
using System.Collections.Generic;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyType;
using Microsoft.Xna.Framework.Graphics;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Project;
using System.Linq;
using org.symefen.lumos.Kernel.HAL.Handler.Helper;

namespace org.symefen.lumos.Kernel.HAL.Handler.ShutterDimmer
{
    /// <summary>
    /// lumosHAL.handler.StrobeTypeHandlerNode
    /// </summary>
    internal sealed class StrobeTypeHandlerNode : AbstractRangesHandlerNode
    {
        /// <summary>
        /// Marks strobe-type ranges only; no values are required and no checked ranges are
        /// declared.
        /// </summary>
        private StrobeTypeHandlerNode()
            : base(EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
        {
            RequireValues = ERequiresValues.NONE;
        }


        public static StrobeTypeHandlerNode getDefaultInstance()
        {
            StrobeTypeHandlerNode result = new StrobeTypeHandlerNode();
            return result;
        }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get { yield break; }
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);
            //normally this has to be done in shutter handler
            //but we make it here because it determines the function
            //in an easier way as if we would do it in the other one
            getPossibleValues(EHandlerValueType.ALL).OfType<DMXRangeWithDiscreteValue>().ForEach(c => c.Value = 0d);
        }

        protected override org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty SingleHandleProperty
        {
            get { return null; }
        }

    }

}
