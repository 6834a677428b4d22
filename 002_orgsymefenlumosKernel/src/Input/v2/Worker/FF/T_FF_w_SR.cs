using System.Linq;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker.FF
{
    /// <summary>
    /// Toggle flip-flop with Set and Reset inputs. When Set and Reset differ they take priority,
    /// otherwise a rising edge on Toggle inverts Q.
    /// </summary>
    public class T_FF_w_SR : AbstractFF
    {
        public static readonly string NAME = DummyT._("T-Flip-Flop with SR");

        public static readonly string T_FF_w_SR_TYPE = "__T_FF_w_SR";

        // PORTS
        private IGraphNodeInputPort t;
        private IGraphNodeInputPort s;
        private IGraphNodeInputPort r;

        // VALUES
        private bool _oldVal;

        public T_FF_w_SR(GraphNodeID nodeId) : base(nodeId, T_FF_w_SR_TYPE)
        {
            Name = NAME;
        }

        protected override void AddDefaultFFInputPorts()
        {
            t = Inputs.SingleOrDefault(c => c.Name == "Toggle") ?? AddInputPort(null, "Toggle");
            t.ShortName = "Toggle";
            t.ShowAsParameter = false; // make input only available as port

            s = Inputs.SingleOrDefault(c => c.Name == "Set") ?? AddInputPort(null, "Set");
            s.ShortName = "Set";
            s.ShowAsParameter = false; // make input only available as port

            r = Inputs.SingleOrDefault(c => c.Name == "Reset") ?? AddInputPort(null, "Reset");
            r.ShortName = "Reset";
            r.ShowAsParameter = false; // make input only available as port
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            bool tVal;
            // An unconvertible Toggle value skips the whole call, including Set and Reset.
            if (!LumosTools.TryConvertToBool(t?.Value, out tVal)) return;

            bool sVal;
            bool rVal;
            // Null-patch in case set or reset isn't connected
            LumosTools.TryConvertToBool(s?.Value, out sVal);
            LumosTools.TryConvertToBool(r?.Value, out rVal);

            // in case both inputs are not equal (i. e. the set value is high and the reset value low or vice versa)
            // the flip-flop does what like usual.
            if (sVal != rVal)
            {
                // Set high and Reset low gives true; Set low and Reset high gives false.
                Q = sVal;
                // otherwise use toggle in case of rising edge.
            }
            else if (tVal != _oldVal)
            {
                if (tVal && !_oldVal)
                {
                    Q = !Q;
                }
                // Only updated while Set and Reset are equal, so edges seen during a set or reset
                // are not remembered.
                _oldVal = tVal;
            }
        }
    }
}
