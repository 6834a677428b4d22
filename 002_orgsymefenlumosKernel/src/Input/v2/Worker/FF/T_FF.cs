/*
 * Toggles Q on each rising edge of the Toggle input by comparing it with the level kept from the
 * previous pass. Example: inputs false, true, true, false, true flip Q twice. A Toggle value that
 * cannot be converted to bool ends the pass early, touching neither Q nor the stored level.
 */
using System.Linq;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker.FF
{
    public class T_FF : AbstractFF
    {
        public static readonly string NAME = DummyT._("T-Flip-Flop");

        public static readonly string T_FF_TYPE = "__T_FF";

        // PORTS
        private IGraphNodeInputPort t;

        // VALUES
        private bool _oldVal;

        public T_FF(GraphNodeID nodeId) : base(nodeId, T_FF_TYPE)
        {
            Name = NAME;
        }

        protected override void AddDefaultFFInputPorts()
        {
            t = Inputs.SingleOrDefault(c => c.Name == "Toggle") ?? AddInputPort(null, "Toggle");
            t.ShortName = "Toggle";
            t.ShowAsParameter = false; // make input only available as port
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            bool tVal;
            if (!LumosTools.TryConvertToBool(t?.Value, out tVal)) return;

            if (tVal != _oldVal)
            {
                if (tVal && !_oldVal)
                {
                    Q = !Q;
                }
                // Falling edges only update the stored level.
                _oldVal = tVal;
            }
        }
    }
}
