/*
 * Base class for procedure actions that write or clear one DMX channel, placed at a fixed offset
 * from each start address of the device that owns the procedure. parseXmlNode reads an optional
 * integer "dmxchannel" attribute into the offset. Without that attribute, setDMXValue and
 * removeDMXValue do nothing, and both also do nothing when the parent device is not a DMXDevice.
 * Example: start addresses 1 and 101 with dmxchannel 3 write channels 4 and 104.
 */
using System;
using System.Xml;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;

namespace org.symefen.lumos.Kernel.HAL.Procedures.Action
{
    public abstract class AbstractDMXAction : AbstractAction
    {
        /// <summary>
        /// Stays null when the node has no dmxchannel attribute, and only parseXmlNode sets it.
        /// </summary>
        private int? offset; //no offset specified 

        /// <summary>
        /// The as-cast gives null when the owning device is not a DMXDevice, and both methods below
        /// check for that.
        /// </summary>
        protected DMXDevice ParentDevice => ParentProcedure.ParentDevice as DMXDevice;

        //Get DMX Channel Offsets
        public override void parseXmlNode(XmlNode node)
        {
            String nodeValue = node.GetAttributeIgnoreCase("dmxchannel");

            if (!String.IsNullOrEmpty(nodeValue))
            {
                try
                {
                    // Non-numeric or out-of-range text makes Convert.ToInt32 throw, and any such
                    // failure is rethrown as an invalid-attribute parse error naming dmxchannel.
                    offset = Convert.ToInt32(nodeValue);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute("dmxchannel", nodeValue, node);
                }
            }
        }

        protected void setDMXValue(Byte value, ProcedureExecutionContext context)
        {
            //dmxchannel determined within xml
            if (DMXOffset.HasValue)
            {
                int dmxOffset = DMXOffset.Value;
                DMXDevice parentDevice = ParentDevice;
                if (parentDevice != null)
                {
                    DMXAddress startAddress = parentDevice.DMXStartAddress;

                    foreach (int address in startAddress.Adresses)
                    {
                        // Each start address, shifted by the offset, receives the value along with
                        // the context's source and its freeze flag.
                        parentDevice.DMXRegister.setDMXValue(address + dmxOffset,
                            value, 2, context.Source,
                            false, context.ExecuteOnFreeze);
                    }
                }
            }
        }

        protected void removeDMXValue()
        {
            if (DMXOffset.HasValue)
            {
                int dmxOffset = DMXOffset.Value;
                DMXDevice parentDevice = ParentDevice;
                if (parentDevice != null)
                {
                    DMXAddress startAddress = parentDevice.DMXStartAddress;

                    foreach (int address in startAddress.Adresses)
                    {
                        parentDevice.DMXRegister.removeDMXValue(address + dmxOffset, 2);
                    }
                }
            }
        }

        protected int? DMXOffset => offset;
    }
}
