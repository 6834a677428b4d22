/*
 * Provides a concrete ranges handler node whose checked ranges are whatever callers add through
 * AddCheckedRange. The constructors only choose default range bounds, zero handling, block type
 * and optional DMX channels, all of which are passed to the base class.
 */
using System.Collections.Generic;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public sealed class RangesHandlerNode : AbstractRangesHandlerNode
    {
        /// <summary>
        /// The default setup uses RELEASE zero handling and BY_TIMESTAMP blocking. Other classes
        /// reach it through getDefaultInstance.
        /// </summary>
        private RangesHandlerNode() : this(EZeroValueHandling.RELEASE, EDependencyBlockType.BY_TIMESTAMP)
        {
        }

        private readonly List<SupportedRanges> _checkedRanges = new List<SupportedRanges>();

        public RangesHandlerNode(EZeroValueHandling zeroHandling, EDependencyBlockType lockType) : base(zeroHandling, lockType)
        {
        }

        /// <summary>
        /// Constructors that take default range bounds always pass NO_NESTED_HANDLERS as the
        /// default range type.
        /// </summary>
        public RangesHandlerNode(double defaultRangeMin, double defaultRangeMax, EZeroValueHandling zeroHandling = EZeroValueHandling.RELEASE, EDependencyBlockType lockType = EDependencyBlockType.BY_TIMESTAMP) : base(defaultRangeMin, defaultRangeMax, EAddDefaultRangeType.NO_NESTED_HANDLERS, zeroHandling, lockType)
        {
        }

        public RangesHandlerNode(double defaultRangeMin, double defaultRangeMax, int dmx, int finedmx = -1, int ultradmx = -1, int ultrafinedmx = -1)
            : base(defaultRangeMin, defaultRangeMax, EAddDefaultRangeType.NO_NESTED_HANDLERS, EZeroValueHandling.RELEASE, EDependencyBlockType.BY_TIMESTAMP, dmx, finedmx, ultradmx, ultrafinedmx)
        {
        }

        public static RangesHandlerNode getDefaultInstance()
        {
            return new RangesHandlerNode();
        }

        public void AddCheckedRange(SupportedRanges range)
        {
            _checkedRanges.Add (range);
        }

        /// <summary>
        /// The live list is returned, so ranges added later also appear when the returned sequence
        /// is enumerated.
        /// </summary>
        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get
            {
                return _checkedRanges;
            }
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                return null;
            }
        }
    }
}
