/*
 * Defines a device with one beam built from a synthetic XML tree of dimmer, strobe and RGB
 * elements, where HAL nodes that are missing are tolerated. It adds one string parameter, the desk
 * lamp ID, on top of the base parameters. Reads, writes and tests of that parameter are matched by
 * name without regard to case and handled here. Any other parameter name is passed on to the base
 * class. Setting the ID raises DeskLampIDChanged when the value differs.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.HAL;

namespace org.symefen.lumos.Kernel.Devices {
    internal sealed class DeskLampDevice : AbstractDevice {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (DeskLampDevice));

        public static readonly string DESKLAMP_DEVICE_TYPE_NAME = "DeskLampDevice";
        public static readonly string DESKLAMP_ID_PARAMETER = "DeskLamp ID";
        /// <summary>
        /// Starts as null until the parameter is set.
        /// </summary>
        private string _desklampId;

        public DeskLampDevice(string id) : base(id, null) {
            var doc = new XmlDocument();
            var xmlNode = doc.CreateElement("root");
            xmlNode.AppendChild(doc.CreateElement("desklamp_dimmer"));
            xmlNode.AppendChild(doc.CreateElement("desklamp_strobe"));
            xmlNode.AppendChild(doc.CreateElement("desklamp_rgb"));
            var beam = new DeviceBeam(this, 1, new DDFParseContext(xmlNode) {
                IgnoreMissingHALNodes = true,
                NotPropagateXMLParseException = true
                }
                );
            addBeam(beam);
        }

        public string DesklampID {
            get { return _desklampId; }
            private set {
                // Strings compare by value. The field is updated before the event fires, so
                // handlers read the new ID, and setting the same ID again raises nothing.
                if (value != _desklampId) {
                    _desklampId = value;
                    if (DeskLampIDChanged != null)
                        DeskLampIDChanged(this, EventArgs.Empty);
                }
            }
        }

        public override string Type => DESKLAMP_DEVICE_TYPE_NAME;
        public event EventHandler DeskLampIDChanged;

        /// <summary>
        /// This override lists only the desk lamp ID parameter.
        /// </summary>
        protected override IEnumerable<DeviceParameter> ParametersInternal {
            get {
                yield return new DeviceParameter(DESKLAMP_ID_PARAMETER, typeof (string), EGenericParameterOptions.DISPLAY);
            }
        }

        protected override object getParameterInternal(DeviceParameter parameter) {
            if (parameter.Name.EqualsIgnoreCase(DESKLAMP_ID_PARAMETER))
                return DesklampID;
            return base.getParameterInternal(parameter);
        }

        /// <summary>
        /// Always returns true for the ID parameter. valueToSend is only filled on the int path and
        /// stays null for strings.
        /// </summary>
        protected override bool setParameterInternal(DeviceParameter parameter, object value, out object valueToSend) {
            valueToSend = null;
            if (parameter.Name.EqualsIgnoreCase(DESKLAMP_ID_PARAMETER)) {
                // Integers are stored as their text, so 7 becomes "7", which is also handed back
                // as the value to send.
                if (value is int) {
                    var id = value.ToString();
                    valueToSend = DesklampID = id;
                    return true;
                }
                // A null value clears the ID. A type other than string or int makes this cast
                // throw.
                DesklampID = (string) value;
                return true;
            }
            return base.setParameterInternal(parameter, value, out valueToSend);
        }

        protected override bool testParameterInternal(DeviceParameter parameter, object value) {
            // Only strings pass the test, so an int that setParameterInternal would accept is
            // rejected here.
            if (parameter.Name.EqualsIgnoreCase(DESKLAMP_ID_PARAMETER)) {
                try {
                    return value is string;
                }
                catch {
                    return false;
                }
            }
            return base.testParameterInternal(parameter, value);
        }
    }
}
