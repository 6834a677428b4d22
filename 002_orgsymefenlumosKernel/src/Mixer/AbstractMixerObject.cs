/*
 * Keeps, for one device property, a priority-ordered stack of values pushed by mixable sources,
 * and mixes them into one output value. Sources add or replace entries with pushPropertyValue,
 * where the subclass picks the slot through findValueInStack, and drop them with removeMixable.
 * valueCanPass answers beforehand whether a value would win against the current top. getMixedValue
 * then reads the stack with index 0 as the top: with a fader, top entries are faded over lower
 * ones or, in HTP/LTP mode, dimmed and compared; without one, the top value or the highest or
 * lowest of the top priority band wins. All stack access locks valueStack, and the first
 * NotSupportedException from a value comparison switches HTP/LTP handling off for good. MixerTools
 * merges several mixer modes into one, ranking HTP above LTP and LTP above NONE.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyValue.Dimm;
using org.symefen.lumos.Kernel.PropertyValue.Fade;
using org.symefen.lumos.Kernel.Scene;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.Collections;

namespace org.symefen.lumos.Kernel.Mixer
{
    public abstract class AbstractMixerObject : IDisposable
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (MixerObject));

        private readonly IDeviceProperty _prop;
        /// <summary>
        /// The mixing loops read index 0 as the top entry, the same entry Peek returns, and stop at
        /// the first entry of lower priority.
        /// </summary>
        protected readonly AutoSortedStack<MixerObjectBag> valueStack;
        /// <summary>
        /// Chosen from the runtime type of the property's value and may be null;
        /// getMixedValueInternal then mixes without fading.
        /// </summary>
        protected readonly IPropertyValueFader fader;
        /// <summary>
        /// Scales values by their fade percent in HTP/LTP mixing, and by intensity in
        /// RegisterMixerObject, which checks it for null first.
        /// </summary>
        protected readonly IPropertyValueDimmer dimmer;
        /// <summary>
        /// Cleared on the first NotSupportedException from a value comparison and never set back.
        /// From then on modes are stored as NONE, and mixing uses the top entry or plain fading.
        /// </summary>
        private bool _supportsHTP_LoTP = true; //we default to true to ensure we only drop the setting once

        protected AbstractMixerObject(IDeviceProperty prop, int minStackSize)
        {
            if (prop == null)
                throw new ArgumentNullException("prop");

            // The direct cast also requires the property to implement ILookupable, or an
            // InvalidCastException is thrown.
            if (((ILookupable) prop).IsDisposed)
                throw new ObjectDisposedException("prop");

            _prop = prop;
            // The requested minimum size is passed through Limit with bounds 16 and 1024 before it
            // sizes the stack.
            valueStack = new AutoSortedStack<MixerObjectBag>(minStackSize.Limit(16, 1024));

            // Fader and dimmer are chosen by the concrete type of the property's current value
            // instance.
            var instance = prop.getValueInstance();
            Type propertyValueType = instance.Value.GetType();

            fader = FaderFactory.CreateFader(propertyValueType);
            dimmer = DimmerFactory.CreateDimmer(propertyValueType);
        }

        /// <summary>
        /// When false, pushPropertyValue stores every bag with mode NONE, so Compare orders bags
        /// only by priority and timestamps.
        /// </summary>
        protected abstract bool UseHTPLoTPSort { get; }

        public DevicePropertyID ID
        {
            get { return Property.getDevicePropertyID(); }
        }

        public IDeviceProperty Property
        {
            get { return _prop; }
        }

        /// <summary>
        /// <para>Returns the mixer mode that is set as the current stack element.</para>
        /// <para>If stack contains only 1 entry this is the "mode" return value</para>
        /// <para>Returns none, if there are no entries in the stack</para>
        /// <para>If the topmost elements have the same priority, but different</para>
        /// <para>modes, none will be returned</para>
        /// </summary>
        public EMixerMode ModeInStack
        {
            get
            {
                lock (valueStack)
                {
                    if (valueStack.Count == 0)
                        return EMixerMode.NONE;

                    // Only entries sharing the top priority count: the result is HTP if any of
                    // them is HTP, otherwise LTP if any is LTP, otherwise NONE.
                    var maxPrio = valueStack.Peek().Register.Priority;
                    return MixerTools.CalculateMixerMode(
                        valueStack.TakeWhile(c => c.Register.Priority >= maxPrio).Select(c => c.Mode));
                }
            }
        }

        public int removeMixable(IMixable source)
        {
            int removedCount = 0;
            lock (valueStack)
            {
                // Walks backwards so RemoveAt does not shift entries that still have to be
                // checked. Every entry from the same source object is removed, not just the first.
                for (var i = valueStack.Count - 1; i >= 0; i--)
                {
                    if (valueStack[i].Register.EqualsReferential(source))
                    {
                        valueStack.RemoveAt(i);
                        removedCount++;
                    }
                }
            }
            return removedCount;
        }

        public void pushPropertyValue(IPropertyValue value, IMixable source, EMixerMode mode = EMixerMode.NONE)
        {
            lock (valueStack)
            {
                // A missing fade percent is written back into the caller's value object as 0, so
                // the later >= 1.0 checks compare a number.
                if (!value.FadePercent.HasValue)
                    value.FadePercent = 0.0;

                // The subclass returns the index of an existing slot to replace, or -1 to push a
                // new entry.
                int index = findValueInStack(source, value, mode);

                // The mode is kept only if the subclass sorts by HTP/LTP and no comparison has
                // failed before.
                var obj = new MixerObjectBag(source, value, (UseHTPLoTPSort && _supportsHTP_LoTP) ? mode : EMixerMode.NONE);
                if (index == -1)
                    valueStack.Push(obj);
                else
                    valueStack.Replace(index, obj);

                // The hook runs inside the same lock, so subclasses can edit the stack without
                // locking again.
                pushPropertyValueHook(value, source);
            }
        }

        protected abstract int findValueInStack(IMixable source, IPropertyValue value, EMixerMode mode);

        protected virtual void pushPropertyValueHook(IPropertyValue value, IMixable source) {}

        /// <summary>
        /// Leaves the stack unchanged. The value passes when the stack is empty, when the top entry
        /// came from the same source, or when the source's priority is higher. Lower priority never
        /// passes. Equal priority is settled by the merged mixer mode; for example, HTP with
        /// current value 40 and new value 60 passes because CompareTo is positive.
        /// </summary>
        public bool valueCanPass(IPropertyValue value, IMixable source)
        {
            lock (valueStack)
            {
                IDeviceProperty prop = value.Property;
                MixerObjectBag current = CurrentBag;
                if (current == null)
                    return true;

                if (current.Register.EqualsReferential(source)) //if we found a value in the stack that was sourced by the same object we want to push onto the stack,
                    return true; //then allow the operation as it is just an update of the current value

                if (current.Register.Priority < source.Priority)
                    return true;

                bool retVal = false;
                EMixerMode mixerMode = EMixerMode.NONE;
                if (current.Register.Priority == source.Priority)
                {
                    if (_supportsHTP_LoTP)
                    {
                        // The mode merges the property's, the source's and the top register's
                        // settings. If HTP/LTP support is already gone, the mode stays NONE and
                        // timestamps decide.
                        mixerMode = MixerTools.CalculateMixerMode(Property, source, current.Register);
                    }
                    bool compareTimestamps = false;
                    switch (mixerMode)
                    {
                        case EMixerMode.HTP:
                        {
                            try
                            {
                                retVal = prop.CurrentValue == null || value.CompareTo(prop.CurrentValue) > 0;
                            }
                            catch (NotSupportedException)
                            {
                                // A failed comparison disables HTP/LTP for this object and falls
                                // back to the timestamp rule below.
                                log.Debug("HTP not supported by DeviceProperty {0}", prop.Name);
                                _supportsHTP_LoTP = false;
                                compareTimestamps = true;
                            }
                            break;
                        }
                        case EMixerMode.LTP:
                        {
                            try
                            {
                                retVal = prop.CurrentValue == null || value.CompareTo(prop.CurrentValue) < 0;
                            }
                            catch (NotSupportedException)
                            {
                                log.Debug("LoTP not supported by DeviceProperty {0}", prop.Name);
                                _supportsHTP_LoTP = false;
                                compareTimestamps = true;
                            }
                            break;
                        }
                        default:
                        {
                            compareTimestamps = true;
                            break;
                        }
                    }
                    if (compareTimestamps)
                    {
                        //if they are different and have the same prio, the newer one has to be higher
                        retVal = current.Register.Timestamp < source.Timestamp;
                    }
                }
                return retVal;
            }
        }

        /// <summary>
        /// Returns null when the property is disposed or an ObjectDisposedException is raised
        /// during mixing. It is virtual so subclasses can post-process the mixed pair.
        /// </summary>
        public virtual Pair<IPropertyValue, IMixable> getMixedValue(EMixerMode mode = EMixerMode.NONE)
        {
            if (Property.IsDisposed)
                return null;
            try
            {
                Pair<IPropertyValue, IMixable> val = null;
                {
                    val = getMixedValueInternal(mode);
                }
                return val;
            }
            catch (ObjectDisposedException oode)
            {
                log.Warn("ObjectDisposedException for Property {0}: {1}", oode, Property, oode.Message);
                return null;
            }
        }

        #region Internal Mix Logic

        /// <summary>
        /// Without a fader, the result is either the top entry or the highest or lowest value among
        /// entries sharing the top priority. With a fader, it is either the recursive fade from the
        /// top or the dimmed HTP/LTP comparison. The fadePercent out value is discarded.
        /// </summary>
        private Pair<IPropertyValue, IMixable> getMixedValueInternal(EMixerMode mode)
        {
            lock (valueStack)
            {
                if (valueStack.Count == 0)
                    return null;

                Pair<IPropertyValue, IMixable> result = null;
                double fadePercent;
                if (fader == null)
                {
                    if (mode == EMixerMode.NONE || !_supportsHTP_LoTP)
                        result = valueStack.Peek().PairValue;
                    else
                    {
                        try
                        {
                            result = valueStack[0].PairValue;
                            // Ties keep the earlier entry, since only a strictly greater (HTP) or
                            // smaller (LTP) value replaces result.
                            for (int i = 1; i < valueStack.Count; i++)
                            {
                                if (valueStack[i].Register.Priority < valueStack[0].Register.Priority)
                                    break; //we do not want to make the result of the stack dependent on lower prio'ed values
                                Pair<IPropertyValue, IMixable> current = valueStack[i].PairValue;
                                int test = current.Left.CompareTo(result.Left);
                                if (mode == EMixerMode.HTP && test > 0)
                                    result = current;
                                else if (mode == EMixerMode.LTP && test < 0)
                                    result = current;
                            }
                        }
                        catch (NotSupportedException)
                        {
                            log.Debug("HTP/LoTP not supported by DeviceProperty {0}", Property.Name);
                            _supportsHTP_LoTP = false;
                            // After disabling the modes, the plain top entry is used, as in NONE
                            // mode.
                            result = valueStack.Peek().PairValue;
                        }
                    }
                }
                else
                {
                    if (mode == EMixerMode.NONE || !_supportsHTP_LoTP)
                        return getMixedValueInternal(0, out fadePercent);
                    try
                    {
                        // CompareTo failures propagate out of the helper and are handled here: the
                        // modes are disabled and the mix is redone by fading.
                        return getMixedValueInternalHTP_LoTP(mode);
                    }
                    catch (NotSupportedException)
                    {
                        log.Debug("HTP/LoTP not supported by DeviceProperty {0}", Property.Name);
                        _supportsHTP_LoTP = false;
                        return getMixedValueInternal(0, out fadePercent);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Mixes the stack from startIndex downward. An entry whose fade percent is at least 1.0
        /// stands alone; otherwise the entries below it are mixed first and the result is faded
        /// toward this entry. Example: for [A 0.5, B 1.0], index 1 yields B, then fader.fade(B, A,
        /// 1.0, 0.5) is returned under A's register with fadePercent 1.0. Recursion ends at the
        /// first complete entry or the stack end, so its depth is at most the stack size. The
        /// caller must hold the lock.
        /// </summary>
        private Pair<IPropertyValue, IMixable> getMixedValueInternal(int startIndex, out double fadePercent)
        {
            // Callers also see 1.0 when a faded mix is returned, since only the two single-entry
            // branches overwrite it.
            fadePercent = 1.0;
            if (startIndex >= valueStack.Count)
                return null;

            Pair<IPropertyValue, IMixable> result = null;

            //because we have to fade to a lower value = mask for higher values we have to fill in the "gaps" by recursion
            MixerObjectBag first = valueStack[startIndex];
            double first_fade = GetFadePercent(first.Value, first.Register);

            if (first_fade >= 1.0) //optimization for no recursion needed one need one step
            {
                result = first.PairValue;
                fadePercent = first_fade;
            }
            else
            {
                double second_fade;
                Pair<IPropertyValue, IMixable> second = getMixedValueInternal(startIndex + 1, out second_fade);
                // No lower entry exists, so the incomplete value is returned as it is, with its
                // own fade percent below 1.0.
                if (second == null)
                {
                    result = first.PairValue;
                    fadePercent = GetFadePercent(first.Value, first.Register);
                }
                else
                {
                    IPropertyValue val = fader.fade(second.Left, first.Value, second_fade, first_fade);
                    // A faded result without its own percent is marked complete.
                    if (!val.FadePercent.HasValue)
                        val.FadePercent = 1.0;

                    result = Pair.Create(val, first.Register);
                }
            }

            return result;
        }

        /// <summary>
        /// Each entry of the top priority band is dimmed by its fade percent when that is below
        /// 1.0, and the largest (HTP) or smallest (LTP) dimmed value wins. Example: HTP with A at
        /// 0.5 and B at 1.0 compares A dimmed by 0.5 against B as is. Lower-priority entries are
        /// never read, and a NotSupportedException is left to the caller.
        /// </summary>
        private Pair<IPropertyValue, IMixable> getMixedValueInternalHTP_LoTP(EMixerMode mode)
        {
            if (valueStack.Count == 0)
                return null;

            MixerObjectBag first = valueStack[0];
            long highestRegisterPrio = first.Register.Priority;

            Pair<IPropertyValue, IMixable> result = null;
            double first_fade = GetFadePercent(first.Value, first.Register);
            if (first_fade >= 1.0) //optimization for no recursion needed one need one step
            {
                result = first.PairValue;
            }
            else
            {
                var val = dimmer.Dimm(first.PairValue.Left, first_fade);
                result = Pair.Create(val, first.PairValue.Right);
            }

            for (int i = 1; i < valueStack.Count; i++)
            {
                first = valueStack[i];
                if (first.Register.Priority < highestRegisterPrio)
                {
                    break; //we do not want to make the result of the stack dependent on lower prio'ed values
                }

                first_fade = GetFadePercent(first.Value, first.Register);
                IPropertyValue curr;
                if (first_fade >= 1.0) //optimization for no recursion needed one need one step
                    curr = first.Value;
                else
                    curr = dimmer.Dimm(first.Value, first_fade);

                int test = curr.CompareTo(result.Left);
                if (mode == EMixerMode.HTP && test > 0)
                    result = Pair.Create(curr, first.Register);
                else if (mode == EMixerMode.LTP && test < 0)
                    result = Pair.Create(curr, first.Register);
            }

            return result;
        }

        /// <summary>
        /// A missing percent counts as 0, which sends the entry into recursion or into dimming by
        /// 0. The base ignores register; overrides may use it.
        /// </summary>
        protected virtual double GetFadePercent(IPropertyValue a, IMixable register)
        {
            return a.FadePercent ?? 0;
        }

        /// <summary>
        /// Returns the top entry, or null when the stack is empty. The lock is reentrant, so
        /// valueCanPass can call this while already holding it.
        /// </summary>
        MixerObjectBag CurrentBag
        {
            get
            {
                lock (valueStack)
                {
                    if (valueStack.Count == 0)
                        return null;

                    return valueStack.Peek();
                }
            }
        }

        #endregion


        /// <summary>
        /// Copies the values in stack order under the lock, so the caller can enumerate the result
        /// without holding it.
        /// </summary>
        public IEnumerable<IPropertyValue> getActiveValues()
        {
            var res = new List<IPropertyValue>();
            lock (valueStack)
            {
                foreach (var val in valueStack)
                    res.Add(val.Value);
            }
            return res;
        }

        public bool HasActiveValues()
        {
            lock (valueStack)
            {
                if (valueStack.Count > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Describes every stack entry on several lines for diagnostics. Capacity is estimated at
        /// 128 characters per entry plus one, and each value's property and parent device must be
        /// non-null.
        /// </summary>
        public StringBuilder ObjectDump
        {
            get
            {
                lock (valueStack)
                {
                    StringBuilder dump = new StringBuilder("ObjectDump: {", (valueStack.Count + 1)*128).AppendLine();
                    int i = 0;
                    foreach (var mo in valueStack)
                    {
                        dump.Append(" [").Append(i++).AppendLine("] {");
                        dump.Append("  Register: ").AppendLine(mo.Register.Name);
                        dump.Append("  Register TS: ").Append(mo.Register.Timestamp).AppendLine();
                        dump.Append("  Property: ").AppendLine(mo.Value.Property.Name);
                        dump.Append("  Device: ").AppendLine(mo.Value.Property.ParentDevice.Name);
                        dump.Append("  Value: ").Append(mo.Value.GUIValue).AppendLine();
                        dump.Append("  Value TS: ").Append(mo.Value.Timestamp).AppendLine();
                        dump.Append("  FadePercent: ").Append(mo.Value.FadePercent).AppendLine();
                        dump.AppendLine(" }");
                    }
                    dump.Append("}");
                    return dump;
                }
            }
        }

        /// <summary>
        /// Binds one pushed value to its source and stored mode. Its CompareTo orders bags by
        /// priority and timestamps, or by value when a mode is set.
        /// </summary>
        protected sealed class MixerObjectBag : IComparable<MixerObjectBag>
        {
            private readonly Pair<IPropertyValue, IMixable> pair;
            /// <summary>
            /// Taken from the value when the bag is built; Compare uses it as the last tie-breaker.
            /// </summary>
            private readonly HALTimestamp backupTs;

            public MixerObjectBag(IMixable m, IPropertyValue value, EMixerMode mode)
            {
                pair = Pair.Create(value, m);
                backupTs = value.Timestamp;
                Mode = mode;
            }

            public Pair<IPropertyValue, IMixable> PairValue
            {
                get { return pair; }
            }

            public HALTimestamp BackupTimestamp
            {
                get { return backupTs; }
            }

            public IPropertyValue Value
            {
                get { return pair.Left; }
            }

            public IMixable Register
            {
                get { return pair.Right; }
            }

            /// <summary>
            /// Settable because Compare resets both bags to NONE when their values cannot be
            /// compared.
            /// </summary>
            public EMixerMode Mode { get; set; }

            #region IComparable<MixerObjectBag> Member

            public int CompareTo(MixerObjectBag other)
            {
                // A null bag sorts below any bag.
                if (other == null)
                    return 1;
                return Compare(this, other);
            }

            #endregion
        }

        /// <summary>
        /// Bags with different priorities, or with no mode on either, are ordered by priority, then
        /// register timestamp, then the captured value timestamp. Equal priority with a mode set
        /// orders by value: ascending if either bag is HTP, otherwise reversed, so under LTP the
        /// lower value compares as greater.
        /// </summary>
        private static int Compare(MixerObjectBag a, MixerObjectBag b)
        {
            if (a.Register.Priority != b.Register.Priority || (a.Mode == EMixerMode.NONE && b.Mode == EMixerMode.NONE)) //if one object is HTP/LTP and the othe is not an action is undefined
            {
                int retVal = Compare(a.Register, b.Register);
                if (retVal == 0)
                    retVal = a.BackupTimestamp.CompareTo(b.BackupTimestamp);
                return retVal;
            }
            else
            {
                if (a.Mode == EMixerMode.HTP || b.Mode == EMixerMode.HTP)
                {
                    try
                    {
                        int retVal = a.Value.CompareTo(b.Value);
                        return retVal;
                    }
                    catch (NotSupportedException)
                    {
                        // With both modes reset to NONE, the recursive call takes the first
                        // branch, so it ends after one step.
                        a.Mode = b.Mode = EMixerMode.NONE;
                        return Compare(a, b);
                    }
                }
                else
                {
                    try
                    {
                        int retVal = a.Value.CompareTo(b.Value) * -1;
                        return retVal;
                    }
                    catch (NotSupportedException)
                    {
                        a.Mode = b.Mode = EMixerMode.NONE;
                        return Compare(a, b);
                    }
                }
            }
        }

        private static int Compare(Pair<IPropertyValue, IMixable> a, Pair<IPropertyValue, IMixable> b)
        {
            int compareResult = Compare(a.Right, b.Right);
            if (compareResult == 0)
                compareResult = a.Left.Timestamp.CompareTo(b.Left.Timestamp);
            return compareResult;
        }

        private static int Compare(IMixable a, IMixable b)
        {
            int compareResult = a.Priority.CompareTo(b.Priority);
            if (compareResult == 0)
                compareResult = a.Timestamp.CompareTo(b.Timestamp);
                
            return compareResult;
        }

        public override string ToString()
        {
            return "MixerObject: " + Property.Name;
        }

        public virtual void Dispose()
        {
            
        }
    }
    

    public static class MixerTools
    {
        /// <summary>
        /// With no source, the property's own mode is returned. Otherwise HTP from either side
        /// wins, then LTP.
        /// </summary>
        public static EMixerMode CalculateMixerMode(IDeviceProperty prop, IMixable source)
        {
            if (prop == null)
                throw new ArgumentNullException("prop");
            if (source == null)
                return prop.MixerMode;

            return CalculateMixerMode(new[] { prop.MixerMode, source.MixerMode });
        }

        public static EMixerMode CalculateMixerMode(IDeviceProperty prop, IMixable source1, IMixable source2)
        {
            if (prop == null)
                throw new ArgumentNullException("prop");
            // A null source is dropped and the other is merged with the property alone. If both
            // are null, the property's mode results.
            if (source1 == null)
                return CalculateMixerMode(prop, source2);
            if (source2 == null)
                return CalculateMixerMode(prop, source1);

            return CalculateMixerMode(new[] { prop.MixerMode, source1.MixerMode, source2.MixerMode });
        }

        public static EMixerMode CalculateMixerMode(params EMixerMode[] vals)
        {
            return CalculateMixerMode((IEnumerable<EMixerMode>)vals);
        }

        /// <summary>
        /// Any HTP returns at once. Otherwise the result is LTP if any value is LTP, and NONE for
        /// null input, empty input or all NONE. Example: {NONE, LTP, HTP} returns HTP at the third
        /// element.
        /// </summary>
        public static EMixerMode CalculateMixerMode(IEnumerable<EMixerMode> vals)
        {
            if (vals == null)
                return EMixerMode.NONE;
            var retVal = EMixerMode.NONE;
            foreach (EMixerMode val in vals)
            {
                switch (val)
                {
                    case EMixerMode.HTP:
                        {
                            return EMixerMode.HTP;
                        }
                    case EMixerMode.LTP:
                        {
                            retVal = EMixerMode.LTP;
                            break;
                        }
                        
                }
            }
            return retVal;
        }
    }
}
