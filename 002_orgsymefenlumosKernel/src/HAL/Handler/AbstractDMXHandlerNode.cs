/*
 * Drives the DMX channels (coarse, fine, ultra, ultra-fine) of one device-property handler, each
 * stored as a channel offset where -1 means unused. Offsets come from the constructor or from the
 * handler's XML node. They are checked for range, uniqueness and a coarse→fine→ultra→ultra-fine
 * chain, and then cached as string dependency keys. Writes go through a per-node DMXOutputBuffer
 * bound to a DMX sub-device beam, and every write that succeeds raises DMXValueChanged. When
 * another node blocks, changes or releases one of these channels, the block hook rewrites the
 * buffered value and raises DMXValueReSet. After parsing, DMX range types in the value tree are
 * raised to match the finest channel each handler has.
 */
#region Using

using DMXLIB;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Handler.Helper;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Scene;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Globalization;

#endregion

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public abstract class AbstractDMXHandlerNode : AbstractHandlerNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<AbstractDMXHandlerNode>();

        /// <summary>
        /// Per-node output buffer: setDMXValue writes through it, and informBlockHook restores a
        /// channel's buffered value from it.
        /// </summary>
        private readonly DMXOutputBuffer buffer;

        protected AbstractDMXHandlerNode() : base()
        {
            buffer = new DMXOutputBuffer(this);
        }

        /// <summary>
        /// Each offset must lie in -1..UNIVERSE_SIZE-1, and the offsets in use must differ; for
        /// example (0, 0, -1, -1) throws ArgumentException, while (-1, -1, -1, -1) is accepted.
        /// </summary>
        protected AbstractDMXHandlerNode(int dmxoffset, int finedmxoffset, int ultradmxoffset, int ultrafinedmxoffset) : this()
        {
            if (!dmxoffset.Between(-1, LumosDMXConstants.UNIVERSE_SIZE - 1))
                throw new ArgumentOutOfRangeException(nameof(dmxoffset));
            if (!finedmxoffset.Between(-1, LumosDMXConstants.UNIVERSE_SIZE - 1))
                throw new ArgumentOutOfRangeException(nameof(finedmxoffset));
            if (!ultradmxoffset.Between(-1, LumosDMXConstants.UNIVERSE_SIZE - 1))
                throw new ArgumentOutOfRangeException(nameof(ultradmxoffset));
            if (!ultrafinedmxoffset.Between(-1, LumosDMXConstants.UNIVERSE_SIZE - 1))
                throw new ArgumentOutOfRangeException(nameof(ultrafinedmxoffset));

            List<int> dmxOffsets = new List<int>() { dmxoffset, finedmxoffset, ultradmxoffset, ultrafinedmxoffset };

            // Unused offsets (-1) are left out so they can repeat; the deferred query is counted
            // twice, once raw and once through Distinct.
            IEnumerable<int> c = dmxOffsets.Where(o => o != -1);
            if (c.Distinct().Count() != c.Count())
                throw new ArgumentException("Some Offsets are equal: " + dmxOffsets.Implode(", "));

            this.DMXOffset = dmxoffset;
            this.FineDMXOffset = finedmxoffset;
            this.UltraDMXOffset = ultradmxoffset;
            this.UltraFineDMXOffset = ultrafinedmxoffset;
        }

        public sealed override IDeviceBeam ParentBeam
        {
            get
            {
                return base.ParentBeam;
            }

            set
            {
                base.ParentBeam = value;
            }
        }

        public override IDeviceBeam ParentBeamForOutput
        {
            get
            {
                return buffer.ParentBeamForOutput;
            }

            // Only a beam of a sub-device whose type name equals DMX_DEVICE_TYPE_NAME is accepted;
            // the beam is stored in the buffer rather than in this node.
            set
            {
                if (!value.ParentDevice.IsSubDevice)
                    throw new System.InvalidOperationException();

                if (value.ParentDevice.Type.Equals(DMXDevice.DMX_DEVICE_TYPE_NAME))
                    buffer.ParentBeamForOutput = value;
                else
                    throw new ArgumentException("This Type of Handler needs to be assigned to a " + DMXDevice.DMX_DEVICE_TYPE_NAME);
            }
        }


        protected override void PushHandlerEventInternal(object sender, EventArgs e)
        {
            base.PushHandlerEventInternal(sender, e);

            // Lets the buffer re-resolve its channels when the parent device's DMX addresses
            // change.
            if (e is DMXAddressChangedEventArgs)
            {
                buffer.ParentDevice_DMXAddressesChanged();
            }
        }

        private AbstractValue ActualValue { get; set; }

        /// <summary>
        /// Adds RANGE to the caller's flags when the range differs from the stored one, because
        /// changed is passed by ref. If VALUE or RANGE is then set, the range is stored (only on
        /// RANGE) and every nested handler is told about the change. The result is true when at
        /// least one nested handler reports success.
        /// </summary>
        protected bool setActualValue(AbstractValue newValueRange, ref EValueChangeType changed, HALHandleContext ctx)
        {
            bool couldSet = false;

            if (ActualValue != newValueRange)
            {
                changed |= EValueChangeType.RANGE;
            }

            if ((changed & EValueChangeType.VALUE) == EValueChangeType.VALUE ||
                    (changed & EValueChangeType.RANGE) == EValueChangeType.RANGE)
            {
                if ((changed & EValueChangeType.RANGE) == EValueChangeType.RANGE)
                    ActualValue = newValueRange;

                foreach (IPropertyHandlerNode nestedHandler in NestedHandlers)
                {
                    couldSet |= nestedHandler.informParentValueChanged(changed, ctx);
                }
            }

            return couldSet;
        }

        protected override IList<AbstractValue> getPossibleNestedHandlerValues(IPropertyHandlerNode nestedHandler, Type classType, HALHandleContext ctx, params string[] valueTypes)
        {
            // Before any range has been set, the base lookup is used.
            if (ActualValue == null)
                return base.getPossibleNestedHandlerValues(nestedHandler, classType, ctx, valueTypes);

            // Virtual nested handler names depend on the context's timestamp, so without a context
            // none are passed.
            IList<Pair<string, bool>> dynOffset = ctx != null ? GetVirtualNestedHandlerNames(nestedHandler.HandlerName, ctx.Timestamp) : null;

            IList<AbstractValue> result = ActualValue.getSubValues(nestedHandler.HandlerName, dynOffset);
            if (result == null)
                return null;

            // The sub-value list is filtered in place and then returned.
            FilterOutput(result, classType, valueTypes);

            return result;
        }

        protected override HALDevicePropertyMetadata getPropHalMetadata(IDeviceProperty prop)
        {
            // Metadata carries all four offsets as soon as one channel is in use; otherwise the
            // base metadata is used.
            if (DMXOffset != -1 || FineDMXOffset != -1 || UltraDMXOffset != -1 || UltraFineDMXOffset != -1)
            {
                HALDevicePropertyMetadata result = new HALDevicePropertyMetadata(DMXOffset, FineDMXOffset, UltraDMXOffset, UltraFineDMXOffset);
                result.Name = this.HandlerName;
                return result;
            }

            return base.getPropHalMetadata(prop);
        }


        public event EventHandler<DMXValueChangedEventArgs> DMXValueChanged;
        public event EventHandler<DMXValueChangedEventArgs> DMXValueReSet;

        private readonly WriteOnce<int> _dmxOffset = new WriteOnce<int>("DMXOffset", true, 0);
        private readonly WriteOnce<int> _fineDmxOffset = new WriteOnce<int>("FineDMXOffset", true, 0);
        private readonly WriteOnce<int> _ultraDmxOffset = new WriteOnce<int>("UltraDMXOffset", true, 0);
        private readonly WriteOnce<int> _ultrafineDmxOffset = new WriteOnce<int>("UltraFineDMXOffset", true, 0);

        /// <summary>
        /// Each offset setter clears the dependency cache so getDMXDependencies rebuilds its keys
        /// from the new offsets.
        /// </summary>
        public virtual int DMXOffset
        {
            get { return _dmxOffset.Value; }
            private set
            {
                _dmxOffset.Value = value;
                dependencies = null;
            }
        }

        public virtual int FineDMXOffset
        {
            get { return _fineDmxOffset.Value; }
            private set
            {
                _fineDmxOffset.Value = value;
                dependencies = null;
            }
        }

        public virtual int UltraDMXOffset
        {
            get { return _ultraDmxOffset.Value; }
            private set
            {
                _ultraDmxOffset.Value = value;
                dependencies = null;
            }
        }

        public virtual int UltraFineDMXOffset
        {
            get { return _ultrafineDmxOffset.Value; }
            private set
            {
                _ultrafineDmxOffset.Value = value;
                dependencies = null;
            }
        }

        /// <summary>
        /// Setzt den Wert auf diese Geräteeigenschaft.
        /// </summary>
        /// <param name="value">Wert, der gesetzt werden soll</param>
        protected bool setDMXValue(int dmxOffset, byte value, HALHandleContext ctx = null, IValueSource source = null)
        {
            // A negative offset, that is an unused channel, writes nothing and returns false.
            if(dmxOffset >= 0)
            {
                if (ctx == null)
                    ctx = getLastHandleContext(dmxOffset.ToString());

                if(source == null && ctx != null)
                    source = ctx.Source;

                bool result = buffer.setDMXValue(dmxOffset, value, source);

                // The event and the log entry happen only when the buffer reports a write, so a
                // rejected write is silent.
                if (result)
                {
                    log.Debug("{0}: Set DMX {1} to {2}", this.HandlerName, dmxOffset, value);
                    DMXValueChanged?.Invoke(this, new DMXValueChangedEventArgs(ctx, dmxOffset, value));
                }

                return result;
            }

            return false;
        }

        /// <summary>
        /// Writes 255 - value when invert is set, for channels wired the other way round.
        /// </summary>
        protected bool setDMXValue(int dmxOffset, byte value, HALHandleContext ctx, bool invert)
        {
            // For example, value 10 with invert set is written as 245, and value 0 as 255.
            return setDMXValue(dmxOffset, invert ? (byte)(byte.MaxValue - value) : value, ctx);
        }

        protected IEnumerable<string> getDMXDependencies()
        {
            // The list is built lazily and cached until an offset setter clears it. Keys come in
            // coarse, fine, ultra, ultra-fine order; for example, offsets (3, 4, -1, -1) give
            // {"3", "4"}.
            if (dependencies == null)
            {
                ICollection<string> d = new List<string>();
                if (DMXOffset > -1)
                    d.Add(DMXOffset.ToString());
                if (FineDMXOffset > -1)
                    d.Add(FineDMXOffset.ToString());
                if (UltraDMXOffset > -1)
                    d.Add(UltraDMXOffset.ToString());
                if (UltraFineDMXOffset > -1)
                    d.Add(UltraFineDMXOffset.ToString());

                dependencies = d;
            }

            return dependencies;
        }

        protected override IEnumerable<string> getDependencies()
        {
            return getDMXDependencies();
        }

        public virtual IEnumerable<string> Dependencies
        {
            get
            {
                return getDependencies();
            }
        }

        #region Block Hook

        protected override IEnumerable<DependencyChangedBag> informBlockHook(DependencyBlockingBag bag, HALHandleContext ctx, EBlockType type)
        {
            // Reacts only to the three block types requested in GetInformBlockRequested, only when
            // another node is the blocker, and only for one of this node's channel keys.
            if (type.EqualsOne(EBlockType.CHANGE, EBlockType.RELEASE, EBlockType.UPDATE_TIMESTAMP) &&
                !LumosTools.EqualsReferential(this, bag.BlockingNode) && getDMXDependencies().Contains(bag.Dependency))
            {
                try
                {
                    log.Debug("{0}: Processing {1}. Trying to set Dependency: {2}", this.HandlerName, "informBlockHook", bag.Dependency);
                    // The dependency key is parsed back into the channel offset it was built from
                    // in getDMXDependencies.
                    int dmxOffset = Convert.ToInt32(bag.Dependency);
                    // A null result means there was nothing to restore, so control falls through
                    // to the base hook.
                    byte? val = buffer.setBufferedValue(dmxOffset);
                    if (val != null)
                    {
                        log.Debug("{0}: Processing {1}. Set DMX {2} to {3}", this.HandlerName, "informBlockHook", dmxOffset, val);

                        DMXValueReSet?.Invoke(this, new DMXValueChangedEventArgs(ctx, dmxOffset, val.Value));

                        // Reports the restored channel and value back to the blocking mechanism as
                        // a single changed dependency.
                        return new DependencyChangedBag(bag.Dependency, val).ToEnumerable();
                    }
                }
                catch
                {
                }
            }

            // Also reached when any step above throws.
            return base.informBlockHook(bag, ctx, type);

        }

        public override bool GetInformBlockRequested(EBlockType type)
        {
            // Opting in to these block types is what makes informBlockHook receive them.
            return type.EqualsOne(EBlockType.CHANGE, EBlockType.RELEASE, EBlockType.UPDATE_TIMESTAMP) || base.GetInformBlockRequested(type);
        }

        #endregion

        public override void parseXmlNode(XmlNode ddfnode)
        {
            // A missing attribute maps to -1 (unused); a present one must lie in
            // 0..UNIVERSE_SIZE-1. All four offsets are assigned before they are cross-checked.
            DMXOffset = ConvertAndThrow("dmxchannel", ddfnode, min: 0, max: LumosDMXConstants.UNIVERSE_SIZE - 1) ?? -1;
            FineDMXOffset = ConvertAndThrow("finedmxchannel", ddfnode, min: 0, max: LumosDMXConstants.UNIVERSE_SIZE - 1) ?? -1;
            UltraDMXOffset = ConvertAndThrow("ultradmxchannel", ddfnode, min: 0, max: LumosDMXConstants.UNIVERSE_SIZE - 1) ?? -1;
            UltraFineDMXOffset = ConvertAndThrow("ultrafinedmxchannel", ddfnode, min: 0, max: LumosDMXConstants.UNIVERSE_SIZE - 1) ?? -1;

            // Uniqueness is checked pairwise among the channels in use, each against the ones
            // after it; -1 values never clash because of the >= 0 guards.
            if (DMXOffset >= 0 && (DMXOffset == FineDMXOffset || DMXOffset == UltraDMXOffset || DMXOffset == UltraFineDMXOffset))
                throw XmlParseExceptionFactory.NotUniqueAttribute("dmxchannel", ddfnode);

            if (FineDMXOffset >= 0 && (FineDMXOffset == UltraDMXOffset || FineDMXOffset == UltraFineDMXOffset))
                throw XmlParseExceptionFactory.NotUniqueAttribute("finedmxchannel", ddfnode);

            if (UltraDMXOffset >= 0 && (UltraDMXOffset == UltraFineDMXOffset))
                throw XmlParseExceptionFactory.NotUniqueAttribute("ultradmxchannel", ddfnode);

            // Each finer channel requires the next coarser one. For example, finedmxchannel="5"
            // without dmxchannel fails with MissingAttribute("dmxchannel"). The checks run from
            // ultra-fine down, so the finest gap is reported first.
            if (UltraFineDMXOffset >= 0 && UltraDMXOffset == -1)
                throw XmlParseExceptionFactory.MissingAttribute("ultradmxchannel", ddfnode);
            if (UltraDMXOffset >= 0 && FineDMXOffset == -1)
                throw XmlParseExceptionFactory.MissingAttribute("finedmxchannel", ddfnode);
            if (FineDMXOffset >= 0 && DMXOffset == -1)
                throw XmlParseExceptionFactory.MissingAttribute("dmxchannel", ddfnode);

            // The base node is parsed only after this node's own channel attributes have passed
            // validation.
            base.parseXmlNode(ddfnode);
        }

        protected static int? ConvertAndThrow(string attributeName, XmlNode ddfnode,
        int min = 0,
        int max = int.MaxValue)
        {
            // Attribute names are matched case-insensitively; a missing or empty attribute yields
            // null, not an error.
            string raw = ddfnode.GetAttributeIgnoreCase(attributeName);
            if (!string.IsNullOrEmpty(raw))
            {
                int value;

                try
                {
                    // Parsing uses the invariant culture. Text such as "abc" or a number beyond
                    // int fails here and is reported as InvalidAttribute.
                    value = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute(attributeName, raw, ddfnode);
                }

                // A parsed value outside min..max, for example "-1" with min 0, is reported with
                // both bounds.
                if (value < min || value > max)
                    throw XmlParseExceptionFactory.InvalidAttributeMinMax(attributeName, value.ToString(), min.ToString(), max.ToString(), ddfnode);

                return value;
            }

            return null;
        }

        protected override void parsingCompletedHandler()
        {
            ReadOnlyCollection<AbstractValue> values = HandlerValues;

            // Without handler values, no range types need adjusting.
            if (values.NotEmpty())
            {
                // Gathers the DMX handlers reached through NestedHandlers and records, by handler
                // name, which ones use fine, ultra and ultra-fine channels.
                var dmxValues = this.Traverse((IPropertyHandlerNode c) => c.NestedHandlers).OfType<AbstractDMXHandlerNode>().ToList();
                HashSet<string> ultrafine = dmxValues.Where(c => c.UltraFineDMXOffset >= 0).Select(c => c.HandlerName).ToHashSet();
                HashSet<string> ultra = dmxValues.Where(c => c.UltraDMXOffset >= 0).Select(c => c.HandlerName).ToHashSet();
                HashSet<string> fine = dmxValues.Where(c => c.FineDMXOffset >= 0).Select(c => c.HandlerName).ToHashSet();

                // A broken chain here only logs a warning and is not rejected; in the format
                // string, {0} is the line break.
                if (!fine.IsSupersetOf(ultra) || !fine.IsSupersetOf(ultrafine))
                {
                    log.Warn("Something is wrong with this DDF. Some Handlers are Ultra or UltraFine, without Fine."
                     + Environment.NewLine
                     + "Fine: {1}{0}" + "Ultra: {2}{0}" + "UltraFine: {3}{0}",
                     Environment.NewLine,
                     fine.Implode(","),
                     ultra.Implode(","),
                     ultrafine.Implode(","));
                }

                if (!ultra.IsSupersetOf(ultrafine))
                {
                    log.Warn("Something is wrong with this DDF. Some Handlers are UltraFine, without Ultra."
                     + Environment.NewLine
                     + "Ultra: {1}{0}" + "UltraFine: {2}{0}",
                     Environment.NewLine,
                     ultra.Implode(","),
                     ultrafine.Implode(","));
                }

                // Every GenericDMXRange in the value tree, reached through both SubValues and
                // ForValues, is visited.
                List<GenericDMXRange> ranges = values.Traverse(c => c.SubValues.Concat(c.ForValues)).OfType<GenericDMXRange>().ToList();

                foreach (GenericDMXRange range in ranges)
                {
                    // A range that names this handler, or that names no handler at all, is sized
                    // by this node's own offsets. Types are only raised, never lowered, and the
                    // checks rely on the enum order. For example, a FINE range on a node whose
                    // ultra offset is 7 and ultra-fine offset is -1 becomes ULTRA.
                    if (Equals(range.For, this.HandlerName) || (range.For == null && range.Handler == null))
                    {
                        if (UltraFineDMXOffset >= 0 && range.DMXRangeType < EDMXRangeType.ULTRAFINE)
                            range.DMXRangeType = EDMXRangeType.ULTRAFINE;
                        else if (UltraDMXOffset >= 0 && range.DMXRangeType < EDMXRangeType.ULTRA)
                            range.DMXRangeType = EDMXRangeType.ULTRA;
                        else if (FineDMXOffset >= 0 && range.DMXRangeType < EDMXRangeType.FINE)
                            range.DMXRangeType = EDMXRangeType.FINE;
                    }
                    else if (range.For != null || range.Handler != null)
                    {
                        // A range bound to another handler is sized by that handler's entry in the
                        // name sets, with For taking precedence over Handler.
                        if (ultrafine.Contains(range.For ?? range.Handler) && range.DMXRangeType < EDMXRangeType.ULTRAFINE)
                            range.DMXRangeType = EDMXRangeType.ULTRAFINE;
                        else if (ultra.Contains(range.For ?? range.Handler) && range.DMXRangeType < EDMXRangeType.ULTRA)
                            range.DMXRangeType = EDMXRangeType.ULTRA;
                        else if (fine.Contains(range.For ?? range.Handler) && range.DMXRangeType < EDMXRangeType.FINE)
                            range.DMXRangeType = EDMXRangeType.FINE;
                    }
                }

            }

            base.parsingCompletedHandler();
        }

        /// <summary>
        /// Cache of channel keys; null means it must be rebuilt on the next read.
        /// </summary>
        private IEnumerable<string> dependencies = null;

        protected PropertyValueHandleBag CreateOneItem(IDevicePropertyBase prop, object value)
        {
            // The bag carries this node's channel keys as its dependencies.
            return new PropertyValueHandleBag(prop, value, HandlerName, getDependencies());
        }

        /// <summary>
        /// Releases on the given node only the channels that sit on the same offset in both nodes
        /// and are in use. For example, this node (3, 4, -1, -1) and a node (3, 9, -1, -1) release
        /// only "3".
        /// </summary>
        protected void ReleaseBlock(AbstractDMXHandlerNode node, HALHandleContext ctx)
        {
            if (node == null)
                return;

            if (node.DMXOffset == DMXOffset && DMXOffset >= 0)
                node.releaseDependencyBlock(DMXOffset.ToString(), ctx);
            if (node.FineDMXOffset == FineDMXOffset && FineDMXOffset >= 0)
                node.releaseDependencyBlock(FineDMXOffset.ToString(), ctx);
            if (node.UltraDMXOffset == UltraDMXOffset && UltraDMXOffset >= 0)
                node.releaseDependencyBlock(UltraDMXOffset.ToString(), ctx);
            if (node.UltraFineDMXOffset == UltraFineDMXOffset && UltraFineDMXOffset >= 0)
                node.releaseDependencyBlock(UltraFineDMXOffset.ToString(), ctx);
        }
    }

    /// <summary>
    /// Payload for DMXValueChanged and DMXValueReSet: the context, channel offset and byte value of
    /// one write.
    /// </summary>
    public class DMXValueChangedEventArgs : EventArgs
    {
        public readonly HALHandleContext Context;
        public readonly int Offset;
        public readonly byte Value;

        public DMXValueChangedEventArgs(HALHandleContext ctx, int offset, byte value)
        {
            this.Context = ctx;
            this.Offset = offset;
            this.Value = value;
        }
    }

}
