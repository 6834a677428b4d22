/*
 * Base for flip-flop nodes: holds the stored bit Q and mirrors it onto the Q and Not Q output
 * ports, which the setter keeps opposite. AddDefaultPorts is sealed; it reuses outputs found by
 * name or creates them, fills empty ones from Q, then lets the subclass add its inputs.
 */
using System.Linq;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker.FF
{
    public abstract class AbstractFF : AbstractNode
    {
        private IGraphNodeOutputPort q;
        private IGraphNodeOutputPort q_;

        private bool qVal;

        protected bool Q
        {
            get { return qVal; }
            set
            {
                qVal = value;
                // Null-check added to satisfy null-checks at AddDefaultPorts()
                if (q != null)
                    q.Value = value;
                if (q_ != null)
                    q_.Value = !value;
            }
        }

        protected AbstractFF(GraphNodeID nodeId, string type)
            : base(nodeId, type, KnownCategories.FLIP_FLOP)
        {
        }

        public sealed override void AddDefaultPorts()
        {
            q = Outputs.SingleOrDefault(c => c.Name == "Q") ?? AddOutputPort(null, "Q");
            q.ShortName = "Q";
            q.Value = q.Value ?? Q;

            q_ = Outputs.SingleOrDefault(c => c.Name == "Not Q") ?? AddOutputPort(null, "Not Q");
            q_.ShortName = "Not Q";
            q_.Value = q_.Value ?? !Q;

            AddDefaultFFInputPorts();
        }

        protected abstract void AddDefaultFFInputPorts();
    }
}
