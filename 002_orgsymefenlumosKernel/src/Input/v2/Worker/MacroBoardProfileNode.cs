/*
 * Wraps a macro board profile as a graph node. The "Profile" input text is matched against the
 * manager's profiles by number, then ID, then name, and the match's ID, name, number, width and
 * height are written to output ports. While the node is in a graph, it listens to the manager for
 * profiles being added, removed or changed, and to the held profile's PropertyChanged. On these
 * events it re-resolves or refreshes outputs and asks the graph to process when something moved.
 * The Profile setter is the one place that swaps the per-profile subscription, so the node listens
 * to at most one profile at a time.
 */
using System;
using System.Linq;
using org.symefen.lumos.Kernel.Input.Macroboard;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Naming;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Input.v2.InputClass;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class MacroBoardProfileNode : AbstractNode, IWrapperGraphNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(MacroBoardProfileNode));
        public static readonly string NAME = DummyT._("Macro Board Profile");
        public static readonly string MACROBOARDPROFILE_TYPE = "__MacroBoardProfile";

        IGraphNodeOutputPort outputID;
        IGraphNodeOutputPort outputName;
        IGraphNodeOutputPort outputNumber;
        IGraphNodeOutputPort outputWidth;
        IGraphNodeOutputPort outputHeight;
        IGraphNodeInputPort inputProfile;
        private IMacroBoardProfile profile;
        /// <summary>
        /// Identifies the node by the resolved profile's name; it is null when no profile is
        /// resolved.
        /// </summary>
        public string MemberInputName
        {
            get { return ((IGUIMacroBoardProfile)Profile)?.Name; }
        }
        public string MemberInputValue => null;

        /// <summary>
        /// On a real change, the PropertyChanged handler moves from the old profile to the new one
        /// before outputs are refreshed; assigning the same instance does nothing. ID is written
        /// unconditionally, and the other outputs only when they differ.
        /// </summary>
        private IMacroBoardProfile Profile
        {
            get { return profile; }
            set
            {
                if (profile != value)
                {
                    if (profile != null) ((ILookupable)profile).PropertyChanged -= PropertyChanged;
                    profile = value;
                    if (profile != null) ((ILookupable)profile).PropertyChanged += PropertyChanged;

                    outputID.Value = ((IGUIMacroBoardProfile)profile)?.ID;
                    setOutputName();
                    setOutputNumber();
                    setOutputWidth();
                    setOutputHeight();
                }
            }
        }

        /// <summary>
        /// Each setOutput helper returns true only when the port exists and its value actually
        /// changed, so callers request processing only for real changes. object.Equals compares
        /// boxed values, so an unchanged Number such as 5 against 5 counts as equal. With no
        /// profile, the port becomes null.
        /// </summary>
        private bool setOutputName()
        {
            if (outputName == null) return false;
            if (object.Equals(outputName.Value, ((IGUIMacroBoardProfile)profile)?.Name)) return false;
            outputName.Value = ((IGUIMacroBoardProfile)profile)?.Name;
            return true;
        }
        private bool setOutputNumber()
        {
            if (outputNumber == null) return false;
            if (object.Equals(outputNumber.Value, ((IGUIMacroBoardProfile)profile)?.Number)) return false;
            outputNumber.Value = ((IGUIMacroBoardProfile)profile)?.Number;
            return true;
        }

        private bool setOutputWidth()
        {
            if (outputWidth == null) return false;
            if (object.Equals(outputWidth.Value, ((IGUIMacroBoardProfile)profile)?.Width)) return false;
            outputWidth.Value = ((IGUIMacroBoardProfile)profile)?.Width;
            return true;
        }

        private bool setOutputHeight()
        {
            if (outputHeight == null) return false;
            if (object.Equals(outputHeight.Value, ((IGUIMacroBoardProfile)profile)?.Height)) return false;
            outputHeight.Value = ((IGUIMacroBoardProfile)profile)?.Height;
            return true;
        }

        public MacroBoardProfileNode(GraphNodeID id) : base(id, MACROBOARDPROFILE_TYPE, KnownCategories.MACROBOARDS)
        {
            Name = NAME;
        }

        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }

        /// <summary>
        /// Ports are found by name first so a restored node keeps its wiring, and are created
        /// otherwise. A null input value is replaced by an empty string, meaning no selection.
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputProfile = Inputs.SingleOrDefault(c => c.Name == "Profile") ??
                           AddInputPort(null, "Profile");
            inputProfile.ShortName = DummyT._("Profile");
            inputProfile.DefaultParameterType = typeof(NameNumberIDValue);
            inputProfile.Value = inputProfile.Value ?? string.Empty;
            ((GraphNodeInputPort)inputProfile).InputValueChanged += (GraphNodePortID sender, object value) => {
                setProfileInternal();
            };

            outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ??
                             AddOutputPort(null, "Name");
            outputName.ShortName = DummyT._("Name");


            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ??
                           AddOutputPort(null, "ID");
            outputID.ShortName = DummyT._("ID");

            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number") ??
                             AddOutputPort(null, "Number");
            outputNumber.ShortName = DummyT._("Number");

            outputWidth = Outputs.SingleOrDefault(c => c.Name == "Width") ??
                             AddOutputPort(null, "Width");
            outputWidth.ShortName = DummyT._("Width");

            outputHeight = Outputs.SingleOrDefault(c => c.Name == "Height") ??
                             AddOutputPort(null, "Height");
            outputHeight.ShortName = DummyT._("Height");
        }

        /// <summary>
        /// Runs three passes in order: numeric, ID, name. Example: "12" parses to 12 and picks the
        /// profile numbered 12; if none exists, the text is tried as an ID, then as a name. A name
        /// miss yields null, which clears the outputs, and blank input clears them too.
        /// </summary>
        private void setProfileInternal()
        {
            string value = (inputProfile?.Value ?? string.Empty).ToString();

            if (!string.IsNullOrWhiteSpace(value))
            {
                var profiles = MacroBoardManager.getInstance().Profiles.Cast<IMacroBoardProfile>();
                uint? number = value.TryConvertToUInt32();

                if (number != null)
                {
                    IMacroBoardProfile profile = profiles.FirstOrDefault(p => ((IGUIMacroBoardProfile)p).Number.Equals(number.Value));
                    if (profile != null)
                    {
                        Profile = profile;
                        return;
                    }
                }

                {
                    IMacroBoardProfile profile = profiles.FirstOrDefault(p => ((IGUIMacroBoardProfile)p).ID.Equals(value));
                    if (profile != null)
                    {
                        Profile = profile;
                        return;
                    }
                }

                {
                    IMacroBoardProfile profile = profiles.FirstOrDefault(p => ((IGUIMacroBoardProfile)p).Name.Equals(value));
                    Profile = profile;
                }
            }
            else
                Profile = null;
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
        }

        /// <summary>
        /// Unsubscribes everything first so re-registration cannot stack handlers. The held
        /// profile's PropertyChanged is included, so detaching from the graph also stops
        /// per-profile updates.
        /// </summary>
        private void AssignEvents(bool register)
        {
            MacroBoardManager manager = MacroBoardManager.getInstance();
            manager.ProfileAdded -= ProfileAdded;
            manager.ProfileRemoved -= ProfileRemoved;
            manager.ProfileChanged -= ProfileChanged;
            if (profile != null) ((ILookupable)profile).PropertyChanged -= PropertyChanged;
            if (register)
            {
                manager.ProfileAdded += ProfileAdded;
                manager.ProfileRemoved += ProfileRemoved;
                manager.ProfileChanged += ProfileChanged;
                if (profile != null) ((ILookupable)profile).PropertyChanged += PropertyChanged;
            }
        }

        /// <summary>
        /// Fires for any profile, not only the held one, so the held profile's name and number are
        /// rechecked. Each changed output requests processing separately, so a change to both gives
        /// two requests.
        /// </summary>
        private void ProfileChanged(object sender, EventArgs e)
        {
            if (setOutputName()) OnProcessRequested();
            if (setOutputNumber()) OnProcessRequested();
        }

        /// <summary>
        /// Only removal of the held profile matters here. The input is resolved again, which may
        /// land on another profile matching the same text, and the graph is asked to process.
        /// </summary>
        private void ProfileRemoved(object sender, EventArgs e)
        {
            if (Profile == sender)
            {
                setProfileInternal();
                OnProcessRequested();
            }
        }

        /// <summary>
        /// An addition can only satisfy an input that currently resolves to nothing, so the lookup
        /// is retried only in that case.
        /// </summary>
        private void ProfileAdded(object sender, EventArgs e)
        {
            if (Profile == null)
            {
                setProfileInternal();
                OnProcessRequested();
            }
        }

        /// <summary>
        /// Only Name and Number changes are forwarded; any other property name, including width or
        /// height, leaves the outputs as they are.
        /// </summary>
        private void PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case "Name":
                    if (setOutputName()) OnProcessRequested(); break;
                case "Number":
                    if (setOutputNumber()) OnProcessRequested(); break;
            }
        }

    }
}
