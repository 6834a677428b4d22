/*
 * Holds an ordered, ID-keyed list of scene entries together with the container's own delay and
 * fade values, and keeps the aggregate scene timing figures (duration, fade start, fade time,
 * delay) up to date. Every add, insert, move, delete or clear works under a lock on the entry
 * dictionary, renumbers the entries' indexes and recalculates timing where it can change. It then
 * raises EntryContainerChanged and PropertyChanged. Change notifications of the SETTINGS kind can
 * be held back by nested Suspend/Resume calls, which loading from a managed tree uses. Saving and
 * loading, disposal and path-based lookup of entries, filters and state views round out the
 * container.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using LumosLIB.Tools.Collections;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.PropertyValue.Filter;
using org.symefen.lumos.Kernel.Resource;
using IOError = org.symefen.lumos.Kernel.Resource.IOError;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Entry.Factory;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Messaging;

namespace org.symefen.lumos.Kernel.Scene
{
    public abstract class AbstractEntryContainer : LumosRemoteObject, IEntryContainer
    {
        /// <summary>
        /// Shared by all instances; used for the warnings and messages about entries moved between
        /// containers and entries skipped on save.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance<AbstractEntryContainer>();
        private readonly string id;

        /// <summary>
        /// Keeps entries in display order and keyed by entry ID, so an ID can appear only once. The
        /// same object is the lock for every read and write of the list.
        /// </summary>
        private readonly OrderedDictionary<string, ISceneEntry> sceneEntrys = new OrderedDictionary<string, ISceneEntry>();
        private string name;
        /// <summary>
        /// Each of the four timing values starts as a static value of 0, so a new container has no
        /// delay or fade until one is assigned or loaded.
        /// </summary>
        private IFannedValue _delay = new StaticFannedValue(0);
        private IFannedValue _delayDown = new StaticFannedValue(0);
        private IFannedValue _fade = new StaticFannedValue(0);
        private IFannedValue _fadeDown = new StaticFannedValue(0);
        /// <summary>
        /// These five fields cache the results of calculateSceneDuration and the start time; they
        /// change only through the matching properties so the OnScene...Set hooks always run.
        /// </summary>
        private long _sceneDuration;
        private long _sceneFadeStart;
        private long _sceneFadeTime;
        private long _sceneDelayTime;
        private long _sceneStartTime;

        /// <summary>
        /// Nesting depth of SuspendEntryChangedEvent calls; SETTINGS notifications are sent only
        /// while it is 0.
        /// </summary>
        private int _entryChangeEventSuspendedCounter = 0;
        /// <summary>
        /// Records that a SETTINGS notification was held back during suspension, so
        /// ResumeEntryChangedEvent knows to send one when the count returns to 0.
        /// </summary>
        private bool _entryChangeEventFired = false;

        protected AbstractEntryContainer(string id)
        {
            this.id = id;
        }

        /// <summary>
        /// Runs only if the object was not disposed explicitly and passes false, so DisposeHook is
        /// told it is not an explicit dispose.
        /// </summary>
        ~AbstractEntryContainer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while other threads
        /// change the container.
        /// </summary>
        public virtual ReadOnlyCollection<ISceneEntry> SceneEntrys
        {
            get
            {
                lock (sceneEntrys)
                    return sceneEntrys.Values.ToList().AsReadOnly();
            }
        }

        public ReadOnlyCollection<IGUISceneEntry> GUISceneEntrys
        {
            // Cast throws if any entry does not implement IGUISceneEntry.
            get { return SceneEntrys.Cast<IGUISceneEntry>().ToList().AsReadOnly(); }
        }

        public event LumosMessageEvent EntryContainerChanged;

        public string ID
        {
            get { return id; }
        }

        public abstract string FQN { get; }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                // Raising PropertyChanged also sets Dirty, so renaming marks the container as
                // needing a save.
                OnPropertyChanged(new PropertyChangedEventArgs("Name", value));
            }
        }

        public event PropertyChangedEvent PropertyChanged;

        public bool IsDelayDownSet { get; set; }

        public bool IsFadeDownSet { get; set; }

        /// <summary>
        /// Each timing setter stores the value, recomputes the scene timing from it and sends a
        /// SETTINGS notification, which is held back while events are suspended.
        /// </summary>
        public virtual IFannedValue Delay
        {
            get { return _delay; }
            set
            {
                _delay = value;
                calculateSceneDuration();
                OnEntryContainerChanged();
            }
        }

        public virtual NumericFannedValue GUIDelay
        {
            get
            {
                // Converts the stored value for the GUI using only its first operator and its
                // values as objects, shown as a percent type.
                if (Delay == null) return null;
                object[] v = Delay.ToObjectArray();
                return NumericFannedValue.FromOperatorAndValues(Delay.Operators[0], v, Lumos.GUI.UICustomization.EUiValueType.Percent);
            }
            set
            {
                // Going through Delay first means timing is recomputed and EntryContainerChanged
                // runs before the GUI-specific PropertyChanged is raised.
                Delay = FannedValueManager.getInstance().getValueInstance(value.Operator, value.FanningValues);

                OnPropertyChanged(new PropertyChangedEventArgs("GUIDelay", value));
            }
        }

        public virtual IFannedValue DelayDown
        {
            // Until a separate down delay is set, the down delay is the up delay, so callers
            // always get a usable value.
            get { return IsDelayDownSet ? _delayDown : _delay; }
            set
            {
                // Assigning null clears the flag, which makes the getter fall back to Delay again
                // instead of returning null.
                IsDelayDownSet = (value != null);
                _delayDown = value;
                calculateSceneDuration();
                OnEntryContainerChanged();
            }
        }

        public virtual NumericFannedValue GUIDelayDown
        {
            get
            {
                // Returns null while no separate down delay is set, so the GUI can tell an
                // inherited value from an explicit one even though DelayDown itself is not null.
                if (!IsDelayDownSet || DelayDown == null) return null;
                object[] v = DelayDown.ToObjectArray();
                return NumericFannedValue.FromOperatorAndValues(DelayDown.Operators[0], v, Lumos.GUI.UICustomization.EUiValueType.Percent);
            }
            set
            {
                // A null GUI value clears the separate down delay so the container goes back to
                // using Delay.
                if (value != null)
                    DelayDown = FannedValueManager.getInstance().getValueInstance(value.Operator, value.FanningValues);
                else
                    DelayDown = null;

                OnPropertyChanged(new PropertyChangedEventArgs("GUIDelayDown", value));
            }
        }

        public virtual IFannedValue Fade
        {
            get { return _fade; }
            set
            {
                _fade = value;
                calculateSceneDuration();
                OnEntryContainerChanged();
            }
        }

        public virtual NumericFannedValue GUIFade
        {
            get
            {
                if (Fade == null) return null;
                object[] v = Fade.ToObjectArray();
                return NumericFannedValue.FromOperatorAndValues(Fade.Operators[0], v, Lumos.GUI.UICustomization.EUiValueType.Percent);
            }
            set
            {
                Fade = FannedValueManager.getInstance().getValueInstance(value.Operator, value.FanningValues);

                OnPropertyChanged(new PropertyChangedEventArgs("GUIFade", value));
            }
        }

        public virtual IFannedValue FadeDown
        {
            // Same fallback as DelayDown: with no separate down fade, Fade is returned.
            get { return IsFadeDownSet ? _fadeDown : _fade; }
            set
            {
                IsFadeDownSet = (value != null);
                _fadeDown = value;
                calculateSceneDuration();
                OnEntryContainerChanged();
            }
        }

        public virtual NumericFannedValue GUIFadeDown
        {
            get
            {
                // Null here means no separate down fade, not that the fade is missing.
                if (!IsFadeDownSet || FadeDown == null) return null;
                object[] v = FadeDown.ToObjectArray();
                return NumericFannedValue.FromOperatorAndValues(FadeDown.Operators[0], v, Lumos.GUI.UICustomization.EUiValueType.Percent);
            }
            set
            {
                if (value != null)
                    FadeDown = FannedValueManager.getInstance().getValueInstance(value.Operator, value.FanningValues);
                else
                    FadeDown = null;

                OnPropertyChanged(new PropertyChangedEventArgs("GUIFadeDown", value));
            }
        }

        /// <summary>
        /// Lets a caller report that an entry changed. Timing is recomputed because an entry's own
        /// times feed the maximum and minimum values, and a SETTINGS notification follows.
        /// </summary>
        public void informEntryChanged(ISceneEntry entry)
        {
            calculateSceneDuration();
            OnEntryContainerChanged();
        }

        /// <summary>
        /// The private setters of the four computed timing values are written only by
        /// calculateSceneDuration. They call their hook on every recalculation, even when the value
        /// is unchanged.
        /// </summary>
        public long SceneDuration
        {
            get { return _sceneDuration; }
            private set
            {
                _sceneDuration = value;
                OnSceneDurationSet(value);
            }
        }

        public long SceneFadeTime
        {
            get { return _sceneFadeTime; }
            private set
            {
                _sceneFadeTime = value;
                OnSceneFadeTimeSet(value);
            }
        }

        public long SceneFadeStart
        {
            get { return _sceneFadeStart; }
            private set
            {
                _sceneFadeStart = value;
                OnSceneFadeStartSet(value);
            }
        }

        public long SceneDelayTime
        {
            get { return _sceneDelayTime; }
            private set
            {
                _sceneDelayTime = value;
                OnSceneDelayTimeSet(value);
            }
        }

        /// <summary>
        /// Unlike the computed timings, the start time can be set from outside. It both calls its
        /// hook and raises PropertyChanged, which also marks the container dirty.
        /// </summary>
        public long SceneStartTime
        {
            get { return _sceneStartTime; }
            set
            {
                _sceneStartTime = value;
                OnSceneStartTimeSet(value);
                OnPropertyChanged(new PropertyChangedEventArgs("SceneStartTime", value));
            }
        }

        public bool addSceneEntry(ISceneEntry entry)
        {
            // The single-entry add, insert and delete methods wrap the entry in a sequence and
            // delegate to the batch versions, so all rules live in one place.
            return addSceneEntrys(entry.ToEnumerable());
        }

        public bool addSceneEntrys(IEnumerable<ISceneEntry> entries)
        {
            // An index of -1 is out of range and so means append.
            return insertSceneEntrys(entries, -1);
        }

        public bool insertSceneEntry(ISceneEntry entry, int index)
        {
            return insertSceneEntrys(entry.ToEnumerable(), index);
        }

        /// <summary>
        /// Inserts new entries as a block starting at index, keeping their given order. For
        /// example, with 3 entries and index 1, two new entries land at positions 1 and 2, the old
        /// entries 1 and 2 move to 3 and 4, and the ADDED message carries indexes [1, 2]. Entries
        /// that are null, have a null PropertyValue, or whose ID is already present are skipped
        /// silently. Returns true only if at least one entry was added.
        /// </summary>
        public bool insertSceneEntrys(IEnumerable<ISceneEntry> entries, int index)
        {
            if (entries.Empty()) return false;
            // Checked before taking the lock; one disposed entry rejects the whole batch, and
            // nothing is added.
            if (entries.Any(c => c.IsDisposed)) throw new InvalidOperationException("Can't add disposed Entries!");

            var ret = false;
            lock (sceneEntrys)
            {
                // Any index below 0 or past the end is turned into an append.
                if (index < 0 || index > sceneEntrys.Count)
                    index = sceneEntrys.Count;

                List<int> addedIndexes = new List<int>();
                List<string> addedIds = new List<string>();

                foreach (var entry in entries.NotNull().Where(c => c.PropertyValue != null))
                {
                    if (!sceneEntrys.ContainsKey(entry.ID))
                    {
                        sceneEntrys.Insert(index, entry.ID, entry);

                        addedIndexes.Add(index);
                        addedIds.Add(entry.ID);

                        // The old container is read before EntryContainer is reassigned. Its
                        // deleteSceneEntry therefore still finds the entry, removes it from the
                        // old list and clears the link, and then the link is set to this
                        // container.
                        if (entry.EntryContainer != null)
                        {
                            log.Warn("SceneEntry of EntryContainer {0} was not removed before adding to {1}: {2}", entry.EntryContainer.Name, Name, new StackTrace(true));
                            entry.EntryContainer.deleteSceneEntry(entry);
                        }

                        entry.EntryContainer = this;

                        // Only advanced after a real insert, so skipped entries leave no gaps in
                        // the block.
                        index++;
                    }
                }

                if (addedIndexes.Count > 0 && addedIds.Count > 0)
                {
                    // EntryIndex of every entry is rewritten because all entries after the
                    // insertion point have shifted.
                    assignEntryIndexes();

                    calculateSceneDuration();
                    // The ADDED message goes straight to the event and is not held back by
                    // SuspendEntryChangedEvent. It is raised while the lock is still held.
                    OnEntryContainerChanged(new EntryContainerChangedMessage(ID, EntryContainerChangedMessage.EChangeType.ADDED, addedIndexes.ToArray(), addedIds.ToArray()));
                    OnPropertyChanged(new PropertyChangedEventArgs("GUISceneEntrys"));

                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Moves an existing entry to a new position. An out-of-range target means the last
        /// position, and the target index is applied to the list after the entry has been taken
        /// out. Timing is not recomputed, because the timing values are maxima and minima over all
        /// entries and do not depend on order. Returns false for null or unknown entries, and true
        /// when the entry is already in place.
        /// </summary>
        public bool moveSceneEntry(ISceneEntry entry, int targetIndex)
        {
            if (entry == null)
                return false;

            lock (sceneEntrys)
            {
                if (targetIndex < 0 || targetIndex >= sceneEntrys.Count)
                    targetIndex = sceneEntrys.Count - 1;

                if (!sceneEntrys.ContainsKey(entry.ID))
                    return false;

                // Relies on EntryIndex being current, which assignEntryIndexes keeps up after
                // every change.
                if (entry.EntryIndex == targetIndex)
                    return true;

                sceneEntrys.Remove(entry.ID);
                sceneEntrys.Insert(targetIndex, entry.ID, entry);

                if (entry.EntryContainer != this)
                    entry.EntryContainer = this;

                assignEntryIndexes();
                // A move is reported as a SETTINGS change rather than an ADDED or REMOVED message.
                OnEntryContainerChanged();
                OnPropertyChanged(new PropertyChangedEventArgs("GUISceneEntrys"));
                return true;
            }
        }

        public bool deleteSceneEntry(ISceneEntry entry)
        {
            return deleteSceneEntrys(entry.ToEnumerable());
        }

        /// <summary>
        /// Removes the entries that are present by ID and ignores the rest. Returns true if at
        /// least one was removed.
        /// </summary>
        public bool deleteSceneEntrys(IEnumerable<ISceneEntry> entries)
        {
            if (entries.Empty()) return false;

            var ret = false;
            lock (sceneEntrys)
            {
                List<string> removedIds = new List<string>();
                foreach (var e in entries.NotNull())
                {
                    if (sceneEntrys.Remove(e.ID))
                    {
                        removedIds.Add(e.ID);
                        // Only detaches entries that still point here, so an entry that already
                        // belongs elsewhere keeps its link.
                        if (e.EntryContainer == this)
                            e.EntryContainer = null;
                    }
                }
                if (removedIds.Count > 0)
                {
                    assignEntryIndexes();

                    calculateSceneDuration();
                    // Indexes are passed as null because the removed entries no longer have a
                    // position, and only their IDs are reported.
                    OnEntryContainerChanged(new EntryContainerChangedMessage(ID, EntryContainerChangedMessage.EChangeType.REMOVED, null, removedIds.ToArray()));
                    OnPropertyChanged(new PropertyChangedEventArgs("GUISceneEntrys"));

                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Detaches every entry that points here without disposing it. With no entries left, the
        /// recalculated timing comes only from the container's own delay and fade values.
        /// </summary>
        public void clearSceneEntrys()
        {
            lock (sceneEntrys)
            {
                foreach (var k in sceneEntrys.Values)
                {
                    if (k.EntryContainer == this)
                        k.EntryContainer = null;
                }
                sceneEntrys.Clear();
                calculateSceneDuration();
            }
            // Unlike add and delete, the notifications here are raised after the lock is released
            // and carry no entry IDs.
            OnEntryContainerChanged();
            OnPropertyChanged(new PropertyChangedEventArgs("GUISceneEntrys"));
        }

        private void assignEntryIndexes()
        {
            // Nested lock on the same object is allowed because C# monitors are reentrant, and it
            // is reached from methods that already hold it.
            lock (sceneEntrys)
            {
                for (int i = 0; i < sceneEntrys.Count; i++)
                    sceneEntrys[i].EntryIndex = i;
            }
        }

        /// <summary>
        /// Lookup by ID returns null for a null or unknown ID instead of throwing.
        /// </summary>
        public ISceneEntry this[string entryID]
        {
            get
            {
                if (entryID == null)
                    return null;

                lock (sceneEntrys)
                {
                    if (sceneEntrys.ContainsKey(entryID))
                        return sceneEntrys[entryID];
                    else
                        return null;
                }
            }
        }

        public ISceneEntry this[int entryIndex]
        {
            get
            {
                lock (sceneEntrys)
                {
                    // Lookup by position throws for out-of-range indexes, unlike the ID lookup.
                    if (entryIndex < 0 || entryIndex >= sceneEntrys.Count)
                        throw new ArgumentOutOfRangeException("EntryIndex is not in Range!");
                    return sceneEntrys[entryIndex];
                }
            }
        }

        /// <summary>
        /// Aggregates timing over a snapshot of the entries: the longest entry duration, the
        /// earliest entry fade start and the longest delay. The fade-time output of getMaxTimes is
        /// not used.
        /// </summary>
        private void calculateSceneDuration()
        {
            long maxDuration = 0;
            long minFadeTime = Int64.MaxValue;
            long maxDelay = 0;
            var entries = SceneEntrys;
            foreach (var entry in entries)
            {
                long duration, fadeTime, fadeStart, delayTime;
                entry.getMaxTimes(out duration, out fadeStart, out delayTime, out fadeTime, false);
                maxDuration = Math.Max(maxDuration, duration);
                minFadeTime = Math.Min(minFadeTime, fadeStart);
                maxDelay = Math.Max(maxDelay, delayTime);
            }

            bool noEntries = entries.Count == 0;
            // With no entries, the container's own values are used. For example, Fade values [100,
            // 200] and Delay values [0, 50], with no separate down values so the down getters
            // return the same arrays, give a max fade of 200, a max delay of 50, a fade start of 0
            // and a duration of 250.
            if (noEntries)
            {
                long maxFadeTime = 0;
                if (Fade != null) maxFadeTime = Math.Max(maxFadeTime, (Fade.ToObjectArray().Max(c => Convert.ToInt64(c))));
                if (FadeDown != null) maxFadeTime = Math.Max(maxFadeTime, (FadeDown.ToObjectArray().Max(c => Convert.ToInt64(c))));
                if (Delay != null)
                {
                    maxDelay = Math.Max(maxDelay, (Delay.ToObjectArray().Max(c => Convert.ToInt64(c))));
                    minFadeTime = Math.Min(minFadeTime, (Delay.ToObjectArray().Min(c => Convert.ToInt64(c))));
                }
                if (DelayDown != null)
                {
                    maxDelay = Math.Max(maxDelay, (DelayDown.ToObjectArray().Max(c => Convert.ToInt64(c))));
                    minFadeTime = Math.Min(minFadeTime, (DelayDown.ToObjectArray().Min(c => Convert.ToInt64(c))));
                }

                // Here the duration is the longest fade plus the longest delay, while with entries
                // it is the longest entry duration.
                maxDuration = maxFadeTime + maxDelay;
            }
            // Still Int64.MaxValue means nothing set a fade start (no entries and both delays
            // null), so 0 is used.
            if (minFadeTime == Int64.MaxValue) minFadeTime = 0;

            // SceneFadeStart must be assigned before SceneFadeTime, because the fade time is
            // computed from the new fade start through its property.
            SceneFadeStart = minFadeTime;
            SceneDelayTime = maxDelay;
            SceneFadeTime = maxDuration - SceneFadeStart;
            SceneDuration = maxDuration;
        }

        /// <summary>
        /// The empty hooks let subclasses react each time a timing value is stored.
        /// </summary>
        protected virtual void OnSceneDurationSet(long duration)
        {
        }

        protected virtual void OnSceneFadeTimeSet(long fadeTime)
        {
        }

        protected virtual void OnSceneFadeStartSet(long fadeStart)
        {
        }

        protected virtual void OnSceneDelayTimeSet(long delayTime)
        {
        }

        protected virtual void OnSceneStartTimeSet(long startTime)
        {
        }

        /// <summary>
        /// Set by every PropertyChanged and reset after load or save only when the IO context asks
        /// for it.
        /// </summary>
        public bool Dirty { get; protected set; }

        /// <summary>
        /// Loads the name, the four timing values and, when SaveAndLoadEntries allows, the child
        /// "Entry" items. A missing name throws before anything changes. Entries that fail to load
        /// are collected and the rest are still added, so one bad entry does not abort the scene.
        /// </summary>
        public virtual void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            if (!item.hasValue<string>("Name")) throw ItemLoadException.UnableToLoad("Name", "AbstractEntryContainer");

            // Each timing setter below would otherwise send its own SETTINGS message. While
            // suspended they collapse into at most one, sent on resume.
            SuspendEntryChangedEvent();
            try
            {

            Name = item.getValue<string>("Name");

            // Values missing from the item leave the current values as they are.
            if (item.hasValue<IFannedValue>("Delay")) Delay = item.getValue<IFannedValue>("Delay");
            if (item.hasValue<IFannedValue>("DelayDown")) DelayDown = item.getValue<IFannedValue>("DelayDown");
            if (item.hasValue<IFannedValue>("Fade")) Fade = item.getValue<IFannedValue>("Fade");
            if (item.hasValue<IFannedValue>("FadeDown")) FadeDown = item.getValue<IFannedValue>("FadeDown");

            if (SaveAndLoadEntries)
            {
                List<ISceneEntry> entries = new List<ISceneEntry>();
                IOError entriesError = null;
                // Makes this container the current context while the entries load; the finally
                // block pops it even if an entry throws.
                context.PushContext(this);
                try
                {
                foreach (var entryItem in item.GetChildren("Entry"))
                {
                    // Entries without an ID abort the whole load rather than being skipped.
                    if (!entryItem.hasValue<string>("ID")) throw ItemLoadException.UnableToLoadIn("ID", "Entry", "AbstractEntryContainer");

                    ISceneEntry entry = null;
                    // The PresetType flag decides which factory method builds the entry, mirroring
                    // the flag written on save.
                    if (entryItem.hasValue<bool>("PresetType") && entryItem.getValue<bool>("PresetType"))
                        entry = SceneEntryFactory.CreatePresetEntry(entryItem.getValue<string>("ID"));
                    else
                        entry = SceneEntryFactory.CreateSceneEntry(entryItem.getValue<string>("ID"));

                    try
                    {
                        entry.loadFromManagedTree(entryItem, context);
                        entries.Add(entry);
                    }
                    catch (ItemLoadException e)
                    {
                        // Errors of type DROPPED are dropped without a report, and all other
                        // failures are gathered under one parent error naming the scene.
                        if (e.ErrorType != EErrorType.DROPPED)
                        {
                            if (entriesError == null)
                            {
                                entriesError = new IOError(EErrorType.ERROR, Translatable._("Error loading complete Scene {0}. There could be a loss of information!", Name), Name);
                            }

                            entriesError.PushIOError(new IOError(EErrorType.ERROR, e.ErrorMessage, "Entry", e));
                        }
                    }
                }
                }
                finally
                {
                    context.PopContext();
                }

                // The ADDED message from here is sent even during suspension, since
                // insertSceneEntrys bypasses the suspend counter.
                addSceneEntrys(entries);
                if (entriesError != null) context.PushIOError(entriesError);
            }

            }
            finally
            {
                ResumeEntryChangedEvent();
            }
            // Done after the setters above, because setting Name raised PropertyChanged and made
            // the container dirty.
            if (context.ResetDirty) Dirty = false;
        }

        public virtual void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue<string>("Name", Name);
            item.setValue<string>("ID", ID);

            if (Delay != null) item.setValue<IFannedValue>("Delay", Delay);
            // The down values are written only when set on their own, so a reload keeps them
            // falling back to Delay and Fade.
            if (IsDelayDownSet && DelayDown != null) item.setValue<IFannedValue>("DelayDown", DelayDown);
            if (Fade != null) item.setValue<IFannedValue>("Fade", Fade);
            if (IsFadeDownSet && FadeDown != null) item.setValue<IFannedValue>("FadeDown", FadeDown);

            if (SaveAndLoadEntries)
            {
                foreach (var entry in SceneEntrys)
                {
                    ManagedTreeItem entryItem = new ManagedTreeItem("Entry");
                    // Lets the load side choose the preset factory for this entry.
                    if (entry is PresetEntry) entryItem.setValue<bool>("PresetType", true);
                    try
                    {
                        entry.saveToManagedTree(entryItem, context);
                        // The child item is attached only after the entry saved without error, so
                        // a failed entry leaves no partial item behind.
                        item.AddChild(entryItem);
                    }
                    catch (NotExistingException)
                    {
                        log.Info("Not saving SceneEntry {0} of Scene {1} because Group doesn't have that Property any more.", entry.DeviceProperty.Name, Name);
                    }
                    catch (NotSupportedException e)
                    {
                        log.Error("Not saving SceneEntry {0} of Scene {1} because " + e.Message + "!", entry.DeviceProperty.Name, Name);
                    }
                }
            }

            if (context.ResetDirty) Dirty = false;
        }

        /// <summary>
        /// Subclasses can return false to save and load only the container's own settings and skip
        /// its entries.
        /// </summary>
        protected virtual bool SaveAndLoadEntries { get { return true; } }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            // Dirty is set even when no handler is attached.
            Dirty = true;
            if (PropertyChanged != null)
                PropertyChanged(this, args);
        }

        /// <summary>
        /// Calls nest. For example, after two suspends and three changes, the first resume sends
        /// nothing and the second sends a single SETTINGS message.
        /// </summary>
        public void SuspendEntryChangedEvent()
        {
            _entryChangeEventSuspendedCounter++;
        }

        public void ResumeEntryChangedEvent()
        {
            // Extra resumes while the count is already 0 are ignored, so the counter cannot go
            // negative.
            if (_entryChangeEventSuspendedCounter > 0)
            {
                _entryChangeEventSuspendedCounter--;
                if (_entryChangeEventSuspendedCounter == 0 && _entryChangeEventFired)
                {
                    OnEntryContainerChanged();
                }
            }
        }

        /// <summary>
        /// Sends a SETTINGS message right away or, while suspended, just records that one is owed.
        /// </summary>
        private void OnEntryContainerChanged()
        {
            if (_entryChangeEventSuspendedCounter == 0)
            {
                OnEntryContainerChanged(new EntryContainerChangedMessage(ID, EntryContainerChangedMessage.EChangeType.SETTINGS));
                _entryChangeEventFired = false;
            }
            else
            {
                _entryChangeEventFired = true;
            }
        }

        /// <summary>
        /// All kinds of container messages end here, so subclasses can override this to see every
        /// one.
        /// </summary>
        protected virtual void OnEntryContainerChanged(IMessage message)
        {
            if (EntryContainerChanged != null)
                EntryContainerChanged(message);
        }

        public event EventHandler Disposed;

        protected override void DisposeHook(bool disposing)
        {
            // Handlers are detached before the entries are disposed, so nothing subscribed to this
            // container hears about the teardown through these events. Disposed is raised last.
            PropertyChanged = null;
            EntryContainerChanged = null;
            this.sceneEntrys.Values.ForEach(c => c.Dispose(), false);
            this.sceneEntrys.Clear();
            base.DisposeHook(disposing);
            if (Disposed != null) 
                Disposed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Resolves a path from parts[pointer] on. No further part returns this container.
        /// "SceneEntry" alone returns the GUI entry list, and with an ID it returns that entry or
        /// null. "Attachable" with an ID searches the value filters of all entries, and "State"
        /// builds a state view. Any other part, or "Attachable" without an ID, gives null. For
        /// example, parts ["X", "SceneEntry", "abc"] with pointer 1 look up entry "abc".
        /// </summary>
        public object lookupEntryContainer(string[] parts, int pointer)
        {
            object target = null;
            if (parts.Length > pointer)
            {
                if (parts[pointer].EqualsIgnoreCase("SceneEntry", true))
                {
                    if (parts.Length == pointer + 1)
                    {
                        target = GUISceneEntrys;
                    }
                    else
                    {
                        var entry = this[parts[pointer + 1]];
                        if (entry != null)
                        {
                            target = entry;
                        }
                    }
                }
                else if (parts[pointer].EqualsIgnoreCase("Attachable", true) && parts.Length > pointer + 1)
                {
                    string id = parts[pointer + 1];
                    // Walks every filter of every entry in order. A filter whose own ID matches
                    // wins, and otherwise an adapter filter is searched for a matching attachable.
                    // The first match ends the search.
                    foreach (var filter in SceneEntrys.SelectMany(c => c.PropertyValue.ValueFilter))
                    {
                        if (id.Equals(filter.ID))
                        {
                            target = filter;
                            break;
                        }
                        else if (filter is IPropertyValueFilterAdapter)
                        {
                            IPropertyValueFilterAdapter adapter = (IPropertyValueFilterAdapter)filter;
                            IPropertyAttachable attachable = adapter.FirstOrDefault(c => c.ID.Equals(id));
                            if (attachable != null)
                            {
                                target = attachable;
                                break;
                            }
                        }
                    }
                }
                else if (parts[pointer].EqualsIgnoreCase("State", true))
                {
                    // The view mode defaults to OPERATING. A part that does not parse as an
                    // EViewMode name, ignoring case, is swallowed and leaves the default.
                    EViewMode viewMode = EViewMode.OPERATING;
                    if (parts.Length > pointer + 1)
                    {
                        try
                        {
                            viewMode = (EViewMode)Enum.Parse(typeof(EViewMode), parts[pointer + 1], true);
                        }
                        catch
                        {
                        }
                    }

                    target = SceneEntryTools.GenerateStates(SceneEntrys, viewMode);
                }
            }
            else
            {
                target = this;
            }

            return target;
        }
    }
}
