/*
 * Exposes a DMX channel made of captioned discrete steps as one enumerated RawStepProperty.
 * parseXmlNode requires a channel, a name and a caption on every step; initializeHandler then
 * gathers the distinct captions into _halSteps, which getPropTypeInstance turns into the
 * StringEnumType. At run time, handleRawValue looks up the incoming EnumString's step by caption,
 * writes the step's DMX value only when the active range changes, and records the step as current.
 */
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

using System.Collections.Generic;
using System.Xml;
using System.Linq;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    internal sealed class RawDMXStepHandlerNode : AbstractDMXHandlerNode
    {
        private RawStepProperty _rawProperty;

        private EnumString CurrentStep { get; set; }
        public string Name { get; private set; }
        /// <summary>
        /// Holds the distinct step captions in first-seen order; it stays empty until
        /// createStepList runs.
        /// </summary>
        private readonly List<string> _halSteps = new List<string>();

        private RawDMXStepHandlerNode() { }

        public override string HandlerName => string.IsNullOrWhiteSpace(Name) ? base.HandlerName : base.HandlerName + "-" + Name;

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is RawStepProperty) return handleRawValue;
            return null;
        }

        private bool handleRawValue(HALHandleContext ctx)
        {
            if (ctx.Value is EnumString)
            {
                var st = (EnumString)ctx.Value;
                // Captions are compared with Equals, so case must match. Only POSSIBLE values are
                // searched here, while the step list is built from ALL.
                var rawStep = getPossibleValues(EHandlerValueType.POSSIBLE).FirstOrDefault(c => Equals(c.Caption, st.Caption));
                if (rawStep != null)
                {
                    DMXValueBag nestedValBag;
                    var vc = EValueChangeType.NONE;
                    setActualValue(rawStep, ref vc, ctx);
                    // DMX is written only if setActualValue flagged a RANGE change, so sending the
                    // active step again leaves the channel as it is.
                    if ((vc & (EValueChangeType.RANGE)) == EValueChangeType.RANGE)
                    {
                        
                        //range has changed.. reset outputted value
                        nestedValBag = new DMXValueBag();
                        var val = rawStep.getValue(st, NestedHandlerNames );

                        // If getValue returns something other than a DMXValueBag, the freshly
                        // created bag is checked instead.
                        if (val is DMXValueBag)
                            nestedValBag = ((DMXValueBag)val);

                        if (nestedValBag.Initialized)
                        {
                            // The dependency block is keyed by the channel offset as a string and
                            // is taken before the write.
                            this.aquireDependencyBlock(this.DMXOffset.ToString(), EDependencyBlockType.BY_TIMESTAMP, ctx);
                            this.setDMXValue(this.DMXOffset, nestedValBag.DMXValue, ctx);
                        }
                    }
                    //set actual step
                    CurrentStep = st;

                    // This is reached whether or not DMX was written, so a known step always
                    // counts as handled.
                    ctx.AddHandleBag(this.CreateOneItem(ctx.Property, st));
                    return true;
                }
            }
            // Values that are not an EnumString, and captions with no matching step, return false.
            return false;
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);


            if (this.DMXOffset == -1)
                throw XmlParseExceptionFactory.MissingAttribute("dmxchannel", ddfnode);

            var name = ddfnode.GetAttributeIgnoreCase("name");
            if (!string.IsNullOrWhiteSpace(name))
            {
                Name = name;
            }
            else
                throw XmlParseExceptionFactory.MissingAttribute("name", ddfnode);

            // Every step without a caption is collected, so one exception names all of them.
            var rangesWithoutCaption = getPossibleValues(EHandlerValueType.ALL).Where(c => string.IsNullOrWhiteSpace(c.Caption)).Select(c => c.BaseNode).ToArray();
            if (rangesWithoutCaption.Length > 0)
            {
                throw XmlParseExceptionFactory.MissingAttribute("caption", rangesWithoutCaption);
            }
               
        }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // The property is created once and reused; each call returns a new list around it.
                if (_rawProperty == null)
                {
                    _rawProperty = new RawStepProperty(this.ParentBeam,Name);
                }
                return new List<PropertyDependencyBag> { new PropertyDependencyBag(_rawProperty, getDependencies()) };
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is RawStepProperty)
            {
                var ret =  new StringEnumType(_halSteps);

                if (DefaultVal.HasValue)
                {
                    // A numeric default is an index into the steps, truncated to int. For example,
                    // DefaultVal 2 with steps a, b, c selects c, while an index outside the list
                    // leaves the type's own value.
                    var val = ret.EnumValues.ElementAtOrDefault((int)DefaultVal.Value);
                    if (val != null) ret.Value = val;
                }
                else if (DefaultValString != null)
                {
                    // A string default must equal a step ID exactly.
                    var val = ret.EnumValues.FirstOrDefault(e => Equals(e.ID, DefaultValString));
                    if (val != null) ret.Value = val;
                }

                return ret;
            }
            return null;
        }

        protected override IDeviceProperty SingleHandleProperty => _rawProperty;

        protected override void initializeHandler()
        {
            base.initializeHandler();
            createStepList();
        }

        private void createStepList()
        {
            _halSteps.Clear();
            _halSteps.AddRange(getPossibleValues(EHandlerValueType.ALL).Select(c => c.Caption).Distinct());
        }

        private IEnumerable<DMXRangeWithDiscreteValue> getPossibleValues( EHandlerValueType handlerType) {
            return getNestedHandlerValues(this, handlerType, typeof(DMXRangeWithDiscreteValue)).Cast<DMXRangeWithDiscreteValue>();
        }
    }
}
