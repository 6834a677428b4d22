using System.Linq;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker.FF
{
    /// <summary>
    /// Set/reset flip-flop: Q follows Set while Set and Reset differ. Equal inputs, both high or
    /// both low, hold the last state.
    /// </summary>
    public class RS_FF : AbstractFF
    {
        public static readonly string NAME = DummyT._("RS-Flip-Flop");

        public static readonly string RS_FF_TYPE = "__RS_FF";

        // PORTS
        private IGraphNodeInputPort r;
        private IGraphNodeInputPort s;

        public RS_FF(GraphNodeID nodeId) : base(nodeId, RS_FF_TYPE)
        {
            Name = NAME;
        }

        protected override void AddDefaultFFInputPorts()
        {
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

            bool sVal;
            bool rVal;

            // Null-patch in case set or reset isn't connected
            if (!LumosTools.TryConvertToBool(s?.Value, out sVal)) sVal = false;
            if (!LumosTools.TryConvertToBool(r?.Value, out rVal)) rVal = false;

            // Both low means hold. Both high is treated the same way instead of picking a winner.
            if (sVal == rVal) return; // both inputs are excluded

            Q = sVal; // set Q to the value of Set
        }
    }
}
