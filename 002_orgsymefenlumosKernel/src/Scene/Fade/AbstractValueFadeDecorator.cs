using System;
using System.Collections.Generic;
using System.Linq;

using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

using org.symefen.lumos.Kernel.DeviceProperties;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    /// <summary>
    /// Fade decorator that drives a set of output values; the dictionary holds all assigned
    /// outputs, the list only those still being driven.
    /// </summary>
    public abstract class AbstractValueFadeDecorator : AbstractFadeDecorator
    {

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractValueFadeDecorator"/> class.
        /// </summary>
        protected AbstractValueFadeDecorator()
        {
        }

        #endregion

        #region Fields

        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AbstractValueFadeDecorator));

        /// <summary>
        /// The output value list
        /// </summary>
        protected readonly List<IOutputValue> outputValueList = new List<IOutputValue>();

        /// <summary>
        /// The output value dict
        /// </summary>
        protected readonly Dictionary<DevicePropertyID, IOutputValue> outputValueDict =
            new Dictionary<DevicePropertyID, IOutputValue>();

        #endregion

        #region abstract Methods

        /// <summary>
        /// Triggers the fade.
        /// </summary>
        /// <returns>System.Double</returns>
        protected abstract double triggerFade();

        #endregion

        #region IFadeable

        /// <summary>
        /// Sets the i output values.
        /// </summary>
        /// <param name="val">The val.</param>
        public override void setIOutputValue(IOutputValue val)
        {
            // Replaces all outputs with the single given value, keyed by its property ID.
            lock (this.outputValueDict)
            {
                this.outputValueDict.Clear();
                this.outputValueDict.Add(val.Property.getDevicePropertyID(), val);
            }
        }

        /// <summary>
        /// Sets the i output values.
        /// </summary>
        /// <param name="val">The val.</param>
        public override void setIOutputValues(IDictionary<DevicePropertyID, IOutputValue> val)
        {
            lock (this.outputValueDict)
            {
                this.outputValueDict.Clear();
                // Replaces the whole set; the active list is rebuilt only on the next start.
                this.outputValueDict.Merge(val);
            }
        }

        /// <summary>
        /// Locks the dictionary before the list, the same order as removeOutputValue, so the two
        /// never deadlock each other.
        /// </summary>
        protected override void startHook()
        {
            lock (this.outputValueDict)
            {
                lock (this.outputValueList)
                {
                    // Every start rebuilds the active list, so all restarted outputs are driven.
                    this.outputValueList.Clear();
                    foreach (var pair in this.outputValueDict)
                    {
                        IOutputValue v = pair.Value;
                        this.outputValueList.Add(v);
                        v.start(this.Context, this.Register.Timestamp, (ulong)this.SceneOffset);
                    }
                }
            }
        }

        #endregion

        #region IFadeable Members

        /// <summary>
        /// Gets the device property ids.
        /// </summary>
        /// <value>The device property ids.</value>
        /// <inheritdoc />
        public override Dictionary<DevicePropertyID, long> getDevicePropertyIDs()
        {
            Dictionary<DevicePropertyID, long> dict = new Dictionary<DevicePropertyID, long>();
            lock (this.outputValueDict)
            {
                foreach (KeyValuePair<DevicePropertyID, IOutputValue> pair in this.outputValueDict)
                    dict[pair.Key] = pair.Value.ID;
            }
            return dict;
        }

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>The count.</value>
        public override int Count
        {
            get
            {
                lock (this.outputValueDict)
                {
                    return this.outputValueDict.Count;
                }
            }
        }

        /// <summary>
        /// Removes the output value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public override bool removeOutputValue(DevicePropertyID key)
        {
            IOutputValue val = null;
            bool res = false;
            lock (this.outputValueDict)
            {
                // Removes the value from the active list only; the dictionary entry stays, so
                // Count and the update methods still include it.
                if (this.outputValueDict.ContainsKey(key))
                {
                    lock (this.outputValueList)
                    {
                        val = this.outputValueDict[key];
                        res = this.outputValueList.Remove(val);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Removes the value from both collections; the returned flag reports only the dictionary
        /// removal.
        /// </summary>
        protected bool removeOutputValue(IOutputValue value)
        {
            lock (this.outputValueDict)
            {
                DevicePropertyID key = this.outputValueDict.KeyOf(value);
                bool res = this.outputValueDict.Remove(key);
                lock (this.outputValueList)
                {
                    this.outputValueList.Remove(value);
                }
                return res;
            }
        }

        /// <summary>
        /// Updates the fade.
        /// </summary>
        /// <param name="fade">The fade.</param>
        public override void updateFade(long fade)
        {
            lock (this.outputValueDict)
            {
                foreach (KeyValuePair<DevicePropertyID, IOutputValue> pair in this.outputValueDict)
                    pair.Value.FadeTime = fade;
            }
        }

        /// <summary>
        /// Updates the fade.
        /// </summary>
        /// <param name="fades">The fade.</param>
        /// <inheritdoc />
        public override void updateFade(Dictionary<DevicePropertyID, long> fades, string sourceId)
        {
            lock (this.outputValueDict)
            {
                // Only outputs present in the map and belonging to the given source entry are
                // changed; others keep their times.
                foreach (var pair in this.outputValueDict.Where(c => fades.ContainsKey(c.Key) && Equals(c.Value.SourceEntryID, sourceId)))
                {
                    pair.Value.FadeTime = fades[pair.Key];
                }
            }
        }

        /// <summary>
        /// Udpates the fade down.
        /// </summary>
        /// <param name="fadeDown">The fade down.</param>
        public override void updateFadeDown(long fadeDown)
        {
            lock (this.outputValueDict)
            {
                foreach (KeyValuePair<DevicePropertyID, IOutputValue> pair in this.outputValueDict)
                    pair.Value.FadeDownTime = fadeDown;
            }
        }

        /// <summary>
        /// Udpates the fade down.
        /// </summary>
        /// <param name="fadeDown">The fade down.</param>
        public override void updateFadeDown(Dictionary<DevicePropertyID, long> fadeDown, string sourceId)
        {
            lock (this.outputValueDict)
            {
                foreach (var pair in this.outputValueDict.Where(c => fadeDown.ContainsKey(c.Key) && Equals(c.Value.SourceEntryID, sourceId)))
                {
                    pair.Value.FadeDownTime = fadeDown[pair.Key];
                }
            }
        }

        /// <summary>
        /// Udpate the delay.
        /// </summary>
        /// <param name="delay">The delay.</param>
        public override void updateDelay(long delay)
        {
            lock (this.outputValueDict)
            {
                foreach (KeyValuePair<DevicePropertyID, IOutputValue> pair in this.outputValueDict)
                    pair.Value.DelayTime = delay;
            }
        }

        /// <summary>
        /// Udpate the delay.
        /// </summary>
        /// <param name="delays">The delay.</param>
        /// <inheritdoc />
        public override void updateDelay(Dictionary<DevicePropertyID, long> delays, string sourceId)
        {
            lock (this.outputValueDict)
            {
                foreach (var pair in this.outputValueDict.Where(c => delays.ContainsKey(c.Key) && Equals(c.Value.SourceEntryID, sourceId)))
                {
                    pair.Value.DelayTime = delays[pair.Key];
                }
            }
        }

        /// <summary>
        /// Udpates the delay down.
        /// </summary>
        /// <param name="delayDown">The delay down.</param>
        public override void updateDelayDown(long delayDown)
        {
            lock (this.outputValueDict)
            {
                foreach (KeyValuePair<DevicePropertyID, IOutputValue> pair in this.outputValueDict)
                    pair.Value.DelayDownTime = delayDown;
            }
        }

        /// <summary>
        /// Udpates the delay down.
        /// </summary>
        /// <param name="delayDown">The delay down.</param>
        public override void updateDelayDown(Dictionary<DevicePropertyID, long> delayDown, string sourceId)
        {
            lock (this.outputValueDict)
            {
                foreach (var pair in this.outputValueDict.Where(c => delayDown.ContainsKey(c.Key) && Equals(c.Value.SourceEntryID, sourceId)))
                {
                    pair.Value.DelayDownTime = delayDown[pair.Key];
                }
            }
        }

        #endregion

        /// <summary>
        /// Triggers the fade.
        /// </summary>
        /// <param name="deregister"></param>
        /// <returns>System.Double</returns>
        protected sealed override double triggerFade(out bool deregister)
        {
            // Holding the list lock keeps outputs from being removed while the subclass iterates
            // them.
            lock (this.outputValueList)
            {
                double fadeVal = this.triggerFade();
                // The fade deregisters only when no output is still active and progress reached
                // 100, so a long per-output delay or fade keeps it alive past the scene fade time.
                deregister = (this.outputValueList.Count == 0 && fadeVal >= 100);
                return fadeVal;
            }
        }
    }
}
