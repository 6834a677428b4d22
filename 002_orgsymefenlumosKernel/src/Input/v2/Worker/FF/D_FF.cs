/*
 * Latches the Data input into Q when the Clock input meets the chosen trigger: rising edge,
 * falling edge, or high level, which is the default. Each processing pass compares the current
 * clock with the level saved from the previous pass. The finally block records the new level
 * whether Q changed or not. The trigger type is a node parameter whose test accepts only
 * TriggerTyp values.
 */
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker.FF
{
    public class D_FF : AbstractFF
    {
        // PORTS
        private IGraphNodeInputPort d;
        private IGraphNodeInputPort c;

        // PARAMETERS
        private const string CLOCK_TYPE = "Clock Type";

        // VALUES
        private TriggerTyp clockType = TriggerTyp.High;
        /// <summary>
        /// It starts low, so a clock that is already high on the first pass counts as a rising
        /// edge.
        /// </summary>
        private bool oldClock = false; // false: low level / true: high level


        public static readonly string NAME = DummyT._("D-Flip-Flop");

        public static readonly string D_FF_TYPE = "__D_FF";


        public D_FF(GraphNodeID nodeId) : base(nodeId, D_FF_TYPE)
        {
            Name = NAME;
        }

        protected override void AddDefaultFFInputPorts()
        {
            d = Inputs.SingleOrDefault(c => c.Name == "Data") ?? AddInputPort(null, "Data");
            d.ShortName = "Data";
            d.ShowAsParameter = false; // make input only available as port

            c = Inputs.SingleOrDefault(c => c.Name == "Clock") ?? AddInputPort(null, "Clock");
            this.c.ShortName = "Clock";
            this.c.ShowAsParameter = false; // make input only available as port
        }


        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);

            bool dVal;
            bool cVal;

            // Null-patch in case no clock pin is available
            LumosTools.TryConvertToBool(c?.Value, out cVal);
            LumosTools.TryConvertToBool(d?.Value, out dVal);

            try
            {
                // Example with RisingEdge: clock false then true stores Data, while true then true
                // returns early and Q keeps its value. With High, Data is copied on every pass
                // while the clock is true.
                switch (clockType)
                {
                    case TriggerTyp.RisingEdge:
                        if (!oldClock & cVal) break; // outside of the switch
                        return;
                    case TriggerTyp.FallingEdge:
                        if (oldClock && !cVal) break; // outside of the switch
                        return;
                    case TriggerTyp.High:
                        if (cVal) break; // outside of the switch
                        return;
                }

                Q = dVal;
            }
            finally
            {
                // Runs on the early returns too, so a pass that ignored Data still updates the
                // edge reference.
                oldClock = cVal;
            }
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                yield return new GraphNodeParameter(CLOCK_TYPE, typeof(TriggerTyp));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            if (parameter.Name == CLOCK_TYPE)
                return clockType;
            return base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case CLOCK_TYPE:
                    // A null or string value makes this cast throw; testParameterInternal accepts
                    // only TriggerTyp values.
                    clockType = (TriggerTyp)value;
                    return true;
                default:
                    return base.setParameterInternal(parameter, value);
            }
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case CLOCK_TYPE:
                    return value is TriggerTyp;
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }
    }
}
