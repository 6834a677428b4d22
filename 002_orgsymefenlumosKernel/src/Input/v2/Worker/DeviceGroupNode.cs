/*
 * Resolves a device group from the "DeviceGroup" input and publishes its name, ID, number, image,
 * device count, child IDs, group master and selection state on output ports. Lookup tries the
 * group number, then the ID, then a case-insensitive name. Assigning the DeviceGroup property
 * moves the PropertyChanged subscription to the new group and refreshes every output. The
 * setOutput helpers compare before writing, so the change handlers call OnProcessRequested only
 * when they report a change. DeviceManager events are attached when the node joins a graph and
 * detached on removal or disposal, and a true value on the SELECT input selects the group for the
 * node's session.
 */
using System;
using System.Linq;
using System.Text;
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
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class DeviceGroupNode : AbstractNode, IWrapperGraphNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(DeviceGroupNode));

        public static readonly string NAME = DummyT._("Device Group");

        /// <summary>
        /// Node type key passed to the base constructor.
        /// </summary>
        public static readonly string DEVICEGROUP_TYPE = "__DeviceGroup";

        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputImage;
        private IGraphNodeOutputPort outputDeviceCount;
        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputChildIDs;
        private IGraphNodeOutputPort outputNumber;
        private IGraphNodeOutputPort outputGroupMaster;
        private IGraphNodeOutputPort outputSelected;

        private IGraphNodeInputPort inputDeviceGroup;
        private IDeviceGroup deviceGroup;
        private IGraphNodeInputPort inputSelect;

        /// <summary>
        /// Acts only when the reference differs; the old group is unhooked before the new one is
        /// hooked, so the node listens to at most one group. outputID is written without a null
        /// check, so AddDefaultPorts must have run before a group is assigned. The hard casts rely
        /// on the group also implementing ILookupable and IGUIDeviceOrGroup.
        /// </summary>
        private IDeviceGroup DeviceGroup
        {
            get { return deviceGroup; }
            set
            {
                if (deviceGroup != value)
                {
                    if (deviceGroup != null)
                        ((ILookupable) deviceGroup).PropertyChanged -= DeviceGroup_PropertyChanged;
                    deviceGroup = value;
                    if (deviceGroup != null)
                        ((ILookupable) deviceGroup).PropertyChanged += DeviceGroup_PropertyChanged;
                    outputID.Value = ((IGUIDeviceOrGroup) deviceGroup)?.ID;
                    setOutputName();
                    setOutputNumber();
                    setOutputDeviceCount();
                    setOutputImage();
                    setOutputChildIDs();
                    setOutputGroupMaster();
                    setOutputSelected();
                }
            }
        }

        public string MemberInputName => inputDeviceGroup.Name;
        public string MemberInputValue => inputDeviceGroup.Value?.ToString();

        /// <summary>
        /// Returns false when the port is missing or already holds the value; the static Equals
        /// compares null safely, and a null group gives a null name.
        /// </summary>
        private bool setOutputName()
        {
            if (outputName == null) return false;
            if (Equals(outputName.Value, ((IGUIDeviceOrGroup) deviceGroup)?.Name))
                return false;
            outputName.Value = ((IGUIDeviceOrGroup) deviceGroup)?.Name;
            return true;
        }

        private bool setOutputNumber()
        {
            if (outputNumber == null) return false;
            if (Equals(outputNumber.Value, (deviceGroup as IDeviceOrGroup)?.Number))
                return false;
            outputNumber.Value = (deviceGroup as IDeviceOrGroup)?.Number;
            return true;
        }

        /// <summary>
        /// A null group or null Devices collection gives a null count, not 0.
        /// </summary>
        private bool setOutputDeviceCount()
        {
            if (outputDeviceCount == null) return false;
            if (Equals(outputDeviceCount.Value, deviceGroup?.Devices?.Count))
                return false;
            outputDeviceCount.Value = deviceGroup?.Devices?.Count;
            return true;
        }

        /// <summary>
        /// The image is a resource name string; a blank name produces a null output, otherwise the
        /// name is converted to a SerializableBitmap and loaded through the ResourceManager.
        /// </summary>
        private bool setOutputImage()
        {
            if (outputImage == null) return false;
            var image = (deviceGroup as IDeviceOrGroup)?.Image?.Image;
            if (Equals(outputImage.Value, image))
                return false;
            SerializableBitmap serializableBitmap = null;
            if (!string.IsNullOrWhiteSpace(image))
            {
                serializableBitmap = image;
                serializableBitmap.getFromResource(ResourceManager.getInstance());
            }
            outputImage.Value = serializableBitmap;
            return true;
        }

        /// <summary>
        /// Children with IDs "a", "b" and "c" give "a;b;c"; a group with no children gives an empty
        /// string, while no group gives null, so the two cases stay distinguishable.
        /// </summary>
        private bool setOutputChildIDs()
        {
            if (outputChildIDs == null) return false;
            if (deviceGroup != null)
            {
                var sb = new StringBuilder();
                var first = true;
                foreach (var c in deviceGroup.DevicesAndGroups.NullToEmpty().Select(d => d.ID))
                {
                    if (!first)
                        sb.Append(';');
                    sb.Append(c);
                    first = false;
                }

                var newID = sb.ToString();
                if (Equals(outputChildIDs.Value, newID))
                    return false;
                outputChildIDs.Value = sb.ToString();
            }
            else
            {
                if (outputChildIDs.Value == null)
                    return false;
                outputChildIDs.Value = null;
            }
            return true;
        }

        /// <summary>
        /// Hard cast: the group must implement IGUIDeviceGroup.
        /// </summary>
        private bool setOutputGroupMaster()
        {
            if (outputGroupMaster == null) return false;
            if (Equals(outputGroupMaster.Value, ((IGUIDeviceGroup) deviceGroup)?.GroupMaster))
                return false;
            outputGroupMaster.Value = ((IGUIDeviceGroup) deviceGroup)?.GroupMaster;
            return true;
        }

        /// <summary>
        /// True when the session's selected group is this group or lists it among its direct
        /// Groups. With no group the output becomes null, and with no session it is left unchanged;
        /// both paths still return true.
        /// </summary>
        private bool setOutputSelected()
        {
            if (outputSelected == null) return false;
            var session = SessionToUse;
            if (DeviceGroup == null)
                outputSelected.Value = null;
            else if (session != null)
            {
                var chosenDeviceGroup = DeviceManager.getInstance().getSelectedDeviceGroup(((IGUISession) session).Name);
                // Example: if group "G" is selected and this node wraps "G1", which is in
                // G.Groups, the fallback lookup finds G1 and the output becomes true.
                if (!string.Equals(chosenDeviceGroup?.ID, ((IGUIDeviceOrGroup) DeviceGroup)?.ID))
                    chosenDeviceGroup = chosenDeviceGroup?.Groups?.FirstOrDefault(g => g.ID.Equals(((IGUIDeviceOrGroup) deviceGroup)?.ID));
                var selected = chosenDeviceGroup != null;
                if (Equals(outputSelected.Value, selected))
                    return false;
                outputSelected.Value = selected;
            }
            return true;
        }

        /// <summary>
        /// Only a true value acts; false or null is ignored, so releasing the trigger never
        /// deselects.
        /// </summary>
        private void select()
        {
            if (DeviceGroup == null)
                return;

            switch (ConvertToBoolResult(inputSelect?.Value))
            {
                case true:
                    SelectedDeviceGroupNode.SelectDeviceGroup(((IGUIDeviceOrGroup) DeviceGroup).ID, SessionToUse);
                    break;
            }
        }

        /// <summary>
        /// Ports are not created here but in AddDefaultPorts.
        /// </summary>
        public DeviceGroupNode(GraphNodeID id)
            : base(id, DEVICEGROUP_TYPE, KnownCategories.DEVICES)
        {
            Name = NAME;
        }

        /// <summary>
        /// The group is resolved before the events are attached.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            setDeviceGroupInternal();
            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }

        /// <summary>
        /// Changes to devices outside the group are ignored. A handler firing after disposal
        /// detaches all the events instead.
        /// </summary>
        private void DeviceAddedOrRemoved(object sender, DeviceEventArgs e)
        {
            if (DeviceGroup == null)
                return;
            if (IsDisposed)
                AssignEvents(false);
            else
            {
                if (!DeviceGroup.Devices.Contains(e.Device))
                    return;
                OnProcessRequested();
            }
        }

        /// <summary>
        /// Insert retries resolution only while no group is resolved, which covers an input that
        /// names a group created later. Delete clears the group only when the IDs match. Other
        /// change types just request processing.
        /// </summary>
        private void DeviceGroupChanged(IMessage message)
        {
            if (IsDisposed)
                AssignEvents(false);
            else
            {
                // The hard cast assumes this event only delivers DeviceGroupChangedMessage.
                var deviceGroupChanged = (DeviceGroupChangedMessage)message;
                switch (deviceGroupChanged.Type)
                {
                    case AbstractChangedMessage.EChangeType.Insert:
                        if (DeviceGroup == null)
                        {
                            setDeviceGroupInternal();
                            OnProcessRequested();
                        }
                        break;
                    case AbstractChangedMessage.EChangeType.Delete:
                        if (string.Equals(((IGUIDeviceOrGroup) DeviceGroup)?.ID,
                            deviceGroupChanged.DeviceGroupID))
                        {
                            DeviceGroup = null;
                            OnProcessRequested();
                        }
                        break;
                    default:
                        OnProcessRequested();
                        break;
                }
            }
        }

        /// <summary>
        /// Processing is requested only when setOutputSelected reports true.
        /// </summary>
        private void SelectedDeviceGroupChanged(IMessage message)
        {
            if (DeviceGroup == null)
                return;
            if (IsDisposed)
                AssignEvents(false);
            else if (setOutputSelected())
                OnProcessRequested();
        }

        private void DeviceGroup_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case "Name":
                    if (setOutputName())
                        OnProcessRequested();
                    break;
                case "Number":
                    if (setOutputNumber())
                        OnProcessRequested();
                    break;
                case "Image":
                    if (setOutputImage())
                        OnProcessRequested();
                    break;
                case "GroupMaster":
                    if (setOutputGroupMaster())
                        OnProcessRequested();
                    break;
                // A change to the members can affect the count, the child IDs and the image. The
                // non-short-circuiting |= makes all three helpers run even after one returns true.
                case "DevicesAndGroups":
                    var addedRemoved = false;
                    addedRemoved |= setOutputDeviceCount();
                    addedRemoved |= setOutputChildIDs();
                    addedRemoved |= setOutputImage();
                    if (addedRemoved)
                        OnProcessRequested();
                    break;
            }
        }

        /// <summary>
        /// On load the group is re-resolved from the saved input value; newly created nodes resolve
        /// it through the input change handler.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);
            if (load)
                setDeviceGroupInternal();
        }

        /// <summary>
        /// Each port is looked up by its name first and created only if absent, so ports restored
        /// from a saved project are reused. Changing a name string would stop existing ports from
        /// being found and add new ones.
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputDeviceGroup = Inputs.SingleOrDefault(c => c.Name == "DeviceGroup")
                               ?? AddInputPort(null, "DeviceGroup");
            inputDeviceGroup.ShortName = NAME;
            inputDeviceGroup.DefaultParameterType = typeof(NameNumberIDValue);
            // Ensures a non-null value; an empty string resolves to no group.
            inputDeviceGroup.Value = inputDeviceGroup.Value ?? string.Empty;
            // Any change of the input re-runs the group lookup.
            inputDeviceGroup.InputValueChanged +=
                delegate(GraphNodePortID o, object value) { setDeviceGroupInternal(); };

            // SELECT takes a bool and triggers select() on each change.
            inputSelect = Inputs.SingleOrDefault(c => c.Name == "SELECT")
                          ?? AddInputPort(null, "SELECT");
            inputSelect.ShortName = DummyT._("SELECT");
            inputSelect.DefaultParameterType = typeof(bool);
            inputSelect.ShowAsParameter = false;
            inputSelect.InputValueChanged += delegate(GraphNodePortID o, object value) { select(); };

            outputName = Outputs.SingleOrDefault(c => c.Name == "Name")
                         ?? AddOutputPort(null, "Name");
            outputName.ShortName = DummyT._("Name");

            outputID = Outputs.SingleOrDefault(c => c.Name == "ID")
                       ?? AddOutputPort(null, "ID");
            outputID.ShortName = DummyT._("ID");

            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number")
                           ?? AddOutputPort(null, "Number");
            outputNumber.ShortName = DummyT._("Number");

            outputImage = Outputs.SingleOrDefault(c => c.Name == "Image")
                          ?? AddOutputPort(null, "Image");
            outputImage.ShortName = DummyT._("Image");

            outputDeviceCount = Outputs.SingleOrDefault(c => c.Name == "DeviceCount")
                                ?? AddOutputPort(null, "DeviceCount");
            outputDeviceCount.ShortName = DummyT._("Device Count");

            outputChildIDs = Outputs.SingleOrDefault(c => c.Name == "Child IDs")
                             ?? AddOutputPort(null, "Child IDs");
            outputChildIDs.ShortName = DummyT._("Child IDs");

            outputGroupMaster = Outputs.SingleOrDefault(c => c.Name == "GroupMaster")
                                ?? AddOutputPort(null, "GroupMaster");
            outputGroupMaster.ShortName = DummyT._("Group Master");

            outputSelected = Outputs.SingleOrDefault(c => c.Name == "Selected")
                             ?? AddOutputPort(null, "Selected");
            outputSelected.ShortName = DummyT._("Selected");
        }

        /// <summary>
        /// Example: for input "5" the lookup first tries group number 5, then a group whose ID is
        /// "5", then a group named "5" ignoring case. If none matches the group becomes null, and
        /// blank input also clears it.
        /// </summary>
        private void setDeviceGroupInternal()
        {
            var value = inputDeviceGroup?.Value?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                var asInt = value.TryConvertToUInt32();
                IDeviceGroup result;
                if (asInt != null)
                {
                    //ConvertToNumber
                    var fromGroupNumber = DeviceManager.getInstance().GetDeviceGroupByGroupNumber((uint) asInt);
                    if (fromGroupNumber != null)
                    {
                        DeviceGroup = fromGroupNumber;
                        return;
                    }
                }
                //try ID
                result = DeviceManager.getInstance().GetDeviceGroupByID(value);
                if (result != null)
                {
                    DeviceGroup = result;
                    return;
                }
                //try Name
                result =
                    DeviceManager.getInstance()
                        .DeviceGroups.FirstOrDefault(c => LumosTools.EqualsIgnoreCase(value, c.Name));
                DeviceGroup = result;
            }
            else
                DeviceGroup = null;
        }

        /// <summary>
        /// Clearing the group unhooks its PropertyChanged handler and resets the outputs through
        /// the setter.
        /// </summary>
        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
            DeviceGroup = null;
        }

        /// <summary>
        /// Unsubscribing first lets one method both register and unregister, and keeps repeated
        /// registration from stacking handlers.
        /// </summary>
        private void AssignEvents(bool register)
        {
            var dm = DeviceManager.getInstance();
            dm.SelectedDeviceGroupChanged -= SelectedDeviceGroupChanged;
            dm.DeviceGroupChanged -= DeviceGroupChanged;
            dm.DeviceAdded -= DeviceAddedOrRemoved;
            dm.DeviceRemoved -= DeviceAddedOrRemoved;
            if (register)
            {
                dm.SelectedDeviceGroupChanged += SelectedDeviceGroupChanged;
                dm.DeviceGroupChanged += DeviceGroupChanged;
                dm.DeviceAdded += DeviceAddedOrRemoved;
                dm.DeviceRemoved += DeviceAddedOrRemoved;
            }
        }
    }
}
