/*
 * Rescales each numeric input from the input range to the output range through RuleOfThree and
 * writes the result to the output port at the same index. The four range bounds are parameters
 * with defaults of 0..1 to 0..1. They can be set from any value that converts to a double, and
 * processInternal reads them on every call. When both ranges are equal, the value is copied
 * without calling RuleOfThree.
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
    public class RuleOfTree : AbstractNode
    {
        public const string P_INPUTMIN = "Input Min";
        public const string P_INPUTMAX = "Input Max";
        public const string P_OUTPUTMIN = "Output Min";
        public const string P_OUTPUTMAX = "Output Max";

        public static readonly string       NAME              = DummyT._("Rule of Three");
        public static readonly string       RULEOFTHREE_TYPE = "__RuleOfThree";

        public RuleOfTree(GraphNodeID nodeId) : base(nodeId, RULEOFTHREE_TYPE, KnownCategories.LOGIC)
        {
            Name      = NAME;
            InputMin  = 0;
            InputMax  = 1;
            OutputMin = 0;
            OutputMax = 1;
        }
        
        private IGraphNodeInputPort  i;
        private IGraphNodeOutputPort o;

        public override void AddDefaultPorts()
        {
            // Reuses the one existing port or adds one when none exists (SingleOrDefault throws if
            // there are several); the input is marked as taking doubles.
            i = Inputs.SingleOrDefault() ?? AddInputPort();
            i.DefaultParameterType = typeof(double);
            o = Outputs.SingleOrDefault() ?? AddOutputPort();
        }

        public double InputMin { get; set; }
        public double InputMax { get; set; }
        public double OutputMin { get; set; }
        public double OutputMax { get; set; }

        /// <summary>
        /// True when the input and output bounds match pairwise, for example 0..1 to 0..1; the
        /// comparison uses exact floating-point equality.
        /// </summary>
        private bool NoConvertion
        {
            get { return (InputMin == OutputMin && InputMax == OutputMax); }
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                yield return new GraphNodeParameter(P_INPUTMIN, typeof(double));
                yield return new GraphNodeParameter(P_INPUTMAX, typeof(double));
                yield return new GraphNodeParameter(P_OUTPUTMIN, typeof(double));
                yield return new GraphNodeParameter(P_OUTPUTMAX, typeof(double));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            switch(parameter.Name)
            {
                case P_INPUTMIN:
                    return InputMin;
                case P_INPUTMAX:
                    return InputMax;
                case P_OUTPUTMIN:
                    return OutputMin;
                case P_OUTPUTMAX:
                    return OutputMax;
            }

            return base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            // The value is converted once before the switch. A null result makes any of the four
            // range parameters reject the value with false and leaves the property unchanged,
            // while other parameter names go to the base class with the raw value.
            double? doubleValue = value.TryConvertToDouble();

            switch(parameter.Name)
            {
                case P_INPUTMIN:
                    if(doubleValue == null) return false;
                    InputMin = doubleValue.Value;
                    return true;
                case P_INPUTMAX:
                    if(doubleValue == null) return false;
                    InputMax = doubleValue.Value;
                    return true;
                case P_OUTPUTMIN:
                    if(doubleValue == null) return false;
                    OutputMin = doubleValue.Value;
                    return true;
                case P_OUTPUTMAX:
                    if(doubleValue == null) return false;
                    OutputMax = doubleValue.Value;
                    return true;
            }

            return base.setParameterInternal(parameter, value);
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch(parameter.Name)
            {
                case P_INPUTMIN:
                case P_INPUTMAX:
                case P_OUTPUTMIN:
                case P_OUTPUTMAX:
                    // Accepts any numeric value, not only a double, because setParameterInternal
                    // converts rather than casts.
                    return value.IsNumeric();
            }

            return base.testParameterInternal(parameter, value);
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            
            ReadOnlyCollection<IGraphNodeInputPort>  inputs  = Inputs;
            ReadOnlyCollection<IGraphNodeOutputPort> outputs = Outputs;
            
            // Ports are paired by index; any inputs or outputs beyond the shorter list are not
            // touched.
            int max = Math.Min(inputs.Count, outputs.Count);
            
            // Read once per call, so the bounds are compared once rather than for every port.
            bool noConvertion = NoConvertion;//reduce calculations
            
            for(int i = 0; i < max; i++)
            {
                double d;
                if( !FannedValueManager.TryToDouble(inputs[i].Value, out d, "Hz") )
                    continue;

                // The shortcut copies d even when it lies outside the range, whereas the other
                // branch passes ClipOk to RuleOfThree.
                if(noConvertion) outputs[i].Value = d;
                else
                {
                    // The arguments go in max-before-min order: input max, input min, output max,
                    // output min.
                    double result = d.RuleOfThree(InputMax, InputMin, OutputMax, OutputMin, LumosTools.ERuleOfThreeBehavior.ClipOk);
                    outputs[i].Value = result;
                }
            }
        }
    }
}
