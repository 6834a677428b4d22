/*
 * Records the actions of one executor as timed nodes while the parent timecode is recording, then
 * replays them frame by frame during playback. Executor_OnExecutingAction turns fader moves into
 * pairs of LinearValueNode keyed by fader mode, and turns every other action into an
 * ExecutorActionNode. proccessNextFrame interpolates each fader key and fires the discrete nodes,
 * using processedActionNodes so that each discrete node fires only once per run; processStart and
 * processStop clear that list. The IsProcessing flag, set around each call into the executor,
 * stops the actions that playback triggers from being recorded again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Executor;
using LumosLIB.Tools;
using System.Collections.ObjectModel;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Tools.Collections;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Timecode.Tracks;

namespace org.symefen.lumos.Kernel.Timecode
{
    public class ExecutorTrack : Track
    {

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ExecutorTrack));

        private readonly ChangeEventList<IExecutor> _executors;

        /// <summary>
        /// Is this track currently processing a node?
        /// </summary>
        public Boolean IsProcessing { get; private set; }

        public ReadOnlyCollection<IExecutor> Executors
        {
            get
            {
                lock (_executors)
                {
                    // Copies the list while holding the lock, so callers get a snapshot that later
                    // replacements do not change.
                    return _executors.ToList().AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Nodes that must not fire again in the current run: those replayed this run, and those
        /// recorded during it. Only the discrete branch of proccessNextFrame reads this list.
        /// </summary>
        private List<ActionNode> processedActionNodes = new List<ActionNode>();

        public ExecutorTrack(String id) : base(id)
        {
            TrackType = ETrackType.EXECUTOR;

            _executors = new ChangeEventList<IExecutor>("Executor", OnExecutorsChanged, (c => c.Item.Name));
        }


        /// <summary>
        /// A discrete executor action at a tick, such as go or goto, with an optional argument in
        /// Value whose runtime type is kept in ValueType for saving.
        /// </summary>
        public class ExecutorActionNode : ActionNode
        {
            private Type valueType;
            public Type ValueType
            {
                get
                {
                    return valueType;
                }
                private set
                {
                    // Assigning the same type again leaves Dirty unchanged.
                    if (valueType == value)
                    {
                        return;
                    }
                    valueType = value;
                    Dirty = true;
                }
            }

            private object value;

            public object Value
            {
                get { return value; }
                set
                {
                    // Compares object references, so a new boxed 5 replacing an earlier boxed 5
                    // still counts as a change and sets Dirty.
                    if (this.value == value) return;
                    this.value = value;
                    ValueType = value.GetType(); 
                    Dirty = true;
                }
            }

            internal ExecutorActionNode() : base()
            {
            }

            /// <summary>
            /// Only the first parameter becomes Value; any further parameters are ignored.
            /// </summary>
            public ExecutorActionNode(String key, long tick, params Object[] parameter) : base(key, tick)
            {
                if (parameter != null)
                {
                    if (parameter.Length > 0)
                    {
                        Value = parameter[0];
                        // A node that was just built is not treated as modified.
                        Dirty = false;
                    }
                }
            }

            public ExecutorActionNode(ExecutorActionEventArgs e, long tick) : this(e.Action, tick, e.Parameter)
            {
            }

            public override void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
            {
                base.saveToManagedTree(item, context);
                // A node without a value writes neither key, and loading then leaves Value unset.
                if (Value != null)
                {
                    item.setValue<String>("ValueType", ValueType?.Name);
                    item.setValue<object>("Value", Value);
                }
            }

            public override void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
            {
                base.loadFromManagedTree(item, context);
                if (item.hasValue<String>("ValueType"))
                {
                    // Only Boolean, Int32 and UInt32 are restored; any other saved type name
                    // leaves Value null.
                    switch (item.getValue<String>("ValueType"))
                    {
                        case "Boolean":
                            Value = item.getValue<Boolean>("Value");
                            break;
                        case "Int32":
                            Value = item.getValue<Int32>("Value");
                            break;
                        case "UInt32":
                            Value = item.getValue<UInt32>("Value");
                            break;
                    }
                    Dirty = false;
                }
            }
        }

        public IExecutor Executor
        {
            get
            {
                return _executors.FirstOrDefault();
            }
            private set
            {
                // The old executor is captured first so its handler can be detached after the list
                // is replaced.
                IExecutor oldExecutor = Executor;
                _executors.Clear();
                if (value != null) _executors.Add(value);
                Childs = _executors.Select(s => ((IGUIExecutor)s).ID).ToArray();
                // Moves the handler from the old executor to the new one, so only the current
                // executor's actions are recorded.
                if (oldExecutor != null) oldExecutor.OnExecutingAction -= Executor_OnExecutingAction;
                if (value != null) value.OnExecutingAction += Executor_OnExecutingAction;
                OnPropertyChanged(new PropertyChangedEventArgs("Executor", ((IGUIExecutor)value)?.ID));
            }
        }

        internal void Executor_OnExecutingAction(IExecutor sender, ExecutorActionEventArgs e)
        {
            // Skips actions raised by this track's own replay, actions while recording is
            // disabled, and actions while the parent timecode is playing.
            if (IsProcessing || RecordingDisabled || (Parent is IGUITimecode && ((IGUITimecode)Parent).State == ETimecodeState.PLAYING)) 
            {
                //we received an action context from our processing routine, break up here, it is already processed at execute time
                return;
            }
            long tick = 0;
            if (Parent != null)
            {
                // With no parent the tick stays 0 and the action is recorded; with a parent it is
                // recorded only while the parent is recording.
                tick = ((IGUITimecode)Parent).TimeElapsed;
                if (!Parent.IsRecording) return;
            }
            // A fader action uses Parameter[1] as the fader mode, whose name becomes the node key,
            // and Parameter[0] and Parameter[2] as values.
            if(e.Action.Equals("fader")) {
                string key = ((EExecutorFaderMode)e.Parameter[1]).ToString();
                // The double casts unbox the parameters, so they must be boxed doubles, or this
                // throws InvalidCastException.
                ActionNode target = new LinearValueNode(key, tick, (Single)(double)e.Parameter[2]); //target value, old value
                ActionNode source = new LinearValueNode(key, tick, (Single)(double)e.Parameter[0]); //source value, new value
                // Both fader nodes share the same tick; adding them here has no effect on replay,
                // because linear values are interpolated without consulting this list.
                processedActionNodes.Add(target);
                processedActionNodes.Add(source);
                AddActionNode(target);
                AddActionNode(source);
            } else
            {
                // Marked as processed so a node recorded during a run does not fire again in that
                // same run.
                ActionNode node = new ExecutorActionNode(e, tick);
                processedActionNodes.Add(node);
                AddActionNode(node);
            }
        }
        #region executors

        private void OnExecutorsChanged(ChangeEventList<IExecutor> source, CollectionPropertyChangedEventArgs args)
        {
            
        }

        public void SetExecutor(IExecutor executor)
        {
            Executor = executor;
        }

        public void RemoveExecutor(IExecutor executor)
        {
            // Clears whatever executor is set, whichever executor is passed in.
            Executor = null;
        }

        #endregion

        public override void proccessNextFrame(long tick)
        {
            // Casts to the concrete executor so that SetActualValueWithMode and the direct action
            // methods can be called.
            Executor.Executor executor = (Executor.Executor)Executor; //we work on the core object directly!
            try
            {
                // Because one try block wraps the loop, an exception in one pair is logged and
                // skips the remaining pairs for this frame only.
                foreach (Pair<Type, String> pair in NodeTypeKeyPairs)
                {
                    if (pair.Left == typeof(LinearValueNode))
                    {
                        // The fader key is the enum name saved at recording time; an unknown name
                        // makes Enum.Parse throw.
                        EExecutorFaderMode mode = (EExecutorFaderMode)Enum.Parse(typeof(EExecutorFaderMode), pair.Right);
                        Single value = GetValueAtTickFromNodes(pair.Right, tick);
                        lock (executor)
                        {
                            // Set while holding the executor lock so that the action this call
                            // raises is ignored by Executor_OnExecutingAction.
                            IsProcessing = true;
                            executor.SetActualValueWithMode(value, mode, true);
                            IsProcessing = false;
                        }
                    }
                    else
                    {
                        /* the problem here is that the tick parameter is only incremented by the mastertimer, but this does not ensure the enumeration.next() call 
                         * as the tick parameter is long, and may be skipped but never be equal with a value
                         *  therefore: a > whereequals > firstordefault construction could lead to NULL while fetching the next Node
                         * 
                         * we now have to ensure this by jumping into next frame, when tick is GREATER than the tick - assuming the call that handled the 
                         * exact tick call in the current frame
                         */
                        var enumerable = ActionNodes.Except(processedActionNodes).OfType<ExecutorActionNode>().Where(n => n.Key.Equals(pair.Right)).OrderBy(n => n.Tick);
                        // The query is deferred and runs again for each call below, so it always
                        // reflects the current processed list.
                        if (!enumerable.Any()) {
                            continue; //we do not have a node for the current tick                                 
                        }
                        // An exact tick match comes first, otherwise the earliest unfired node at
                        // or before the tick. With nodes at 100 and 250 and frames at ticks 130
                        // and 260, tick 130 fires 100 and tick 260 fires 250. A single frame at
                        // tick 300 fires 100, and 250 fires on the next frame, because each key
                        // fires at most one node per frame.
                        ExecutorActionNode actionNode = enumerable.FirstOrDefault(n => n.Tick == tick);
                        if(actionNode == null) actionNode = enumerable.FirstOrDefault(n => tick >= n.Tick); 

                        if (actionNode == null)
                        {
                            continue; //we do not have a node for the current tick
                        }

                        lock (executor)
                        {
                            IsProcessing = true;
                            // Keys are matched case-insensitively; an unknown key calls nothing,
                            // but the node is still marked as processed.
                            switch (pair.Right.ToLowerInvariant())
                            {
                                case "go":
                                    executor.go();
                                    break;
                                case "stop":
                                    executor.stop();
                                    break;
                                case "goto":
                                    // Unboxes Value as an int, so goto and load need an Int32
                                    // value; flash, swop and stomp need a Boolean.
                                    executor.goTo((int)(actionNode.Value));
                                    break;
                                case "flash":
                                    executor.flash((Boolean)(actionNode.Value));
                                    break;
                                case "swop":
                                    executor.swop((Boolean)(actionNode.Value));
                                    break;
                                case "stomp":
                                    executor.stomp((Boolean)(actionNode.Value));
                                    break;
                                case "load":
                                    executor.load((int)(actionNode.Value));
                                    break;
                                case "goback":
                                    executor.goBack();
                                    break;
                                case "pause":
                                    executor.pause();
                                    break;
                                case "pauseback":
                                    executor.pauseBack();
                                    break;
                            }
                            IsProcessing = false;
                            processedActionNodes.Add(actionNode);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(String.Empty, e);
            }
            // Resets the flag also when an exception was thrown while it was set.
            IsProcessing = false;
        }

        public override void processStart()
        {
            // Emptying the list lets every recorded node fire again in the new run.
            processedActionNodes.Clear();
        }

        public override void processStop()
        {
            processedActionNodes.Clear();
        }

        public override void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // The ID is null when no executor is set.
            item.setValue("ExecutorID", ((IGUIExecutor)Executor)?.ID);
            base.saveToManagedTree(item, context);
        }

        public override void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            base.loadFromManagedTree(item, context);
            // A missing ID ends the load with an exception instead of leaving the track without an
            // executor.
            if (!item.hasValue<String>("ExecutorID"))
                throw ItemLoadException.UnableToLoad("ExecutorID", "ExecutorTrack");
            // Assigned through the setter, so Childs, the event subscription and the property
            // change are updated just as on a manual assignment.
            Executor = (ExecutorManager.getInstance().GetExecutorByID(item.getValue<String>("ExecutorID")));
        }
    }
}
