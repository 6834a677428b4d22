/*
 * Mixes device property values kept on a stack of bags, each bag tying a value to the IMixable
 * register that supplied it. It turns on the base class's HTPLoTP sort and scales each value's
 * fade by its register's output fade. It finds or removes entries by register instance plus device
 * property ID, holding a lock on the shared valueStack.
 */
using System.Linq;
using org.symefen.lumos.Kernel.DeviceProperties;
using System;

using org.symefen.lumos.Kernel;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.PropertyValue;

using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Mixer
{
    public sealed class MixerObject : AbstractMixerObject
    {
        public MixerObject (IDeviceProperty prop, int minStackSize) : base (prop, minStackSize)
        { }

        protected override bool UseHTPLoTPSort { get { return true; } }

        /// <summary>
        /// Scales the base fade by the register's output fade when one is set. For example, a base
        /// of 0.8 with OutputFadePercent 0.5 gives 0.4, and with none set the 0.8 is returned
        /// unchanged.
        /// </summary>
        protected override double GetFadePercent (IPropertyValue a, IMixable register)
        {
            double FadePercent = base.GetFadePercent (a, register);
            if (register.OutputFadePercent.HasValue) FadePercent *= register.OutputFadePercent.Value;
            return FadePercent;
        }
        /// <summary>
        /// The mode is ignored. Value must be an IOutputValue, or the cast throws.
        /// </summary>
        protected override int findValueInStack (IMixable source, IPropertyValue value, EMixerMode mode)
        {
            return findValueInStack (source, ((IOutputValue)value).Property.getDevicePropertyID ());
        }
        
        /// <summary>
        /// Returns the lowest index whose bag comes from this exact register instance and whose
        /// value has an equal device property ID, or -1 if none does. Every bag value must also be
        /// an IOutputValue.
        /// </summary>
        private int findValueInStack (IMixable source, DevicePropertyID id)
        {
            lock (valueStack) {
                for (int i = 0; i < valueStack.Count; i++) {
                    MixerObjectBag bag = valueStack [i];
                    if (LumosTools.EqualsReferential (bag.Register, source) &&
                        object.Equals (((IOutputValue)bag.Value).Property.getDevicePropertyID (), id))
                        return i;
                }
            }

            return -1;
        }

        public bool removePropertyValue (IMixable source, DevicePropertyID id)
        {
            // The find, remove and scan all run under one lock, and the lock taken again in
            // findValueInStack re-enters on the same thread.
            lock (valueStack)
            {
                int index = findValueInStack (source, id);
                if (index > -1) valueStack.RemoveAt (index);

                // A match at index 0 gives true. A deeper match gives true only if no remaining
                // entry at a lower index has a FadePercent of at least 1.0. For example, removing
                // index 2 while index 0 sits at 1.0 gives false.
                switch (index) {
                    case -1: return false;

                    case 0: return true;

                    default:
                        {
                            int last = Math.Min (index, valueStack.Count);
                            for (int i = 0; i < last; i++)
                                if (valueStack [i].Value.FadePercent >= 1.0d)
                                    return false;

                            return true;
                        }
                }
            }
        }
    }
}
