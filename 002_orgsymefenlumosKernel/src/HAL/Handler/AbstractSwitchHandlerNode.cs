/*
 * Maps a two-state switch property onto DMX through the ranges logic inherited from
 * AbstractRangesHandlerNode. parseXmlNode decides once, from the nested range values, whether the
 * switch is numeric or boolean. getPropTypeInstance later builds a SwitchedIntensityType in that
 * same mode, so parsing has to run before the property type is created. At run time
 * getPropertyWorker hands every property to handleSwitchValue. For boolean input it drives the
 * range minimum or maximum and records the last accepted state in SwitchValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public abstract class AbstractSwitchHandlerNode : AbstractRangesHandlerNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<AbstractSwitchHandlerNode>();
        /// <summary>
        /// Warnings about rejected default values go through this decorated log with ReLogCount set
        /// to 100. Because the field is static, all instances share it.
        /// </summary>
        private static readonly ILumosLog singleExceptionLog = new SingleExceptionDecorator(log)
        {
            ReLogCount = 100
        };

        /// <summary>
        /// Captions for the two states, used only when the switch is not numeric; they default to
        /// "On" and "Off".
        /// </summary>
        private readonly string _onText;
        private readonly string _offText;

        /// <summary>
        /// The base is always asked for default ranges with ALL_EMPTY. Callers only choose the
        /// range bounds, captions, zero handling and block type.
        /// </summary>
        protected AbstractSwitchHandlerNode(double defaultMin, double defaultMax, string onText = "On", string offText = "Off",
            EZeroValueHandling zeroHandling = EZeroValueHandling.NORMAL,
            EDependencyBlockType blockType = EDependencyBlockType.BY_TIMESTAMP) : base(defaultMin, defaultMax, EAddDefaultRangeType.ALL_EMPTY,
            zeroHandling, blockType)
        {
            _onText = onText;
            _offText = offText;
        }

        public LumosBoolean SwitchValue { get; private set; }
        public bool IsNumeric { get; private set; }

        /// <summary>
        /// Sealed, so subclasses cannot change it: the switch always checks against a single range
        /// of 0 to 100 created with CreateError.
        /// </summary>
        protected sealed override IEnumerable<SupportedRanges> CheckedRanges
        {
            get
            {
                yield return SupportedRanges.CreateError(0, 100);
            }
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);

            // Any nested DMXRangeWithValueRange makes the switch numeric, and then the true/false
            // step checks below are not applied.
            IEnumerable<AbstractValue> values = getNestedHandlerValues(this, EHandlerValueType.ALL, typeof (DMXRangeWithValueRange));
            if (values.Any())
                IsNumeric = true;

            else
            {
                IsNumeric = false;
                var discreteVals = getNestedHandlerValues(this, EHandlerValueType.ALL, typeof (DMXRangeWithDiscreteValue)).Cast<DMXRangeWithDiscreteValue>().ToList();
                bool hasTrue = false;
                bool hasFalse = false;
                // Scans from the end and stops as soon as both states are seen, removing each
                // matched step so the list keeps only the other candidates. Equals(true,
                // val.Value) compares boxed objects, so only a bool true or false counts, not a
                // string such as "true".
                for (int i = discreteVals.Count - 1; i >= 0 && (!hasTrue || !hasFalse); i--)
                {
                    DMXRangeWithDiscreteValue val = discreteVals[i];
                    if (Equals(true, val.Value))
                    {
                        hasTrue = true;
                        discreteVals.RemoveAt(i);
                    }
                    else if (Equals(false, val.Value))
                    {
                        hasFalse = true;
                        discreteVals.RemoveAt(i);
                    }
                }
                if (!hasTrue || !hasFalse)
                {
                    // The node itself goes first, followed by the discrete steps left after the
                    // scan. For example, steps true and 5 with no false leave [5], and the
                    // exception names "false" as missing.
                    XmlNode[] nodes = discreteVals.Select(c => c.BaseNode).Prepend(ddfnode).ToArray();
                    if (!hasTrue && !hasFalse)
                        throw XmlParseExceptionFactory.StepWithValueMissing(nodes, "true", "false");
                    if (!hasTrue)
                    throw XmlParseExceptionFactory.StepWithValueMissing(nodes, "true");
                    throw XmlParseExceptionFactory.StepWithValueMissing(nodes, "false");
                }
            }
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            return this.handleSwitchValue;
        }

        protected override bool IsValueTypePossible(Type t)
        {
            // bool is accepted in addition to whatever value types the base allows.
            return t == typeof (bool) || base.IsValueTypePossible(t);
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            SwitchedIntensityType type = null;
            if (IsNumeric)
                type = new SwitchedIntensityType(MinValue, MaxValue);
            else
                type = new SwitchedIntensityType(_onText, _offText);
            // DefaultVal takes precedence; DefaultValString is only tried when DefaultVal is null.
            if (DefaultVal != null)
                type.Value = DefaultVal;
            else if (DefaultValString != null)
            {
                try
                {
                    type.Value = DefaultValString;
                }
                catch (WrongValueTypeException wvte)
                {
                    IDevice parent = ParentBeam.ParentDevice;
                    singleExceptionLog.Warn("Invalid DefaultVal provided in Device {0} of Model {1}, Vendor {2}", wvte, parent.Name, parent.Model, parent.Vendor);
                }
            }
            return type;
        }

        protected bool handleSwitchValue(HALHandleContext ctx)
        {
            {
                // A plain BooleanType always takes the boolean path. A SwitchedIntensityType takes
                // it only when IsBoolEnabled is set; otherwise it goes to the base class's
                // handleNumericValue. Any other type is refused with false.
                BooleanType booleanType = ctx.PropertyValue.Type as BooleanType;
                if (booleanType != null)
                    return handleBooleanValue(ctx);
            }
            {
                SwitchedIntensityType sit = ctx.PropertyValue.Type as SwitchedIntensityType;
                if (sit != null)
                {
                    return sit.IsBoolEnabled ? handleBooleanValue(ctx) : handleNumericValue(ctx);
                }
            }
            return false;
        }

        private bool handleBooleanValue(HALHandleContext ctx)
        {
            LumosBoolean val;
            // Accepts either a LumosBoolean or a plain bool; any other value, null included, is
            // refused.
            if (ctx.Value is LumosBoolean)
                val = (LumosBoolean) ctx.Value;
            else if (ctx.Value is bool)
                val = (bool) ctx.Value;
            else
                return false;

            // True maps to MaxValue and false to MinValue. With bounds 0 and 255, for example,
            // true is handed to handlePropValue as 255.
            double? dmx = handlePropValue(val ? MaxValue : MinValue, ctx);
            // SwitchValue and the handle bag change only when handlePropValue produced a value; a
            // null result leaves the previous state in place.
            if (dmx != null)
            {
                this.SwitchValue = val;
                ctx.AddHandleBag(CreateOneItem(ctx.Property, val));
                return true;
            }
            return false;
        }
    }
}
