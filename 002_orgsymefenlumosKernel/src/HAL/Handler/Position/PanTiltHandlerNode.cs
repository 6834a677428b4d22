/*
 * Provides the per-axis range handler that PositionHandlerNode creates for its pan and tilt child
 * nodes through getDefaultInstance. It needs one value plus a range set, checks no ranges itself
 * and publishes no property of its own, so SingleHandleProperty is null.
 */
using System.Collections.Generic;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler.Position
{
    internal sealed class PanTiltHandlerNode : AbstractRangesHandlerNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<PanTiltHandlerNode>();

        private PanTiltHandlerNode()
            : base(EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
        {
            // The two flags are combined bitwise, so both requirements apply.
            this.RequireValues = ERequiresValues.ONE | ERequiresValues.RANGE_SET;
        }

        public static PanTiltHandlerNode getDefaultInstance()
        {
            return new PanTiltHandlerNode();
        }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get
            {
                    yield break;
            }
        }

        #region init

        protected override IDeviceProperty SingleHandleProperty
        {
            get { return null; }
        }

        #endregion

    }
}
