/*
 * Drives one DMX channel with a fixed byte taken from the device description instead of from a
 * property. parseXmlNode reads the channel and the value, and initializeHandler writes that byte
 * through setDMXValue with the DeviceManager as source. The node exposes no property, worker or
 * property type of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
      internal sealed class ConstDMXHandlerNode : AbstractDMXHandlerNode
        {
            /// <summary>
            /// Private, so other classes cannot create instances with new.
            /// </summary>
            private ConstDMXHandlerNode() : base() { }

            public byte DMXValue { get; private set; }

            protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
            {
                return null;
            }

            /// <summary>
            /// The discrete value attributes are removed from the inherited illegal list, which
            /// lets the val or value attribute appear on this node.
            /// </summary>
            protected override IEnumerable<string> IllegalAttributes
            {
                get
                {
                    return base.IllegalAttributes.Except(DMXRangeWithDiscreteValue.DiscreteValueAttributes);
                }
            }

            public override void parseXmlNode(XmlNode ddfnode)
            {
                base.parseXmlNode(ddfnode);
                // A DMXOffset still at -1 after the base parse means no dmxchannel was given.
                if (this.DMXOffset == -1)
                    throw XmlParseExceptionFactory.MissingAttribute("dmxchannel", ddfnode);
                String tmp;
                // VAL_ATTRIBUTE is read first; VALUE_ATTRIBUTE is used only when that one is
                // missing or empty.
                tmp = ddfnode.GetAttributeIgnoreCase(DMXRangeWithDiscreteValue.VAL_ATTRIBUTE);
                if (String.IsNullOrEmpty(tmp))
                    tmp = ddfnode.GetAttributeIgnoreCase(DMXRangeWithDiscreteValue.VALUE_ATTRIBUTE);

                if (!String.IsNullOrEmpty(tmp))
                {
                    try
                    {
                        // Convert.ToByte accepts 0 to 255. Text such as "256", "-1" or a
                        // non-number ends in InvalidAttribute, reported under VAL_ATTRIBUTE even
                        // when the text came from VALUE_ATTRIBUTE.
                        DMXValue = Convert.ToByte(tmp);
                    }
                    catch (Exception)
                    {
                        throw XmlParseExceptionFactory.InvalidAttribute(DMXRangeWithDiscreteValue.VAL_ATTRIBUTE, tmp, ddfnode);
                    }
                }
                else
                    throw XmlParseExceptionFactory.MissingAttribute(DMXRangeWithDiscreteValue.VAL_ATTRIBUTE, ddfnode);

            }

            protected override List<PropertyDependencyBag> PropHandleProperties
            {
                get
                {
                    // A single bag with no property whose only dependency is the channel offset as
                    // text; offset 12, for example, gives the dependency "12".
                    return new List<PropertyDependencyBag>
                    {
                        new PropertyDependencyBag(null, new List<string> { DMXOffset.ToString() })
                    };
                }
            }

            protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
            {
                return null;
            }

            protected override void initializeHandler()
            {
                base.initializeHandler();
                // Base initialization runs first, then the fixed byte is written to the channel.
                this.setDMXValue(DMXOffset, DMXValue, null, DeviceManager.getInstance() as IValueSource);
            }

            public override HALHandleContext getLastHandleContext(String dependency)
            {
                HALHandleContext ctx = base.getLastHandleContext(dependency);
                // When the base has no stored context for the dependency, a new one with the
                // DeviceManager as value source is returned instead of null.
                if (ctx == null)
                {
                    ctx = new HALHandleContext(null, null, false, DeviceManager.getInstance() as IValueSource, null);
                }
                return ctx;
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
