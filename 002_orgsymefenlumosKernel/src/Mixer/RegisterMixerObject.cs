/*
 * Specializes the mixer for registers. Entries are keyed by source and value ID and stored with
 * mode NONE, so they sort only by priority and timestamps. A complete push (fade percent at least
 * 1.0) purges the later entries of the same source and raises ValueRemovedFromStack for each. For
 * intensity properties, the mixed result is further dimmed by the register's intensity times the
 * device's intensity.
 */
using System;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Mixer.Register;

using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Scene;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Mixer
{
    public sealed class RegisterMixerObject : AbstractMixerObject
    {
        /// <summary>
        /// Raised synchronously while the stack lock is held, only for values dropped by
        /// pushPropertyValueHook, not by removePropertyValue or removeMixable.
        /// </summary>
        public event EventHandler<EventArgs<IPropertyValue>> ValueRemovedFromStack;

        public RegisterMixerObject(IDeviceProperty prop) : base(prop, 20) {}


        protected override bool UseHTPLoTPSort
        {
            get { return false; }
        }

        /// <summary>
        /// Example: register intensity 0.5 and device intensity 0.8 give 0.4, so the value is
        /// dimmed by 0.4. A source that is not an IMixerRegister counts as 1, and products within
        /// 0.0001 of 1.0 leave the value untouched.
        /// </summary>
        public override Pair<IPropertyValue, IMixable> getMixedValue(EMixerMode mode = EMixerMode.NONE)
        {
            var res = base.getMixedValue(mode);
            
            if (res != null && dimmer != null)
            {
                if (Property.PropertyType == EPropertyType.IntensityProperty) // intensity handling
                {
                    var reg = res.Right as IMixerRegister;
                    var intensity = reg != null ? reg.Intensity : 1;
                    intensity *= Property.ParentDevice.Intensity;
                    
                    if (intensity < 0.9999 || intensity > 1.0001) // float compare ...
                    {
                        var dimmed = dimmer.Dimm(res.Left, intensity);
                        res = Pair.Create(dimmed, res.Right);
                    }
                }
            }
            return res;
        }

        protected override int findValueInStack(IMixable source, IPropertyValue value, EMixerMode mode)
        {
            return findValueInStack(source, value.ID);
        }

        protected override void pushPropertyValueHook(IPropertyValue value, IMixable source)
        {
            // For this source, keeps only the entries up to and including its first complete one
            // in stack order, and removes every later entry of the same source. Example: source S
            // at index 1 (1.0) and index 3 (0.4) loses index 3. The i-- revisits the slot that the
            // removal shifted into.
            if (value.FadePercent >= 1.0 && valueStack.Count > 1)
            {
                bool lowerValuesDroped = false;
                for (int i = 0; i < valueStack.Count; i++)
                {
                    MixerObjectBag mob = valueStack[i];
                    if (mob.Register.EqualsReferential(source))
                    {
                        if (lowerValuesDroped)
                        {
                            valueStack.RemoveAt(i);
                            OnValueRemoved(mob.Value);
                            i--;
                            continue;
                        }
                        else if (mob.Value.FadePercent >= 1.0)
                            lowerValuesDroped = true;
                    }
                }                
            }
        }

        void OnValueRemoved(IPropertyValue value)
        {
            if (ValueRemovedFromStack != null)
                ValueRemovedFromStack(this, new EventArgs<IPropertyValue>(value));
        }

        /// <summary>
        /// Returns the first index whose entry has the same source object and value ID, or -1.
        /// </summary>
        private int findValueInStack(IMixable source, long valueId)
        {
            lock (valueStack)
            {
                for (int i = 0; i < valueStack.Count; i++)
                {
                    var mo = valueStack[i];
                    if (mo.Register.EqualsReferential(source) && mo.Value.ID == valueId)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns false when no entry matched, and true when the removed entry was at index 0.
        /// Otherwise it returns false if any entry from index 0 up to the old index, capped at the
        /// new last index, is complete, and true if none is. Example: removing index 2 from four
        /// entries checks indices 0 to 2 of the remaining three.
        /// </summary>
        public bool removePropertyValue(IMixable source, long valueId)
        {
            lock (valueStack)
            {
                
                var index = findValueInStack(source, valueId);
                if (index > -1) valueStack.RemoveAt(index);
                switch (index)
                {
                    case -1:
                        return false;
                    case 0:
                        return true;
                    default:
                        var maxPos = Math.Min(index, valueStack.Count - 1);
                        for (int i = 0; i <= maxPos; i++)
                        {
                            if (valueStack[i].Value.FadePercent >= 1.0)
                                return false;
                        }
                        break;
                }
                return true;
            }
        }
    }
}
