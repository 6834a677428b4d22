/*
 * Drives one DMX channel from a boolean shutter property and an optional strobe property. Parsing
 * requires the device definition to provide both an "open" and a "closed" range. Shutter changes
 * are written directly only while the strobe frequency is zero. A nonzero strobe creates a
 * StrobeEmulator whose on/off events re-enter handlePropValue with the last strobe context,
 * alternating between closed and the current shutter value. handlePropValue writes the midpoint of
 * the first matching range and uses the shared shutterIsOpen flag to skip writes that would not
 * change the state.
 */
using System;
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
    /// lumosHAL.handler.ShutterHandlerNode
    /// handler for the shutter property
    /// </summary>
    internal sealed class ShutterHandlerNode : AbstractRangesHandlerNode
    {

        /// <summary>
        /// Created by the first strobe value and disposed at shutdown; while it is null,
        /// StrobeValue reports 0, which counts as no strobe.
        /// </summary>
        private StrobeEmulator strobeEmulator;

        private ShutterProperty shutterProperty;

        private StrobeProperty strobeProperty;

        /// <summary>
        /// Context of the latest strobe value. The emulator's event handlers write through it, and
        /// it is set before the emulator is created.
        /// </summary>
        private HALHandleContext _lastStrobeContext;

        /// <summary>
        /// Starts closed (FALSE), with blocking zero-value handling and a single dependency block.
        /// </summary>
        private ShutterHandlerNode()
            : base(EZeroValueHandling.BLOCKING, EDependencyBlockType.SINGLE)
        {
            ShutterValue = LumosBoolean.FALSE;
            RequireValues = ERequiresValues.NONE;
        }

        /// <summary>
        /// erzeug eine default instance
        /// </summary>
        /// <returns></returns>
        public static ShutterHandlerNode getDefaultInstance()
        {
            ShutterHandlerNode result = new ShutterHandlerNode();
            return result;
        }

        /// <summary>
        /// Gets the shutter value.
        /// </summary>
        /// <value>The shutter value.</value>
        public LumosBoolean ShutterValue { get; private set; }

        /// <summary>
        /// Gets the strobe value.
        /// </summary>
        /// <value>The strobe value.</value>
        public Double StrobeValue
        {
            get { return strobeEmulator==null?0d:strobeEmulator.Frequency; }
            private set
            {
                if (strobeEmulator != null)
                    strobeEmulator.Frequency = value;
            }
        }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get { yield break; }
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);
            // A missing step throws with the definition node plus every value node not of the
            // other required type, so the error points at the ranges that do exist.
            if (getPossibleValues(EHandlerValueType.ALL, "open").Empty())
                throw XmlParseExceptionFactory.RangeStepMissing(getPossibleValues(EHandlerValueType.ALL).Where
                    (c => !c.Type.EqualsIgnoreCase("closed", true)).Select(c => c.BaseNode).Prepend(ddfnode).ToArray(), "open");
            if (getPossibleValues(EHandlerValueType.ALL, "closed").Empty())
                throw XmlParseExceptionFactory.RangeStepMissing(getPossibleValues(EHandlerValueType.ALL).Where
                    (c => !c.Type.EqualsIgnoreCase("open", true)).Select(c => c.BaseNode).Prepend(ddfnode).ToArray(), "closed");
        }

        protected override void shutdownHandler()
        {
            base.shutdownHandler();
            if (strobeEmulator != null)
                strobeEmulator.Dispose();
        }

        protected override PropertyHandlerWorker getPropertyWorker(org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty prop)
        {
            if (prop is ShutterProperty)
                return handleShutterValue;
            if (prop is StrobeProperty)
                return handleStrobeValue;
            return null;
        }

        private Boolean handleShutterValue(HALHandleContext ctx)
        {
            BooleanType propVal = (BooleanType)ctx.PropertyValue.Type;
            ShutterValue = propVal.BoolValue;
            // Writes only when the requested state differs from the last written one, with a null
            // state counting as different, and no strobe is running. Otherwise the value is only
            // recorded, and a running strobe picks it up on its next on phase.
            if (shutterIsOpen != ShutterValue.Value && StrobeValue == 0d)
                handlePropValue(ShutterValue, ctx);
            ctx.AddHandleBag(this.CreateOneItem(ctx.Property, ShutterValue));
            return true;
        }

        private Boolean handleStrobeValue(HALHandleContext ctx)
        {
            Strobe val = ctx.Value as Strobe;
            if (val == null)
                return false;
            _lastStrobeContext = ctx;

            if (strobeEmulator == null)
            {
                strobeEmulator = new StrobeEmulator("Shutter-Strobe");
                strobeEmulator.StrobeOff += handleEmulatorStrobeOff;
                strobeEmulator.StrobeOn += handleEmulatorStrobeOn;
            }
            // The speed is stored on the emulator and read back, so the zero check below sees the
            // emulator's value.
            StrobeValue = val.Speed;
            // A zero speed stops flashing, so the steady shutter state is written again.
            if (StrobeValue == 0d)
                handlePropValue(ShutterValue, ctx);
            ctx.AddHandleBag(this.CreateOneItem(ctx.Property, (Strobe)StrobeValue));
            return true;
        }

        /// <summary>
        /// Last state written to the channel: null before the first write, true for open, false for
        /// closed.
        /// </summary>
        Boolean? shutterIsOpen = null;

        private void handlePropValue(Boolean shutterValue, HALHandleContext ctx)
        {
            IEnumerable<AbstractValue> ranges;
            if (shutterValue)
                ranges = getPossibleValues(EHandlerValueType.POSSIBLE, "open", ctx);
            else
                ranges = getPossibleValues(EHandlerValueType.POSSIBLE, "closed", ctx);
            foreach (GenericDMXRange current in ranges)
            {
                // Midpoint of the range; for example, MinDMXValue 10 and MaxDMXValue 20 give 10 +
                // 10 / 2 = 15.
                Byte value = Convert.ToByte(current.MinDMXValue + (current.MaxDMXValue - current.MinDMXValue) / 2);
                // Closing takes an exclusive block before writing, so the closed value holds the
                // channel; opening writes first and then drops back to a single block. If the
                // state is unchanged, neither branch runs. Only the first range is used; with no
                // range, nothing is written and shutterIsOpen keeps its value.
                if ((shutterIsOpen == null || shutterIsOpen==true) && !shutterValue)
                {
                    aquireDependencyBlock(DMXOffset.ToString(), EDependencyBlockType.EXCLUSIVE, ctx);
                    setDMXValue(DMXOffset, value, ctx);

                }else if(shutterIsOpen!=true&&shutterValue)
                {
                    setDMXValue(DMXOffset, value, ctx);
                    aquireDependencyBlock(DMXOffset.ToString(), EDependencyBlockType.SINGLE, ctx);
                }
                shutterIsOpen = shutterValue;
                break;

            }
        }

        /// <summary>
        /// Off phase of the strobe forces the channel closed.
        /// </summary>
        void handleEmulatorStrobeOff(Object sender, EventArgs args)
        {
            handlePropValue(false, _lastStrobeContext);
        }

        /// <summary>
        /// On phase restores the shutter value, so a closed shutter stays dark while strobing.
        /// </summary>
        void handleEmulatorStrobeOn(Object sender, EventArgs args)
        {
            handlePropValue(ShutterValue, _lastStrobeContext);
        }

        /// <summary>
        /// Creates the shutter property on first read; SingleHandleProperty returns null until
        /// then.
        /// </summary>
        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                if (shutterProperty == null)
                {
                    shutterProperty = new ShutterProperty(ParentBeam);
                }
                return new List<PropertyDependencyBag> { new PropertyDependencyBag(shutterProperty, getDependencies()) };
            }
        }

        protected override List<PropertyDependencyBag> OptionalPropHandleProperties
        {
            get
            {
                if (strobeProperty == null)
                {
                    strobeProperty = new StrobeProperty(ParentBeam, false, false);
                }
                return new List<PropertyDependencyBag> { new PropertyDependencyBag(strobeProperty, getDependencies()) };
            }
        }

        /// <summary>
        /// The strobe type's range follows the emulator's limits.
        /// </summary>
        protected override org.symefen.lumos.Kernel.PropertyType.IPropertyType getPropTypeInstance(org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty prop)
        {
            if (prop is ShutterProperty)
                return new BooleanType("Open", "Closed");
            if (prop is StrobeProperty)
                return new StrobeType(StrobeEmulator.EMULATOR_MIN, StrobeEmulator.EMULATOR_MAX);
            return null;
        }

        /// <summary>
        /// Blackout closes the shutter; highlight (below) opens it.
        /// </summary>
        protected override object getPropBlackoutValue(IDeviceProperty prop)
        {
            if (prop is ShutterProperty)
                return false;
            return null;
        }

        protected override object getPropHighlightValue(IDeviceProperty prop)
        {
            if (prop is ShutterProperty)
                return true;
            return base.getPropHighlightValue(prop);
        }

        protected override org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty SingleHandleProperty
        {
            get { return shutterProperty; }
        }

    }

}
