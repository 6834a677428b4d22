/*
 * Keeps one counter per pair of inputs and steps it up or down on the rising edge of each input,
 * writing the result to the output at half the pair's input index. The current count lives in the
 * output port's own value and is read back on every pass, so it persists between passes; when it
 * cannot be read as a number it restarts at LowValue. The last bool seen on each input is held in
 * _lastInput so that only false-to-true changes act. HighValue, LowValue, the two steps and
 * Overflow are exposed as graph node parameters, and Overflow chooses between wrapping to the
 * opposite bound and clamping at the crossed bound.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class CounterNode : AbstractNode
    {
        /// <summary>
        /// These names are the keys that ParametersInternal lists and that the get, set and test
        /// switches match on.
        /// </summary>
        public const string P_HIGHVALUE = "High Value";
        public const string P_LOWVALUE = "Low Value";
        public const string P_INCSTEP = "Increment Step";
        public const string P_DECSTEP = "Decrement Step";
        public const string P_OVERFLOW = "Overflow";

        public static readonly string NAME = DummyT._("Counter");
        public static readonly string COUNTER_TYPE = "__COUNTER";

        /// <summary>
        /// HighValue and LowValue bound the count; when either is set as a parameter,
        /// testParameterInternal keeps LowValue at or below HighValue.
        /// </summary>
        public double HighValue { get; set; }

        public double LowValue { get; set; }

        public double IncStep { get; set; }

        public double DecStep { get; set; }

        public bool Overflow { get; set; }

        /// <summary>
        /// Holds the last bool seen on each input, indexed like Inputs; it starts all false, so an
        /// input that is already true on the first pass counts as a rising edge.
        /// </summary>
        private bool[] _lastInput;

        private IGraphNodeInputPort inputIncrement, inputDecrement;

        private IGraphNodeOutputPort output;

        /// <summary>
        /// Defaults give a range of 0 to 1 with steps of 0.1, and Overflow is false, so the count
        /// clamps rather than wraps.
        /// </summary>
        public CounterNode(GraphNodeID id) : base(id, COUNTER_TYPE, KnownCategories.LOGIC)
        {
            Name = NAME;
            HighValue = 1.0;
            LowValue = 0;
            IncStep = DecStep = 0.1;
        }

        public override void AddDefaultPorts()
        {
            // Existing ports are reused by name and only missing ones are added, so running this
            // again does not duplicate ports; SingleOrDefault throws if two ports share a name.
            inputIncrement = Inputs.SingleOrDefault(c => c.Name == "Increment") ?? AddInputPort(null, "Increment");
            inputIncrement.ShortName = DummyT._("Increment");
            inputDecrement = Inputs.SingleOrDefault(c => c.Name == "Decrement") ?? AddInputPort(null, "Decrement");
            inputDecrement.ShortName = DummyT._("Decrement");
            output = Outputs.SingleOrDefault() ?? AddOutputPort(null, null);
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                yield return new GraphNodeParameter(P_HIGHVALUE, typeof(double));
                yield return new GraphNodeParameter(P_LOWVALUE, typeof(double));
                yield return new GraphNodeParameter(P_INCSTEP, typeof(double));
                yield return new GraphNodeParameter(P_DECSTEP, typeof(double));
                yield return new GraphNodeParameter(P_OVERFLOW, typeof(bool));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            switch (parameter.Name)
            {
                case P_HIGHVALUE:
                    return HighValue;
                case P_LOWVALUE:
                    return LowValue;
                case P_INCSTEP:
                    return IncStep;
                case P_DECSTEP:
                    return DecStep;
                case P_OVERFLOW:
                    return Overflow;
                default:
                    return base.getParameterInternal(parameter);
            }
        }

        /// <summary>
        /// The casts throw if value has the wrong type; testParameterInternal is where the types
        /// are checked.
        /// </summary>
        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case P_HIGHVALUE:
                    HighValue = (double) value;
                    return true;
                case P_LOWVALUE:
                    LowValue = (double) value;
                    return true;
                case P_INCSTEP:
                    IncStep = (double) value;
                    return true;
                case P_DECSTEP:
                    DecStep = (double) value;
                    return true;
                case P_OVERFLOW:
                    Overflow = (bool) value;
                    return true;
                default:
                    return base.setParameterInternal(parameter, value);
            }
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case P_HIGHVALUE:
                    if (!(value is double)) return false;
                    // A wrong type only returns false, but a bound that would cross the other
                    // bound throws instead.
                    if ((double)value < LowValue) throw new ArgumentOutOfRangeException("Value must be larger then LowValue");
                    return true;
                case P_LOWVALUE:
                    if (!(value is double)) return false;
                    if ((double)value > HighValue) throw new ArgumentOutOfRangeException("Value must be smaller then HighValue");
                    return true;
                case P_INCSTEP:
                case P_DECSTEP:
                    return (value is double);
                case P_OVERFLOW:
                    return (value is bool);
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            ReadOnlyCollection<IGraphNodeInputPort> ins = Inputs;
            ReadOnlyCollection<IGraphNodeOutputPort> outs = Outputs;
            // Inputs are taken in pairs (i-1, i), and pair i/2 drives output i/2: with 4 inputs,
            // i=1 uses inputs 0 and 1 for output 0, and i=3 uses inputs 2 and 3 for output 1.
            for(int i = 1; i < ins.Count; i+=2)
            {
                int i2 = i/2;
                // Returning here skips every later pair, not only this one.
                if (i2 >= outs.Count) return; //fehlende ausgangsports überspringen
                //eingänge holen
                bool? din = ins[i-1].Value.TryConvertToBool();
                bool? in2 = ins[i].Value.TryConvertToBool();
                //wert holen
                double val;
                // If the current output is not a usable number, the count restarts at LowValue and
                // that value is written out at once.
                if(!FannedValueManager.TryToDouble(outs[i2].Value, out val, "Hz"))
                {
                    val = LowValue;
                    outs[i2].Value = val;
                }
                //Copy of last inputs
                if (_lastInput == null) _lastInput = new bool[ins.Count];
                else if (_lastInput.Length != ins.Count)
                {
                    // When the input count changes, the array is rebuilt to the new length,
                    // keeping stored states for indices that still exist; new slots start false.
                    var old = _lastInput;
                    _lastInput = new bool[ins.Count];
                    Array.Copy(old, _lastInput, Math.Min(old.Length, _lastInput.Length));
                }

                // The second input of the pair decrements, and only on a change to true; a change
                // to false just records the state.
                if (in2.HasValue)
                {
                    if (_lastInput[i] != in2.Value)
                    {
                        _lastInput[i] = in2.Value;
                        if (in2.Value)
                        {
                            val -= DecStep;
                            // Example with range 0 to 1, step 0.1: 0.05 becomes -0.05, which is
                            // below 0, so it wraps to 1.0 with Overflow or clamps to 0 without it.
                            if (val > HighValue) val = HighValue;
                            if (val < LowValue)
                            {
                                if (Overflow) val = HighValue;
                                else val = LowValue;
                            }
                            outs[i2].Value = val;
                        }
                    }
                }
                // The increment is applied after the decrement and starts from the possibly
                // decremented val, so rising edges on both inputs in one pass net out before
                // clamping.
                if(din.HasValue)
                {
                    if (_lastInput[i -1] != din.Value)
                    {
                        _lastInput[i -1] = din.Value;
                        if (din.Value)
                        {
                            val += IncStep;
                            if (val < LowValue) val = LowValue;
                            // Example: 0.95 plus 0.1 gives 1.05, above 1, so it wraps to 0 with
                            // Overflow or clamps to 1.0 without it.
                            if (val > HighValue)
                            {
                                if (Overflow) val = LowValue;
                                else val = HighValue;
                            }
                            outs[i2].Value = val;
                        }
                    }
                }
            }
        }
    }
}
