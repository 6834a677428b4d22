/*
 * Represents one output value placed in a row and column of the values stack, together with its
 * own fade and delay timing. The item links back to its row and column, and it caches their ID and
 * Index so both stay readable after it is detached from them. CalculateFadeDelay turns an elapsed
 * time into delay, fade and total progress, measured from the item's Offset. The State setter
 * records the previous state whenever the state actually changes.
 */
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Scene;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    /// <summary>
    ///     Eine einzelne Output Value Instanz mit eigenem Fade/Delay
    /// </summary>
    public sealed class OutputValueItem : IComparable<OutputValueItem>
    {
        public readonly IOutputValue Value;
        public readonly bool IsClone;
        public int ErrorCount;

        /// <summary>
        /// Needed for logging, when the column was emtpy when pointer is still alive
        /// </summary>
        private DevicePropertyID _idBackup;
        /// <summary>
        /// Needed for logging, when the row was emtpy when pointer is still alive
        /// </summary>
        private int _indexBackup;

        /// <summary>
        /// Backing field for State, so the setter can copy the old value into LastState before it
        /// overwrites it.
        /// </summary>
        private EOutputState _state;

        public OutputValueItem(IOutputValue value)
            : this(value, false)
        {
        }

        public OutputValueItem(IOutputValue value, bool isClone)
        {
            if (value == null) throw new ArgumentNullException("value", "Value can't be null!");

            Value = value;
            FadePercent = 1;
            // Goes through the State setter, so LastState gets the field's default value if that
            // differs from FADE_IN.
            State = EOutputState.FADE_IN;
            IsClone = isClone;
            LastAutoprepareIndex = -1;
        }

        public DevicePropertyID ID
        {
            get
            {
                // When Column is set, its ID refreshes the cache; once it is null, the last ID
                // that was seen is returned instead.
                if (Column != null)
                    _idBackup = Column.ID;
                return _idBackup;
            }
        }

        public int Index
        {
            get
            {
                // OutputValueRow.setOutputValues sets Row to null on replaced items, so after that
                // this returns the cached row index.
                if (Row!=null)
                    _indexBackup = Row.Index;
                return _indexBackup;
            }
        }

        public OutputValueColumn Column { get; set; }
        public OutputValueRow Row { get; set; }

        public bool IsAutoprepareItem { get; set; }

        public long OffsetIn100Ns { get; set; }
        /// <summary>
        /// Converts between 100 ns ticks and milliseconds (10000 ticks per ms), so an Offset of 5
        /// stores 50000.
        /// </summary>
        public long Offset { get { return OffsetIn100Ns / 10000; } set { OffsetIn100Ns = value * 10000; } }

        public long FadeTime { get; set; }
        public long DelayTime { get; set; }

        public double FadePercent { get; set; }
        public double LastFadePercent { get; set; }
        public double LastDelayPercent { get; set; }
        public bool LastFadeIn { get; set; }

        public double FadeDownStartPercent { get; set; }

        public List<OutputValueItem> DelayPauseItems { get; set; }

        public EOutputState State
        {
            get { return _state; }
            set
            {
                // Reassigning the same state leaves LastState unchanged.
                if (_state != value)
                {
                    LastState = _state;
                    _state = value;
                }
            }
        }

        public EOutputState LastState { get; private set; }

        public bool CalculateFadeDelay(long time, out double delayPercent, out double fadePercent, out double totalPercent)
        {
            fadePercent = FadeTime > 0 ? 0 : 1;
            delayPercent = DelayTime > 0 ? 0 : 1;
            totalPercent = 0.0;

            // Time counts from Offset; before it, the method returns false and the outputs keep 0
            // for any phase with a positive duration, and total stays 0.
            time -= Offset;
            if (time < 0)
                return false;

            // The delay runs first and the fade starts only after it ends: with DelayTime 100,
            // FadeTime 200 and shifted time 150, delay is 1, fade is (150-100)/200 = 0.25 and
            // total is 150/300 = 0.5.
            delayPercent = DelayTime > 0 ? LumosTools.Limit(((double)time) / DelayTime, 0.0, 1.0) : 1;
            fadePercent = FadeTime > 0 ? LumosTools.Limit(((double)time - DelayTime) / FadeTime, 0.0, 1.0) : 1;
            totalPercent = DelayTime > 0 || FadeTime > 0 ? LumosTools.Limit(((double)time) / (DelayTime + FadeTime), 0.0, 1.0) : 1;

            return true;
        }

        public override string ToString()
        {
            return "OVI: " + Value.ToString();
        }

        #region IComparable<OutputValueItem> Members

        public int CompareTo(OutputValueItem other)
        {
            // A null item sorts before every other item, and other items sort by row Index.
            if (other == null) return 1;

            return Index.CompareTo(other.Index);
        }

        #endregion

        public int LastAutoprepareIndex { get; set; }
    }
}
