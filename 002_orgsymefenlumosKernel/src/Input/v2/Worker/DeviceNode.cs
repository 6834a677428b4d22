/*
 * Resolves a device from the "Device" input (by device number, then ID, then case-insensitive
 * name) and publishes that device's properties on output ports. Assigning the Device property
 * moves the PropertyChanged subscription to the new device and refreshes every output. Later
 * property changes refresh only the matching output, and processing is requested only when its
 * value actually changed. Device-manager events for added and removed devices and for
 * selected-group changes are subscribed while the node is in a graph. A true SELECT input selects
 * the bound device for the node's session.
 */
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class DeviceNode : AbstractNode, IWrapperGraphNode
    {
        /// <summary>
        /// Default display name, assigned in the constructor.
        /// </summary>
        public static readonly string NAME = DummyT._("Device");
        /// <summary>
        /// Type key passed to the base constructor.
        /// </summary>
        public static readonly string DEVICE_TYPE = "__Device";

        /// <summary>
        /// Assigned in AddDefaultPorts; until then each setOutput method returns false for its null
        /// port.
        /// </summary>
        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputImage;
        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputNumber;


        private IGraphNodeOutputPort outputEnabled;
        private IGraphNodeOutputPort outputParked;
        private IGraphNodeOutputPort outputVendor;
        private IGraphNodeOutputPort outputModel;
        private IGraphNodeOutputPort outputMode;
        private IGraphNodeOutputPort outputAuthor;
        private IGraphNodeOutputPort outputSelected;

        /// <summary>
        /// "Device" holds a number, ID or name string; "SELECT" is read as a boolean trigger.
        /// </summary>
        private IGraphNodeInputPort inputDevice;
        private IGraphNodeInputPort inputSelect;

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(DeviceNode));
        public string MemberInputName { get { return inputDevice.Name; } }
        /// <summary>
        /// Null when the Device input holds null; otherwise its string form.
        /// </summary>
        public string MemberInputValue { get { return inputDevice.Value?.ToString(); } }

        private IDevice _device;
        /// <summary>
        /// Ports must exist before a non-equal value is assigned, because the setter writes
        /// outputID without a null check.
        /// </summary>
        private IDevice Device
        {
            get { return _device; }
            set
            {
                // Assigning the already bound device does nothing, so its outputs are not
                // refreshed again.
                if (_device != value)
                {
                    // Detach from the old device first, so it no longer raises property changes
                    // into this node.
                    if (_device != null) ((ILookupable)_device).PropertyChanged -= Device_PropertyChanged;
                    _device = value;
                    if (_device != null) ((ILookupable)_device).PropertyChanged += Device_PropertyChanged;
                    // The ID is written directly, with no changed-value check.
                    outputID.Value = ((IGUIDeviceOrGroup)_device)?.ID;
                    // The return values are ignored here; callers that swap the device call
                    // OnProcessRequested themselves.
                    setOutputName();
                    setOutputNumber();
                    setOutputImage();
                    setOutputEnabled();
                    setOutputParked();
                    setOutputVendor();
                    setOutputModel();
                    setOutputMode();
                    setOutputAuthor();
                    setOutputSelected();
                }
            }
        }

        /// <summary>
        /// Each setOutput method returns true only when its port exists and the value differs. For
        /// example, "Spot 1" replacing "Spot 1" returns false and triggers no processing.
        /// </summary>
        private bool setOutputName()
        {

            if (outputName == null) return false;
            if (object.Equals(outputName.Value, ((IGUIDeviceOrGroup)Device)?.Name)) return false;

            outputName.Value = ((IGUIDeviceOrGroup)Device)?.Name;
            return true;
        }

        private bool setOutputNumber()
        {
            if (outputNumber == null) return false;
            // The number is boxed, so object.Equals compares it by value.
            if (object.Equals(outputNumber.Value, ((IDeviceOrGroup)Device)?.Number)) return false;

            outputNumber.Value = ((IDeviceOrGroup)Device)?.Number;
            return true;
        }

        /// <summary>
        /// The device stores its image as a string, which is cast to SerializableBitmap and loaded
        /// from the resource manager.
        /// </summary>
        private bool setOutputImage()
        {
            if (outputImage == null) return false;
            if (object.Equals(outputImage.Value, ((IDeviceOrGroup)Device)?.Image?.Image)) return false;

            var serializedImage = ((IDeviceOrGroup)Device)?.Image?.Image;
            SerializableBitmap image = null;
            // A missing, empty or whitespace-only image string publishes null.
            if (!String.IsNullOrWhiteSpace(serializedImage))
            {
                image = (SerializableBitmap)serializedImage;
                image.getFromResource(Resource.ResourceManager.getInstance());
            }
            outputImage.Value = image;
            return true;
        }

        private bool setOutputEnabled()
        {
            if (outputEnabled == null) return false;
            if (object.Equals(outputEnabled.Value, Device?.Enabled)) return false;

            outputEnabled.Value = Device?.Enabled;
            return true;
        }

        private bool setOutputParked()
        {
            if (outputParked == null) return false;
            if (object.Equals(outputParked.Value, Device?.Parked)) return false;

            outputParked.Value = Device?.Parked;
            return true;
        }

        private bool setOutputVendor()
        {
            if (outputVendor == null) return false;
            if (object.Equals(outputVendor.Value, Device?.Vendor)) return false;

            outputVendor.Value = Device?.Vendor;
            return true;
        }

        private bool setOutputModel()
        {
            if (outputModel == null) return false;
            if (object.Equals(outputModel.Value, Device?.Model)) return false;

            outputModel.Value = Device?.Model;
            return true;
        }

        private bool setOutputMode()
        {
            if (outputMode == null) return false;
            if (object.Equals(outputMode.Value, ((IGUIDevice)Device)?.Mode)) return false;

            outputMode.Value = ((IGUIDevice)Device)?.Mode;
            return true;
        }

        private bool setOutputAuthor()
        {
            if (outputAuthor == null) return false;
            if (object.Equals(outputAuthor.Value, Device?.Author)) return false;

            outputAuthor.Value = Device?.Author;
            return true;
        }

        /// <summary>
        /// With no device the output is cleared and true is returned. With a device but no session
        /// the output is left unchanged and true is still returned.
        /// </summary>
        private bool setOutputSelected()
        {
            if (outputSelected == null) return false;

            var session = SessionToUse;
            if (Device == null)
                outputSelected.Value = null;
            else if (session != null)
            {
                // The selected group is looked up by the session's name.
                var selectedDeviceGroup = (IGUIDeviceGroup)DeviceManager.getInstance().getSelectedDeviceGroup(((IGUISession)session).Name);
                // Membership is tested by ID against the group's devices without subgroups, so a
                // device reached only through a subgroup counts as not selected.
                var selectedDevice = selectedDeviceGroup?.GUIDevicesWithoutSubgroups?.FirstOrDefault(d => ((IGUIDeviceOrGroup)d).ID.Equals(((IGUIDeviceOrGroup)Device)?.ID));
                bool selected = selectedDevice != null;
                if (object.Equals(outputSelected.Value, selected)) return false;
                outputSelected.Value = selected;
            }
            return true;
        }

        /// <summary>
        /// Only a value that converts to true acts. False or unconvertible input does nothing and
        /// never deselects.
        /// </summary>
        private void select()
        {
            if (Device == null) return;

            if (ConvertToBoolResult(inputSelect?.Value) == true)
                SelectedDeviceGroupNode.SelectDevice(((IGUIDeviceOrGroup)Device).ID, SessionToUse);
        }

        public DeviceNode(GraphNodeID id) : base(id, DEVICE_TYPE, KnownCategories.DEVICES)
        {
            Name = NAME;
        }

        /// <summary>
        /// The device is resolved before events are registered, so a DeviceAdded raised in between
        /// finds Device already set.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            setDeviceInternal();
            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }

        /// <summary>
        /// A disposed node unsubscribes itself on the first event it still receives. Resolution is
        /// retried only while no device is bound, so an existing binding is never replaced by a
        /// newly added match.
        /// </summary>
        private void DeviceAdded(object sender, DeviceEventArgs e)
        {
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }
            if (Device == null)
            {
                setDeviceInternal();
                OnProcessRequested();
            }
        }

        /// <summary>
        /// Device is cleared only when the removed device equals the bound one; removal of any
        /// other device is ignored.
        /// </summary>
        private void DeviceRemoved(object sender, DeviceEventArgs e)
        {
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }
            if (Device == null) return;
            if (object.Equals(Device, e.Device))
            {
                Device = null;
                OnProcessRequested();
            }
        }

        private void SelectedDeviceGroupChanged(IMessage message)
        {
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }
            // Without a bound device the Selected output has nothing to recompute.
            if (Device == null) return;
            if (setOutputSelected()) OnProcessRequested();
        }

        /// <summary>
        /// Property names are matched as literal strings. ID and selection are not refreshed here,
        /// and any other name is ignored.
        /// </summary>
        private void Device_PropertyChanged(object sender, Naming.PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case "Name":
                    if (setOutputName()) OnProcessRequested();
                    break;
                case "Model":
                    if (setOutputModel()) OnProcessRequested();
                    break;
                case "Vendor":
                    if (setOutputVendor()) OnProcessRequested();
                    break;
                case "Author":
                    if (setOutputAuthor()) OnProcessRequested();
                    break;
                case "Mode":
                    if (setOutputMode()) OnProcessRequested();
                    break;
                case "Image":
                    if (setOutputImage()) OnProcessRequested();
                    break;
                case "Enabled":
                    if (setOutputEnabled()) OnProcessRequested();
                    break;
                case "Parked":
                    if (setOutputParked()) OnProcessRequested();
                    break;
                case "Number":
                    if (setOutputNumber()) OnProcessRequested();
                    break;
            }
        }

        /// <summary>
        /// After a load the restored Device input value is resolved again. On create, resolution is
        /// left to the port handlers and OnAddedToGraph.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);
            if (load) setDeviceInternal();
        }

        /// <summary>
        /// Ports restored from a saved node are reused by name, and missing ones are added.
        /// SingleOrDefault throws if two ports share a name.
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputDevice = Inputs.SingleOrDefault(c => c.Name == "Device") ?? AddInputPort(null, "Device");
            inputDevice.ShortName = DummyT._("Device");
            inputDevice.DefaultParameterType = typeof(NameNumberIDValue);
            // A null input becomes an empty string, which setDeviceInternal resolves to no device.
            inputDevice.Value = inputDevice.Value ?? String.Empty;
            // Any change to the Device input re-resolves the bound device.
            inputDevice.InputValueChanged += (GraphNodePortID o, object value) => { setDeviceInternal(); };

            inputSelect = Inputs.SingleOrDefault(c => c.Name == "SELECT") ?? AddInputPort(null, "SELECT");
            inputSelect.ShortName = DummyT._("SELECT");
            inputSelect.DefaultParameterType = typeof(bool);
            inputSelect.ShowAsParameter = false;
            // A SELECT change only triggers selection and does not alter outputs.
            inputSelect.InputValueChanged += (GraphNodePortID o, object value) => { select(); };

            outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ?? AddOutputPort(null, "Name");
            outputName.ShortName = DummyT._("Name");

            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ?? AddOutputPort(null, "ID");
            outputID.ShortName = DummyT._("ID");
            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number") ?? AddOutputPort(null, "Number");
            outputNumber.ShortName = DummyT._("Number");
            outputImage = Outputs.SingleOrDefault(c => c.Name == "Image") ?? AddOutputPort(null, "Image");
            outputImage.ShortName = DummyT._("Image");

            outputEnabled = Outputs.SingleOrDefault(c => c.Name == "Enabled") ?? AddOutputPort(null, "Enabled");
            outputEnabled.ShortName = DummyT._("Enabled");
            outputParked = Outputs.SingleOrDefault(c => c.Name == "Parked") ?? AddOutputPort(null, "Parked");
            outputParked.ShortName = DummyT._("Parked");
            outputVendor = Outputs.SingleOrDefault(c => c.Name == "Vendor") ?? AddOutputPort(null, "Vendor");
            outputVendor.ShortName = DummyT._("Vendor");
            outputModel = Outputs.SingleOrDefault(c => c.Name == "Model") ?? AddOutputPort(null, "Model");
            outputModel.ShortName = DummyT._("Model");
            outputMode = Outputs.SingleOrDefault(c => c.Name == "Mode") ?? AddOutputPort(null, "Mode");
            outputMode.ShortName = DummyT._("Mode");
            outputAuthor = Outputs.SingleOrDefault(c => c.Name == "Author") ?? AddOutputPort(null, "Author");
            outputAuthor.ShortName = DummyT._("Author");
            outputSelected = Outputs.SingleOrDefault(c => c.Name == "Selected") ?? AddOutputPort(null, "Selected");
            outputSelected.ShortName = DummyT._("Selected");
        }

        /// <summary>
        /// For example, "12" first looks up device number 12. If no device has that number, it
        /// tries ID "12", then a device named "12". A non-numeric value such as "spot" skips the
        /// number step.
        /// </summary>
        private void setDeviceInternal()
        {
            var id = inputDevice?.Value;
            // A blank or whitespace value clears Device in the final else.
            var val = id?.ToString() ?? String.Empty;
            if (!String.IsNullOrWhiteSpace(val))
            {
                var nr = val.TryConvertToUInt32();
                if (nr != null)
                {
                    var deviceByNumber = DeviceManager.getInstance().GetDeviceByDeviceNumber(nr.Value);
                    if (deviceByNumber != null)
                    {
                        Device = deviceByNumber;
                        return;
                    }
                }
                var device = DeviceManager.getInstance().GetDeviceByID(val);
                if (device != null)
                    Device = device;
                else
                {
                    // The first device whose name matches ignoring case wins. When none matches,
                    // Device becomes null.
                    device = DeviceManager.getInstance().Devices.FirstOrDefault(c => val.EqualsIgnoreCase(((IGUIDeviceOrGroup)c).Name, true));
                    Device = device;
                }
            }
            else Device = null;
        }

        #region Unregister message receiver

        /// <summary>
        /// Clearing Device also detaches PropertyChanged from the device and resets the outputs.
        /// </summary>
        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
            Device = null;
        }

        /// <summary>
        /// Handlers are always removed first, so calling this with true repeatedly never adds
        /// duplicate subscriptions. Calling it with false only removes them.
        /// </summary>
        private void AssignEvents(bool register)
        {
            var dm = DeviceManager.getInstance();
            dm.SelectedDeviceGroupChanged -= SelectedDeviceGroupChanged;
            dm.DeviceAdded -= DeviceAdded;
            dm.DeviceRemoved -= DeviceRemoved;
            if (register)
            {
                dm.SelectedDeviceGroupChanged += SelectedDeviceGroupChanged;
                dm.DeviceAdded += DeviceAdded;
                dm.DeviceRemoved += DeviceRemoved;
            }
        }

        #endregion
    }
}
