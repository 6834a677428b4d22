/*
 * Handles a raw DMX channel declared in a DDF. parseXmlNode requires a dmxchannel offset and a
 * name, and PropHandleProperties lazily creates one RawProperty under that name. handleRawValue
 * turns an incoming Raw or double into a handle bag for that property. The base is set up for 0 to
 * 255 with no nested default ranges, normal zero handling and timestamp-based dependency blocking,
 * and no ranges are checked. SingleHandleProperty stays null until PropHandleProperties has been
 * read once.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;
using System;
using System.Collections.Generic;
using System.Xml;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    internal sealed class RawDMXHandlerNode : AbstractRangesHandlerNode
    {
        /// <summary>
        /// Only one value is required per handle, matching the single raw property.
        /// </summary>
        private RawDMXHandlerNode() : base(0, 255, EAddDefaultRangeType.NO_NESTED_HANDLERS, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
        {
            this.RequireValues = ERequiresValues.ONE;
        }

        public String Name { get; private set; }

        public override String HandlerName
        {
            get
            {
                // A whitespace-only name falls back to the base name; otherwise the name is
                // appended with a hyphen, e.g. Name "Fan" gives the base name followed by "-Fan".
                if (String.IsNullOrWhiteSpace(Name))
                    return base.HandlerName;
                return base.HandlerName + "-" + Name;
            }
        }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            // Yields nothing, so no supported-range checks run for this handler.
            get { yield break; }
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            // Only RawProperty gets a worker; the null return means this node does not handle
            // other properties.
            if (prop is RawProperty)
                return handleRawValue;
            return null;
        }

        private bool handleRawValue(HALHandleContext ctx)
        {
            double rawValue;
            // Accepts either a Raw wrapper or a bare double; any other value, including null,
            // returns false without adding a bag.
            var pt = ctx.Value as Raw;
            if (pt != null)
                rawValue = pt.Value;
            else if (ctx.Value is double)
                rawValue = (double)ctx.Value;
            else return false;

            // If handlePropValue yields null, no bag is added and false is returned.
            var handle = handlePropValue(rawValue, ctx);

            if (handle != null)
            {
                ctx.AddHandleBag(CreateOneItem(ctx.Property, handle));
                return true;
            }
            return false;
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);

            // Checked after base parsing has set DMXOffset; -1 means no dmxchannel was resolved,
            // which is reported as a missing attribute.
            if (DMXOffset == -1)
                throw XmlParseExceptionFactory.MissingAttribute("dmxchannel", new[] { ddfnode });

            // Name is mandatory, and a missing or whitespace-only name raises a missing-attribute
            // parse error for this node.
            var tmp = ddfnode.GetAttributeIgnoreCase("name");
            if (!String.IsNullOrWhiteSpace(tmp))
            {
                Name = tmp;
            }
            else throw XmlParseExceptionFactory.MissingAttribute("name", new[] { ddfnode });
        }

        private RawProperty rawProperty;

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // Created once and then reused: each read returns a new list holding the same
                // RawProperty. Name must therefore be parsed before the first read.
                if (rawProperty == null)
                {
                    rawProperty = new RawProperty(ParentBeam, Name, false);
                }

                var bags = new List<PropertyDependencyBag>();
                bags.Add(new PropertyDependencyBag(rawProperty, getDependencies()));
                return bags;
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is RawProperty)
            {
                // Default is DefaultVal if set, else 0 when the range contains 0, else MinValue;
                // e.g. Min 10 and Max 200 with no default give 10, while Min 0 and Max 255 give 0.
                return new RawType((Raw)MinValue, (Raw)MaxValue, new Raw { Value = DefaultVal ?? ((MinValue <= 0 && MaxValue >= 0) ? 0 : MinValue) });
            }
            return null;
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get { return rawProperty; }
        }
    }
}
