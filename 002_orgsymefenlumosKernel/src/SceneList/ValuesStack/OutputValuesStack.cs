/*
 * Keeps output values as numbered rows, each of which has one item per device property, and as one
 * column per property, and fades between those rows. goTo compares the target row with the current
 * Index and the tracking mode, picks the items to fade in or out, and passes each one to FadeItem.
 * FadeItem sets the item's requested state, gets its times from ApplyTimings and puts it in the
 * process list. trigger runs repeatedly: it starts requested items, advances them through
 * ProcessItem, moves them through their states, drops superseded items and raises fade events. One
 * lock guards all the collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Scene.Trigger;

namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    /// <summary>
    /// TimeIn100NsFade, TimeInMsFade, TimeInMsAbs, Register and the OnFade and OnProcess raisers
    /// are not declared in this class, so they come from AbstractFadeBase.
    /// </summary>
    public class OutputValuesStack : AbstractFadeBase, IOutputValuesStack,
                                     IProcessable, IDisposable
    {
        /// <summary>
        /// trigger returns this value after each pass in which Register is active, and returns -1
        /// after clearing the stack when it is not.
        /// </summary>
        private const int TRIGGER_INTERVAL = 10;
        /// <summary>
        /// When an item throws while starting or processing, it stays in the process list and is
        /// retried on later passes. It is logged and removed only when its ErrorCount reaches this
        /// value.
        /// </summary>
        private const int MAX_ERRORS = 5;

        private static readonly ILumosLog log = LumosLogger.getInstance<OutputValuesStack>();
        /// <summary>
        /// -1 means no row has been played yet. goTo sets it after fading, and trigger resets it to
        /// -1 when Register is inactive.
        /// </summary>
        private int _index = -1;
        private bool _nonTracking = false;
        private bool _autoprepare = false;
        /// <summary>
        /// Rows are keyed by row index, so gaps in the numbering are allowed. The int indexer
        /// returns null for a missing index, which the loops below rely on.
        /// </summary>
        private readonly SortedList<int, OutputValueRow> __rows = new SortedList<int, OutputValueRow>();
        private readonly Dictionary<DevicePropertyID, OutputValueColumn> __columns = new Dictionary<DevicePropertyID, OutputValueColumn>();
        /// <summary>
        /// Items that are fading, holding output or paused. trigger and AdjustRunningTimings walk
        /// this list from the end so that removing or appending an entry does not skip the entries
        /// still to be visited.
        /// </summary>
        private readonly List<OutputValueItem> _processItems = new List<OutputValueItem>();
        /// <summary>
        /// Ranges of rows in which a beam-hiding property holds a hide value, listed per property.
        /// Only CalculateAutoprepareRanges fills this.
        /// </summary>
        private readonly Dictionary<DevicePropertyID, List<AutoprepareRange>> _autoprepareRanges = new Dictionary<DevicePropertyID, List<AutoprepareRange>>();
        /// <summary>
        /// Metadata per row index. A numeric value here replaces the default trigger time for that
        /// row in GetFadetime.
        /// </summary>
        private readonly Dictionary<Int32, TriggerMetadata> _triggerMetadatas =new Dictionary<Int32, TriggerMetadata>();
        /// <summary>
        /// The same lock object is taken by public entry points and by helpers such as
        /// AddProcessItem and getOrCreateColumn. C# locks are reentrant, so nested calls like
        /// insertOutputValues calling setOutputValues do not block each other.
        /// </summary>
        private readonly object locker = new Object();
        public OutputValuesStack()
        {
        }

        public Int32 Index
        {
            get { return _index; }
            private set { _index = value; }
        }

        /// <summary>
        /// Returns null instead of throwing when no column exists for the id.
        /// </summary>
        internal OutputValueColumn this[DevicePropertyID id]
        {
            get
            {
                lock (locker)
                {
                    OutputValueColumn c;
                    if (__columns.TryGetValue(id, out c))
                        return c;
                    return null;
                }
            }
        }

        internal OutputValueRow this[int index]
        {
            get
            {
                lock (locker)
                {
                    OutputValueRow c;
                    if (__rows.TryGetValue(index, out c))
                        return c;
                    return null;
                }
            }
        }

        public Boolean NonTracking
        {
            get { return _nonTracking; }
            // Changing the mode while a row is active rebuilds the output at once. Switching on
            // calls goToNontracking with source -1 and playdest false, which fades out every
            // running item except those whose property the current row sets. Switching off calls
            // goToForward from -1, which fades in the tracked state of rows 0 through Index.
            set
            {
                Boolean old = _nonTracking;
                _nonTracking = value;
                if (Index >= 0)
                {
                    lock (locker)
                    {
                        if (!old & value)
                            goToNontracking(Index, -1, false, EGotoOptions.NONE, TimeIn100NsFade, null, null);
                        else if (old & !value)
                            goToForward(Index, -1, EGotoOptions.NONE, TimeIn100NsFade, null, null);
                    }
                }
            }
        }

        public Boolean Autoprepare
        {
            get { return _autoprepare; }
            // Ranges are recalculated only when the flag goes from false to true. While it stays
            // enabled, setOutputValues keeps them current.
            set
            {
                Boolean old = _autoprepare;
                _autoprepare = value;
                if (!old & value)
                {
                    lock (locker)
                    {
                        CalculateAutoprepareRanges();
                    }
                }
            }
        }

        public IEnumerable<AutoprepareRange> AutoprepareRanges
        {
            // Returns nothing while autoprepare is off, even if ranges from an earlier enabled
            // period are still stored. This getter does not take the lock.
            get {
                if (!Autoprepare)
                    return Enumerable.Empty<AutoprepareRange>();
                else
                {
                    return _autoprepareRanges.Values.SelectMany(c => c);
                }
            }
        }
        /// <summary>
        /// A null meta removes the entry, so GetFadetime uses
        /// AutoprepareSettings.DefaultTriggerTime again for that row.
        /// </summary>
        public void setTriggerMetadataForAutoprepare(Int32 index, TriggerMetadata? meta)
        {
            lock (locker)
            {
                if (!meta.HasValue)
                    _triggerMetadatas.Remove(index);
                else
                    _triggerMetadatas[index] = meta.Value;
            }
        }
        #region Fade

        public void goTo(int index, EGotoOptions options, long timeOffset, FadeDelayTimings timings)
        {
            goTo(index, options, timeOffset, timings, null);
        }

        /// <summary>
        /// In non-tracking mode the call always goes to the target row, even when it equals Index.
        /// In tracking mode nothing fades when index equals Index, but Index is still assigned. For
        /// example, Index 2 and goTo(5) fades rows 5, 4 and 3 forward. goTo(1) fades backward to
        /// row 1.
        /// </summary>
        public void goTo(Int32 index, EGotoOptions options, long timeOffset, FadeDelayTimings timings,
                         PropertyFadeDelayTimings propertyTimings)
        {
            lock (locker)
            {
                if (NonTracking)
                {
                    goToNontracking(index, Index, true, options, timeOffset, timings, propertyTimings);
                }
                else
                {
                    if (index > Index)
                        goToForward(index, Index, options, timeOffset, timings, propertyTimings);
                    else if (index < Index)
                        goToBackward(index, Index, options, timeOffset, timings, propertyTimings);
                }
                Index = index;
            }
        }

        /// <summary>
        /// Builds toPlay from the destination row and toFadeout from the source row. A missing row,
        /// such as index -1, contributes nothing.
        /// </summary>
        private void goToNontracking(Int32 destindex, Int32 sourceindex, Boolean playdest, EGotoOptions options, Int64 timeOffset, FadeDelayTimings timings, PropertyFadeDelayTimings propertyTimings)
        {
            Dictionary<DevicePropertyID, OutputValueItem> toPlay = new Dictionary<DevicePropertyID, OutputValueItem>();
            OutputValueRow row = this[destindex];
            if (row != null)
            {
                foreach (OutputValueItem item in row)
                {
                    if (!toPlay.ContainsKey(item.ID))
                        toPlay[item.ID] = item;
                }
            }
            Dictionary<DevicePropertyID, OutputValueItem> toFadeout = new Dictionary<DevicePropertyID, OutputValueItem>();
            row = this[sourceindex];
            if (row != null)
            {
                foreach (OutputValueItem item in row)
                {
                    if (!toFadeout.ContainsKey(item.ID))
                        toFadeout[item.ID] = item;
                }
            }
            // Running items are paused only when the destination is played. When NonTracking is
            // switched on, playdest is false, so existing items are faded out rather than paused.
            if (playdest)
                PauseRunningItems(toPlay);

            // Fades out the union of the running, non-paused process items and the source row's
            // items, minus every property that the destination row sets. Those properties are
            // replaced by the fade-in below instead of being faded out first.
            List<OutputValueItem> fadeouts = _processItems.Where(c => c.State != EOutputState.PAUSE).Union(toFadeout.Values).Where(c => !toPlay.ContainsKey(c.ID)).ToList();
            foreach (OutputValueItem item in fadeouts)
            {
                // Items already fading out are not restarted, so their fade keeps its progress.
                if (item.State != EOutputState.FADE_OUT)
                    FadeItem(item, timeOffset, false, timings,false,sourceindex,destindex);
            }

            if (playdest)
            {
                foreach (OutputValueItem item in toPlay.Values)
                {
                    FadeItem(item, timeOffset, true, timings, false, sourceindex, destindex);
                }
            }
        }

        /// <summary>
        /// Walks rows from destindex down to sourceIndex+1, keeping the first item seen for each
        /// property, so the highest row wins. For example, going from 2 to 5 where rows 3 and 5
        /// both set property P plays row 5's P. Tracking forward fades nothing out: properties set
        /// only in earlier rows keep running.
        /// </summary>
        private void goToForward(Int32 destindex, int sourceIndex, EGotoOptions options, Int64 timeOffset, FadeDelayTimings timings, PropertyFadeDelayTimings propertyTimings)
        {
            Dictionary<DevicePropertyID, OutputValueItem> fadeins = new Dictionary<DevicePropertyID, OutputValueItem>();
            for (int i = destindex; i > sourceIndex; i--)
            {
                OutputValueRow row = this[i];
                if (row != null)
                {
                    foreach (OutputValueItem item in row)
                    {
                        if (!fadeins.ContainsKey(item.ID))
                            fadeins[item.ID] = item;
                    }
                }
            }
            // With ADJUST_RUNNING_TIMINGS, running items get the new timings through
            // AdjustRunningTimings. Otherwise they are held back until each new item's delay is
            // over.
            if ((options & EGotoOptions.ADJUST_RUNNING_TIMINGS) == EGotoOptions.ADJUST_RUNNING_TIMINGS)
            {
                AdjustRunningTimings(timings, propertyTimings, timeOffset, fadeins, new Dictionary<DevicePropertyID, OutputValueItem>(), sourceIndex, destindex, options);
            }
            else
            {
                PauseRunningItems(fadeins);
            }

            foreach(OutputValueItem item in fadeins.Values)
            {
                // valueNew is true, so ApplyTimings skips per-property timings for these items.
                // When DONT_OVERWRITE_TIMING_FOR_NEW_VALUES is set, it also ignores the given
                // timings and uses the items' own times.
                FadeItem(item, timeOffset, true, timings, null, false,sourceIndex,destindex,options,true);
            }

            
        }

        /// <summary>
        /// playedUntilNow is the tracked state at the destination: rows destindex down to 0, with
        /// the latest row for each property winning. fadeouts covers the rows being left, from
        /// Index down to destindex+1. goTo has not updated Index yet, so Index still equals
        /// sourceindex here.
        /// </summary>
        private void goToBackward(Int32 destindex, int sourceindex, EGotoOptions options, long timeOffset, FadeDelayTimings timings, PropertyFadeDelayTimings propertyTimings)
        {
            Dictionary<DevicePropertyID, OutputValueItem> playedUntilNow = new Dictionary<DevicePropertyID, OutputValueItem>();
            for (int i = destindex; i >= 0; i--)
            {
                OutputValueRow cell = this[i];
                if (cell != null)
                {
                    foreach (OutputValueItem item in cell)
                    {
                        if (!playedUntilNow.ContainsKey(item.ID))
                            playedUntilNow[item.ID] = item;
                    }
                }
            }
            Dictionary<DevicePropertyID, OutputValueItem> fadeouts = new Dictionary<DevicePropertyID, OutputValueItem>();
            for (int i = Index; i > destindex; i--)
            {
                OutputValueRow cell = this[i];
                if (cell != null)
                {
                    foreach (OutputValueItem item in cell)
                    {
                        if (!fadeouts.ContainsKey(item.ID))
                            fadeouts[item.ID] = item;
                    }
                }
            }
            // Only properties that exist solely in the rows being left fade out. Properties also
            // tracked at the destination are faded back in to their earlier value below.
            foreach (OutputValueItem item in fadeouts.Where(c => !playedUntilNow.ContainsKey(c.Key)).Select(c => c.Value))
            {
                FadeItem(item, timeOffset, false, timings,false,sourceindex,destindex);
            }
            if ((options & EGotoOptions.ADJUST_RUNNING_TIMINGS) == EGotoOptions.ADJUST_RUNNING_TIMINGS)
            {
                AdjustRunningTimings(timings, propertyTimings, timeOffset, playedUntilNow, fadeouts,sourceindex,destindex,options);
            }
            else
            {
                PauseRunningItems(playedUntilNow);
            }
            foreach (OutputValueItem item in playedUntilNow.Values)
            {
                // clone is true, so each tracked item is played as a new process item built from a
                // clone of its value, and the row's own item is not queued again.
                FadeItem(item, timeOffset, true, timings,null, true, sourceindex, destindex, options, false);
            }
        }

        /// <summary>
        /// For each property about to play, every process item with that ID that is not in any
        /// pause state is marked REQUEST_PAUSE_DELAYED and attached to the incoming item. trigger
        /// changes them to REQUEST_PAUSE once the incoming item reports DELAY_DONE, so the old
        /// value keeps its output during the new item's delay.
        /// </summary>
        private void PauseRunningItems(Dictionary<DevicePropertyID, OutputValueItem> toPlay)
        {
            foreach (KeyValuePair<DevicePropertyID, OutputValueItem> ovi in toPlay)
            {
                List<OutputValueItem> ov = _processItems.Where(c => object.Equals(c.ID, ovi.Key) && (c.State & EOutputState.ANY_PAUSE) == 0).ToList();
                if (ov.NotEmpty())
                {
                    ov.ForEach(c => c.State = EOutputState.REQUEST_PAUSE_DELAYED);
                    ovi.Value.DelayPauseItems = ov;
                }
            }
        }

        /// <summary>
        /// Finds the autoprepare range of propId that contains Index. It then collects the items of
        /// the same beam in the rows after Index up to range.Stop, leaving out the hiding property
        /// itself, and fades in clones of them early, marked IsAutoprepareItem.
        /// </summary>
        private void playAutoprepareItems(DevicePropertyID propId)
        {
            if (!_autoprepareRanges.ContainsKey(propId))
                return;
            AutoprepareRange range =  _autoprepareRanges[propId].FirstOrDefault(r => Index.Between(r.Start,r.Stop));
            if (range == null)
                return;
            Dictionary<DevicePropertyID, OutputValueItem> toPlay = new Dictionary<DevicePropertyID, OutputValueItem>();
            for (int i = Index + 1; i <= range.Stop; i++)
            {
                OutputValueRow row = this[i];
                if (row == null)
                    continue;
                foreach (OutputValueItem ovi in row.Where(c=> c.Column.Property != null && ((IGUIDeviceBeam)c.Column.Property.ParentBeam).ID.Equals(range.BeamID)))
                {
                    // Rows are walked upward, so for each property the earliest upcoming row wins.
                    if (!toPlay.ContainsKey(ovi.ID) && !ovi.ID.Equals(range.PropertyID))
                        toPlay[ovi.ID] = ovi;
                }
            }
            List<DevicePropertyID> keys = toPlay.Keys.ToList();
            foreach (DevicePropertyID id in keys)
            {
                OutputValueItem item = toPlay[id];

                // An item is dropped when its row or its property has autoprepare disabled.
                if (!item.Row.AutoprepareEnabled)
                {
                    toPlay.Remove(id);
                    continue;
                }

                if (item.Value.Property == null || !item.Value.Property.AutoprepareEnabled)
                {
                    toPlay.Remove(id);
                    continue;
                }
                // An item is also dropped when a regular, non-autoprepare process item for the
                // same property is still active, meaning in any state other than
                // FADE_FINISHED_NO_OUTPUT or PAUSE.
                Boolean exists = _processItems.Where(c => c.ID.Equals(id) && !c.IsAutoprepareItem).Any(c => !c.State.EqualsOne(EOutputState.FADE_FINISHED_NO_OUTPUT,
                                                                                                         EOutputState.PAUSE));
                if (exists)
                    toPlay.Remove(id);
            }

            Int64 dimval = TimeIn100NsFade;
            Int64 duration = 0L;
            FadeDelayTimings timings = null;
            Int32 lastIndex = -1;
            // Items are ordered by row so that the fade time is computed once per distinct row.
            // For example, with Index 3 and items in rows 5, 5 and 7, GetFadetime runs for rows 4
            // to 5 and then for rows 4 to 7.
            foreach (OutputValueItem item in toPlay.Values.OrderBy(c => c.Index))
            {
                if (lastIndex != item.Index)
                {
                    duration = GetFadetime(Index + 1, item.Index);
                    timings = new FadeDelayTimings(duration, 0L);
                    lastIndex = item.Index;
                }
                OutputValueItem ovi = FadeItem(item, dimval, true, timings, true, -1, Index);
                ovi.IsAutoprepareItem = true;
            }
        }

        /// <summary>
        /// Adds up, for each non-empty row from `from` to `to`, the trigger time of that row: its
        /// metadata number, or the default. Rows before `to` also add the smallest fade or
        /// fade-down time and the smallest delay or delay-down time among their items.
        /// MaxTimeDifference is then subtracted, with a floor of 0. Example: rows 4 to 5, row 4
        /// with minimum fade 2000, minimum delay 0 and default 3000, row 5 adding 3000, gives 8000.
        /// With MaxTimeDifference 1000 the result is 7000.
        /// </summary>
        private Int64 GetFadetime(int from, int to)
        {
            Int64 result = 0L;
            Int32 defaultTime = AutoprepareSettings.DefaultTriggerTime;
            for (int i = from; i <= to; i++)
            {
                OutputValueRow row = this[i];
                if (row == null || row.Count == 0)
                    continue;
                Int64 min = 0L;
                Int64 mindown = 0L;
                if (i < to)
                {
                    min = row.Min(c => Math.Min(c.Value.GetFadeTime(), c.Value.GetFadeDownTime()));
                    mindown = row.Min(c => Math.Min(c.Value.GetDelayTime(), c.Value.GetDelayDownTime()));
                }
                Int64 duration = defaultTime;
                TriggerMetadata meta;
                if (_triggerMetadatas.TryGetValue(i, out meta))
                {
                    if (meta.ValueNumeric.HasValue)
                        duration = meta.ValueNumeric.Value;
                }
                result += min + mindown + duration;
            }
            int max = AutoprepareSettings.MaxTimeDifference;
            if (result > max)
                result -= max;
            else
                result = 0;
            return result;
        }

        /// <summary>
        /// Collects the beams that have a column for a beam-hiding property. For each such property
        /// that has a column, it scans rows 0 to the highest row key. A missing item counts as
        /// hidden. A run of hidden rows becomes a range whose Stop is the first row that is not
        /// hidden. Example: hidden 0 to 2 and visible at 3 gives (0,3). A trailing run is added
        /// only if it spans at least two rows.
        /// </summary>
        private void CalculateAutoprepareRanges()
        {
            _autoprepareRanges.Clear();
            Dictionary<String, IDeviceBeam> beams = new Dictionary<String, IDeviceBeam>();
            foreach (IDeviceProperty prop in __columns.Values.Select(c => c.Property).NotNull().Where(c => c.CanHideBeam))
            {
                if (!beams.ContainsKey(prop.ParentBeam.ID))
                    beams[prop.ParentBeam.ID] = prop.ParentBeam;
            }
            if (beams.Count == 0)
                return;
            Int32 maxIndex = __rows.Keys.Max();
            foreach (IDeviceBeam beam in beams.Values)
            {
                foreach (IDeviceProperty prop in beam.Properties.Where(c => c.CanHideBeam))
                {
                    DevicePropertyID pid = prop.getDevicePropertyID();
                    OutputValueColumn col = this[pid];
                    if (col == null)
                        continue;
                    Int32? rangeStart = null;
                    Int32? rangeStop = null;
                    for (int i = 0; i <= maxIndex; i++)
                    {
                        OutputValueItem item = col[i];
                        Boolean hidden = true;
                        if (item != null)
                            hidden = prop.IsHideValue(item.Value.getPropertyValue());
                        if (hidden)
                        {
                            if (!rangeStart.HasValue)
                                rangeStart = i;
                            else
                                rangeStop = i;
                        }
                        else
                        {
                            rangeStop = i;
                            if (rangeStart.HasValue)
                                AddAutoprepareRange(pid, new AutoprepareRange(rangeStart.Value, rangeStop.Value, beam.ID, pid));
                            rangeStart = null;
                            rangeStop = null;
                        }
                    }
                    if (rangeStart.HasValue && rangeStop.HasValue)
                        AddAutoprepareRange(pid, new AutoprepareRange(rangeStart.Value, rangeStop.Value, beam.ID, pid));
                }
            }
        }

        private void AddAutoprepareRange(DevicePropertyID pid, AutoprepareRange range)
        {
            if (!_autoprepareRanges.ContainsKey(pid))
                _autoprepareRanges[pid] = new List<AutoprepareRange>() { range };
            else
                _autoprepareRanges[pid].Add(range);
        }

        /// <summary>
        /// Shortcut with no per-property timings, options NONE and valueNew null, which
        /// ApplyTimings treats as false.
        /// </summary>
        private OutputValueItem FadeItem(OutputValueItem item, Int64 timeOffset, Boolean fadeIn, FadeDelayTimings timings,Boolean clone, Int32 sourceIndex, Int32 destIndex)
        {
            return FadeItem(item, timeOffset, fadeIn, timings, null, clone, sourceIndex, destIndex, EGotoOptions.NONE,
                            null);
        }

        /// <summary>
        /// With clone set, the fade is applied to a new process item copied from item. Otherwise
        /// item itself is faded and then added to the process list if it is not already there. The
        /// return value is whichever item was faded.
        /// </summary>
        private OutputValueItem FadeItem(OutputValueItem item, Int64 timeOffset, Boolean fadeIn, FadeDelayTimings timings,PropertyFadeDelayTimings propertyTimings, Boolean clone,Int32 sourceIndex,Int32 destIndex, EGotoOptions options, Boolean? valueNew)
        {
            OutputValueItem org = item;
            if (clone)
                item = AddProcessItem(item, true);

            // FadeDownStartPercent sets where a later fade-out starts. An item still fading in
            // keeps its current FadePercent, for example 0.4. A non-clone otherwise starts at 1. A
            // clone of an item that is fading out starts at 1 minus the original's progress.
            // ProcessItem uses this value to rescale fade-out results.
            if (item.State == EOutputState.FADE_IN || item.State == EOutputState.REQUEST_FADE_IN)
                item.FadeDownStartPercent = item.FadePercent;
            else
            {
                if (!clone)
                    item.FadeDownStartPercent = 1d;
                else if (org.State == EOutputState.FADE_OUT || org.State == EOutputState.REQUEST_FADE_OUT)
                    item.FadeDownStartPercent = 1d - org.FadePercent;
            }

            item.State = fadeIn ? EOutputState.REQUEST_FADE_IN : EOutputState.REQUEST_FADE_OUT;

            
            ApplyTimings(item, timeOffset, fadeIn, timings, propertyTimings, sourceIndex, destIndex, options, valueNew);

            if (!clone)
                AddProcessItem(item, false);
            return item;
        }

        /// <summary>
        /// Sets the offset and then picks the times from three sources in order. First come
        /// per-property timings for the item's row, used only when fading in and the item is not a
        /// new row value. Next come the given timings, unless the value is new and
        /// DONT_OVERWRITE_TIMING_FOR_NEW_VALUES is set. Last come the value's own times. Down times
        /// replace normal ones when usedown is set.
        /// </summary>
        private void ApplyTimings(OutputValueItem item, Int64 timeOffset, Boolean fadeIn, FadeDelayTimings timings,PropertyFadeDelayTimings propertyTimings, Int32 sourceIndex, Int32 destIndex, EGotoOptions options,Boolean? valueNew)
        {
            item.OffsetIn100Ns = timeOffset;

            Boolean usedown = false;
            Boolean newValueFromRow = valueNew ?? false;
            Boolean isOverwriteTimingForNewValues = (options & EGotoOptions.DONT_OVERWRITE_TIMING_FOR_NEW_VALUES) == EGotoOptions.NONE; 
            // Down fading is considered when the timings ask for DownFadesExisting. It is also
            // considered when no explicit fade-down exists, or the value is new and overwriting is
            // off, provided the value's fade and fade-down times differ. isDownDelayColumn below
            // applies the same test to delays.
            Boolean isDownColumn = (timings != null && timings.DownFadesExisting) || (((timings == null || timings.FadeDown == null) || (newValueFromRow && !isOverwriteTimingForNewValues)) && (item.Value.FadeTime != item.Value.FadeDownTime));
            Boolean isDownDelayColumn = (timings != null && timings.DownDelaysExisting) || (((timings == null || timings.DelayDown == null) || (newValueFromRow && !isOverwriteTimingForNewValues)) && (item.Value.DelayTime != item.Value.DelayDownTime));
            if (fadeIn && (isDownColumn || isDownDelayColumn))
            {
                IPropertyValue val = item.Value.getPropertyValue();
                if (val != null)
                {
                    OutputValueColumn c = this[val.Property.getDevicePropertyID()];
                    if (c != null && c.SupportsFadeDelayDown)
                    {
                        OutputValueItem oldFadedownValue = null;
                        // The previous value is the first value GetValues returns: from
                        // sourceIndex to 0 when going forward, or from sourceIndex to destIndex+1
                        // when going back. When sourceIndex equals destIndex, as in
                        // setOutputValues, there is no previous value and down timing is never
                        // used.
                        if (sourceIndex < destIndex)
                        {
                            oldFadedownValue = c.GetValues(sourceIndex, 0).FirstOrDefault();
                        }
                        else if (sourceIndex > destIndex)
                        {
                            oldFadedownValue = c.GetValues(sourceIndex, destIndex + 1).FirstOrDefault();
                        }
                        try
                        {
                            // usedown is set when the previous value compares greater than the new
                            // value.
                            if (oldFadedownValue != null && oldFadedownValue.Value.getPropertyValue().CompareTo(val) > 0)
                                usedown = true;
                        }
                        catch (NotSupportedException)
                        {
                            // NotSupportedException turns off down comparison for this column for
                            // all later calls. Other exceptions are logged, and usedown stays
                            // false.
                            c.SupportsFadeDelayDown = false;
                        }
                        catch (Exception e)
                        {
                            log.Error("Exception in CompareTo in Type {0}.",e,val.GetType());
                        }
                    }
                }
            }
            if (!newValueFromRow && propertyTimings != null && fadeIn && propertyTimings.Timings.ContainsKey(item.Index))
            {
                // Per-property timings are looked up by row index, then by property id. A match
                // sets both times and returns, skipping the general timings.
                Dictionary<DevicePropertyID, FadeDelayTimings> dict = propertyTimings.Timings[item.Index];
                DevicePropertyID id = item.Value.Property.getDevicePropertyID();
                if (dict.ContainsKey(id))
                {
                    FadeDelayTimings val = dict[id];
                    item.DelayTime = usedown ? val.DelayDown.Value : val.Delay.Value;
                    item.FadeTime = usedown ? val.FadeDown.Value : val.Fade.Value;
                    return;
                }
            }
            if (timings != null && !(!isOverwriteTimingForNewValues && newValueFromRow))
            {
                if (fadeIn)
                {
                    // A null field in timings falls back to the matching time stored on the value.
                    item.DelayTime = usedown
                                         ? (timings.DelayDown ?? item.Value.GetDelayDownTime())
                                         : (timings.Delay ?? item.Value.GetDelayTime());
                    item.FadeTime = usedown ? (timings.FadeDown ?? item.Value.GetFadeDownTime())
                                                : (timings.Fade ?? item.Value.GetFadeTime());
                }
                else
                {
                    // Fade-outs use DelayOut and FadeOut. Without them they fall back to the
                    // normal, not the down, times.
                    item.DelayTime = timings.DelayOut ?? item.Value.GetDelayTime();
                    item.FadeTime = timings.FadeOut ?? item.Value.GetFadeTime();
                }
            }
            else
            {
                if (fadeIn)
                {
                    item.DelayTime = usedown ? item.Value.GetDelayDownTime() : item.Value.GetDelayTime();
                    item.FadeTime = usedown ? item.Value.GetFadeDownTime() : item.Value.GetFadeTime();
                }
                else
                {
                    item.DelayTime = item.Value.GetDelayTime();
                    item.FadeTime = item.Value.GetFadeTime();
                }
            }
        }

        /// <summary>
        /// Walks the process list from the end and skips paused items. Requested fades not about to
        /// be replaced get the new timings in place. Running fades not being faded out are
        /// restarted as clones with the new timings, and the originals are asked to pause. Items
        /// whose property is about to play are paused at once, without the delayed pause
        /// PauseRunningItems uses. Clones are appended past the current position, so the downward
        /// loop never revisits them.
        /// </summary>
        private void AdjustRunningTimings(FadeDelayTimings timings,PropertyFadeDelayTimings propertyTimings, Int64 timeOffset, IDictionary<DevicePropertyID, OutputValueItem> toPlayValues, IDictionary<DevicePropertyID, OutputValueItem> toFadeoutValues, int sourceIndex, int destIndex, EGotoOptions options)
        {
            
            for (int i = _processItems.Count - 1; i >= 0; i--)
            {
                OutputValueItem item = _processItems[i];
                if (item.State == EOutputState.PAUSE)
                    continue;
                
                if (!toPlayValues.ContainsKey(item.ID))
                {
                    switch (item.State)
                    {
                        case EOutputState.REQUEST_FADE_IN:
                            ApplyTimings(item, timeOffset, true, timings,propertyTimings, sourceIndex, destIndex, options, false);
                            break;
                        case EOutputState.REQUEST_FADE_OUT:
                            ApplyTimings(item, timeOffset, false, timings,propertyTimings, sourceIndex, destIndex, options, false);
                            break;
                        case EOutputState.FADE_IN:
                            if (!toFadeoutValues.ContainsKey(item.ID))
                                FadeItem(item, timeOffset, true, timings, propertyTimings, true, sourceIndex, destIndex, options, false);
                            item.State = EOutputState.REQUEST_PAUSE;
                            break;
                        case EOutputState.FADE_OUT:
                            if (!toFadeoutValues.ContainsKey(item.ID))
                                FadeItem(item, timeOffset, false, timings, propertyTimings, true, sourceIndex, destIndex, options, false);
                            item.State = EOutputState.REQUEST_PAUSE;
                            break;
                    }
                }
                else
                    item.State = EOutputState.REQUEST_PAUSE;
            }
        }
        #endregion

        public void setAutoprepareEnabled(Int32 index, Boolean enabled)
        {
            lock (locker)
            {
                // A missing row is ignored.
                OutputValueRow row = this[index];
                if (row != null)
                    row.AutoprepareEnabled = enabled;
            }
        }

        /// <summary>
        /// Creates the row if needed; an empty val for a missing row creates nothing. The row
        /// reports changed pairs of old and new items, removed items and added items. If the row is
        /// part of the current output, the change is played live: in tracking mode when Index is at
        /// least index, in non-tracking mode when Index equals index.
        /// </summary>
        public void setOutputValues(Int32 index, IDictionary<DevicePropertyID, IOutputValue> val, FadeDelayTimings timings)
        {
            lock (locker)
            {
                OutputValueRow row = this[index];
                if (row == null)
                {
                    if (val.Count == 0)
                        return;
                    row = new OutputValueRow(index,this);
                    __rows.Add(index, row);
                }
                IDictionary<DevicePropertyID, Pair<OutputValueItem, OutputValueItem>> changedvalues;
                IDictionary<DevicePropertyID, OutputValueItem> fadeouts, newValues;
                row.setOutputValues(val, out changedvalues, out fadeouts, out newValues);
                // Recalculated because the edit may have changed which rows hide a beam.
                if (Autoprepare)
                    CalculateAutoprepareRanges();
                if ((Index >= index && !NonTracking) || (Index == index && NonTracking))
                {
                    // Properties that a later row up to Index also sets are left alone, because
                    // that later row still determines their output. Example: with Index 5, editing
                    // P in row 3 has no live effect if row 4 also sets P.
                    for (int i = index + 1; i <= Index; i++)
                    {
                        OutputValueRow cell = this[i];
                        if (cell == null)
                            continue;
                        foreach (OutputValueItem item in cell)
                        {
                            if (changedvalues.ContainsKey(item.ID))
                                changedvalues.Remove(item.ID);
                            if (fadeouts.ContainsKey(item.ID))
                                fadeouts.Remove(item.ID);
                            if (newValues.ContainsKey(item.ID))
                                newValues.Remove(item.ID);
                        }
                    }
                    Int64 dimval = TimeIn100NsFade;
                    foreach (Pair<OutputValueItem, OutputValueItem> pair in changedvalues.Values)
                    {
                        // The old item is asked to pause only if it is in the process list and not
                        // already paused. The new item then fades in with source and dest both set
                        // to index, which rules out down timing.
                        if (_processItems.Contains(pair.Left) && pair.Left.State != EOutputState.PAUSE)
                            pair.Left.State = EOutputState.REQUEST_PAUSE;
                        FadeItem(pair.Right, dimval, true, timings, false, index, index);
                    }
                    foreach (OutputValueItem item in newValues.Values)
                        FadeItem(item, dimval, true, timings,false, index, index);
                    foreach (OutputValueItem item in fadeouts.Values)
                        FadeItem(item, dimval, false, timings, false, index, index);
                }
            }
        }

        /// <summary>
        /// Moves rows from index upward by one, starting at the top so that no key collides. For
        /// example, rows 2, 3 and 5 with an insert at 3 become 2, 4 and 6, and then row 3 is set.
        /// Index is not shifted. If val is empty, no row is created at index.
        /// </summary>
        public void insertOutputValues(int index, IDictionary<DevicePropertyID, IOutputValue> val, FadeDelayTimings timings)
        {
            lock (locker)
            {
                if (__rows.Count > 0)
                {
                    Int32 maxIndex = __rows.Keys.Max();
                    for (int i = maxIndex; i >= index; i--)
                    {
                        if (!__rows.ContainsKey(i))
                            continue;
                        OutputValueRow row = __rows[i];
                        __rows.Remove(i);
                        __rows.Add(i + 1, row);
                    }
                }
                setOutputValues(index, val, timings);
            }
        }

        /// <summary>
        /// Deletes the row and, with reorder set, moves every later row down by one. If the deleted
        /// row was part of the output, each property it set is treated in one of three ways: left
        /// alone if a row from index+1 to Index sets it, replaced by the nearest row at or below
        /// index that sets it, or faded out.
        /// </summary>
        public void removeOutputValues(Int32 index, Boolean reorder, FadeDelayTimings timings)
        {
            lock (locker)
            {
                if (__rows.ContainsKey(index))
                {
                    Dictionary<DevicePropertyID, OutputValueItem> deleted = __rows[index].ToDictionary(c=> c.ID);
                    Dictionary<DevicePropertyID, OutputValueItem> newItems = new Dictionary<DevicePropertyID, OutputValueItem>();
                    __rows.Remove(index);
                    if (reorder && __rows.Count > 0)
                    {
                        Int32 maxIndex = __rows.Keys.Max();
                        for (int i = index + 1; i <= maxIndex; i++)
                        {
                            if (__rows.ContainsKey(i))
                            {
                                OutputValueRow row = __rows[i];
                                __rows.Remove(i);
                                __rows.Add(i - 1, row);
                            }
                        }
                    }
                    if ((Index >= index && !NonTracking) || (Index == index && NonTracking))
                    {
                        // The deleted.Count test stops both scans as soon as every property is
                        // accounted for.
                        for (int i = index + 1; i <= Index && deleted.Count > 0; i++)
                        {
                            OutputValueRow cell = this[i];
                            if (cell == null)
                                continue;
                            foreach (OutputValueItem item in cell.Where(c => deleted.ContainsKey(c.ID)))
                            {
                                deleted.Remove(item.ID);
                            }
                        }
                        for (int i = index; i >= 0 && deleted.Count > 0; i--)
                        {
                            OutputValueRow cell = this[i];
                            if (cell == null)
                                continue;
                            foreach (OutputValueItem item in cell.Where(c => deleted.ContainsKey(c.ID)))
                            {
                                deleted.Remove(item.ID);
                                // Walking downward, the first match is the nearest earlier value.
                                // It is removed from deleted so that it is faded in rather than
                                // faded out.
                                newItems[item.ID] = item;
                            }
                        }
                        Int64 dimval = TimeIn100NsFade;
                        foreach (OutputValueItem item in deleted.Values)
                            FadeItem(item, dimval, false, timings, false, index, index);

                        foreach (OutputValueItem item in newItems.Values)
                            FadeItem(item, dimval, true, timings, false, Index, Index);
                    }
                    
                }
            }
        }

        public bool IsIndexExisting(int index)
        {
            lock (locker)
            {
                return __rows.ContainsKey(index);
            }
        }

        public void setFadetimeManual(Int32 index, Boolean manual)
        {
        }

        public bool setFadePercentage(Int32 index, Double percent)
        {
            return false;
        }

        /// <summary>
        /// A clone is a new item built around a cloned value. It copies the times, offset, state,
        /// column and row, and it is always appended. Fields not listed, such as FadePercent and
        /// DelayPauseItems, are not copied. A non-clone is appended only if the list does not
        /// already contain it.
        /// </summary>
        internal OutputValueItem AddProcessItem(OutputValueItem item, Boolean clone)
        {
            lock (locker)
            {
                if (clone)
                {
                    OutputValueItem ret = new OutputValueItem(item.Value.clone(),true)
                    {
                        DelayTime = item.DelayTime,
                        FadeTime = item.FadeTime,
                        OffsetIn100Ns = item.OffsetIn100Ns,
                        State = item.State,
                        Column = item.Column,
                        Row = item.Row
                    };
                    _processItems.Add(ret);
                    return ret;
                }
                else
                {
                    if (!_processItems.Contains(item))
                        _processItems.Add(item);
                    return item;
                }
            }
        }

        public Int32 trigger()
        {
            // When Register is inactive, stop is raised and every row, column and process item is
            // cleared before returning -1.
            if (!Register.Active)
            {
                OnProcessStop(0d, -1, EFadeType.UNKNOWN);
                lock (locker)
                {
                    __rows.Clear();
                    __columns.Clear();
                    _processItems.Clear();
                    Index = -1;
                }
                return -1;
            }
            lock (locker)
            {
                // Each tuple holds an item to report, whether it started in this pass, and whether
                // CleanupList removed it.
                List<Tuple<OutputValueItem, Boolean, Boolean>> err = new List<Tuple<OutputValueItem, Boolean, Boolean>>(_processItems.Count);
                List<OutputValueItem> autoprepareItems = null;
                Boolean autoprepare = false;
                for (int i = _processItems.Count - 1; i >= 0; i--)
                {
                    OutputValueItem item = _processItems[i];
                    Boolean fadein = false;

                    // Requested items start here with their offset and then switch to the matching
                    // running state. The fadein flag makes the event loop raise OnFadeStarted for
                    // them.
                    if (item.State == EOutputState.REQUEST_FADE_IN || item.State == EOutputState.REQUEST_FADE_OUT)
                    {
                        try
                        {
                            item.Value.start(Context, Register.Timestamp, (UInt64)item.OffsetIn100Ns);
                        }
                        catch (Exception ex)
                        {
                            if (++item.ErrorCount >= MAX_ERRORS)
                            {
                                log.Warn("Exception starting Item: {0}", ex, ex.Message);
                                _processItems.RemoveAt(i);
                            }
                            continue;
                        }
                        item.State = item.State == EOutputState.REQUEST_FADE_IN
                                         ? EOutputState.FADE_IN
                                         : EOutputState.FADE_OUT;
                        fadein = true;
                    }
                    EOutputResult result = EOutputResult.NONE;
                    
                    // Finished items are not processed, so their result stays NONE.
                    if (item.State != EOutputState.FADE_FINISHED_NO_OUTPUT)
                    {
                        try
                        {
                            result = ProcessItem(item);
                        }
                        catch (Exception ex)
                        {
                            if (++item.ErrorCount >= MAX_ERRORS)
                            {
                                log.Warn("Exception processing Item: {0}", ex, ex.Message);
                                _processItems.RemoveAt(i);
                            }
                            continue;
                        }
                    }
                    // Once the incoming item's delay is done, the items it was holding back are
                    // asked to pause, but only those still in REQUEST_PAUSE_DELAYED.
                    if (item.DelayPauseItems.NotEmpty() && (result & EOutputResult.DELAY_DONE) != 0)
                    {
                        item.DelayPauseItems.Where(c=> c.State == EOutputState.REQUEST_PAUSE_DELAYED).ForEach(c=> c.State = EOutputState.REQUEST_PAUSE);
                        item.DelayPauseItems = null;
                    }
                    if ((item.State == EOutputState.FADE_IN || item.State == EOutputState.PAUSE))
                    {
                        err.Add(Tuple.Create(item, fadein, false));
                    }
                    
                    switch (item.State)
                    {
                        case EOutputState.FADE_IN:
                            // A completed fade-in becomes PAUSE, or CONTINOUS when the result asks
                            // to continue output. Older items for the same property are removed
                            // and reported as cleanup. The autoprepare flag lets autoprepare run
                            // again.
                            if (item.FadePercent >= 1.0)
                            {
                                item.State = (result & EOutputResult.CONTINUE_OUTPUT) == EOutputResult.NONE
                                                 ? EOutputState.PAUSE
                                                 : EOutputState.CONTINOUS;
                                // CleanupList lowers i for each removal below it, so the loop
                                // stays on the current item.
                                IList<OutputValueItem> items = CleanupList(ref i, item);
                                if (items.Count > 0)
                                {
                                    err.AddRange(items.Select(c => Tuple.Create(c, false, true)));
                                }
                                autoprepare = true;
                            }
                            break;
                        case EOutputState.FADE_OUT:
                            // A completed fade-out leaves the process list. In non-tracking mode
                            // its value is also removed from Register.
                            if (item.FadePercent >= 1.0)
                            {
                                _processItems.RemoveAt(i);
                                item.State = EOutputState.FADE_FINISHED_NO_OUTPUT;
                                if (NonTracking)
                                    Register.removePropertyValue(item.ID, this, item.Value.ID);
                            }
                            else
                            {
                                // While fading out, older items for the same property are removed
                                // from the process list and from Register.
                                foreach (OutputValueItem o in CleanupList(ref i, item))
                                    Register.removePropertyValue(o.ID, this, o.Value.ID);
                            }
                            break;
                        case EOutputState.REQUEST_PAUSE:
                            // A pause request takes effect only after the item has been processed
                            // once in this pass, using its last fade direction.
                            item.State = EOutputState.PAUSE;
                            break;
                    }
                    // An item whose property can hide its beam, and that has finished with
                    // LastState FADE_IN, is gathered for autoprepare while autoprepare is enabled.
                    if (Autoprepare && item.State == EOutputState.FADE_FINISHED_NO_OUTPUT && item.LastState == EOutputState.FADE_IN && item.Value.Property != null && item.Value.Property.CanHideBeam)
                    {
                        if (autoprepareItems == null)
                            autoprepareItems = new List<OutputValueItem>(i + 1);
                        autoprepareItems.Add(item);
                    }
                }
                
                //Autoprepare
                if (autoprepareItems.NotEmpty())
                {
                    foreach (OutputValueItem item in autoprepareItems)
                    {
                        // Autoprepare runs for an item at most once per Index, unless a fade-in
                        // completed in this pass.
                        if (item.LastAutoprepareIndex != Index || autoprepare)
                        {
                            playAutoprepareItems(item.Value.Property.getDevicePropertyID());
                            item.LastAutoprepareIndex = Index;
                        }
                    }
                }
                //Trigger
                if (err.NotEmpty())
                {
                    // Events are grouped by row index in ascending order. Within a group,
                    // non-cleanup entries come first, then entries by descending State, then by
                    // ascending FadePercent. Only the first entry can report a pause or a finished
                    // fade. A later paused or cleanup entry ends the group.
                    foreach (var group in err.GroupBy(c => c.Item1.Index).OrderBy(c => c.Key))
                    {
                        Boolean first = true;
                        foreach (Tuple<OutputValueItem, bool, bool> tuple in group.OrderBy(c => c.Item3).ThenByDescending(c => c.Item1.State).ThenBy(c => c.Item1.FadePercent))
                        {
                            Boolean fadein = tuple.Item2;
                            if (!first && tuple.Item3)
                            {
                                break;
                            }
                            OutputValueItem item = tuple.Item1;
                            if (item.State == EOutputState.PAUSE)
                            {
                                if (!first)
                                {
                                    break;
                                }
                                SceneFadeArgs args = new SceneFadeArgs(100d, item.Index,
                                                                       EFadeType.PAUSE);
                                OnFadeAborted(args);
                            }
                            else
                            {
                                // The percent is clamped to 0 to 100. The time-left fields scale
                                // the remaining fraction of fade, of delay, and of both together.
                                Double percent = (item.FadePercent * 100d).Limit(0d, 100d);
                                SceneFadeArgs e = new SceneFadeArgs(percent, item.Index,
                                    item.IsAutoprepareItem ? EFadeType.AUTOPREPARE : EFadeType.FADE_IN)
                                    {
                                        FadeTimeLeft =
                                            (Int64)((1d - item.LastFadePercent.Limit(0d, 1d)) * item.FadeTime),
                                        DelayTimeLeft =
                                            (Int64)((1d - item.LastDelayPercent.Limit(0d, 1d)) * item.DelayTime),
                                        DurationTimeLeft =
                                            (Int64)((1d - item.FadePercent.Limit(0d, 1d)) *
                                                    (item.FadeTime + item.DelayTime)),
                                        ItemOffset = item.OffsetIn100Ns,
                                        ItemDuration = (item.FadeTime + item.DelayTime) * 10000L
                                    };
                                if (fadein)
                                    OnFadeStarted(e);
                                OnFadeChanged(e);
                                // Finished is raised only for the group's first entry, and only at
                                // 100 percent.
                                if (first && percent >= 100d)
                                {
                                    OnFadeFinished(e);

                                }
                            }
                            first = false;
                        }
                    }
                }
            }
            return TRIGGER_INTERVAL;
        }
        
        /// <summary>
        /// Removes every other process item with the same ID whose value Timestamp is older, and
        /// returns them. Each removal below i lowers i by one. For example, i 4 with a removal at 1
        /// leaves i at 3.
        /// </summary>
        IList<OutputValueItem> CleanupList(ref int i, OutputValueItem item)
        {
            List<OutputValueItem> ret = new List<OutputValueItem>();
            for (int j = _processItems.Count - 1; j >= 0; j--)
            {
                if (j == i) continue;
                OutputValueItem itemcmp = _processItems[j];
                if (itemcmp.ID.Equals(item.ID) && itemcmp.Value.Timestamp < item.Value.Timestamp)
                {
                    ret.Add(itemcmp);
                    _processItems.RemoveAt(j);
                    if (j < i)
                        i--;
                }
            }
            return ret;
        }

        EOutputResult ProcessItem(OutputValueItem item)
        {
            return ProcessItem(item, item.State);
        }

        /// <summary>
        /// Paused items reuse their last fractions, so their output holds still. Other items
        /// compute delay and fade fractions from the current fade time. REQUEST_PAUSE keeps the
        /// item's last direction. The fractions go to setOutputTime, and the results are stored for
        /// the next pass.
        /// </summary>
        EOutputResult ProcessItem(OutputValueItem item, EOutputState state)
        {
            Int64 relabstime = TimeInMsFade;
            Boolean fadein = (state != EOutputState.FADE_OUT);
            if (state == EOutputState.REQUEST_PAUSE)
                fadein = item.LastFadeIn;
            Double delayresult;
            Double fadeResult;
            Double fadeperc;
            if (state == EOutputState.PAUSE)
            {
                fadeResult = item.LastFadePercent;
                delayresult = item.LastDelayPercent;
                fadeperc = item.FadePercent;
                fadein = item.LastFadeIn;
            }
            else
            {
                item.CalculateFadeDelay(relabstime, out delayresult, out fadeResult, out fadeperc);
                // A fade-out is rescaled from its start level. Example: FadeDownStartPercent 0.4
                // and fadeResult 0.5 give 1 - 0.5 × 0.4 = 0.8.
                if (!fadein && item.FadeDownStartPercent != 1.0)
                    fadeResult = 1.0 - (1.0 - fadeResult) * item.FadeDownStartPercent;
            }

            EOutputResult result = item.Value.setOutputTime(TimeInMsAbs, delayresult, fadeResult, fadein, Register,this);

            item.FadePercent = fadeperc;
            item.LastFadePercent = fadeResult;
            item.LastDelayPercent = delayresult;
            item.LastFadeIn = fadein;
            return result;
        }


        /// <summary>
        /// Maps each column that has a value from Peek to that value's ID. Columns without one are
        /// left out.
        /// </summary>
        public Dictionary<DevicePropertyID,Int64> getDevicePropertyIDs()
        {
            Dictionary<DevicePropertyID, Int64> ret;
            lock (locker)
            {
                ret =
                    __columns.Values.Where(c => c.Peek() != null).ToDictionary(c => c.ID,
                                                                               c => c.Peek().Value.ID);
            }
            return ret;
        }

        public bool removeOutputValue(DevicePropertyID key)
        {
            return false;
        }

        protected override void startHook()
        {
        }

        protected override FadeableContext Context
        {
            // A new context is created on every access.
            get { return new FadeableContext(false);  }
        }

        /// <summary>
        /// An existing column is returned unchanged, even if prop differs from the property it was
        /// created with.
        /// </summary>
        internal OutputValueColumn getOrCreateColumn(DevicePropertyID id, IDeviceProperty prop)
        {
            lock (locker)
            {
                OutputValueColumn c = this[id];
                if (c != null)
                    return c;
                __columns[id] = c = new OutputValueColumn(id, prop);
                return c;
            }
        }  
    }
}
