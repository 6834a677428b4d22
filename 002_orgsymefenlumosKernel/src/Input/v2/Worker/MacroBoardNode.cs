/*
 * Wraps a macro board as a graph node. The "Macro Board" input is matched against the board IDs
 * held by MacroBoardManager, and the matched board's ID, width and height are pushed to output
 * ports. A second input names a profile by number, ID or name, and that profile is then selected
 * on the board through the manager. Both inputs re-run resolution whenever their value changes.
 * While the node sits in a graph, board add and remove events from the manager also re-run it. The
 * output ports must therefore exist (AddDefaultPorts) before any of these paths fire.
 */
using System;
using System.Linq;
using org.symefen.lumos.Kernel.Input.Macroboard;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Input.v2.InputClass;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class MacroBoardNode : AbstractNode, IWrapperGraphNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(MacroBoardProfileNode));
        public static readonly string NAME = DummyT._("Macro Board");
        public static readonly string MACROBOARD_TYPE = "__MacroBoard";

        IGraphNodeOutputPort outputID;
        IGraphNodeOutputPort outputAssignedProfile;
        IGraphNodeOutputPort outputWidth;
        IGraphNodeOutputPort outputHeight;

        IGraphNodeInputPort inputMacroBoard;
        IGraphNodeInputPort inputAssignProfile;

        private IGUIMacroBoard macroBoard;

        /// <summary>
        /// Identifies this node by the resolved board's ID; it is null while no board matches the
        /// input.
        /// </summary>
        public string MemberInputName
        {
            get { return MacroBoard?.ID; }
        }

        public string MemberInputValue => null;

        /// <summary>
        /// The setter writes outputs only when the reference actually changes, so re-resolving to
        /// the same board leaves the port values untouched. Setting null clears ID, width and
        /// height to null.
        /// </summary>
        private IGUIMacroBoard MacroBoard
        {
            get { return macroBoard; }
            set
            {
                if (macroBoard != value)
                {
                    macroBoard = value;
                    outputID.Value = macroBoard?.ID;
                    outputWidth.Value = macroBoard?.Width;
                    outputHeight.Value = macroBoard?.Height;
                }
            }
        }

        public MacroBoardNode(GraphNodeID id) : base(id, MACROBOARD_TYPE, KnownCategories.MACROBOARDS)
        {
            Name = NAME;
        }

        /// <summary>
        /// The node subscribes to manager events only while it is attached to a graph; removal and
        /// disposal both unsubscribe.
        /// </summary>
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

        public override void AddDefaultPorts()
        {
            // Existing ports are reused by name so a restored node keeps its connections, and the
            // older "MacroBoard" spelling is accepted too. SingleOrDefault throws if two inputs
            // carry a matching name.
            inputMacroBoard = Inputs.SingleOrDefault(c => c.Name == "MacroBoard" || c.Name == "Macro Board") ??
                           AddInputPort(null, "Macro Board");
            inputMacroBoard.ShortName = DummyT._("Macro Board");
            inputMacroBoard.DefaultParameterType = typeof(NameNumberIDValue);
            // A null value becomes an empty string, which both resolvers treat as nothing
            // selected.
            inputMacroBoard.Value = inputMacroBoard.Value ?? string.Empty;
            ((GraphNodeInputPort)inputMacroBoard).InputValueChanged += (GraphNodePortID sender, object value) => {
                setMacroBoardInternal();
            };

            inputAssignProfile = Inputs.SingleOrDefault(c => c.Name == "Assign Profile") ??
                                  AddInputPort(null, "Assign Profile");
            inputAssignProfile.ShortName = DummyT._("As. Profile");
            inputAssignProfile.DefaultParameterType = typeof(NameNumberIDValue);
            inputAssignProfile.Value = inputAssignProfile.Value ?? string.Empty;
            ((GraphNodeInputPort)inputAssignProfile).InputValueChanged += (GraphNodePortID sender, object value) => {
                assigneProfileInternal();
            };

            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ??
                           AddOutputPort(null, "ID");
            outputID.ShortName = DummyT._("ID");

            outputAssignedProfile = Outputs.SingleOrDefault(c => c.Name == "Assigned Profile") ??
                AddOutputPort(null, "Assigned Profile");
            outputAssignedProfile.ShortName = DummyT._("As. Profile");
            
            outputWidth = Outputs.SingleOrDefault(c => c.Name == "Width") ??
                             AddOutputPort(null, "Width");
            outputWidth.ShortName = DummyT._("Width");

            outputHeight = Outputs.SingleOrDefault(c => c.Name == "Height") ??
                             AddOutputPort(null, "Height");
            outputHeight.ShortName = DummyT._("Height");
        }

        /// <summary>
        /// Looks up the board whose ID equals the input text exactly, using case-sensitive string
        /// Equals. No match or blank input leaves MacroBoard null. The profile is applied
        /// afterwards so that a newly chosen board gets the requested profile.
        /// </summary>
        private void setMacroBoardInternal()
        {
            string idOrName = (inputMacroBoard?.Value ?? string.Empty).ToString();
            if (!string.IsNullOrWhiteSpace(idOrName))
            {
                var boards = MacroBoardManager.getInstance().Boards.Cast<IGUIMacroBoard>();
                MacroBoard = boards.FirstOrDefault(p => p.ID.Equals(idOrName));
            }
            else
                MacroBoard = null;

            assigneProfileInternal();
        }

        /// <summary>
        /// Resolves the profile input in three passes and selects it on the board named by the raw
        /// board input, not on the resolved MacroBoard. Example: input "3" parses to 3, so a
        /// profile with Number 3 wins; failing that, one whose ID is "3"; failing that, one named
        /// "3". If the name pass also misses, SelectProfile gets a null ID. A blank board input
        /// returns without selecting anything, while a blank profile input selects null.
        /// </summary>
        private void assigneProfileInternal()
        {
            string idOrName = (inputMacroBoard?.Value ?? string.Empty).ToString();
            if (string.IsNullOrWhiteSpace(idOrName)) return;

            string value = (inputAssignProfile?.Value ?? string.Empty).ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                var profiles = MacroBoardManager.getInstance().Profiles.Cast<IMacroBoardProfile>();
                uint? number = value.TryConvertToUInt32();

                if (number != null)
                {
                    IMacroBoardProfile profile = profiles.FirstOrDefault(p => ((IGUIMacroBoardProfile)p).Number.Equals(number.Value));
                    if (profile != null)
                    {
                        MacroBoardManager.getInstance().SelectProfile(idOrName, ((IGUIMacroBoardProfile)profile).ID, false);
                        return;
                    }
                }

                {
                    IMacroBoardProfile profile = profiles.FirstOrDefault(p => ((IGUIMacroBoardProfile)p).ID.Equals(value));
                    if (profile != null)
                    {
                        MacroBoardManager.getInstance().SelectProfile(idOrName, ((IGUIMacroBoardProfile)profile).ID, false);
                        return;
                    }
                }

                {
                    IMacroBoardProfile profile = profiles.FirstOrDefault(p => ((IGUIMacroBoardProfile)p).Name.Equals(value));
                    MacroBoardManager.getInstance().SelectProfile(idOrName, ((IGUIMacroBoardProfile)profile)?.ID, false);
                }
            }
            else
                MacroBoardManager.getInstance().SelectProfile(idOrName, null, false);
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
        }

        private void AssignEvents(bool register)
        {
            // Always unsubscribes first, so calling this with true twice leaves one subscription
            // rather than two.
            MacroBoardManager manager = MacroBoardManager.getInstance();
            manager.MacroBoardAdded -= MacroBoardAdded;
            manager.MacroBoardRemoved -= MacroBoardRemoved;
            if (register)
            {
                manager.MacroBoardAdded += MacroBoardAdded;
                manager.MacroBoardRemoved += MacroBoardRemoved;
            }
        }

        /// <summary>
        /// Reacts only when the removed sender is the board currently held; it then re-resolves
        /// from the input and asks the graph to process.
        /// </summary>
        private void MacroBoardRemoved(object sender, EventArgs e)
        {
            if (MacroBoard == sender)
            {
                setMacroBoardInternal();
                OnProcessRequested();
            }
        }

        /// <summary>
        /// While no board is resolved, a newly added board may be the one the input names, so the
        /// lookup is retried. Once a board is held, additions are ignored.
        /// </summary>
        private void MacroBoardAdded(object sender, EventArgs e)
        {
            if (MacroBoard == null)
            {
                setMacroBoardInternal();
                OnProcessRequested();
            }
        }
    }
}
