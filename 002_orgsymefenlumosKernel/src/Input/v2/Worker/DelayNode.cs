/*
 * Forwards its input to its output only once the input has stayed unchanged for a configurable
 * delay, acting as a debounce. AddDefaultPorts hooks the input so that each change restarts a
 * one-shot timer. When the timer elapses, the current input value is copied to the output and
 * processing is requested. The delay is exposed as a uint parameter in milliseconds;
 * testParameterInternal checks it before setParameterInternal applies it.
 */
using LumosLIB.Kernel;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class DelayNode : AbstractNode
    {
        public static readonly string NAME = DummyT._("Delay");
        public static readonly string DELAY_TYPE = "__DELAY";
        public const string P_DELAY = "Delay";

        private readonly Timer _timer;

        public DelayNode(GraphNodeID id)
            : base(id, DELAY_TYPE, KnownCategories.LOGIC)
        {
            Name = NAME;
            // One-shot timer with a 1000 ms default. AutoReset false makes it fire once per
            // restart rather than repeatedly.
            _timer = new Timer(1000) { AutoReset = false };
            _timer.Elapsed += _timer_Elapsed;
        }

        private IGraphNodeInputPort input;
        private IGraphNodeOutputPort output;

        public override void AddDefaultPorts()
        {
            input = Inputs.SingleOrDefault(c => c.Name == "Input") ?? AddInputPort(null, "Input");
            input.ShortName = DummyT._("Input");
            input.ShowAsParameter = false;
            input.InputValueChanged += (sender, value) =>
            {
                // Disabling and then enabling the timer restarts the countdown. With a 500 ms
                // delay, changes at 0 ms and 300 ms produce a single output at 800 ms, carrying
                // the value current at that moment.
                _timer.Enabled = false;
                _timer.Enabled = true;
            };
            output = Outputs.SingleOrDefault(c => c.Name == "Output") ?? AddOutputPort(null, "Output");
            output.ShortName = DummyT._("Output");
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Reads the input when the timer elapses, rather than the value that started the
            // timer.
            output.Value = input.Value;
            OnProcessRequested();
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                yield return new GraphNodeParameter(P_DELAY, typeof(uint));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            // The timer holds Interval as a double, so it is cast back to the uint type that the
            // parameter declares.
            if (((ParameterBase)parameter).Name == P_DELAY)
                return (uint)_timer.Interval;
            return base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            if (((ParameterBase)parameter).Name == P_DELAY)
            {
                // The value is unboxed straight to uint, so any other boxed type throws here, and the
                // timer throws on zero; the checking happens in testParameterInternal.
                _timer.Interval = (uint)value;
                return true;
            }
            return base.setParameterInternal(parameter, value);
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
        {
            if (((ParameterBase)parameter).Name == P_DELAY)
                return value is uint && (uint)value > 0;
            return base.testParameterInternal(parameter, value);
        }
    }
}
