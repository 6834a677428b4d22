/*
 * Turns each numeric input into a two-state output with hysteresis, much like a Schmitt trigger.
 * The constructor sets the default thresholds and output levels, and the four parameter methods
 * read and write them by the P_ names. processInternal pairs input and output ports by index on
 * every call. The on/off state of each pair is kept in lastOutput between calls, so a value
 * between the two thresholds keeps the previous output. The first call that converts any value
 * sets each state from HighThreshold alone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class Quadezatrigger : AbstractNode
    {
        public const string P_HIGHTHRESHOLD = "High Threshold";
        public const string P_LOWTHRESHOLD = "Low Threshold";
        public const string P_ONVALUE = "On Value";
        public const string P_OFFVALUE = "Off Value";

        public static readonly string       NAME              = DummyT._("Quadezatrigger");
        public static readonly string       QUADEZATRIGGER_TYPE = "__Quadezatrigger";

        public Quadezatrigger(GraphNodeID id) : base(id, QUADEZATRIGGER_TYPE, KnownCategories.LOGIC)
        {
            Name           = NAME;
            // These defaults give a band from 0.45 to 0.55: an input must reach 0.55 to switch on
            // and must fall to 0.45 to switch off.
            HighThreshold  = 0.55;
            LowThreshold  = 0.45;
            OnValue  = 1;
            OffValue = 0;
        }

        private IGraphNodeInputPort  i;
        private IGraphNodeOutputPort o;
        /// <summary>
        /// Per-port state from the previous call, true when that port last emitted OnValue; it
        /// stays null until the first call in which some input converts to a double.
        /// </summary>
        private bool[] lastOutput;

        public override void AddDefaultPorts()
        {
            // SingleOrDefault reuses the one existing port, or yields null so that a port is added
            // when none exists; it throws if more than one already exists.
            i       = Inputs.SingleOrDefault() ?? AddInputPort();
            o      = Outputs.SingleOrDefault() ?? AddOutputPort();
        }

        public double HighThreshold
        {
            get;
            set;
        }

        public double LowThreshold
        {
            get;
            set;
        }

        public double OnValue
        {
            get;
            set;
        }

        public double OffValue
        {
            get;
            set;
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                yield return new GraphNodeParameter(P_HIGHTHRESHOLD, typeof(double));
                yield return new GraphNodeParameter(P_LOWTHRESHOLD, typeof(double));
                yield return new GraphNodeParameter(P_ONVALUE, typeof(double));
                yield return new GraphNodeParameter(P_OFFVALUE, typeof(double));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            switch(parameter.Name)
            {
                case P_HIGHTHRESHOLD:
                    return HighThreshold;
                case P_LOWTHRESHOLD:
                    return LowThreshold;
                case P_ONVALUE:
                    return OnValue;
                case P_OFFVALUE:
                    return OffValue;
            }

            return base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch(parameter.Name)
            {
                case P_HIGHTHRESHOLD:
                    // This is an unboxing cast, so only a boxed double is accepted here, which is
                    // what testParameterInternal checks with value is double; other numeric types
                    // throw.
                    HighThreshold = (double)value;
                    return true;
                case P_LOWTHRESHOLD:
                    LowThreshold = (double)value;
                    return true;
                case P_ONVALUE:
                    OnValue = (double) value;
                    return true;
                case P_OFFVALUE:
                    OffValue = (double) value;
                    return true;
            }

            return base.setParameterInternal(parameter, value);
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch(parameter.Name)
            {
                case P_HIGHTHRESHOLD:
                case P_LOWTHRESHOLD:
                case P_ONVALUE:
                case P_OFFVALUE:
                    return value is double;
            }

            return base.testParameterInternal(parameter, value);
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);

            ReadOnlyCollection<IGraphNodeInputPort> inputs = Inputs;
            ReadOnlyCollection<IGraphNodeOutputPort> outputs = Outputs;

            int max = Math.Min(inputs.Count, outputs.Count);
            // Decided once per call, so on the first call every port is set straight from
            // HighThreshold, even after lastOutput has been created inside the loop.
            bool firstPass = lastOutput == null;

            for (int i = 0; i < max; i++)
            {
                double d;
                if (!FannedValueManager.TryToDouble(inputs[i].Value, out d, "Hz"))
                    continue;
                if (!firstPass)
                {
                    // The port count changed since the last call: the states of the ports that
                    // both sizes share are kept, added ports start as off, and dropped ones are
                    // lost.
                    if(lastOutput.Length != max)
                    {
                        bool[] oldLastOutput = lastOutput;
                        lastOutput = new bool[max];
                        Array.Copy(oldLastOutput, lastOutput, Math.Min(oldLastOutput.Length, lastOutput.Length) );
                    }

                    // With High 0.55 and Low 0.45, the inputs 0.6, 0.5 and 0.4 give On, then no
                    // write, then Off; a value strictly between the thresholds leaves the output
                    // untouched.
                    if (lastOutput[i] && d <= LowThreshold)
                    {
                        outputs[i].Value = OffValue;
                        lastOutput[i] = false;
                    }
                    else if (!lastOutput[i] && d >= HighThreshold)
                    {
                        outputs[i].Value = OnValue;
                        lastOutput[i] = true;
                    }
                }
                else
                {
                    // This guard keeps the array from being recreated for each later port within
                    // the same first call.
                    if (lastOutput == null)
                        lastOutput = new bool[max];
                    if (d >= HighThreshold)
                    {
                        outputs[i].Value = OnValue;
                        lastOutput[i] = true;
                    }
                    else
                    {
                        outputs[i].Value = OffValue;
                        lastOutput[i] = false;
                    }
                }
            }
        }
    }
}
