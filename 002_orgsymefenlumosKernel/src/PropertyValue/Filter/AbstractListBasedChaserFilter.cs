/*
 * Chaser effect that steps through the items of an item list and returns a copy of the input
 * carrying the current item. Each call advances fadeDelta by the elapsed time, adds an index
 * offset to its round count, and maps the result to a list position according to the play mode.
 * With a fader and a fade time, the output blends from the previous position to the current one.
 * Unless Use Device Index is set, Random and Shuffle picks are shared through the using context so
 * the other filters follow the child at position 0. Subclasses supply the item conversion, list
 * type, parameter name and fader.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.HAL.Lists;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Fade;
using org.symefen.lumos.Kernel.Scene.Fanning;
using Lumos.GUI.UICustomization;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public abstract class AbstractListBasedChaserFilter<T> : AbstractEffectFilter
    {
        /// <summary>
        /// lastRandomPos and nextRandomIndex are shared by Random and Shuffle: the step last seen
        /// and the index picked for it. Since both start at 0, the first step at position 0 keeps
        /// index 0 without a draw.
        /// </summary>
        private int lastRandomPos = 0;
        private int nextRandomIndex = 0;
        /// <summary>
        /// One flag per list position, marking which positions have been picked in the current
        /// Shuffle cycle.
        /// </summary>
        private bool[] usedShufflePos;
        private IDWrapper _elementListId;

        protected readonly ValueDeltaSupport durationDelta = new ValueDeltaSupport();
        private readonly ValueDeltaSupport fadeDelta = new ValueDeltaSupport();
        /// <summary>
        /// indexBackup is the position shown now and lastIndex the one before it, which is the
        /// source of a fade. Both stay -1 until the first step.
        /// </summary>
        private int indexBackup = -1;
        private int lastIndex = -1;
        private readonly List<T> elementList = new List<T>();

        protected abstract T ConvertToT(IEnumObject o);

        protected AbstractListBasedChaserFilter(IDWrapper elementListId, bool useDeviceIndex, object duration, object fadetime, object indexOffset, string playMode)
        {
            ElementList = elementListId;
            Duration = duration;
            Fadetime = fadetime;

            IndexOffset = indexOffset;
            PlayMode = playMode;
            UseDeviceIndex = useDeviceIndex;
            // doFilter updates only fadeDelta and reads its rounds and percent; durationDelta is
            // attached here as its child and only has its target set.
            fadeDelta.Child = durationDelta;
        }

        [UpdateParameter(true, false)]
        public IDWrapper ElementList
        {
            get { return _elementListId; }
            set
            {
                // Reloading only on a changed value keeps the current list and shuffle flags when
                // the same list is set again.
                if (!Equals(_elementListId, value))
                {
                    _elementListId = value;
                    updateElementList();
                }
            }
        }

        [UpdateParameter(true, false)]
        public object Fadetime { get; set; }

        [UpdateParameter(true, false)]
        public bool UseDeviceIndex { get; set; }

        [UpdateParameter(true, false)]
        public object Duration { get; set; }

        [UpdateParameter(true, false)]
        public object IndexOffset { get; set; }

        [UpdateParameter(true, false)]
        public string PlayMode { get; set; }

        protected ReadOnlyCollection<T> ElementListInternal => this.elementList.AsReadOnly();

        protected override void DeltaReset()
        {
            base.DeltaReset();
            fadeDelta.Reset();
        }

        protected int GetIndexToUse()
        {
            // A fanned child with Use Device Index uses its own position, so each device starts at
            // a different element; otherwise the Index Offset value is used.
            if (this.UseDeviceIndex && this.Index >= 0) return this.Index;

            // The offset is clamped to 0..int.MaxValue and rounded by Convert.ToInt32, which
            // rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
            var offset = Convert.ToInt32(LumosTools.Limit(FannedValueManager.ToDouble(this.IndexOffset, "Hz"), 0.0, int.MaxValue));

            return offset;
        }

        protected override IPropertyValue doFilter(IPropertyValue input, long timeInMs_NotUseHere, long delta)
        {
            lock (elementList)
            {
                if (elementList.Count > 0)
                {
                    var duration = LumosTools.Limit(FannedValueManager.ToInt(Duration, "ms"), 0, int.MaxValue);
                    // Without a fader the fade time is ignored and treated as 0.
                    var fadetime = this.Fader != null ? LumosTools.Limit(FannedValueManager.ToInt(Fadetime, "ms"), 0, int.MaxValue) : 0;

                    // With both times at 0 the input is returned unchanged, which also happens
                    // when the list is empty.
                    if (duration > 0 || fadetime > 0)
                    {
                        var offset = GetIndexToUse();

                        this.durationDelta.Target = duration;
                        this.fadeDelta.Target = fadetime;

                        this.fadeDelta.Update(delta);
                        // val counts steps since timing began, shifted by the offset. For example,
                        // round 5 with offset 2 in a 4-element Normal list gives 7 % 4 = 3.
                        var val = fadeDelta.Rounds + offset;

                        if (PlayMode != "Bounce")
                            val %= elementList.Count;
                        else
                            val %= Math.Max(1, elementList.Count - 1)*2;

                        // A play mode not listed here, including null, behaves like Normal, since
                        // val is already reduced modulo Count.
                        switch (PlayMode)
                        {
                            case "Normal":
                                break;
                            case "Reverse":
                                // For example, Count 4 maps 0,1,2,3 to 3,2,1,0.
                                val = elementList.Count - 1 - val;
                                break;
                            case "Bounce":
                                val = doFilterBounce(val);
                                break;
                            case "Random":
                                val = doFilterRandom(val);
                                break;
                            case "Shuffle":
                                val = doFilterShuffle(val);
                                break;
                        }

                        // On the first step both markers start at the current position, so there
                        // is nothing to fade from yet.
                        if (indexBackup == -1) indexBackup = val;
                        if (lastIndex == -1) lastIndex = val;
                        
                        if (this.indexBackup != val)
                        {
                            lastIndex = indexBackup;
                            indexBackup = val;
                        }

                        var output = input.baseClone();

                        // A null percent counts as a finished fade.
                        var fade = this.fadeDelta.PercentValue ?? 1;
                        if (fade >= 1 || this.Fader == null)
                            output.Value = this.elementList[val % this.elementList.Count];
                        else
                        {
                            // The same position on both sides needs no blend, so the value is set
                            // and the fade percent is passed on in FadePercent instead.
                            if (lastIndex == val)
                            {
                                output.Value = this.elementList[val % this.elementList.Count];
                                output.FadePercent = fade;
                            }
                            else
                            {
                                // The modulo keeps lastIndex in range if the list has become
                                // shorter since it was recorded.
                                var v = this.elementList[lastIndex % this.elementList.Count];
                                var v2 = this.elementList[val % this.elementList.Count];
                                object o = this.Fader.fade(v, v2, fade);

                                output.Value = o;
                            }
                        }
                        return output;
                    }
                }
            }

            return input;
        }

        private int doFilterBounce(int pos)
        {
            // Positions past the last element walk back down. For example, Count 4 and pos 5 give
            // 6 - 5 = 1.
            if (pos < elementList.Count) return pos;

            var bounceval = Math.Max(1, elementList.Count - 1)*2;
            return bounceval - pos;
        }

        private int doFilterRandom(int pos)
        {
            if (elementList.Count == 1) return 0;
            if (lastRandomPos != pos)
            {
                lastRandomPos = pos;
                var newIndex = RNG.Next(0, elementList.Count);
                // A draw equal to the previous pick is moved one down, or up when it is 0, so
                // consecutive draws differ. For example, Count 3 with a previous pick of 0 and a
                // draw of 0 gives 1.
                if (newIndex == this.nextRandomIndex)
                {
                    if (newIndex > 0) --newIndex;
                    else if (newIndex < elementList.Count - 1) ++newIndex;
                }
                nextRandomIndex = newIndex;
            }

            // Without Use Device Index, the child at position 0 publishes its pick under a shared
            // key. The other filters in the context take that value when it is present, so they
            // show the same element.
            if (!UseDeviceIndex)
            {
                if (Index == 0)
                {
                        UsingContext.SetSharedValue("SharedRandomIndex", nextRandomIndex);
                        return nextRandomIndex;
                }

                if (UsingContext.GetSharedValue("SharedRandomIndex", out int i))
                {
                    return i;
                }
            }
            return nextRandomIndex;
        }

        private int doFilterShuffle(int pos)
        {
            if (elementList.Count == 1) return 0;

            if (lastRandomPos != pos)
            {
                // The flags are reallocated if the list length changed since they were made.
                if (usedShufflePos == null || usedShufflePos.Length != elementList.Count) usedShufflePos = new bool[elementList.Count];
                lastRandomPos = pos;
                var newIndex = RNG.Next(0, elementList.Count);
                int endIndex = newIndex;
                // From the drawn index the search walks downward with wrap-around, skipping
                // positions used this cycle and the previous pick. Returning to the start clears
                // the flags, and the walk then stops at the next allowed position. For example,
                // Count 3, all used, previous 2, draw 0: positions 0, 2 and 1 are found used, the
                // walk returns to 0, the flags clear, and 0 is picked.
                while (usedShufflePos[newIndex] || newIndex == this.nextRandomIndex)
                {
                    if (newIndex-- == 0) newIndex += elementList.Count;
                    if (newIndex == endIndex)
                    {
                        Array.Clear(usedShufflePos, 0, usedShufflePos.Length);
                    }
                }
                usedShufflePos[newIndex] = true;
                nextRandomIndex = newIndex;
            }

            if (!UseDeviceIndex)
            {
                if (Index == 0)
                {
                    UsingContext.SetSharedValue("SharedRandomIndex", nextRandomIndex);
                    return nextRandomIndex;
                }

                if (UsingContext.GetSharedValue("SharedRandomIndex", out int i))
                {
                    return i;
                }
            }
            return nextRandomIndex;
        }


        private void updateElementList()
        {
            // An unset or unknown list leaves the previously loaded elements in place.
            if (this.ElementList.Equals(IDWrapper.Empty)) return;
            IItemList list = null;
            list = ItemListManager.getInstance().GetItemListByID(this.ElementList.ID);

            if (list == null) return;

            lock (elementList)
            {
                elementList.Clear();
                elementList.AddRange(list.Items.Select(ConvertToT).NotNull());
                // A new list starts a fresh Shuffle cycle.
                usedShufflePos = new bool[elementList.Count];
            }
        }

        protected override bool preUpdateChildParametersHook()
        {
            if (!base.preUpdateChildParametersHook()) return false;
            // With no list chosen, the default list of this filter's type is fetched or created
            // and set as the parameter.
            if (this.ElementList.Equals(IDWrapper.Empty))
            {
                var l = ItemListManager.getInstance().GetOrCreateDefaultItemList(this.ElementListType);
                if (l != null)
                {
                    // When setting it succeeds the hook returns false, so the caller skips this
                    // round of child updates and returns EMPTY.
                    if (setParameter(this.WithName(this.ElementListParameterName), new IDWrapper(l.ID, l.Name))) return false;
                }
            }
            return true;
        }

        private bool isMatchingListType(IItemList c) => c.ListType == this.ElementListType;

        protected sealed override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                // The list parameter offers every item list whose type matches ElementListType,
                // each as an ID and name pair.
                var listAttr = new AttachableParameter(this.ElementListParameterName, null, typeof(IDWrapper),
                    ItemListManager.getInstance().ItemLists.Where(isMatchingListType)
                        .Select(c => new IDWrapper(c.ID, c.Name)).Cast<object>().ToArray());
                yield return listAttr;
                // Fade is only offered when a fader exists, matching doFilter, which ignores the
                // fade time without one.
                if (this.Fader != null)
                {
                    var fadeAttr = new AttachableParameter("Fade", "ms", typeof (NumericFannedValue))
                    {
                        LowerBound = 0.0,
                        UpperBound = 100000.0
                    };
                    fadeAttr.ValueType = EUiValueType.VALUE;
                    fadeAttr.UpperBoundObject.OnlyFader = true;
                    yield return fadeAttr;
                }
                var durationAttr = new AttachableParameter("Duration", "ms", typeof (NumericFannedValue))
                {
                    LowerBound = 0.0,
                    UpperBound = 100000.0
                };
                durationAttr.ValueType = EUiValueType.VALUE;
                durationAttr.UpperBoundObject.OnlyFader = true;
                yield return durationAttr;
                var maxIndexAttr = new AttachableParameter("Index Offset", null, typeof (NumericFannedValue))
                {
                    LowerBound = 0.0,
                    UpperBound = 100.0
                };
                maxIndexAttr.UpperBoundObject.OnlyFader = true;
                yield return maxIndexAttr;
                yield return new AttachableParameter("Use Device Index", null, typeof (bool));
                // These five names are the modes doFilter recognises; any other value acts like
                // Normal.
                yield return new AttachableParameter("Play Mode", null, typeof (string), "Normal", "Bounce", "Reverse",
                    "Random", "Shuffle");
            }
        }

        protected sealed override object getParameterInternal(string parameter)
        {
            // The list parameter's name comes from the subclass, so it is matched before the fixed
            // names. Matching is case-insensitive, just as the switch compares lower-cased names.
            if (ElementListParameterName.EqualsIgnoreCase(parameter)) return ElementList;

            object ret = null;
            switch (parameter.ToLowerInvariant())
            {
                case "use device index":
                    return UseDeviceIndex;
                case "duration":
                    ret = Duration;
                    break;
                case "fade":
                    ret = Fadetime;
                    break;
                case "index offset":
                    ret = IndexOffset;
                    break;
                case "play mode":
                    return PlayMode;
            }
            // Numeric settings are returned wrapped by convertToContainerInstance; an unrecognised
            // name passes null to it.
            return FannedValueManager.getInstance().convertToContainerInstance(ret, default(EUiValueType));
        }

        protected sealed override bool setParameterInternal(string name, object value)
        {
            if (ElementListParameterName.EqualsIgnoreCase(name))
            {
                ElementList = (IDWrapper) value;
                return true;
            }
            switch (name.ToLowerInvariant())
            {
                case "use device index":
                    UseDeviceIndex = (bool) value;
                    return true;
                case "play mode":
                    PlayMode = (string) value;
                    return true;
                case "duration":
                    // A numeric value that cannot be converted is not stored, and the name is
                    // handed to the base class instead.
                    if (FannedValueManager.getInstance().canConvertToValueInstance(value))
                    {
                        Duration = FannedValueManager.getInstance().convertToValueInstance(value);
                        return true;
                    }
                    break;
                case "fade":
                    if (FannedValueManager.getInstance().canConvertToValueInstance(value))
                    {
                        Fadetime = FannedValueManager.getInstance().convertToValueInstance(value);
                        return true;
                    }
                    break;
                case "index offset":
                    if (FannedValueManager.getInstance().canConvertToValueInstance(value))
                    {
                        IndexOffset = FannedValueManager.getInstance().convertToValueInstance(value);
                        return true;
                    }
                    break;
            }
            return base.setParameterInternal(name, value);
        }

        protected abstract string ElementListParameterName { get; }
        protected abstract string ElementListType { get; }

        protected abstract IPropertyValueFader Fader { get; }
    }
}
