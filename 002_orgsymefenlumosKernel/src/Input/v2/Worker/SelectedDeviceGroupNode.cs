/*
 * Exposes the selected device group of one GUI session as graph outputs (name, ID, number, image,
 * device count, child IDs, group master), and lets three inputs change that selection. Once the
 * node is in a graph it listens to DeviceManager.SelectedDeviceGroupChanged. A message for the
 * node's own session re-reads the selection into DeviceGroup, which moves the PropertyChanged
 * subscription and recomputes every output. Later property changes on the group recompute only the
 * outputs they affect, and processing is requested only when a setter reports a change. The inputs
 * call the static Select/Clear methods, which call createSelectedDeviceGroup; the resulting change
 * comes back to the node through the same event.
 */
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using I18n = LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class SelectedDeviceGroupNode : AbstractNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(DeviceGroupNode));
        public static readonly string NAME = DummyT._("Selected Device Group");
        /// <summary>
        /// Type key handed to the base constructor together with the devices category.
        /// </summary>
        public static readonly string SELECTEDDEVICEGROUP_TYPE = "__SelectedDeviceGroup";

        /// <summary>
        /// Output ports are assigned in AddDefaultPorts and stay null until then, so every
        /// setOutput method checks its port first.
        /// </summary>
        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputImage;
        private IGraphNodeOutputPort outputDeviceCount;
        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputChildIDs;
        private IGraphNodeOutputPort outputNumber;
        private IGraphNodeOutputPort outputGroupMaster;

        /// <summary>
        /// Input ports whose InputValueChanged handlers forward to the static selection methods.
        /// </summary>
        private IGraphNodeInputPort inputSelectDevice;
        private IGraphNodeInputPort inputSelectDeviceGroup;
        private IGraphNodeInputPort inputSelectionClear;

        /// <summary>
        /// Numbers of the last device and group chosen through the inputs. They are passed to
        /// SelectDevice/SelectDeviceGroup so that a true input steps to the next higher number.
        /// Only the input lambdas update them, after a successful selection has been read back.
        /// </summary>
        private uint? lastSelectedDeviceNumber;
        private uint? lastSelectedGroupNumber;

        /// <summary>
        /// Backing field; write through DeviceGroup so the PropertyChanged subscription stays
        /// paired with the held group.
        /// </summary>
        private IDeviceGroup deviceGroup;
        private IDeviceGroup DeviceGroup
        {
            get
            {
                return deviceGroup;
            }
            set
            {
                // The old group is unsubscribed before replacement, so after a switch it no longer
                // drives this node's outputs.
                if (deviceGroup != null) deviceGroup.PropertyChanged -= DeviceGroup_PropertyChanged;
                deviceGroup = value;
                if (deviceGroup != null) deviceGroup.PropertyChanged += DeviceGroup_PropertyChanged;

                // All outputs are recomputed and their change flags are ignored; callers request
                // processing themselves.
                setOutputID();
                setOutputName();
                setOutputNumber();
                setOutputDeviceCount();
                setOutputImage();
                setOutputChildIDs();
                setOutputGroupMaster();
            }
        }

        /// <summary>
        /// True when there is no group, or when the group is temporary and holds no devices. A
        /// non-temporary group with zero devices is not empty and still yields its name, number and
        /// so on.
        /// </summary>
        private bool isEmpty
        {
            get
            {
                return deviceGroup == null || ((((IGUIDeviceGroup)deviceGroup)?.Temporary ?? false) && deviceGroup?.Devices?.Empty() == true);
            }
        }

        /// <summary>
        /// Three cases: empty gives null; exactly one device gives that device's ID; otherwise a
        /// temporary selection gives null and a named group gives its own ID. For example, a
        /// temporary selection of two devices outputs null. Unlike the other setters, this one
        /// assigns without comparing and reports nothing.
        /// </summary>
        private void setOutputID()
        {
            if (outputID != null)
            {
                if (isEmpty) outputID.Value = null;
                else if (deviceGroup?.Devices?.Count == 1)
                    outputID.Value = deviceGroup?.Devices?.Single().ID;
                else outputID.Value = (((IGUIDeviceGroup)deviceGroup)?.Temporary ?? false) ? null : (((IGUIDeviceOrGroup)deviceGroup)?.ID);
            }
        }

        /// <summary>
        /// Returns true only when the port value actually changed, which lets callers skip
        /// OnProcessRequested when nothing moved. A single-device selection shows the device's
        /// name, otherwise the group's name.
        /// </summary>
        private bool setOutputName()
        {
            if (outputName == null) return false;

            if (isEmpty)
            {
                if (outputName.Value == null) return false;
                outputName.Value = null;
                return true;
            }

            string newValue;
            if (deviceGroup?.Devices?.Count == 1)
                newValue = deviceGroup?.Devices?.Single().Name;
            else newValue = (((IGUIDeviceOrGroup)deviceGroup)?.Name);

            if (Object.Equals(outputName.Value, newValue))
                return false;

            outputName.Value = newValue;
            return true;
        }

        /// <summary>
        /// Same pattern as setOutputName: a single device's number, otherwise the group's number,
        /// and null when empty.
        /// </summary>
        private bool setOutputNumber()
        {
            if (outputNumber == null) return false;

            if (isEmpty)
            {
                if (outputNumber.Value == null) return false;
                outputNumber.Value = null;
                return true;
            }

            uint? newValue;
            if (deviceGroup?.Devices?.Count == 1)
                newValue = deviceGroup?.Devices?.Single().Number;
            else newValue = (((IDeviceOrGroup)deviceGroup)?.Number);

            if (Object.Equals(outputNumber.Value, newValue))
                return false;

            outputNumber.Value = newValue;
            return true;
        }

        /// <summary>
        /// A temporary selection counts its direct members, so a nested group counts once; a named
        /// group always counts as 1. For example, a temporary selection of devices 3 and 5 outputs
        /// 2.
        /// </summary>
        private bool setOutputDeviceCount()
        {
            if (outputDeviceCount == null) return false;

            if (isEmpty)
            {
                if (outputDeviceCount.Value == null) return false;
                outputDeviceCount.Value = null;
                return true;
            }

            int? newValue;
            if (((IGUIDeviceGroup)deviceGroup)?.Temporary ?? false)
                newValue = deviceGroup?.DevicesAndGroups?.Count;
            else newValue = 1;

            if (Object.Equals(outputDeviceCount.Value, newValue))
                return false;

            outputDeviceCount.Value = newValue;
            return true;
        }

        /// <summary>
        /// The group's image identifier is turned into a SerializableBitmap and loaded from the
        /// ResourceManager singleton; a null or blank identifier produces a null image without any
        /// load.
        /// </summary>
        private bool setOutputImage()
        {
            if (outputImage == null) return false;

            if (isEmpty)
            {
                if (outputImage.Value == null) return false;
                outputImage.Value = null;
                return true;
            }

            if (Object.Equals(outputImage.Value, ((IDeviceOrGroup)deviceGroup)?.Image?.Image)) return false;

            string idImage = ((IDeviceOrGroup)deviceGroup)?.Image?.Image;
            SerializableBitmap image = null;
            if (!string.IsNullOrWhiteSpace(idImage))
            {
                image = (SerializableBitmap)idImage;
                image.getFromResource(ResourceManager.getInstance());
            }

            outputImage.Value = image;
            return true;
        }

        /// <summary>
        /// Only temporary selections list children. For a named group the output is null, and the
        /// method returns false if it was already null.
        /// </summary>
        private bool setOutputChildIDs()
        {
            if (outputChildIDs == null) return false;

            if (isEmpty)
            {
                if (outputChildIDs.Value == null) return false;
                outputChildIDs.Value = null;
                return true;
            }

            if (((IGUIDeviceGroup)deviceGroup)?.Temporary ?? false)
            {
                StringBuilder sb = new StringBuilder();
                bool first = true;
                // Child IDs are the direct members' IDs joined with ';', for example "a;b".
                foreach (string s in deviceGroup.DevicesAndGroups.NullToEmpty().Select(d => d.ID))
                {
                    if (!first) sb.Append(';');
                    sb.Append(s);
                    first = false;
                }

                if (Object.Equals(outputChildIDs.Value, sb.ToString())) return false;

                outputChildIDs.Value = sb.ToString();
            }
            else
            {
                if (outputChildIDs.Value == null) return false;
                outputChildIDs.Value = null;
            }
            return true;
        }

        /// <summary>
        /// Passes the group's GroupMaster straight through, reporting whether it differed from the
        /// port's value.
        /// </summary>
        private bool setOutputGroupMaster()
        {
            if (outputGroupMaster == null) return false;

            if (isEmpty)
            {
                if (outputGroupMaster.Value == null) return false;
                outputGroupMaster.Value = null;
                return true;
            }

            if (Object.Equals(outputGroupMaster.Value, ((IGUIDeviceGroup)deviceGroup)?.GroupMaster)) return false;

            outputGroupMaster.Value = ((IGUIDeviceGroup)deviceGroup)?.GroupMaster;
            return true;
        }

        protected override bool AddInputParameters => false;

        /// <summary>
        /// Only the name is set here; ports are created in AddDefaultPorts, and the manager
        /// subscription waits until OnAddedToGraph.
        /// </summary>
        public SelectedDeviceGroupNode(GraphNodeID id) : base(id, SELECTEDDEVICEGROUP_TYPE,
            KnownCategories.DEVICES)
        {
            Name = NAME;
        }

        /// <summary>
        /// The subscription starts only once the node is in a graph. The current selection is not
        /// read here: DeviceGroup stays unset until the first change message arrives.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            AssignEvents(true);
        }

        /// <summary>
        /// Detaches from the manager so a node outside a graph stops following selection changes.
        /// </summary>
        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }

        /// <summary>
        /// Runs for every session's selection change. A disposed node that still receives the event
        /// unsubscribes and stops.
        /// </summary>
        private void SelectedDeviceGroupChanged(IMessage message)
        {
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }

            SelectedDeviceGroupChangeMessage msg = (SelectedDeviceGroupChangeMessage)message;
            // Messages for other sessions are ignored; String.Equals also treats two null names as
            // equal. The selection is re-read from DeviceManager rather than taken from the
            // message, and processing is requested unconditionally.
            if (String.Equals(msg.SessionName, ((IGUISession)this.SessionToUse)?.Name))
            {
                this.DeviceGroup = DeviceManager.getInstance()
                    .getSelectedDeviceGroup(((IGUISession)SessionToUse)?.Name);
                OnProcessRequested();
            }
        }

        /// <summary>
        /// Maps a group property name to the outputs that depend on it; any other property name is
        /// ignored. nameof(Name) yields the string "Name".
        /// </summary>
        private void DeviceGroup_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(Name):
                    if (setOutputName()) OnProcessRequested();
                    break;
                case "Number":
                    if (setOutputNumber()) OnProcessRequested();
                    break;
                case "Image":
                    if (setOutputImage()) OnProcessRequested();
                    break;
                case "GroupMaster":
                    if (setOutputGroupMaster()) OnProcessRequested();
                    break;
                // Membership changes recompute count, child IDs and image; |= is used instead of
                // || so that all three setters run even after the first reports a change.
                case "DevicesAndGroups":
                    var b = false;
                    b |= setOutputDeviceCount();
                    b |= setOutputChildIDs();
                    b |= setOutputImage();
                    if (b) OnProcessRequested();
                    break;
            }
        }

        /// <summary>
        /// Each port is reused by name when it already exists and is created otherwise, so a port
        /// list loaded with the node is not duplicated. The port names are the match keys;
        /// SingleOrDefault throws if two ports share a name.
        /// </summary>
        public override void AddDefaultPorts()
        {
            this.inputSelectDevice = this.Inputs.SingleOrDefault(c => c.Name == "Select Device") ?? this.AddInputPort(null, "Select Device");
            inputSelectDevice.ShortName = I18n.DummyT._("S. Device");
            inputSelectDevice.InputValueChanged += (o, e) =>
            {
                // After a successful selection, the number is remembered only when the new
                // selection holds exactly one device.
                if (SelectDevice(e, this.SessionToUse, lastSelectedDeviceNumber))
                {
                    IDeviceGroup selected = DeviceManager.getInstance().getSelectedDeviceGroup(this.SessionToUse?.Name);
                    if (selected?.Devices?.Count == 1) lastSelectedDeviceNumber = selected.Devices.Single().Number;
                }
            };
            
            this.inputSelectDeviceGroup = this.Inputs.SingleOrDefault(c => c.Name == "Select DeviceGroup") ?? this.AddInputPort(null, "Select DeviceGroup");
            inputSelectDeviceGroup.ShortName = I18n.DummyT._("S. Device Group");
            inputSelectDeviceGroup.InputValueChanged += (o, e) =>
            {
                // Only a non-temporary group's number is remembered, because an ad-hoc selection
                // has no group number of its own to step from.
                if (SelectDeviceGroup(e, this.SessionToUse, lastSelectedGroupNumber))
                {
                    IDeviceGroup selected = DeviceManager.getInstance().getSelectedDeviceGroup(this.SessionToUse?.Name);
                    if (selected != null && !(((IGUIDeviceGroup)selected)?.Temporary ?? false))
                        lastSelectedGroupNumber = ((IDeviceOrGroup)selected).Number;
                }
            };

            this.inputSelectionClear = this.Inputs.SingleOrDefault(c => c.Name == "Clear") ?? this.AddInputPort(null, "Clear");
            inputSelectionClear.ShortName = I18n.DummyT._("S. Clear");
            // The Clear result is ignored; the outputs update through the change event instead.
            inputSelectionClear.InputValueChanged += (o, e) =>
            {
                SelectionClear(e, this.SessionToUse);
            };


            this.outputName = this.Outputs.SingleOrDefault(c => c.Name == "Name") ?? this.AddOutputPort(null, "Name");
            outputName.ShortName = I18n.DummyT._("Name");
            this.outputID = this.Outputs.SingleOrDefault(c => c.Name == "ID") ?? this.AddOutputPort(null, "ID");
            outputID.ShortName = I18n.DummyT._("ID");
            this.outputNumber = this.Outputs.SingleOrDefault(c => c.Name == "Number") ?? this.AddOutputPort(null, "Number");
            outputNumber.ShortName = I18n.DummyT._("Number");
            this.outputImage = this.Outputs.SingleOrDefault(c => c.Name == "Image") ?? this.AddOutputPort(null, "Image");
            outputImage.ShortName = I18n.DummyT._("Image");
            this.outputDeviceCount = this.Outputs.SingleOrDefault(c => c.Name == "DeviceCount") ?? this.AddOutputPort(null, "DeviceCount");
            outputDeviceCount.ShortName = I18n.DummyT._("Device Count");
            this.outputChildIDs = this.Outputs.SingleOrDefault(c => c.Name == "Child IDs") ?? this.AddOutputPort(null, "Child IDs");
            outputChildIDs.ShortName = I18n.DummyT._("Child IDs");
            this.outputGroupMaster = this.Outputs.SingleOrDefault(c => c.Name == "GroupMaster") ?? this.AddOutputPort(null, "GroupMaster");
            outputGroupMaster.ShortName = I18n.DummyT._("Group Master");

        }

        /// <summary>
        /// Tries three stages in order and returns at the first one that selects something. First,
        /// a value that converts to true steps through devices by number. Second, a string selects
        /// device tokens, optionally adding to or removing from the current selection. Third, the
        /// whole value is converted to a number and matched. Returns false when no stage selected
        /// anything.
        /// </summary>
        public static bool SelectDevice(object newValue, ISession sessionToUse, uint? _lastSelectedId = null)
        {
            var boolResult = ConvertToBoolResult(newValue);
            if (boolResult == true)
            {
                List<IDevice> availableDevices = DeviceManager.getInstance().Devices.OrderBy(c => c.Number).ToList();
                if (availableDevices.Empty()) return false;
                // Wrap-around: with devices 1, 2 and 5 and a last number of 5, the last number is
                // reset and device 1 is chosen. With a last number of 2, device 5 is chosen; with
                // none, device 1. With only one device whose number is at or below the last
                // number, nothing matches and the code falls through to the later stages.
                if (availableDevices.Count > 1 && availableDevices[availableDevices.Count - 1].Number <= (_lastSelectedId ?? 0)) _lastSelectedId = null;
                IDevice d = availableDevices.FirstOrDefault(c =>
                {
                    return (c.Number > (_lastSelectedId ?? 0)) || !_lastSelectedId.HasValue;
                });

                if (d != null && sessionToUse != null)
                {
                    _lastSelectedId = d.Number;
                    DeviceManager.getInstance().createSelectedDeviceGroup(new[] { d.ID }, sessionToUse.Name);
                    return true;
                }
            }

            // String stage: an optional leading '+' or '-' is stripped, and the rest is split on
            // ';' or ','. Each trimmed token is resolved first as a device number, then as a
            // device ID, then as a case-insensitive device name.
            string s = newValue == null ? string.Empty : newValue.ToString();
            if (!string.IsNullOrWhiteSpace(s))
            {
                var plus = s.StartsWith("+");
                var minus = s.StartsWith("-");
                if (plus || minus) s = s.Remove(0, 1);

                if (sessionToUse != null)
                {
                    var idsToSelect = new List<string>();
                    foreach (string whatever in s.Split(';', ',').NotNullOrEmpty().Select(c => c.Trim()))
                    {
                        UInt32? num = whatever.TryConvertToUInt32();
                        if (num != null)
                        {
                            var device = DeviceManager.getInstance().GetDeviceByDeviceNumber(num.Value);
                            if (device != null)
                            {
                                idsToSelect.Add(device.ID);
                                continue;
                            }
                        }

                        var tDevice = DeviceManager.getInstance().GetDeviceByID(whatever);
                        if (tDevice != null)
                        {
                            idsToSelect.Add(tDevice.ID);
                        }
                        else
                        {
                            tDevice = DeviceManager.getInstance().Devices.FirstOrDefault(c => whatever.EqualsIgnoreCase(c.Name));
                            if (tDevice != null) idsToSelect.Add(tDevice.ID);
                        }
                    }

                    if (idsToSelect.NotEmpty())
                    {
                        if (idsToSelect.Count == 1) _lastSelectedId = DeviceManager.getInstance().GetDeviceByID(idsToSelect[0]).Number;

                        var selectedDeviceGroup = DeviceManager.getInstance().getSelectedDeviceGroup(sessionToUse.Name);

                        // '+' appends the current selection: a temporary selection contributes its
                        // members' IDs, and a named group contributes its own ID as a member. For
                        // example, "+A" while {A,B} is selected gives A,A,B, which Distinct later
                        // reduces to A,B.
                        if (plus)
                        {
                            if (selectedDeviceGroup.Temporary)
                                idsToSelect.AddRange(selectedDeviceGroup.DevicesAndGroups.Select(d => d.ID));
                            else idsToSelect.Add(selectedDeviceGroup.ID);
                        }
                        // '-' on a temporary selection keeps its members minus the tokens; for
                        // example, "-B" with {A,B,C} selected gives {A,C}. On a named group, if
                        // the tokens name that group it is dropped and the remaining tokens become
                        // the selection; otherwise nothing changes but true is returned.
                        if (minus)
                        {
                            if (selectedDeviceGroup.Temporary)
                                idsToSelect = selectedDeviceGroup.DevicesAndGroups.Select(d => d.ID).Except(idsToSelect).ToList();
                            else if (idsToSelect.Contains(selectedDeviceGroup.ID))
                                idsToSelect.Remove(selectedDeviceGroup.ID);
                            else return true;
                        }

                        // Distinct removes duplicates from the token and '+' merges before the new
                        // selection is created for the session.
                        DeviceManager.getInstance().createSelectedDeviceGroup(idsToSelect.Distinct().ToArray(), sessionToUse.Name);

                        return true;
                    }
                }
            }
            // Numeric fallback, reached when the earlier stages selected nothing: the device whose
            // number matches the converted value is selected.
            if (LumosTools.TryConvertToUInt32(newValue, out var idToSelect))
            {
                var device = DeviceManager.getInstance().GetDeviceByDeviceNumber(idToSelect);
                if (device != null && sessionToUse != null)
                {
                    _lastSelectedId = device.Number;
                    DeviceManager.getInstance().createSelectedDeviceGroup(new[] { device.ID }, sessionToUse.Name);
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Mirrors SelectDevice, but steps through and resolves device groups by group number, ID
        /// or case-insensitive name. The '+'/'-' merge still works against the session's current
        /// selection.
        /// </summary>
        public static bool SelectDeviceGroup(object newValue, ISession sessionToUse, uint? _lastSelectedId = null)
        {
            var boolResult = ConvertToBoolResult(newValue);
            if (boolResult == true)
            {
                List<IDeviceGroup> groups = DeviceManager.getInstance().DeviceGroups.OrderBy(c => c.Number).ToList();
                if (groups.Empty()) return false;
                if (groups.Count > 1 && groups[groups.Count - 1].Number <= (_lastSelectedId ?? 0)) _lastSelectedId = null;
                IDeviceGroup d = groups.FirstOrDefault(c =>
                {
                    return (c.Number > (_lastSelectedId ?? 0)) || !_lastSelectedId.HasValue;
                });

                if (d != null && sessionToUse != null)
                {
                    _lastSelectedId = d.Number;
                    DeviceManager.getInstance().createSelectedDeviceGroup(new[] { d.ID }, sessionToUse.Name);
                    return true;
                }
            }

            string s = newValue == null ? string.Empty : newValue.ToString();
            if (!string.IsNullOrWhiteSpace(s))
            {
                var plus = s.StartsWith("+");
                var minus = s.StartsWith("-");
                if (plus || minus) s = s.Remove(0, 1);

                if (sessionToUse != null)
                {
                    var idsToSelect = new List<string>();
                    foreach (string whatever in s.Split(';', ',').NotNullOrEmpty().Select(c => c.Trim()))
                    {
                        UInt32? num = whatever.TryConvertToUInt32();
                        if (num != null)
                        {
                            var selectedGroup = DeviceManager.getInstance().GetDeviceGroupByGroupNumber(num.Value);
                            if (selectedGroup != null)
                            {
                                idsToSelect.Add(selectedGroup.ID);
                                continue;
                            }
                        }

                        var tDevice = DeviceManager.getInstance().GetDeviceGroupByID(whatever);
                        if (tDevice != null)
                        {
                            idsToSelect.Add(tDevice.ID);
                        }
                        else
                        {
                            tDevice = DeviceManager.getInstance().DeviceGroups.FirstOrDefault(c => whatever.EqualsIgnoreCase(c.Name));
                            if (tDevice != null) idsToSelect.Add(tDevice.ID);
                        }
                    }

                    if (idsToSelect.NotEmpty())
                    {
                        if (idsToSelect.Count == 1) _lastSelectedId = DeviceManager.getInstance().GetDeviceGroupByID(idsToSelect[0]).Number;

                        var selectedDeviceGroup = DeviceManager.getInstance().getSelectedDeviceGroup(sessionToUse.Name);

                        if (plus)
                        {
                            if (selectedDeviceGroup.Temporary)
                                idsToSelect.AddRange(selectedDeviceGroup.DevicesAndGroups.Select(d => d.ID));
                            else idsToSelect.Add(selectedDeviceGroup.ID);
                        }
                        if (minus)
                        {
                            if (selectedDeviceGroup.Temporary)
                                idsToSelect = selectedDeviceGroup.DevicesAndGroups.Select(d => d.ID).Except(idsToSelect).ToList();
                            else if (idsToSelect.Contains(selectedDeviceGroup.ID))
                                idsToSelect.Remove(selectedDeviceGroup.ID);
                            else return true;
                        }

                        DeviceManager.getInstance().createSelectedDeviceGroup(idsToSelect.Distinct().ToArray(), sessionToUse.Name);

                        return true;
                    }
                }
            }
            if (LumosTools.TryConvertToUInt32(newValue, out var idToSelect))
            {
                var group = DeviceManager.getInstance().GetDeviceGroupByGroupNumber(idToSelect);
                if (group != null && sessionToUse != null)
                {
                    _lastSelectedId = group.Number;
                    DeviceManager.getInstance().createSelectedDeviceGroup(new[] { group.ID }, sessionToUse.Name);
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// A true input replaces the session's selection with one built from an empty ID list. Any
        /// other input changes nothing and returns false.
        /// </summary>
        public static bool SelectionClear(object newValue, ISession sessionToUse)
        {
            var boolResult = ConvertToBoolResult(newValue);
            if (boolResult == true)
            {
                DeviceManager.getInstance().createSelectedDeviceGroup(new string[0], sessionToUse.Name);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unsubscribes from the manager first, then clears DeviceGroup; that detaches the group
        /// handler and sets every output to null through isEmpty.
        /// </summary>
        protected override void DisposeHook()
        {
            base.DisposeHook();
            
            AssignEvents(false);
            
            this.DeviceGroup = null;
        }

        /// <summary>
        /// The handler is always removed before it is optionally added, so repeated registration
        /// never leaves two subscriptions; register=false only removes it.
        /// </summary>
        void AssignEvents(bool register)
        {
            DeviceManager dm = (DeviceManager)DeviceManager.getInstance();
            dm.SelectedDeviceGroupChanged -= SelectedDeviceGroupChanged;
            if (register) dm.SelectedDeviceGroupChanged += SelectedDeviceGroupChanged;
        }
    }
}
