/*
 * Exposes a single on/off SwitchProperty for a fixture beam, typed as a boolean labelled On and
 * Off. Blackout sets it to false and highlight sets it to true. Other properties get null, or the
 * base highlight value, instead. The property is created on the first read of PropHandleProperties
 * and returned by SingleHandleProperty afterwards.
 */
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyType;
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    internal sealed class SwitchHandlerNode : AbstractSwitchHandlerNode
    {
        public static readonly string ON_TEXT = "On";
        public static readonly string OFF_TEXT = "Off";

        /// <summary>
        /// Range 0 to 100 with the On and Off texts passed to the switch base; zero values are
        /// handled as blocking, and dependencies are blocked by timestamp.
        /// </summary>
        private SwitchHandlerNode() : base(0, 100, "On", "Off", EZeroValueHandling.BLOCKING, EDependencyBlockType.BY_TIMESTAMP)
        {
        }

        private SwitchProperty switchProperty;

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // Lazy creation keeps one SwitchProperty per node, and SingleHandleProperty
                // returns null until this getter has run.
                if (switchProperty == null)
                {
                    switchProperty = new SwitchProperty(ParentBeam);
                }

                var bags = new List<PropertyDependencyBag>();
                bags.Add(new PropertyDependencyBag(switchProperty, getDependencies()));
                return bags;
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is SwitchProperty)
                return new BooleanType(SwitchHandlerNode.ON_TEXT, SwitchHandlerNode.OFF_TEXT);
            return null;
        }

        /// <summary>
        /// Blackout forces the switch off; any other property gets null.
        /// </summary>
        protected override Object getPropBlackoutValue(IDeviceProperty prop)
        {
            if (prop is SwitchProperty)
                return new LumosBoolean(false, SwitchHandlerNode.ON_TEXT, SwitchHandlerNode.OFF_TEXT);
            else
                return null;
        }

        /// <summary>
        /// Highlight forces the switch on and leaves other properties to the base implementation.
        /// </summary>
        protected override Object getPropHighlightValue(IDeviceProperty prop)
        {
            if (prop is SwitchProperty)
                return new LumosBoolean(true, SwitchHandlerNode.ON_TEXT, SwitchHandlerNode.OFF_TEXT);
            else
                return base.getPropHighlightValue(prop);
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get { return switchProperty; }
        }
    }
}
