/*
 * A graph node that binds to one scene list group, chosen by the text of its "Cuelist Group"
 * input. It publishes that group's ID, name and number, plus the member list IDs and counts split
 * by state, on output ports. It also passes the START ALL and STOP ALL inputs on to the group as
 * rising-edge triggers. AddDefaultPorts must run first, because the ScenelistGroup setter writes
 * outputID, outputName and outputNumber without a null check. After that, adding to the graph,
 * loading or an input change resolves the group and the setter refreshes every output. Later group
 * and manager events rewrite only the outputs that changed, and they call OnProcessRequested only
 * when something did change.
 */
using System;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.SceneList;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
	public class ScenelistGroupNode : AbstractNode, IWrapperGraphNode
	{
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ScenelistGroupNode));

		public static readonly string NAME = DummyT._("Cuelist Group");
		/// <summary>
		/// Node type key handed to the base constructor.
		/// </summary>
		public static readonly string SCENELISTGROUB_TYPE = "__ScenelistGroup";

		/// <summary>
		/// Every group lookup and the manager-level added, removed and changed events go through
		/// this instance.
		/// </summary>
		private readonly SceneListManager sm;

	    private IGraphNodeOutputPort outputID;
	    private IGraphNodeOutputPort outputName;
	    private IGraphNodeOutputPort outputNumber;
	    private IGraphNodeOutputPort outputScenelistIDs;
	    private IGraphNodeOutputPort outputScenelistCount;
	    private IGraphNodeOutputPort outputRunningID;
	    private IGraphNodeOutputPort outputRunningCount;
	    private IGraphNodeOutputPort outputPausedID;
	    private IGraphNodeOutputPort outputPausedCount;
	    private IGraphNodeOutputPort outputStoppedID;
	    private IGraphNodeOutputPort outputStoppedCount;
		
		private IGraphNodeInputPort inputScenelistGroup;
		private IGraphNodeInputPort inputStartAll;
		private IGraphNodeInputPort inputStopAll;

		private ISceneListGroup _scenelistGroup;
		/// <summary>
		/// Assigning this property moves event subscriptions and recomputes all outputs. Assigning
		/// the same reference again does nothing.
		/// </summary>
		public ISceneListGroup ScenelistGroup
		{
			get
			{
				return _scenelistGroup;
			}
			private set
			{
				if (_scenelistGroup != value)
				{
					// The old group is detached before the new one is attached, so handlers never
					// pile up on a group and a released group no longer drives this node.
					if (_scenelistGroup != null)
					{
						_scenelistGroup.PropertyChanged -= ScenelistGroup_PropertyChanged;
						_scenelistGroup.SceneListAdded -= SceneListAdded_Removed;
					    _scenelistGroup.SceneListRemoved -= SceneListAdded_Removed;
					}

					_scenelistGroup = value;

					if (_scenelistGroup != null)
					{
						_scenelistGroup.PropertyChanged += ScenelistGroup_PropertyChanged;
						_scenelistGroup.SceneListAdded += SceneListAdded_Removed;
					    _scenelistGroup.SceneListRemoved += SceneListAdded_Removed;
					}

					// The setters' change flags are ignored here, so assigning a group never
					// requests processing by itself. Callers such as OnSceneListRemoved and
					// OnSceneListAdded do that when needed.
					outputID.Value = ScenelistGroup?.ID;
					setOutputName();
					setOutputNumber();

				    setOutputScenelistIDs();
				    setOutputScenelistCount();
				    setOutputRunningID();
				    setOutputRunningCount();
				    setOutputPausedID();
				    setOutputPausedCount();
				    setOutputStoppedID();
				    setOutputStoppedCount();
				}
			}
		}

	    /// <summary>
	    /// One handler serves both membership events. The non-short-circuit |= makes every output
	    /// setter run even after one reports a change, and processing is requested at most once.
	    /// </summary>
	    private void SceneListAdded_Removed(object sender, EventArgs e)
	    {
	        bool changed = false;
	        changed |= setOutputScenelistIDs();
	        changed |= setOutputScenelistCount();
	        changed |= setOutputRunningID();
	        changed |= setOutputRunningCount();
	        changed |= setOutputPausedID();
	        changed |= setOutputPausedCount();
	        changed |= setOutputStoppedID();
	        changed |= setOutputStoppedCount();

            if(changed)
                OnProcessRequested();
	    }

        public string MemberInputName => inputScenelistGroup.Name;
        /// <summary>
        /// Null when the input has no value.
        /// </summary>
        public string MemberInputValue => inputScenelistGroup.Value?.ToString();

		/// <summary>
		/// Returns true only if the port value actually changed. The static Equals treats two nulls
		/// as equal, so clearing an already empty name reports no change.
		/// </summary>
		private bool setOutputName()
		{
			if (Equals(outputName.Value, ScenelistGroup?.Name))
				return false;

			outputName.Value = ScenelistGroup?.Name;
			return true;
		}

		private bool setOutputNumber()
		{
			if (Equals(outputNumber.Value, ScenelistGroup?.Number))
				return false;

			outputNumber.Value = ScenelistGroup?.Number;
			return true;
		}

	    /// <summary>
	    /// A port that is not there counts as unchanged.
	    /// </summary>
	    private bool setOutputScenelistIDs()
	    {
	        if (outputScenelistIDs == null)
	            return false;

	        var scenelists = ScenelistGroup?.SceneLists;
            // Stays null both for no group and for a group with no lists, so both cases look the
            // same on this port. Otherwise the IDs are joined with "; ".
            string var = null;
            if (LumosTools.NotEmpty(scenelists))
                var = LumosTools.Implode(scenelists.Select(c => c.ID), "; ");

            if (Equals(outputScenelistIDs.Value, var))
	            return false;

	        outputScenelistIDs.Value = var;
	        return true;
	    }

	    private bool setOutputScenelistCount()
	    {
	        if (outputScenelistCount == null)
	            return false;

	        // Gives -1 when no group is bound, which tells it apart from an empty group's 0. The
	        // int is boxed, and Equals compares the boxed values by value.
	        int var = ScenelistGroup?.SceneLists.Count ?? -1;

            if (Equals(outputScenelistCount.Value, var))
	            return false;

	        outputScenelistCount.Value = var;
	        return true;
	    }

	    private bool setOutputRunningID()
	    {
	        if (outputRunningID == null)
	            return false;

	        // The same join as the full ID list, limited to lists whose State is RUNNING. The
	        // result is null when none are running.
	        var running = ScenelistGroup?.SceneLists.Where(s => s.State == ESceneListState.RUNNING);
	        string var = null;
	        if (LumosTools.NotEmpty(running))
	            var = LumosTools.Implode(running.Select(c => c.ID), "; ");

	        if (Equals(outputRunningID.Value, var))
	            return false;

	        outputRunningID.Value = var;
	        return true;
	    }

	    private bool setOutputRunningCount()
	    {
	        if (outputRunningCount == null)
	            return false;

	        // Counts RUNNING lists, or gives -1 without a group.
	        int var = ScenelistGroup?.SceneLists.Count(s => s.State == ESceneListState.RUNNING) ?? -1;

	        if (Equals(outputRunningCount.Value, var))
	            return false;

	        outputRunningCount.Value = var;
	        return true;
	    }

	    private bool setOutputPausedID()
	    {
	        if (outputPausedID == null)
	            return false;

	        // Same as the running IDs, but for PAUSED lists.
	        var paused = ScenelistGroup?.SceneLists.Where(s => s.State == ESceneListState.PAUSED);
	        string var = null;
	        if (LumosTools.NotEmpty(paused))
	            var = LumosTools.Implode(paused.Select(c => c.ID), "; ");

	        if (Equals(outputPausedID.Value, var))
	            return false;

	        outputPausedID.Value = var;
	        return true;
	    }

	    private bool setOutputPausedCount()
	    {
	        if (outputPausedCount == null)
	            return false;

            // Counts PAUSED lists, or gives -1 without a group.
            int var = ScenelistGroup?.SceneLists.Count(s => s.State == ESceneListState.PAUSED) ?? -1;

            if (Equals(outputPausedCount.Value, var))
	            return false;

	        outputPausedCount.Value = var;
	        return true;
	    }

	    private bool setOutputStoppedID()
	    {
	        if (outputStoppedID == null)
	            return false;

	        // Same as the running IDs, but for STOPPED lists.
	        var stopped = ScenelistGroup?.SceneLists.Where(s => s.State == ESceneListState.STOPPED);
	        string var = null;
	        if (LumosTools.NotEmpty(stopped))
	            var = LumosTools.Implode(stopped.Select(c => c.ID), "; ");

	        if (Equals(outputStoppedID.Value, var))
	            return false;

	        outputStoppedID.Value = var;
	        return true;
	    }

	    private bool setOutputStoppedCount()
	    {
	        if (outputStoppedCount == null)
	            return false;

	        // Counts STOPPED lists, or gives -1 without a group.
	        int var = ScenelistGroup?.SceneLists.Count(s => s.State == ESceneListState.STOPPED) ?? -1;

            if (Equals(outputStoppedCount.Value, var))
	            return false;

	        outputStoppedCount.Value = var;
	        return true;
	    }

	    /// <summary>
	    /// Remembers the last trigger level so StartAllListsAsync fires only on a false-to-true
	    /// edge. For example, the inputs true, true, false, true start all lists twice. Null counts
	    /// as false.
	    /// </summary>
	    private bool start;
		public bool? Start
		{
			get
			{
				return start;
			}
            set
            {

                if (!start && value == true)
					ScenelistGroup?.StartAllListsAsync(null);

                start = value == true;
            }
		}

		/// <summary>
		/// Edge memory for Stop, with the same rule as Start: only a false-to-true change calls
		/// StopAllListsAsync.
		/// </summary>
		private bool stop;
		public bool? Stop
		{
			get
			{
				return stop;
			}
			set
			{

				if (!stop && value == true)
					ScenelistGroup?.StopAllListsAsync(null);

				stop = value == true;
			}
		}

		public ScenelistGroupNode(GraphNodeID id) :
			base(id, SCENELISTGROUB_TYPE, KnownCategories.SCENELISTS)
		{
		    // A manager that is not a SceneListManager leaves sm null, and every later lookup
		    // depends on it.
		    sm = SceneListManager.getInstance() as SceneListManager;
			Name = NAME;
		}

		protected override void OnAddedToGraph()
		{
			base.OnAddedToGraph();

            // The group is resolved before subscribing to manager events, so the first outputs
            // reflect the current input value.
            setScenelistGroupInternal();
			AssignEvents(true);
		}

		protected override void OnRemovedFromGraph()
		{
			base.OnRemovedFromGraph();
			AssignEvents(false);
		}

		/// <summary>
		/// Only Name and Number changes are mirrored; all other property changes are ignored.
		/// Processing is requested only when the port value really changed.
		/// </summary>
		private void ScenelistGroup_PropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			switch (args.PropertyName)
			{
				case "Name":
					if (setOutputName())
						OnProcessRequested();
					return;

                case "Number":
                    if (setOutputNumber())
						OnProcessRequested();
					return;

			}
		}

		public override void InitAfterLoadOrCreate(bool load)
		{
			base.InitAfterLoadOrCreate(load);
			// A loaded node resolves its group from the stored input value. New nodes are resolved
			// in OnAddedToGraph and on input changes.
			if (load) setScenelistGroupInternal();
		}

		public override void AddDefaultPorts()
		{
			// Reuses an existing port and also accepts the older "Scenelist Group" name, so saved
			// graphs keep their wiring. SingleOrDefault throws if two ports match.
			inputScenelistGroup = Inputs.SingleOrDefault(c => c.Name == "Cuelist Group" || c.Name == "Scenelist Group") ??
			                      AddInputPort(name: "Cuelist Group");

			inputScenelistGroup.ShortName = DummyT._("Cuelist Group");
			inputScenelistGroup.DefaultParameterType = typeof (NameNumberIDValue);
			// Ensures the input is never null, so an unset group appears as an empty string.
			inputScenelistGroup.Value = inputScenelistGroup.Value ?? string.Empty;
			// Every input change triggers a new lookup, and the setter refreshes all outputs when
			// the result differs.
			inputScenelistGroup.InputValueChanged += (sender, value) =>
			{
				setScenelistGroupInternal();
			};



            inputStartAll = Inputs.SingleOrDefault(c => c.Name == "START ALL") ??
			                AddInputPort(name: "START ALL");

			inputStartAll.ShortName = DummyT._("START ALL");
			// Trigger inputs are boolean and hidden from the parameter view, so they are driven
			// only by connections.
			inputStartAll.ShowAsParameter = false;
			inputStartAll.DefaultParameterType = typeof(bool);
            inputStartAll.InputValueChanged += (sender, value) =>
			{
				// Goes through the Start setter so the edge check applies.
				Start = ConvertToBoolResult(value);
			};



            inputStopAll = Inputs.SingleOrDefault(c => c.Name == "STOP ALL") ??
			               AddInputPort(name: "STOP ALL");

			inputStopAll.ShortName = DummyT._("STOP ALL");
			inputStopAll.ShowAsParameter = false;
			inputStopAll.DefaultParameterType = typeof(bool);
			inputStopAll.InputValueChanged += (sender, value) =>
			{
				Stop = ConvertToBoolResult(value);
			};


            
			// Output ports are looked up by name before being created, so reloading a graph keeps
			// existing ports and their connections.
			outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ?? AddOutputPort(name: "Name");
			outputName.ShortName = DummyT._("Name");

            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ?? AddOutputPort(name: "ID");
			outputID.ShortName = DummyT._("ID");

            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number") ?? AddOutputPort(name: "Number");
			outputNumber.ShortName = DummyT._("Number");

		    outputScenelistIDs = Outputs.SingleOrDefault(c => c.Name == "Cuelist IDs") ?? AddOutputPort(name: "Cuelist IDs");
		    outputScenelistIDs.ShortName = DummyT._("Cuelist IDs");

            outputScenelistCount = Outputs.SingleOrDefault(c => c.Name == "Cuelist Count") ?? AddOutputPort(name: "Cuelist Count");
		    outputScenelistCount.ShortName = DummyT._("Cuelist Count");

		    outputRunningID = Outputs.SingleOrDefault(c => c.Name == "Running IDs") ?? AddOutputPort(name: "Running IDs");
		    outputRunningID.ShortName = DummyT._("Running IDs");

            outputRunningCount = Outputs.SingleOrDefault(c => c.Name == "Running Count") ?? AddOutputPort(name: "Running Count");
		    outputRunningCount.ShortName = DummyT._("Running Count");

            outputPausedID = Outputs.SingleOrDefault(c => c.Name == "Paused IDs") ?? AddOutputPort(name: "Paused IDs");
		    outputPausedID.ShortName = DummyT._("Paused IDs");

            outputPausedCount = Outputs.SingleOrDefault(c => c.Name == "Paused Count") ?? AddOutputPort(name: "Paused Count");
		    outputPausedCount.ShortName = DummyT._("Paused Count");

            outputStoppedID = Outputs.SingleOrDefault(c => c.Name == "Stopped IDs") ?? AddOutputPort(name: "Stopped IDs");
		    outputStoppedID.ShortName = DummyT._("Stopped IDs");

            outputStoppedCount = Outputs.SingleOrDefault(c => c.Name == "Stopped Count") ?? AddOutputPort(name: "Stopped Count");
		    outputStoppedCount.ShortName = DummyT._("Stopped Count");
		}

		/// <summary>
		/// Exceptions from the lookup or the setter are logged and swallowed. If the lookup throws,
		/// the previously bound group stays.
		/// </summary>
		private void setScenelistGroupInternal()
		{
			try
			{
				ScenelistGroup = GetSceneListGroupByValue(inputScenelistGroup?.Value);
			}
			catch (Exception ex)
			{
				log.Error(string.Empty, ex);
			}
		}

		/// <summary>
		/// Resolution order is number first, then ID, then a case-insensitive name match. For
		/// example, "3" gives group number 3 if one exists, otherwise a group whose ID is "3",
		/// otherwise one named "3". Null or whitespace gives null.
		/// </summary>
		public ISceneListGroup GetSceneListGroupByValue(object value)
		{
			string val = value?.ToString() ?? string.Empty;

			if (!string.IsNullOrWhiteSpace(val))
			{
				uint? number = val.TryConvertToUInt32();

				if (number != null)
				{
					var scenelistGroup = sm.GetSceneListGroupByNumber(number.Value);
					if (scenelistGroup != null)
						return scenelistGroup;
				}

				var scenelistGroupByID = sm.GetSceneListGroupByID(val);
				if (scenelistGroupByID != null)
					return scenelistGroupByID;

				// If several groups share the name, the first one in SceneListGroups wins.
				var sceneListGroup = sm.SceneListGroups.FirstOrDefault(c => val.EqualsIgnoreCase(c.Name));
				return sceneListGroup;
			}

			return null;
		}

		/// <summary>
		/// Clearing the group also removes its event handlers and resets the outputs to null or -1.
		/// </summary>
		protected override void DisposeHook()
		{
			base.DisposeHook();
			AssignEvents(false);
			ScenelistGroup = null;
		}

		/// <summary>
		/// Handlers are always removed before adding, so repeated registration never subscribes
		/// twice and false simply detaches.
		/// </summary>
		private void AssignEvents(bool register)
		{
			sm.SceneListGroupChanged -= SceneListChanged;
			sm.SceneListGroupAdded -= OnSceneListAdded;
			sm.SceneListGroupRemoved -= OnSceneListRemoved;

			if (register)
			{
				sm.SceneListGroupChanged += SceneListChanged;
				sm.SceneListGroupAdded += OnSceneListAdded;
				sm.SceneListGroupRemoved += OnSceneListRemoved;
			}
		}

		private void SceneListChanged(IMessage message)
		{
			// A disposed node that still receives an event detaches itself instead of touching
			// released state.
			if (IsDisposed)
			{
				AssignEvents(false);
				return;
			}

			var m = (message as ScenelistChangedMessage);
			if (m == null)
				return;

            // START, STOP and CHANGED messages are ignored. Any other ScenelistChangedMessage
            // requests processing, whichever group it concerns.
            if (m.Type == ScenelistChangedMessage.EChangeType.START ||
                m.Type == ScenelistChangedMessage.EChangeType.STOP ||
			    m.Type == ScenelistChangedMessage.EChangeType.CHANGED)
		        return;

	        OnProcessRequested();
		}

		private void OnSceneListAdded(object sender, SceneListGroupEventArgs e)
		{
			if (IsDisposed)
			{
				AssignEvents(false);
				return;
			}

			// Only an unbound node retries the lookup, since the group named by the input may only
			// now exist. Processing is requested only if the retry succeeds.
			if (ScenelistGroup == null)
			{
				setScenelistGroupInternal();
				if(ScenelistGroup != null)
					OnProcessRequested();
			}
		}

		private void OnSceneListRemoved(object sender, SceneListGroupEventArgs e)
		{
			if (IsDisposed)
			{
				AssignEvents(false);
				return;
			}

			if (ScenelistGroup == null)
				return;

			// Only removal of the bound group matters. Clearing it resets every output to null or
			// -1 before processing is requested.
			if (Equals(ScenelistGroup, e.SceneListGroup))
			{
				ScenelistGroup = null;

				OnProcessRequested();
			}
		}
	}
}
