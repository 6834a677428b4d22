/*
 * Abstract base for timecode tracks. It keeps a locked list of action nodes, each a key at a tick.
 * LinearValueNode subclasses also carry a 0–1 value, which GetValueAtTickFromNodes interpolates.
 * After every add, remove or load, a read-only view and the distinct (type, key) pairs are
 * rebuilt. Name and options live in a TrackConfiguration fetched from SettingsManager. Its
 * property changes are forwarded and mark the track dirty. Save and load go through
 * ManagedTreeItem. Registration with MessageManager is undone on dispose, and subclasses supply
 * the processStart, proccessNextFrame and processStop playback steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Timecode.Tracks;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Settings;
using org.symefen.lumos.Kernel.Messaging;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Project;
using LumosLIB.Kernel;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Timecode
{
    /// <summary>
    /// Represents a track
    /// </summary>
    public abstract class Track : LumosRemoteObject, ITrack, IGUITrack, ITrackDefaultableParameter, IGUITimecodeChild, ILookupable, IParameterable<TrackParameter>, IMessageProducer, ILumosSaveable, IProjectItem, IDisposable
    {
        /// <summary>
        /// Used in this class only by DisposeHook, to log a failed unregister.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(Track));

        #region Base class ActionNode
        /// <summary>
        /// Base class for all actionnodes
        /// </summary>
        public class ActionNode : ILumosSaveable, IProjectItem
        {
            /// <summary>
            /// Assigning the current value is a no-op; any other value marks the node dirty.
            /// </summary>
            public string Key { get { return key; } set { if (key == value) return; key = value; dirty = true; } }
            public long Tick { get { return tick; } set { if (tick == value) return; tick = value; dirty = true; } }
            /// <summary>
            /// The setter is protected so LinearValueNode can mark itself dirty; save and load
            /// clear the flag when the IO context asks for ResetDirty.
            /// </summary>
            public bool Dirty { get { return dirty; } protected set { dirty = value; } }

            private long tick = 0;
            private string key;
            private bool dirty;

            /// <summary>
            /// Used by Track.loadFromManagedTree to build an empty node that loadFromManagedTree
            /// then fills; it skips key validation, so Key is null until loaded.
            /// </summary>
            internal ActionNode()
            {

            }

            public ActionNode(string key, long tick)
            {
                // A null, empty or whitespace-only key is rejected; tick is not checked, so
                // negative ticks are accepted.
                if (String.IsNullOrWhiteSpace(key))
                    throw new NotAllowedException();

                this.key = key;
                this.tick = tick;
            }

            public virtual void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
            {
                item.setValue<string>("Key", Key);
                item.setValue<long>("Tick", Tick);
                if (context.ResetDirty) Dirty = false;
            }

            public virtual void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
            {
                // Both values are checked before either is assigned, so a missing Tick leaves the
                // node's fields untouched.
                if (!item.hasValue<string>("Key")) throw ItemLoadException.UnableToLoad("Key", "ActionNode");
                if (!item.hasValue<long>("Tick")) throw ItemLoadException.UnableToLoad("Tick", "ActionNode");

                // Backing fields are written directly, bypassing the setters, so loading by itself
                // does not mark the node dirty.
                key = item.getValue<string>("Key");
                tick = item.getValue<long>("Tick");

                if (context.ResetDirty) Dirty = false;
            }
        }
        #endregion

        #region Base class LinearValueNode (For Keyed Tracks)
        /// <summary>
        /// Base class for Linear Value ActionNodes (Keyed Tracks)
        /// </summary>
        public class LinearValueNode : ActionNode
        {
            /// <summary>
            /// Unlike the constructor, this setter applies no 0–1 range check.
            /// </summary>
            public float Value { get { return value; } set { if (this.value == value) return;  this.value = value; Dirty = true; } }
            /// <summary>
            /// Defaults to 1, the same value GetValueAtTickFromNodes returns when a key has no
            /// nodes.
            /// </summary>
            private float value = 1;

            internal LinearValueNode()
            {

            }

            public LinearValueNode(string key, long tick, float value) :
                base(key, tick)
            {
                // The range is inclusive: 0 and 1 are accepted, while -0.1 or 1.2 throw.
                if (value < 0 || value > 1)
                    throw new ValueOutOfRangeException();

                this.value = value;
            }

            public override void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
            {
                base.saveToManagedTree(item, context);
                item.setValue<float>("Value", Value);
            }

            public override void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
            {
                base.loadFromManagedTree(item, context);
                // This check runs after the base load, so a missing Value throws only after Key
                // and Tick have already been assigned.
                if (!item.hasValue<float>("Value")) throw ItemLoadException.UnableToLoad("Value", "LinearValueNode");
                value = item.getValue<float>("Value");
            }
        }
        #endregion

        /// <summary>
        /// Added and Removed are raised by AddActionNode and RemoveActionNode while the node list
        /// lock is still held.
        /// </summary>
        public event EventHandler ActionNodeAdded;
        public event EventHandler ActionNodeRemoved;
        public event EventHandler ActionNodeChanged;

        public bool RecordingDisabled { get; set; }

        /// <summary>
        /// Also serves as the upper tick in interpolation. Without a parent it is long.MaxValue;
        /// otherwise it is the highest node tick, or 0 when there are no nodes.
        /// </summary>
        public virtual long Duration
        {
            get
            {
                if (Parent == null)
                    return long.MaxValue;
                else if (LumosLIB.Tools.LumosTools.NotEmpty(actionNodes))
                    return ActionNodes.Max(n => n.Tick);
                else
                    return 0;
            }
        }

        public ITimecode Parent { get; internal set; }

        private readonly string _id;
        private uint _trackNumber = 0;
        /// <summary>
        /// Null until Childs is assigned.
        /// </summary>
        private string[] _childs = null;
        private readonly TrackConfiguration _configuration;
        private readonly LumosMessageEvent _sceneListChanged;

        /// <summary>
        /// Every read and write of this list is guarded by locking on the list itself.
        /// </summary>
        private List<ActionNode> actionNodes = new List<ActionNode>();
        /// <summary>
        /// Wraps the same list rather than a copy; processNodeTypeKeyPairs reassigns it.
        /// </summary>
        public ReadOnlyCollection<ActionNode> ActionNodes { get; private set; }

        /// <summary>
        /// Grouping relies on Pair's own equality, so duplicate type/key combinations collapse only
        /// as far as Pair compares by its members.
        /// </summary>
        public LumosLIB.Tools.Pair<Type, string>[] NodeTypeKeyPairs { get; private set; }

        public Track(string id)
        {
            this._id = id;

            // The direct cast throws InvalidCastException if the returned parameterable is not a
            // TrackConfiguration.
            _configuration = (TrackConfiguration)SettingsManager.getInstance().GetClonedProjectParameterable("Track");
            // The handler is detached again in DisposeHook.
            _configuration.PropertyChanged += _configuration_PropertyChanged;

            // Runs on the empty list so ActionNodes and NodeTypeKeyPairs are non-null from
            // construction onward.
            processNodeTypeKeyPairs();
        }

        /// <summary>
        /// The finalizer passes false to the inherited Dispose, which leads into DisposeHook.
        /// </summary>
        ~Track()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Neither nulls nor duplicates are checked, so the same node can be added twice. Handlers
        /// run under the lock, so other threads touching the nodes wait for them.
        /// </summary>
        public void AddActionNode(ActionNode node)
        {
            lock (actionNodes)
            {
                actionNodes.Add(node);
                processNodeTypeKeyPairs();
                if (ActionNodeAdded != null)
                    ActionNodeAdded(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Removing a node that is not present leaves the list unchanged but still rebuilds the
        /// views and raises ActionNodeRemoved.
        /// </summary>
        public void RemoveActionNode(ActionNode node)
        {
            lock (actionNodes)
            {
                actionNodes.Remove(node);
                processNodeTypeKeyPairs();
                if (ActionNodeRemoved != null)
                    ActionNodeRemoved(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Callers hold the list lock, except the constructor, which runs before the track is
        /// shared.
        /// </summary>
        private void processNodeTypeKeyPairs()
        {
            ActionNodes = actionNodes.AsReadOnly();
            NodeTypeKeyPairs = actionNodes.GroupBy(an => new Pair<Type, string>(an.GetType(), an.Key)).Select(p => p.Key).ToArray();
        }

        #region Statics
        /// <summary>
        /// Returns the value at a tick of a key
        /// </summary>
        /// <param name="key">The to search key</param>
        /// <param name="tick">The tick to return the value</param>
        /// <returns>A float with between 0 and 1 at the searched parameter</returns>
        protected float GetValueAtTickFromNodes(string key, long tick)
        {
            lock (actionNodes)
            {
                // The ordered query is lazy and is re-enumerated by each call below. That stays
                // consistent only because everything runs under the lock.
                var nodes = actionNodes.OfType<LinearValueNode>().Where(n => n.Key.Equals(key)).OrderBy(n => n.Tick);

                // A key without LinearValueNodes, including a null key, yields full value 1.
                if (nodes.Count() == 0)
                    return 1;

                var evn = nodes.FirstOrDefault(n => n.Tick == tick);
                if (evn != null)
                    return evn.Value;

                // The exact match is handled above, so from here bevn.Tick < tick < aevn.Tick
                // whenever both exist, and the divisor below cannot be zero.
                var bevn = nodes.LastOrDefault(n => n.Tick <= tick);
                var aevn = nodes.FirstOrDefault(n => n.Tick >= tick);

                // Outside the node range the nearest value is held. With nodes at tick 100 = 0.2
                // and tick 300 = 0.6, tick 50 gives 0.2 and tick 400 gives 0.6.
                if (bevn == null && aevn != null)
                    return aevn.Value;
                else if (bevn != null && aevn == null)
                    return bevn.Value;

                var b = bevn != null ? bevn.Value : 0;
                var bt = bevn != null ? bevn.Tick : 0;
                var a = aevn != null ? aevn.Value : 0;
                var at = aevn != null ? aevn.Tick : Duration;

                // The cast to float happens before the division so the ratio keeps its fraction.
                // For tick 200 between the nodes above, the ratio is (200−100)/(300−100) = 0.5.
                var diffratio = (float)Math.Max(0, tick - bt) / (at - bt);

                // Linear blend: 0.2 + (0.6 − 0.2) × 0.5 = 0.4.
                return b + ((a - b) * diffratio);
            }
        }
        #endregion


        #region AbstractTrack
        public event LumosMessageEvent OnTrackChanged;

        /// <summary>
        /// When Overwritten, is called after all TrackDefaults are set and the track configuration is set to initialized.
        /// </summary>
        public virtual void processInitialize() { }

        /// <summary>
        /// Starts the track processing
        /// </summary>
        public abstract void processStart();
        /// <summary>
        /// This method is called on every update, must be implemented in overwritting tracks
        /// </summary>
        /// <param name="tick">The current playback tick</param>
        public abstract void proccessNextFrame(long tick);

        /// <summary>
        /// Stops the track processing
        /// </summary>
        public abstract void processStop();

        /// <summary>
        /// Processes the track lookup in the hierarchie
        /// </summary>
        /// <param name="parts">Query parts</param>
        /// <param name="pointer">The position in the query parts array</param>
        /// <returns>null if not found, or the requested object.</returns>
        public object lookupTrack(string[] parts, int pointer)
        {
            // Returns this track only when no query parts remain past the pointer. With parts
            // {"Track", "abc"}, pointer 2 gives this track and pointer 1 gives null.
            return (parts.Length > pointer) ? null : this;
        }

        /// <summary>
        /// Registers the Track on the MessageManager
        /// </summary>
        public void registerTrack()
        {
            // The track is registered under its ProducerID, "Track/" plus the ID.
            MessageManager.getInstance().registerMessageProducer(this);
        }

        /// <summary>
        /// Deregisters the track from the MessageManager
        /// </summary>
        public void unregisterTrack()
        {
            // NotRegisteredException is swallowed, so unregistering twice or without registering
            // is harmless; other exceptions reach the caller, such as DisposeHook, which logs
            // them.
            try
            {
                MessageManager.getInstance().deregisterMessageProducer(this);
            }
            catch (NotRegisteredException)
            {
            }
        }
        #endregion

        #region ITrack
        /// <summary>
        /// Returns the unique Track ID
        /// </summary>
        public string ID { get { return _id; } }

        /// <summary>
        /// Gets or sets the track number
        /// </summary>
        public uint Number
        {
            get
            {
                return _trackNumber;
            }
            set
            {
                _trackNumber = value;
                // The change event fires, and Dirty is set, even when the new number equals the
                // old one. The name "TrackNumber" matches the parameter name used below.
                OnPropertyChanged(new PropertyChangedEventArgs("TrackNumber", value));
            }
        }

        /// <summary>
        /// Gets or sets the childs that have been resolved
        /// </summary>
        public string[] Childs
        {
            get
            {
                return _childs;
            }
            set
            {
                _childs = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Childs", value));
            }
        }

        /// <summary>
        /// Gets or sets the track name
        /// </summary>
        public string Name { get { return _configuration.Name; } set { _configuration.Name = value; } }

        /// <summary>
        /// Gets or sets the track type
        /// </summary>
        public ETrackType TrackType { get; protected set; }

        /// <summary>
        /// Gets the options of the track
        /// </summary>
        public ETrackOptions Options { get { return _configuration.Options; } }
        /// <summary>
        /// Options are held in the configuration, so they are saved and loaded with it.
        /// </summary>
        public bool HasOption(ETrackOptions o) { return _configuration.HasOption(o); }
        public void SetOption(ETrackOptions o) { _configuration.SetOption(o); }
        public void ClearOption(ETrackOptions o) { _configuration.ClearOption(o); }
        #endregion

        #region ITrackGUI
        /// <summary>
        /// Occurs when a track property changes.
        /// </summary>
        public event PropertyChangedEvent PropertyChanged;

        /// <summary>
        /// Occurs when the track object gets disposed.
        /// </summary>
        public event EventHandler Disposed;

        #endregion

        #region ILookupable
        /// <summary>
        /// Returns the FQN of the track object.
        /// </summary>
        public string FQN
        {
            // Differs from ProducerID only by the leading slash.
            get { return "/Track/" + ID; }
        }
        #endregion

        #region IMessageProducer

        public string ProducerID
        {
            get { return "Track/" + ID; }
        }

        #endregion

        #region ILumosSaveable
        /// <summary>
        /// Returns true if the item is dirty
        /// </summary>
        public virtual bool Dirty { get; protected set; }

        /// <summary>
        /// Saves the track and its action nodes to a managed tree item
        /// </summary>
        /// <param name="item">The item to write to.</param>
        /// <param name="context">The IO context.</param>
        public virtual void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // ID is written for completeness; on load it is only checked for, since _id is
            // readonly.
            item.setValue<string>("Name", Name);
            item.setValue<string>("ID", ID);
            item.setValue<uint>("Number", Number);
            item.setValue<ETrackType>("Type", TrackType);

            // The configuration writes into the same item, so its value names share one namespace
            // with Name, ID, Number and Type.
            _configuration.saveToManagedTree(item, context);

            // Only the track's own flag is reset here; each node handles its own flag in its
            // saveToManagedTree.
            if (context.ResetDirty)
                Dirty = false;

            lock (actionNodes)
            {
                // Sorting by type name, key and tick makes the output independent of insertion
                // order.
                foreach (var node in actionNodes.OrderBy(n => n.GetType().Name).ThenBy(n => n.Key).ThenBy(n => n.Tick))
                {
                    var nodeitem = new ManagedTreeItem("ActionNode");
                    // The type name is what loadFromManagedTree switches on to pick the node
                    // class.
                    nodeitem.setValue<string>("Type", node.GetType().Name);
                    node.saveToManagedTree(nodeitem, context);
                    item.AddChild(nodeitem);
                }
            }
        }

        /// <summary>
        /// Loads the track and its action nodes from a managed tree item
        /// </summary>
        /// <param name="item">The item to read from.</param>
        /// <param name="context">The IO context.</param>
        public virtual void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // All four values are checked before any is applied, so a missing value leaves the
            // track unchanged.
            if (!item.hasValue<string>("Name")) throw ItemLoadException.UnableToLoad("Name", "Track");
            if (!item.hasValue<string>("ID")) throw ItemLoadException.UnableToLoad("ID", "Track");
            if (!item.hasValue<uint>("Number")) throw ItemLoadException.UnableToLoad("Number", "Track");
            // Type is required but not read back; TrackType stays as the subclass set it.
            if (!item.hasValue<ETrackType>("Type")) throw ItemLoadException.UnableToLoad("Type", "Track");

            // Setting Name and Number raises change events that mark the track dirty, so the
            // ResetDirty step must follow them.
            Name = item.getValue<string>("Name");
            Number = item.getValue<uint>("Number");
            _configuration.loadFromManagedTree(item, context);

            if (context.ResetDirty)
                Dirty = false;

            lock (actionNodes)
            {
                // Loaded nodes are appended to any existing nodes, and no ActionNodeAdded events
                // are raised.
                foreach (ManagedTreeItem node in item.GetChildren("ActionNode"))
                {
                    if (!node.hasValue<string>("Type")) throw ItemLoadException.UnableToLoad("Type", "ActionNode");

                    ActionNode an = null;

                    // Only the two listed names map to subclasses. Any other name, including other
                    // node subclasses, becomes a plain ActionNode that reads just Key and Tick.
                    switch(node.getValue<string>("Type"))
                    {
                        case "ExecutorActionNode":
                            an = new ExecutorTrack.ExecutorActionNode();
                            break;
                        case "LinearValueNode":
                            an = new Track.LinearValueNode();
                            break;
                        default:
                            an = new ActionNode();
                            break;
                    }

                    an.loadFromManagedTree(node, context);
                    actionNodes.Add(an);
                }
                // The views are rebuilt once after all nodes are in.
                processNodeTypeKeyPairs();
            }
        }
        #endregion

        #region IParameterable

        /// <summary>
        /// Each read builds a new list: configuration parameters first, then TrackNumber and
        /// TrackType, then the subclass's AbstractParameters.
        /// </summary>
        public List<TrackParameter> Parameters
        {
            get
            {
                // The configuration parameters are added here; the default AbstractParameters adds
                // none of its own.
                List<TrackParameter> param = _configuration.Parameters.Cast<TrackParameter>().ToList();

                // create parameter descriptions
                param.Add(new TrackParameter("TrackNumber", "TrackNumber", typeof(uint)));
                param.Add(new TrackParameter("TrackType", "TrackType", typeof(ETrackType)));
                param.AddRange(AbstractParameters);

                return param;
            }
        }

        /// <summary>
        /// Overridden by subclasses to expose their own parameters; each call returns a new list.
        /// </summary>
        protected virtual List<TrackParameter> AbstractParameters 
        {
            get 
            {
                return new List<TrackParameter>();
            }
        }

        /// <summary>
        /// The configuration is asked first, and a null result means it did not answer. A
        /// configuration parameter whose value is null therefore falls through to the checks below.
        /// </summary>
        public object getParameter(TrackParameter parameter)
        {
            object result = _configuration.getParameter(parameter);

            if (result == null)
            {
                // return parameters
                if (object.Equals(parameter.Name, "TrackNumber")) return Number;
                else if (object.Equals(parameter.Name, "TrackType")) return TrackType;
                else return getAbstractParameter(parameter);
            }

            return result;
        }

        public virtual object getAbstractParameter(TrackParameter parameter)
        {
            return null;
        }
        
        /// <summary>
        /// Only TrackNumber is handled outside the configuration; TrackType cannot be set here. The
        /// value must be a boxed uint, or the cast throws. With Number 3, setting 3 returns false
        /// and raises nothing. Setting 5 raises a TrackNumber change and then a parameter change.
        /// </summary>
        public bool setParameter(TrackParameter parameter, object value)
        {
            bool result = _configuration.setParameter(parameter, value);

            if (!result)
            {
                if (object.Equals(parameter.Name, "TrackNumber")) if (result = Number != (uint)value) Number = (uint)value;
            }

            if (result)
                OnPropertyChanged(new ParameterChangedEventArgs("Parameter", parameter, value));

            return result;
        }

        /// <summary>
        /// Follows exactly the same path as setParameter, including the configuration call and the
        /// TrackNumber fallback.
        /// </summary>
        public bool setAbstractParameter(TrackParameter parameter, object value)
        {
            bool result = _configuration.setParameter(parameter, value);

            if (!result)
            {
                if (object.Equals(parameter.Name, "TrackNumber")) if (result = Number!=(uint)value) Number = (uint)value;
            }

            if (result)
                OnPropertyChanged(new ParameterChangedEventArgs("Parameter", parameter, value));
            return result;
        }

        /// <summary>
        /// Validation is delegated entirely to the configuration; TrackNumber is not checked here.
        /// </summary>
        public bool testParameter(TrackParameter parameter, object value)
        {
            return _configuration.testParameter(parameter, value);
        }

        #endregion

        /// <summary>
        /// Forwarding through OnPropertyChanged also marks the track dirty whenever its
        /// configuration changes.
        /// </summary>
        private void _configuration_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            OnPropertyChanged(args);
        }

        #region OnEvent

        /// <summary>
        /// Dirty is set before handlers run, so they observe the track as dirty.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            Dirty = true;
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
        #endregion

        #region IDispose
        /// <summary>
        /// Order: base cleanup, detach the configuration handler, unregister, then raise Disposed.
        /// This also runs on the finalizer path, where disposing is false.
        /// </summary>
        protected override void DisposeHook(bool disposing)
        {
            base.DisposeHook(disposing);
            if (_configuration != null) _configuration.PropertyChanged -= _configuration_PropertyChanged;

            try
            {
                unregisterTrack();
            }
            catch (Exception ex)
            {
                // Placeholder {1} receives Name and {0} receives ID.
                log.Error("Error when unregistering while Disposing Track {1}, ID: {0}.", ex, ID, Name);
            }

            OnDispose();
        }

        /// <summary>
        /// Raises the Disposed event.
        /// </summary>
        private void OnDispose()
        {
            if (Disposed != null)
                Disposed(this, EventArgs.Empty);
        }
        #endregion
    }
}
