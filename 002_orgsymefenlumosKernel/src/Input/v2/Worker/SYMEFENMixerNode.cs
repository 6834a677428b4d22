/*
 * Resolves a device from the text on its "Device" input port and publishes the current output
 * value of each supported property type of that device on its own output port. The Device setter
 * caches one PropertyBag per device property, keyed by property ID, and then refreshes every
 * output through setAll. While the node is in a graph, it listens to the mixer singleton's
 * PropertyValueChanged event. When a message names the current device and one of its cached
 * properties, the node refreshes the output for that property's type and requests processing.
 * Changing the input port's value re-resolves the device, and so does loading a saved graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Project;
using I18n = LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// <summary>
    /// Graph node that wraps the mixer. The type string and wrapper category are fixed in the
    /// constructor, and the node's display name is set to NAME.
    /// </summary>
    public class SYMEFENMixerNode : AbstractNode, IWrapperGraphNode
    {
        /// <summary>
        /// Record of one property of the current device. It is used to map an incoming change
        /// message, by property ID, to the property type that decides which output port is
        /// refreshed.
        /// </summary>
        private struct PropertyBag
        {
            public EPropertyType type;
            public string DeviceID;
            public string PropertyID;
        }

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SYMEFENMixerNode));
        public static readonly string NAME = I18n.DummyT._("SYMEFENMixer");

        public SYMEFENMixerNode(GraphNodeID id)
            : base(id, DMXCMIXER_TYPE, KnownCategories.WRAPPER)
        {
            Name = NAME;
        }




        /// <summary>
        /// The device is resolved, and the outputs filled, before subscribing. As a result, outputs
        /// already hold current values when the first change notification arrives.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            setInputDevice();

            AssignEvents(true);
        }

        /// <summary>
        /// Unsubscribes so a node that has left the graph no longer reacts to mixer changes.
        /// DisposeHook does the same.
        /// </summary>
        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }






        #region Input/Output


        private IGraphNodeOutputPort outputDevice;
        private IGraphNodeOutputPort outputOutputMode;
        private IGraphNodeOutputPort outputShutter;
        private IGraphNodeOutputPort outputIntensity;
        private IGraphNodeOutputPort outputStrobe;
        private IGraphNodeOutputPort outputColor;
        private IGraphNodeOutputPort outputPosition;
        private IGraphNodeOutputPort outputZoom;
        private IGraphNodeOutputPort outputFocus;
        private IGraphNodeOutputPort outputGobo;
        private IGraphNodeOutputPort outputGoboindex;
        private IGraphNodeOutputPort outputGoborotation;
        private IGraphNodeOutputPort outputColorTemperature;
        private IGraphNodeOutputPort outputFrost;
        private IGraphNodeOutputPort outputIris;
        private IGraphNodeOutputPort outputPrism;
        private IGraphNodeOutputPort outputPrismindex;
        private IGraphNodeOutputPort outputPrismrotation;
        private IGraphNodeOutputPort outputMatrix;
        private IGraphNodeOutputPort outputRadix;

        private IGraphNodeInputPort inputDevice;


        /// <summary>
        /// Backing field of Device. The change handler and getProperty read this field directly, so
        /// both see null until a device has been resolved.
        /// </summary>
        private IGUIDeviceOrGroup device;

        /// <summary>
        /// Null while no device is resolved. Otherwise it maps each property ID of the device to
        /// its PropertyBag. The change handler uses it to decide whether a message concerns this
        /// node.
        /// </summary>
        private Dictionary<string, PropertyBag> propertyBags = null;


        private IGUIDeviceOrGroup Device
        {
            get { return device; }
            set
            {
                // Assigning the same reference again does nothing: no rebuild of the bags and no
                // output refresh.
                if (device == value)
                    return;

                // The bags are cleared before the new device is stored. A null device therefore
                // leaves no stale bags for the change handler to match.
                propertyBags = null; // zurücksetzen
                device = value;

                if (device != null)
                {
                    var props = device.GUIProperties;
                    // Indexer assignment is used rather than Add, so two properties with the same
                    // ID do not throw; the later one overwrites the earlier one.
                    propertyBags = new Dictionary<string, PropertyBag>(props.Count);
                    foreach (var prop in props)
                    {
                        var p = new PropertyBag
                        {
                            DeviceID = device.ID,
                            PropertyID = prop.ID,
                            type = prop.PropertyType
                        };
                        propertyBags[p.PropertyID] = p;
                    }
                }

                // Runs even when the new device is null. In that case every property output is set
                // to null and the Device output is cleared.
                setAll();
            }
        }

        /// <summary>
        /// Refreshes all outputs and ORs the results together. Every property setter returns true,
        /// so the result is true once the ports exist. The port fields used here are assigned by
        /// AddDefaultPorts, which calls this method at its end.
        /// </summary>
        private bool setAll()
        {
            var changed = false;

            changed |= setOutputDeviceOrGroup();
            changed |= setOutputShutter();
            changed |= setOutputIntensity();
            changed |= setOutputStrobe();
            changed |= setOutputColor();
            changed |= setOutputPosition();
            changed |= setOutputZoom();
            changed |= setOutputFocus();
            changed |= setOutputGobo();
            changed |= setOutputGoboindex();
            changed |= setOutputGoborotation();
            changed |= setOutputColorTemperature();
            changed |= setOutputFrost();
            changed |= setOutputIris();
            changed |= setOutputPrism();
            changed |= setOutputPrismindex();
            changed |= setOutputPrismrotation();
            changed |= setOutputMatrix();
            changed |= setOutputRadix();
            return changed;
        }

        /// <summary>
        /// Fetches the mixer singleton on every access. Subscribing and unsubscribing therefore
        /// both act on the same instance that getInstance returns.
        /// </summary>
        private SYMEFENMixer SYMEFENMixer => SYMEFENMixer.getInstance();

        /// <summary>
        /// Both wrapper members return null for this node.
        /// </summary>
        public string MemberInputName => null;

        public string MemberInputValue => null;

        /// <summary>
        /// When loading, the input port's stored value is present by now, so the device is resolved
        /// again to rebuild the bags and outputs. When creating a node, AddDefaultPorts has already
        /// done this.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);
            if (load)
                setInputDevice();
        }


        /// <summary>
        /// Publishes the device ID, or null when no device is resolved. It returns false only when
        /// the port has not been created yet.
        /// </summary>
        private bool setOutputDeviceOrGroup()
        {
            if (outputDevice == null)
                return false;
            outputDevice.Value = Device?.ID;
            return true;

        }

        /// <summary>
        /// Each per-type setter below follows this pattern. It takes the first property of the
        /// device with the given type, or null without a device, and writes that property's current
        /// output value, or null, to the matching port.
        /// </summary>
        private bool setOutputShutter()
        {
            var p = getProperty(EPropertyType.Shutter);
            outputShutter.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputIntensity()
        {
            var p = getProperty(EPropertyType.Intensity);
            outputIntensity.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputStrobe()
        {
            var p = getProperty(EPropertyType.Strobe);
            outputStrobe.Value = p?.CurrentOutputValue;
            return true;
        }


        private bool setOutputColor()
        {
            var p = getProperty(EPropertyType.Color);
            outputColor.Value = p?.CurrentOutputValue;
            return true;
        }


        private bool setOutputPosition()
        {
            var p = getProperty(EPropertyType.Position);
            outputPosition.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputZoom()
        {
            var p = getProperty(EPropertyType.Zoom);
            outputZoom.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputFocus()
        {
            var p = getProperty(EPropertyType.Focus);
            outputFocus.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputGobo()
        {
            var p = getProperty(EPropertyType.Gobo);
            outputGobo.Value = p?.CurrentOutputValue;
            return true;
        }


        private bool setOutputGoboindex()
        {
            var p = getProperty(EPropertyType.Goboindex);
            outputGoboindex.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputGoborotation()
        {
            var p = getProperty(EPropertyType.Goborotation);
            outputGoborotation.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputColorTemperature()
        {
            var p = getProperty(EPropertyType.ColorTemperature);
            outputColorTemperature.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputFrost()
        {
            var p = getProperty(EPropertyType.Frost);
            outputFrost.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputIris()
        {
            var p = getProperty(EPropertyType.Iris);
            outputIris.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputPrism()
        {
            var p = getProperty(EPropertyType.Prism);
            outputPrism.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputPrismindex()
        {
            var p = getProperty(EPropertyType.Prismindex);
            outputPrismindex.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputPrismrotation()
        {
            var p = getProperty(EPropertyType.Prismrotation);
            outputPrismrotation.Value = p?.CurrentOutputValue;
            return true;
        }



        private bool setOutputMatrix()
        {
            var p = getProperty(EPropertyType.Matrix);
            outputMatrix.Value = p?.CurrentOutputValue;
            return true;
        }

        private bool setOutputRadix()
        {
            var p = getProperty(EPropertyType.Radix);
            outputRadix.Value = p?.CurrentOutputValue;
            return true;
        }



        /// <summary>
        /// Passes the raw port value through GetDevice. The Device setter skips the work if the
        /// result is the same device.
        /// </summary>
        private void setInputDevice()
        {
            Device = GetDevice(inputDevice.Value);
        }



        #endregion

        #region IGraphNode Members







        /// <summary>
        /// Reuses a port that already exists under the given name, for example one restored from a
        /// saved graph, or creates it. SingleOrDefault throws if two ports share a name.
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputDevice = Inputs.SingleOrDefault(c => c.Name == "Device") ?? AddInputPort(null, "Device");
            inputDevice.ShortName = I18n.DummyT._("Device");
            inputDevice.DefaultParameterType = typeof(NameNumberIDValue);
            // A missing value becomes an empty string. GetDevice treats an empty string as "no
            // device".
            inputDevice.Value = inputDevice.Value ?? string.Empty;
            // Every change to the input value re-resolves the device. Through the Device setter,
            // this rebuilds the bags and refreshes all outputs.
            inputDevice.InputValueChanged += (sender, value) => { setInputDevice(); };

            outputDevice = Outputs.SingleOrDefault(c => c.Name == "Device") ?? AddOutputPort(null, "Device");
            outputDevice.ShortName = I18n.DummyT._("Device");
            outputOutputMode = Outputs.SingleOrDefault(c => c.Name == "OutputMode") ?? AddOutputPort(null, "OutputMode");
            outputOutputMode.ShortName = I18n.DummyT._("Output Mode");
            outputShutter = Outputs.SingleOrDefault(c => c.Name == "Shutter") ?? AddOutputPort(null, "Shutter");
            outputShutter.ShortName = I18n.DummyT._("Shutter");
            outputIntensity = Outputs.SingleOrDefault(c => c.Name == "Intensity") ?? AddOutputPort(null, "Intensity");
            outputIntensity.ShortName = I18n.DummyT._("Intensity");
            outputStrobe = Outputs.SingleOrDefault(c => c.Name == "Strobe") ?? AddOutputPort(null, "Strobe");
            outputStrobe.ShortName = I18n.DummyT._("Strobe");
            outputColor = Outputs.SingleOrDefault(c => c.Name == "Color") ?? AddOutputPort(null, "Color");
            outputColor.ShortName = I18n.DummyT._("Color");
            outputPosition = Outputs.SingleOrDefault(c => c.Name == "Position") ?? AddOutputPort(null, "Position");
            outputPosition.ShortName = I18n.DummyT._("Position");
            outputZoom = Outputs.SingleOrDefault(c => c.Name == "Zoom") ?? AddOutputPort(null, "Zoom");
            outputZoom.ShortName = I18n.DummyT._("Zoom");
            outputFocus = Outputs.SingleOrDefault(c => c.Name == "Focus") ?? AddOutputPort(null, "Focus");
            outputFocus.ShortName = I18n.DummyT._("Focus");
            outputGobo = Outputs.SingleOrDefault(c => c.Name == "Gobo") ?? AddOutputPort(null, "Gobo");
            outputGobo.ShortName = I18n.DummyT._("Gobo");
            outputGoboindex = Outputs.SingleOrDefault(c => c.Name == "Goboindex") ?? AddOutputPort(null, "Goboindex");
            outputGoboindex.ShortName = I18n.DummyT._("Goboindex");
            outputGoborotation = Outputs.SingleOrDefault(c => c.Name == "Goborotation") ?? AddOutputPort(null, "Goborotation");
            outputGoborotation.ShortName = I18n.DummyT._("Goborotation");
            outputColorTemperature = Outputs.SingleOrDefault(c => c.Name == "ColorTemperature") ?? AddOutputPort(null, "ColorTemperature");
            outputColorTemperature.ShortName = I18n.DummyT._("Color Temp.");
            outputFrost = Outputs.SingleOrDefault(c => c.Name == "Frost") ?? AddOutputPort(null, "Frost");
            outputFrost.ShortName = I18n.DummyT._("Frost");
            outputIris = Outputs.SingleOrDefault(c => c.Name == "Iris") ?? AddOutputPort(null, "Iris");
            outputIris.ShortName = I18n.DummyT._("Iris");
            outputPrism = Outputs.SingleOrDefault(c => c.Name == "Prism") ?? AddOutputPort(null, "Prism");
            outputPrism.ShortName = I18n.DummyT._("Prism");
            outputPrismindex = Outputs.SingleOrDefault(c => c.Name == "Prismindex") ?? AddOutputPort(null, "Prismindex");
            outputPrismindex.ShortName = I18n.DummyT._("Prismindex");
            outputPrismrotation = Outputs.SingleOrDefault(c => c.Name == "Prismrotation") ?? AddOutputPort(null, "Prismrotation");
            outputPrismrotation.ShortName = I18n.DummyT._("Prismrotation");
            outputMatrix = Outputs.SingleOrDefault(c => c.Name == "Matrix") ?? AddOutputPort(null, "Matrix");
            outputMatrix.ShortName = I18n.DummyT._("Matrix");
            outputRadix = Outputs.SingleOrDefault(c => c.Name == "Radix") ?? AddOutputPort(null, "Radix");
            outputRadix.ShortName = I18n.DummyT._("Radix");

            // Fills all outputs once all ports exist. With no device resolved yet, the property
            // ports receive null.
            setAll();
        }

        /// <summary>
        /// Type identifier that the constructor passes to the base class.
        /// </summary>
        public static readonly string DMXCMIXER_TYPE = "__SYMEFENMixer";


        /// <summary>
        /// Resolves a device in three steps, stopping at the first hit. First it tries the text as
        /// a device number, then as a device ID, then as a device name compared without regard to
        /// case. For example, "12" converts to 12 and is looked up by device number. If no device
        /// has that number, "12" is tried as an ID and then as a name. Text such as "Spot" skips
        /// the number step if the conversion yields null. Null, empty or whitespace input returns
        /// null.
        /// </summary>
        public static IGUIDeviceOrGroup GetDevice(object newValue)
        {
            var stringValue = newValue?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(stringValue))
            {
                // A non-null result means the text parsed as an unsigned 32-bit number. The lookup
                // by number is only attempted in that case.
                var deviceNumber = LumosTools.TryConvertToUInt32(stringValue);
                if (deviceNumber != null)
                {
                    var device = DeviceManager.getInstance().GetDeviceByDeviceNumber(deviceNumber.Value);
                    if (device != null)
                        return device;
                }


                var ret = DeviceManager.getInstance().GetDeviceByID(stringValue);
                if (ret != null)
                    return ret;

                // Last fallback. The first device in the manager's list whose name matches is
                // returned, or null if none matches.
                ret = DeviceManager.getInstance().Devices.FirstOrDefault(c => LumosTools.EqualsIgnoreCase(stringValue, c.Name, true));

                return ret;
            }
            else
                return null;
        }



        #endregion



        #region IDisposable Members

        /// <summary>
        /// Unsubscribing on dispose keeps the mixer singleton from holding on to and calling a
        /// disposed node.
        /// </summary>
        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
        }

        #endregion



        #region helper


        private void AssignEvents(bool register)
        {
            // Always removes the handler first. Registering twice therefore leaves a single
            // subscription, and removing a handler that was never added has no effect on a C#
            // event.
            SYMEFENMixer.PropertyValueChanged -= SymefenMixer_PropertyValueChanged;
            if (register)
                SYMEFENMixer.PropertyValueChanged += SymefenMixer_PropertyValueChanged;
        }


        /// <summary>
        /// Handles mixer change notifications. It ignores messages that are not
        /// PropertyValueChangeMessage, messages for another device, and messages whose property ID
        /// is not cached for the current device.
        /// </summary>
        private void SymefenMixer_PropertyValueChanged(IMessage message)
        {
            var m = message as PropertyValueChangeMessage;
            if (m == null)
                return;

            PropertyBag bag = default(PropertyBag);
            // With no device, device?.ID is null and Equals(null) is false, so the message is
            // dropped before the bag lookup.
            var isVisible = m.DeviceID.Equals(device?.ID) && propertyBags != null &&
                            propertyBags.TryGetValue(m.PropertyID, out bag);
            if (!isVisible)
                return;

            // The cached type selects which output to refresh. Each setter returns true, so a
            // matching case always requests processing. Types without a case are ignored. The
            // output is re-read through getProperty, which takes the first property of that type,
            // not necessarily the one named in the message.
            switch (bag.type)
            {
                case EPropertyType.Shutter:
                    if (setOutputShutter())
                        OnProcessRequested();
                    break;
                case EPropertyType.Intensity:
                    if (setOutputIntensity())
                        OnProcessRequested();
                    break;
                case EPropertyType.Strobe:
                    if (setOutputStrobe())
                        OnProcessRequested();
                    break;
                case EPropertyType.Color:
                    if (setOutputColor())
                        OnProcessRequested();
                    break;
                case EPropertyType.Position:
                    if (setOutputPosition())
                        OnProcessRequested();
                    break;
                case EPropertyType.Zoom:
                    if (setOutputZoom())
                        OnProcessRequested();
                    break;
                case EPropertyType.Focus:
                    if (setOutputFocus())
                        OnProcessRequested();
                    break;
                case EPropertyType.Gobo:
                    if (setOutputGobo())
                        OnProcessRequested();
                    break;
                case EPropertyType.Goboindex:
                    if (setOutputGoboindex())
                        OnProcessRequested();
                    break;
                case EPropertyType.Goborotation:
                    if (setOutputGoborotation())
                        OnProcessRequested();
                    break;
                case EPropertyType.ColorTemperature:
                    if (setOutputColorTemperature())
                        OnProcessRequested();
                    break;
                case EPropertyType.Frost:
                    if (setOutputFrost())
                        OnProcessRequested();
                    break;
                case EPropertyType.Iris:
                    if (setOutputIris())
                        OnProcessRequested();
                    break;
                case EPropertyType.Prism:
                    if (setOutputPrism())
                        OnProcessRequested();
                    break;
                case EPropertyType.Prismindex:
                    if (setOutputPrismindex())
                        OnProcessRequested();
                    break;
                case EPropertyType.Prismrotation:
                    if (setOutputPrismrotation())
                        OnProcessRequested();
                    break;
                case EPropertyType.Matrix:
                    if (setOutputMatrix())
                        OnProcessRequested();
                    break;
                case EPropertyType.Radix:
                    if (setOutputRadix())
                        OnProcessRequested();
                    break;
            }
        }

        /// <summary>
        /// Linear search over the device's properties. When several properties share a type, only
        /// the first one found is published.
        /// </summary>
        private IGUIDeviceProperty getProperty(EPropertyType type)
        {
            if (device == null)
                return null;
            return device.GUIProperties.FirstOrDefault(p => p.PropertyType == type);
        }

        #endregion
    }
}
