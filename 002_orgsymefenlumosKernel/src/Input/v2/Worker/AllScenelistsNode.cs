/*
 * A graph node that mirrors the scene-list manager's collection onto eight output ports and lets
 * two boolean inputs stop every cuelist. The outputs give IDs and counts for all lists and for the
 * running, paused and stopped states. AddDefaultPorts finds or creates the ports by name, wires
 * the input handlers and fills every output once. While the node is in a graph, the manager's
 * added, removed and state-changed events rerun all eight output setters. If any output actually
 * changed, the node requests processing once; events that change no output trigger nothing.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.SceneList;
using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2.Worker {
    public class AllScenelistsNode : AbstractNode {
        public static readonly string NAME = DummyT._("All Cuelists");
        /// <summary>
        /// Node type string passed to the base constructor, separate from the translatable display
        /// name in NAME.
        /// </summary>
        public static readonly string ALLSCENELISTS_TYPE = "__AllScenelists";
        private static readonly ILumosLog log = LumosLogger.getInstance( typeof( AllScenelistsNode ) );

        /// <summary>
        /// These port fields stay null until AddDefaultPorts assigns them. Each output setter
        /// returns false while its port is null, so a manager event arriving earlier changes
        /// nothing.
        /// </summary>
        private IGraphNodeOutputPort outputScenelistIDs;
        private IGraphNodeOutputPort outputScenelistCount;
        private IGraphNodeOutputPort outputRunningID;
        private IGraphNodeOutputPort outputRunningCount;
        private IGraphNodeOutputPort outputPausedID;
        private IGraphNodeOutputPort outputPausedCount;
        private IGraphNodeOutputPort outputStoppedID;
        private IGraphNodeOutputPort outputStoppedCount;
        private IGraphNodeInputPort inputStopAll;        
        private IGraphNodeInputPort inputStopAllImmidiate;


        /// <summary>
        /// Joins the IDs of all scene lists with "; ", so lists with IDs 3 and 7 give "3; 7". An
        /// empty collection yields null rather than an empty string. The method returns true only
        /// when the port value was actually replaced.
        /// </summary>
        private bool setOutputScenelistIDs() {
            if( outputScenelistIDs == null )
                return false;

            var pm = SceneListManager.getInstance();
            var scenelists = pm.SceneLists;            
            string newValue = null;
            if( scenelists.NotEmpty() ) { 
               newValue = scenelists.Select( c => c.ID ).Implode( "; "  );
            }

            if( Equals( outputScenelistIDs.Value, newValue ) ) 
                return false;

            outputScenelistIDs.Value = newValue;
            return true;
        } 

        /// <summary>
        /// newValue is a boxed int, so Equals reports a change unless the port already holds an
        /// equal int.
        /// </summary>
        private bool setOutputScenelistCount() {
            if( outputScenelistCount == null )
                return false;

            var pm = SceneListManager.getInstance();
            var newValue = pm.SceneLists.Count();

            if( Equals( outputScenelistCount.Value, newValue ) ) 
                return false;

            outputScenelistCount.Value = newValue;
            return true;
        }


        /// <summary>
        /// Works like setOutputScenelistIDs, but only for lists in STATE_RUNNING. When no list is
        /// running the port is set to null.
        /// </summary>
        private bool setOutputRunningID() {
            if( outputRunningID == null )
                return false;

            var pm = SceneListManager.getInstance();
            var scenelists = pm.SceneLists.Where( s => s.State == ESceneListState.STATE_RUNNING );
            string newValue = null;
            if( scenelists.NotEmpty() ) { 
               newValue = scenelists.Select( c => c.ID ).Implode( "; "  );
            }

            if( Equals( outputRunningID.Value, newValue ) ) 
                return false;

            outputRunningID.Value = newValue;
            return true;
        }

        private bool setOutputRunningCount() {
            if( outputRunningCount == null )
                return false;

            var pm = SceneListManager.getInstance();
            // Counts running lists directly with a predicate, so zero running lists gives 0, not
            // null.
            var newValue = pm.SceneLists.Count( s => s.State == ESceneListState.STATE_RUNNING );

            if( Equals( outputRunningCount.Value, newValue ) ) 
                return false;

            outputRunningCount.Value = newValue;
            return true;
        }


        /// <summary>
        /// Works like setOutputRunningID, but for lists in STATE_PAUSED.
        /// </summary>
        private bool setOutputPausedID() {
            if( outputPausedID == null )
                return false;

            var pm = SceneListManager.getInstance();
            var scenelists = pm.SceneLists.Where( s => s.State == ESceneListState.STATE_PAUSED );
            string newValue = null;
            if( scenelists.NotEmpty() ) { 
               newValue = scenelists.Select( c => c.ID ).Implode( "; "  );
            }

            if( Equals( outputPausedID.Value, newValue ) ) 
                return false;

            outputPausedID.Value = newValue;
            return true;
        }

        /// <summary>
        /// Counts lists in STATE_PAUSED; the result is 0 when none are paused.
        /// </summary>
        private bool setOutputPausedCount() {
            if( outputPausedCount == null )
                return false;

            var pm = SceneListManager.getInstance();
            var newValue = pm.SceneLists.Count( s => s.State == ESceneListState.STATE_PAUSED );

            if( Equals( outputPausedCount.Value, newValue ) ) 
                return false;

            outputPausedCount.Value = newValue;
            return true;
        }


        /// <summary>
        /// Works like setOutputRunningID, but for lists in STATE_STOPPED.
        /// </summary>
        private bool setOutputStoppedID() {
            if( outputStoppedID == null )
                return false;

            var pm = SceneListManager.getInstance();
            var scenelists = pm.SceneLists.Where( s => s.State == ESceneListState.STATE_STOPPED );
            string newValue = null;
            if( scenelists.NotEmpty() ) { 
               newValue = scenelists.Select( c => c.ID ).Implode( "; "  );
            }

            if( Equals( outputStoppedID.Value, newValue ) ) 
                return false;

            outputStoppedID.Value = newValue;
            return true;
        }

        /// <summary>
        /// Counts lists in STATE_STOPPED; the result is 0 when none are stopped.
        /// </summary>
        private bool setOutputStoppedCount() {
            if( outputStoppedCount == null )
                return false;

            var pm = SceneListManager.getInstance();
            var newValue = pm.SceneLists.Count( s => s.State == ESceneListState.STATE_STOPPED );

            if( Equals( outputStoppedCount.Value, newValue ) ) 
                return false;

            outputStoppedCount.Value = newValue;
            return true;
        }

        private void setInputStopAll() {
            var pm = SceneListManager.getInstance();
            // Only a value that converts to true triggers the stop; false and unconvertible values
            // are ignored.
            var stop = ConvertToBoolResult( inputStopAll.Value );
            if( stop.HasValue && stop.Value )
                pm.StopAllCuelists(false);
        }

        /// <summary>
        /// Same check as setInputStopAll, but passes true to StopAllCuelists, so this port requests
        /// the immediate stop.
        /// </summary>
        private void setInputStopAllImmidiate() {
            var pm = SceneListManager.getInstance();
            var stop = ConvertToBoolResult( inputStopAllImmidiate.Value );
            if( stop.HasValue && stop.Value )
                pm.StopAllCuelists(true);
        }

        /// <summary>
        /// Only sets type, category and display name. Ports are created later in AddDefaultPorts,
        /// not here.
        /// </summary>
        public AllScenelistsNode( GraphNodeID id )
            : base( id, ALLSCENELISTS_TYPE, KnownCategories.SCENELISTS ) {

            this.Name = NAME;
        }

        /// <summary>
        /// Manager events are subscribed only while the node is part of a graph.
        /// </summary>
        protected override void OnAddedToGraph() {
            base.OnAddedToGraph();
            this.AssignEvents( true );
        }

        /// <summary>
        /// Unsubscribes after the base removal, so removed nodes no longer react to scene-list
        /// changes.
        /// </summary>
        protected override void OnRemovedFromGraph() {
            base.OnRemovedFromGraph();
            this.AssignEvents( false );
        }

        public override void AddDefaultPorts() {
            // Reuses an input already named STOP, or adds one otherwise, so an existing port is
            // not duplicated. SingleOrDefault throws if two inputs share the name. The handler
            // ignores its arguments and reads the port's current Value.
            this.inputStopAll = this.Inputs.SingleOrDefault( c => c.Name == "STOP" ) ?? this.AddInputPort( null, "STOP" );
            this.inputStopAll.ShortName = DummyT._("STOP");
            this.inputStopAll.ShowAsParameter = false;
            this.inputStopAll.DefaultParameterType = typeof( bool );
            this.inputStopAll.InputValueChanged += new Action<GraphNodePortID, object>( ( sender, value ) => {
                this.setInputStopAll();
            } );

            // Same find-or-add pattern for the immediate-stop input. The Name string is the lookup
            // key and must match exactly.
            this.inputStopAllImmidiate = this.Inputs.SingleOrDefault( c => c.Name == "STOP IMMIDIATE" ) ?? this.AddInputPort( null, "STOP IMMIDIATE" );
            this.inputStopAllImmidiate.ShortName = DummyT._("STOP IMMIDIATE");
            this.inputStopAllImmidiate.ShowAsParameter = false;
            this.inputStopAllImmidiate.DefaultParameterType = typeof( bool );
            this.inputStopAllImmidiate.InputValueChanged += new Action<GraphNodePortID, object>( ( sender, value ) => {
                this.setInputStopAllImmidiate();
            } );


            // Outputs use the same find-or-add pattern. Name is the lookup key and ShortName the
            // shown label.
            this.outputScenelistIDs = this.Outputs.SingleOrDefault( c => c.Name == "Cuelist IDs" ) ?? this.AddOutputPort( null, "Cuelist IDs" );
            this.outputScenelistIDs.ShortName = DummyT._("Cuelist IDs");

            this.outputScenelistCount = this.Outputs.SingleOrDefault( c => c.Name == "Cuelist Count" ) ?? this.AddOutputPort( null, "Cuelist Count" );
            this.outputScenelistCount.ShortName = DummyT._("Cuelist Count");

            this.outputRunningID = this.Outputs.SingleOrDefault( c => c.Name == "Running IDs" ) ?? this.AddOutputPort( null, "Running IDs" );
            this.outputRunningID.ShortName = DummyT._("Running IDs");

            this.outputRunningCount = this.Outputs.SingleOrDefault( c => c.Name == "Running Count" ) ?? this.AddOutputPort( null, "Running Count" );
            this.outputRunningCount.ShortName = DummyT._("Running Count");

            this.outputPausedID = this.Outputs.SingleOrDefault( c => c.Name == "Paused IDs" ) ?? this.AddOutputPort( null, "Paused IDs" );
            this.outputPausedID.ShortName = DummyT._("Paused IDs");
            
            this.outputPausedCount = this.Outputs.SingleOrDefault( c => c.Name == "Paused Count" ) ?? this.AddOutputPort( null, "Paused Count" );
            this.outputPausedCount.ShortName = DummyT._("Paused Count");

            this.outputStoppedID = this.Outputs.SingleOrDefault( c => c.Name == "Stopped IDs" ) ?? this.AddOutputPort( null, "Stopped IDs" );
            this.outputStoppedID.ShortName = DummyT._("Stopped IDs");

            this.outputStoppedCount = this.Outputs.SingleOrDefault( c => c.Name == "Stopped Count" ) ?? this.AddOutputPort( null, "Stopped Count" );
            this.outputStoppedCount.ShortName = DummyT._("Stopped Count");

            // Initial fill of all outputs. The change flags are ignored here, so no processing
            // request is raised during port setup.
            this.setOutputScenelistIDs();
            this.setOutputScenelistCount();
            this.setOutputRunningID();
            this.setOutputRunningCount();
            this.setOutputPausedID();
            this.setOutputPausedCount();
            this.setOutputStoppedID();
            this.setOutputStoppedCount();
        }

        /// <summary>
        /// Disposal also unsubscribes, covering a node that is disposed while still in a graph.
        /// </summary>
        protected override void DisposeHook() {
            base.DisposeHook();
            this.AssignEvents( false );
        }

        /// <summary>
        /// Removes the handler from all three events first, so registering twice leaves a single
        /// subscription. Removing a delegate that was never added is a no-op for C# events, so
        /// unregistering is harmless.
        /// </summary>
        private void AssignEvents( bool register ) {
            var pm = SceneListManager.getInstance();
            pm.SceneListAdded -= this.SceneListAdded_Removed_OrSomethingElse;
            pm.SceneListRemoved -= this.SceneListAdded_Removed_OrSomethingElse;
            pm.SceneListStateChanged -= this.SceneListAdded_Removed_OrSomethingElse;

            if( register ) {
                pm.SceneListAdded += this.SceneListAdded_Removed_OrSomethingElse;
                pm.SceneListRemoved += this.SceneListAdded_Removed_OrSomethingElse;         
                pm.SceneListStateChanged += this.SceneListAdded_Removed_OrSomethingElse;                                  
            }

        }

        /// <summary>
        /// One handler serves the added, removed and state-changed events, since each can alter any
        /// of the eight outputs.
        /// </summary>
        private void SceneListAdded_Removed_OrSomethingElse( object sender, EventArgs e ) {
            
            bool process = false;

            // Uses |= rather than ||, so every setter runs even after an earlier one reports a
            // change. Short-circuiting would leave the later ports stale.
            process |= this.setOutputScenelistIDs();
            process |= this.setOutputScenelistCount();
            process |= this.setOutputRunningID();
            process |= this.setOutputRunningCount();
            process |= this.setOutputPausedID();
            process |= this.setOutputPausedCount();
            process |= this.setOutputStoppedID();
            process |= this.setOutputStoppedCount();

            // Raised at most once per event, however many outputs changed.
            if( process )
                this.OnProcessRequested();
        }


    }
}
