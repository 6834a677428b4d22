/*
 * Turns a rising number on the Beat input into a timed true pulse on the Bool output. Each time
 * the input value changes, the node sets Bool to true and starts a one-shot timer. When the timer
 * elapses, Bool goes back to false and a new processing pass is requested. OnTime sets the pulse
 * length in milliseconds and can be read and written as the "On Time" parameter. Disposing the
 * node also disposes the timer.
 */
using LumosLIB.Kernel;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Input.v2;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2.Worker {

    public class Beat2Bool : AbstractNode {

        public static readonly string NAME = DummyT._("Beat to Bool");

        public static readonly string BEAT2BOOL_TYPE = "__BEAT2BOOL";
        public const string P_ONTIME = "On Time";

        /// <summary>
        /// Pulse length in milliseconds. It is only read when a beat arrives, so a change takes
        /// effect from the next beat.
        /// </summary>
        public double OnTime { get; set; } = 200;

        private readonly System.Timers.Timer _timer;

        private IGraphNodeInputPort input;
        private IGraphNodeOutputPort output;

        /// <summary>
        /// Starts at ulong.MaxValue, so the first real beat counts as a change unless it equals
        /// that value.
        /// </summary>
        private ulong previousInputValue = ulong.MaxValue;

        public Beat2Bool(GraphNodeID id) : base(
            id,
            BEAT2BOOL_TYPE,
            KnownCategories.CONVERTER
            ) {
            this.Name = NAME;
            // The 1000 ms interval is only a placeholder, because each beat sets Interval from
            // OnTime before starting the timer.
            _timer = new System.Timers.Timer(1000);
            _timer.Elapsed += _timer_Elapsed;
            // With AutoReset off, the timer raises Elapsed once per Start, which ends a single
            // pulse instead of toggling the output again and again.
            _timer.AutoReset = false;
            Description = DummyT._("Converts a Beat(ore any other increasing decimal) to Boolean. If the Beat increases, the Bool switches do true for the choosen Time.");
        }


        public override void AddDefaultPorts() {
            // Reuses a port named Beat if one is already in Inputs; otherwise it adds a new one.
            input = Inputs.SingleOrDefault(c => c.Name == "Beat") ?? AddInputPort(null, "Beat");
            input.ShortName = "Beat";
            input.Description = input.ShortDescription = DummyT._("Any increasing decimal");
            input.InputValueChanged += Beat2Bool_ValueChanged;
            output = Outputs.SingleOrDefault(c => c.Name == "Bool") ?? AddOutputPort(null, "Bool");
            output.ShortName = "Bool";
            output.Description = output.ShortDescription = DummyT._("True on Beat, False while no Beat");
        }

        void Beat2Bool_ValueChanged(GraphNodePortID arg1, object arg2) {
            var _fire = input?.Value.TryConvertToUInt64();
            if (_fire == null) return;
            // A repeated value is not a beat. For example, inputs 5, 6, 6, 7 give pulses on 6 and
            // 7 only.
            if (previousInputValue == _fire.Value) return;
            previousInputValue = _fire.Value;

            // OnTime is passed through Limit with bounds 1.0 and 3000.0 before it becomes the
            // timer interval.
            _timer.Interval = OnTime.Limit(1.0, 3000.0);
            _timer.Start();
            output.Value = true;
        }

        void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            output.Value = false;
            // Asks for processing so the false value set from the timer callback is carried on
            // through the graph.
            OnProcessRequested();
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal {
            get {
                yield return new GraphNodeParameter(P_ONTIME, typeof(double));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter) {
            switch (parameter.Name) {
                case P_ONTIME:
                    return OnTime;
                default:
                    return base.getParameterInternal(parameter);
            }
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value) {
            switch (parameter.Name) {
                case P_ONTIME:
                    double? _valDouble = value.TryConvertToDouble();
                    // Returns false when the value cannot be read as a double, so OnTime keeps its
                    // old value.
                    if (_valDouble == null) return false;
                    OnTime = _valDouble.Value;
                    return true;
                default:
                    return base.setParameterInternal(parameter, value);
            }
        }
        protected override bool testParameterInternal(GraphNodeParameter parameter, object value) {
            switch (parameter.Name) {
                case P_ONTIME:
                    return value.IsNumeric();
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }

        protected override void DisposeHook() {
            base.DisposeHook();
            _timer.Dispose();
        }
    }

}
