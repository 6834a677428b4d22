/*
 * Defines two effect handler nodes. The prism node hands two effect names and a "prism" keyword to
 * its base, and builds one effect property for each effect type. The frost node is an on/off
 * switch over 0–100 that needs one value. After parsing it gives a value of 0 to any "open" range
 * left without one. It creates one frost property lazily and reuses it.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyType;
using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.HAL.Handler.Effect
{
    internal sealed class PrismaHandlerNode : AbstractEffectHandlerNode
    {
        private PrismaHandlerNode() : base("prismrotation", "prismindex", new[] { "prism" }) { }

        /// <summary>
        /// Each effect type gets its own property: the raw type string is its name and the
        /// camel-cased form is its display name.
        /// </summary>
        protected override IEffectProperty CreateEffectProperty(string effectType, List<DeviceEffect> effects, EPropertyType type)
        {
            return new EffectPropertyMS(ParentBeam, effectType, effectType.ToCamelcase(), type);
        }

        protected override int EffectIndex
        {
            get { return -1; }
        }
    }

    internal sealed class FrostHandlerNode : AbstractSwitchHandlerNode
    {
        private FrostHandlerNode() : base(0, 100, "On", "Off", EZeroValueHandling.RELEASE, EDependencyBlockType.BY_TIMESTAMP)
        {
            base.RequireValues = AbstractRangesHandlerNode.ERequiresValues.ONE;
        }

        protected override void parsingCompletedHandler()
        {
            // Runs after the base parsing so the parsed ranges already exist. Any discrete range
            // whose type is "open" (case-insensitive) and has no value is then given 0.
            base.parsingCompletedHandler();
            var ofOpenType =
                from c in HandlerValues.OfType<DMXRangeWithDiscreteValue>()
                where "open".EqualsIgnoreCase(c.Type) && c.Value == null
                select c;
            ofOpenType.ForEach(c => c.Value = 0d);
        }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // Built once and then reused, so the last constructor argument reflects IsNumeric
                // only at the first read.
                if (frostProperty == null)
                {
                    frostProperty = new EffectPropertySI(ParentBeam, "frost", "Frost", EPropertyType.COMPOSITE_2, IsNumeric ? 1 : 0);
                }
                return new List<PropertyDependencyBag>
                {
                    new PropertyDependencyBag(frostProperty, getDependencies())
                };
            }
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get { return frostProperty; }
        }

        private IEffectProperty frostProperty;
    }
}
