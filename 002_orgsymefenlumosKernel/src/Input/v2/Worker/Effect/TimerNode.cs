/*
 * Produces a square wave on its Out port: a System.Timers.Timer flips a boolean on each tick and
 * calls OnProcessRequested, and processInternal copies that boolean to Out. The Enabled input
 * starts or stops the timer only inside processInternal, so a new Enabled value acts on the next
 * pass. The Interval parameter is the full on-off period, kept in the timer as half that value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker.Effect
{
    public class TimerNode : AbstractNode
    {
        public static readonly string NAME = DummyT._("Timer");

        public static readonly string TIMER_TYPE = "__Timer";
        public const string P_INTERVAL = "Interval";

        private IGraphNodeOutputPort output;
        private IGraphNodeInputPort enabled;


        private bool TimerFlag { get; set; }

        private readonly Timer _timer;

        public TimerNode(GraphNodeID nodeId) : base(nodeId, TIMER_TYPE, KnownCategories.LOGIC)
        {
            Name = NAME;
            _timer = new Timer(500);
            _timer.Enabled = false;
            // Elapsed fires on a thread-pool thread, so the flag is flipped outside
            // processInternal and reaches Out only when processInternal next runs.
            _timer.Elapsed += (sender, args) =>
            {
                TimerFlag = !TimerFlag;
                OnProcessRequested();
            };
        }

        public override void AddDefaultPorts()
        {
            output = Outputs.SingleOrDefault(c => c.Name == "Out") ?? AddOutputPort(null, "Out");
            output.ShortName = "Out";

            enabled = Inputs.SingleOrDefault(c => c.Name == "Enabled") ?? AddInputPort(null, "Enabled");
            enabled.ShortName = "Enabled";
            // A fresh Enabled port defaults to false, keeping the timer stopped until something
            // enables it.
            enabled.Value = enabled.Value ?? false;
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);

            // Perform needed steps and evaluate enabled input
            CheckTimerEnabled();

            // write back current timer value
            output.Value = TimerFlag;
        }

        /// <summary>
        /// A null or unconvertible Enabled value counts as false, and after disposal the timer
        /// stays off whatever the input says.
        /// </summary>
        private bool CheckTimerEnabled()
        {
            // Check if _timer needs to be enabled or disabled
            var enabledValue = LumosTools.TryConvertToBool(enabled.Value).GetValueOrDefault(false);

            // Force deactivation of timer while disposed
            _timer.Enabled = enabledValue && !IsDisposed;

            return enabledValue;
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            _timer.Enabled = false;
            _timer.Dispose();
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                // Intervall: Flip-Flip frequency is twice the interval
                yield return new GraphNodeParameter(P_INTERVAL, typeof(uint));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            if (Equals(parameter.Name, P_INTERVAL))
                return (uint) (_timer.Interval*2.0);
            return base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            if (Equals(parameter.Name, P_INTERVAL))
            {
                double val;
                // Intervall: Flip-Flip frequency is twice the interval
                if (LumosTools.TryConvertToDouble(value, out val))
                {
                    // Example: setting 1000 stores 500 ms, so Out is true for 500 ms and then
                    // false for 500 ms; the timer rejects a zero or negative interval with an
                    // ArgumentException.
                    _timer.Interval = val/2.0;
                    return true;
                }
                // An unconvertible value leaves the interval unchanged and reports failure.
                return false;
            }
            return base.setParameterInternal(parameter, value);
        }
    }
}
