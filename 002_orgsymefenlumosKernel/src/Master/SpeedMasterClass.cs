using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning.Parameter;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene.Fanning.Parameter;

namespace org.symefen.lumos.Kernel.Master
{
    /// <summary>
    /// A speed master: a fader (FaderValue 0..1) over a speed range from 0 to TopBound Hz. It
    /// beats at its speed; Learn taps the tempo, Sync restarts the beat now, DoubleTimes and
    /// HalfTimes double or halve the range (and so the speed). As a parameter it gives its speed
    /// in Hz, BPM, s or ms.
    /// </summary>
    public class SpeedMaster : ISpeedMaster, IBeatProvider, IParameter, IDisposable
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SpeedMaster));

        private const double DEFAULTTOPBOUNDS = 4.0;
        private const double DEFAULTFADERVALUE = 0.5;
        /// <summary>
        /// A pause longer than this between two taps starts a new tempo.
        /// </summary>
        private const double LEARN_TIMEOUT_MS = 3000;
        private const int LEARN_TAPS = 4;

        public event EventHandler ValueChanged;
        public event EventHandler NameChanged;
        public event EventHandler NumberChanged;
        public event EventHandler Beat;

        private readonly Timer _beatTimer = new Timer { AutoReset = true };
        private readonly List<DateTime> _taps = new List<DateTime>();
        private string name;
        private uint number;
        private double faderValue;
        private double topBound;

        public SpeedMaster(IParameterHandler handler, string name, string id)
        {
            Handler = handler;
            this.name = name;
            ID = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
            topBound = DEFAULTTOPBOUNDS;
            faderValue = DEFAULTFADERVALUE;
            _beatTimer.Elapsed += (sender, e) => OnBeat();
            RestartBeat();
        }

        public IParameterHandler Handler { get; private set; }

        public string ID { get; private set; }

        public string Name
        {
            get { return name; }
            set
            {
                if (string.Equals(name, value)) return;
                name = value;
                NameChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public uint Number
        {
            get { return number; }
            set
            {
                if (number == value) return;
                number = value;
                NumberChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The fader position, 0..1 of TopBound.
        /// </summary>
        public double FaderValue
        {
            get { return faderValue; }
            set
            {
                double v = Math.Max(0, Math.Min(1, value));
                if (faderValue == v) return;
                faderValue = v;
                OnValueChanged();
            }
        }

        /// <summary>
        /// The speed at full fader, in Hz.
        /// </summary>
        public double TopBound
        {
            get { return topBound; }
            private set
            {
                topBound = value;
                OnValueChanged();
            }
        }

        public double MasterSpeed => FaderValue;

        public double ValueInHz => FaderValue * TopBound;

        public double ValueInBPM => ValueInHz * 60;

        /// <summary>
        /// The beat period; infinite while the speed is 0.
        /// </summary>
        public double ValueInSeconds => ValueInHz > 0 ? 1 / ValueInHz : double.PositiveInfinity;

        public double ValueInMilliseconds => ValueInSeconds * 1000;

        public void DoubleTimes()
        {
            topBound *= 2.0;
            OnValueChanged();
        }

        public void HalfTimes()
        {
            topBound /= 2.0;
            OnValueChanged();
        }

        /// <summary>
        /// Tap tempo: the average interval of the last taps becomes the speed; the range grows
        /// when the tapped speed is above it.
        /// </summary>
        public void Learn()
        {
            DateTime now = DateTime.UtcNow;
            lock (_taps)
            {
                if (_taps.Count > 0 && (now - _taps[_taps.Count - 1]).TotalMilliseconds > LEARN_TIMEOUT_MS)
                    _taps.Clear();
                _taps.Add(now);
                if (_taps.Count > LEARN_TAPS) _taps.RemoveAt(0);
                if (_taps.Count < 2) return;
                double avgMs = (_taps[_taps.Count - 1] - _taps[0]).TotalMilliseconds / (_taps.Count - 1);
                if (avgMs <= 0) return;
                double hz = 1000.0 / avgMs;
                while (hz > topBound) topBound *= 2.0;
                faderValue = hz / topBound;
            }
            OnValueChanged();
            Sync();
        }

        /// <summary>
        /// Beats now and counts the next beats from now.
        /// </summary>
        public void Sync()
        {
            RestartBeat();
            OnBeat();
        }

        private void OnValueChanged()
        {
            RestartBeat();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RestartBeat()
        {
            lock (_beatTimer)
            {
                _beatTimer.Stop();
                double ms = ValueInMilliseconds;
                if (double.IsInfinity(ms) || ms <= 0 || ms > int.MaxValue) return;
                _beatTimer.Interval = ms;
                _beatTimer.Start();
            }
        }

        private void OnBeat()
        {
            try
            {
                Beat?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                log.Error("Error in beat listener of speed master {0}: {1}", e, Name, e.Message);
            }
        }

        /// <summary>
        /// null gives the master itself, "BPM", "s" and "ms" the speed in that unit, anything
        /// else the speed in Hz.
        /// </summary>
        public object GetValue(string parameterDataType)
        {
            if (parameterDataType == null) return this;
            switch (parameterDataType.ToLowerInvariant())
            {
                case "bpm": return ValueInBPM;
                case "s": return ValueInSeconds;
                case "ms": return ValueInMilliseconds;
                default: return ValueInHz;
            }
        }

        public static SpeedMaster LoadFromManagedTree(ManagedTreeItem m)
        {
            if (!m.hasValue<string>("ID"))
                throw ItemLoadException.UnableToLoad("ID", "SpeedMaster");
            if (!m.hasValue<string>("Name"))
                throw ItemLoadException.UnableToLoad("Name", "SpeedMaster");
            if (!m.hasValue<uint>("Number"))
                throw ItemLoadException.UnableToLoad("Number", "SpeedMaster");
            if (!m.hasValue<double>("TopBound"))
                throw ItemLoadException.UnableToLoad("TopBound", "SpeedMaster");
            if (!m.hasValue<double>("FaderValue"))
                throw ItemLoadException.UnableToLoad("FaderValue", "SpeedMaster");

            IParameterHandler handler = ParameterManager.getInstance().ParameterHandler.First(ph => ph.HandlerName.Equals("SpeedMaster"));
            SpeedMaster ret = new SpeedMaster(handler, m.getValue<string>("Name"), m.getValue<string>("ID"));
            ret.Number = m.getValue<uint>("Number");
            ret.TopBound = m.getValue<double>("TopBound");
            ret.FaderValue = m.getValue<double>("FaderValue");
            return ret;
        }

        public void SaveToManagedTree(ManagedTreeItem m)
        {
            m.setValue("ID", ID);
            m.setValue("Name", Name);
            m.setValue("Number", Number);
            m.setValue("TopBound", TopBound);
            m.setValue("FaderValue", FaderValue);
        }

        public void Dispose()
        {
            lock (_beatTimer)
            {
                _beatTimer.Stop();
                _beatTimer.Dispose();
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
