/*
 * Holds a named, numbered parameter value with an adjustable upper range. Value is stored as an
 * absolute amount, and FaderValue exposes it as a fraction of TopBound. DoubleTimes and HalfTimes
 * rescale the range while keeping the fader position, which doubles or halves Value. Every change
 * to Value, FaderValue or TopBound raises ValueChanged. The master can be written to and rebuilt
 * from a ManagedTreeItem, and it answers parameter queries with either itself or its current
 * Value.
 */
using System;
using System.Linq;
using LumosLIB.Kernel.Scene.Fanning.Parameter;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene.Fanning.Parameter;

namespace org.symefen.lumos.Kernel.Master
{
    public class ParameterMaster : IParameterMaster, LumosLIB.Kernel.Scene.Fanning.Parameter.IParameter
    {
        /// <summary>
        /// With these defaults a new master starts at Value 100 of TopBound 100, which is
        /// FaderValue 1.
        /// </summary>
        private const double DEFAULTTOPBOUNDS = 100.0;
        private const double DEFAULTVALUE = 100;

        public event EventHandler ValueChanged;
        public event EventHandler NameChanged;
        public event EventHandler NumberChanged;

        public ParameterMaster(IParameterHandler handler, String name, String id)
        {
            Handler = handler;
            this.name = name;
            // A null or empty id gets a fresh GUID, so loading can pass the stored id while new
            // masters get a unique one.
            if (String.IsNullOrEmpty(id))
                ID = Guid.NewGuid().ToString();
            else ID = id;

            topBound = DEFAULTTOPBOUNDS;
            value = DEFAULTVALUE;
            refrechValue();
        }

        public IParameterHandler Handler { get; private set; }
        public String Name
        {
            get { return name; }
            set
            {
                if (String.Equals(name, value))
                    return;

                name = value;

                if (NameChanged != null)
                    NameChanged(this, EventArgs.Empty);
            }
        }

        public uint Number
        {
            get { return number; }
            set
            {
                if (Equals(number, value))
                    return;

                number = value;

                if (NumberChanged != null)
                    NumberChanged(this, EventArgs.Empty);
            }
        }
        public String ID { get; private set; }

        private string name;
        private uint number;
        private double value;
        public double Value
        {
            get { return value; }
            set
            {

                // Exact equality skips notification for an unchanged value. FaderValue and
                // TopBound, by contrast, notify on every set.
                if (this.value == value)
                    return;

                this.value = value;


                if (ValueChanged != null)
                    ValueChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises ValueChanged unconditionally, without comparing old and new values.
        /// </summary>
        private void refrechValue()
        {
            if (ValueChanged!=null)
                ValueChanged(this,EventArgs.Empty);
        }

        public double FaderValue
        {
            // FaderValue is Value normalised to TopBound: Value 50 with TopBound 200 gives 0.5. A
            // TopBound of 0 yields infinity or NaN here.
            get { return value/TopBound; }
            set
            {
                // Writes the field directly, bypassing the Value setter's equality check, and then
                // always notifies.
                this.value = value*TopBound;

                refrechValue();
            }
        }

        private double topBound;
        public double TopBound
        {
            get { return topBound; }
            private set

            {
                topBound = value;

                refrechValue();
            }
        }

        /// <summary>
        /// Writes topBound directly rather than through TopBound, so ValueChanged fires once,
        /// through FaderValue. Example: TopBound 100 and Value 50 give fader 0.5; after doubling,
        /// TopBound is 200 and Value becomes 100.
        /// </summary>
        public void DoubleTimes()
        {
            double old = FaderValue;
            topBound *= 2.0;
            FaderValue = old;
        }

        /// <summary>
        /// The reverse of DoubleTimes: TopBound 100 and Value 50 become TopBound 50 and Value 25,
        /// with the fader still at 0.5.
        /// </summary>
        public void HalfTimes()
        {
            var old = FaderValue;
            topBound /= 2.0;
            FaderValue = old;
        }

        object LumosLIB.Kernel.Scene.Fanning.Parameter.IParameter.GetValue(string parameterDataType)
        {
            // A null data type returns the master object itself; any other string returns the
            // current Value boxed as a double.
            return parameterDataType == null ? (object) this : Value;
        }

        /// <summary>
        /// All five keys are checked before anything is built. The handler is the first registered
        /// one named ParameterMaster, and First throws if none exists.
        /// </summary>
        public static ParameterMaster LoadFromManagedTree(ManagedTreeItem m)
        {
            if (!m.hasValue<String>("ID"))
                throw ItemLoadException.UnableToLoad("ID", "SpeedMaster");

            if (!m.hasValue<String>("Name"))
                throw ItemLoadException.UnableToLoad("Name", "SpeedMaster");

            if (!m.hasValue<uint>("Number"))
                throw ItemLoadException.UnableToLoad("Number", "SpeedMaster");

            if (!m.hasValue<double>("TopBound"))
                throw ItemLoadException.UnableToLoad("TopBound", "SpeedMaster");

            if (!m.hasValue<double>("FaderValue"))
                throw ItemLoadException.UnableToLoad("FaderValue", "SpeedMaster");

            var handler =ParameterManager.getInstance().ParameterHandler.First(ph => ph.HandlerName.Equals("ParameterMaster"));
            var ret = new ParameterMaster(handler,m.getValue<String>("Name"), m.getValue<String>("ID"));
            ret.Number = m.getValue<uint>("Number");
            // TopBound must be set before FaderValue because the FaderValue setter multiplies by
            // the current TopBound: TopBound 200 and then FaderValue 0.25 give Value 50.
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
            // FaderValue is stored rather than Value, and loading rebuilds Value from it and
            // TopBound.
            m.setValue("FaderValue", FaderValue);
        }

    }
}
