/*
 * Routes one input value to one of four outputs chosen by the Select input. AddDefaultPorts
 * creates or reuses the Select, Input and 0 to 3 ports. Each process pass writes the unwrapped
 * input only to the selected output, and the other outputs keep whatever they last held.
 */
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class OutputSelectorNode : AbstractNode
    {

        public static readonly string NAME = LumosLIB.Tools.I18n.DummyT._("Output Selector");
        public static readonly string SELECTOR_TYPE = "__O_SELECTOR";

        private IGraphNodeOutputPort output0;
        private IGraphNodeOutputPort output1;
        private IGraphNodeOutputPort output2;
        private IGraphNodeOutputPort output3;
        private IGraphNodeInputPort inputSelect;
        private IGraphNodeInputPort inputValue0;

        public OutputSelectorNode(GraphNodeID id) : base(id, SELECTOR_TYPE, KnownCategories.LOGIC)
        {
            Name = NAME;
            Description = LumosLIB.Tools.I18n.DummyT._("This Node sets the Output configured using Select Port");
        }

        public override void AddDefaultPorts()
        {
            // Ports are looked up by name first, so a loaded node reuses its ports;
            // SingleOrDefault throws on duplicate names.
            inputSelect = Inputs.SingleOrDefault(c => c.Name == "Select") ?? AddInputPort(null, "Select");
            inputSelect.ShortName = LumosLIB.Tools.I18n.DummyT._("Select");
            // Select starts at 0, so a new node routes to output 0.
            inputSelect.Value = inputSelect.Value ?? 0;

            inputValue0 = Inputs.SingleOrDefault(c => c.Name == "Input") ?? AddInputPort(null, "Input");
            inputValue0.ShortName = "Input";
            // Input gets no default value, so a pass with nothing connected writes null to the
            // selected output.
            inputValue0.DefaultParameterType = typeof(MultiTypeValue);

            output0 = Outputs.SingleOrDefault(c => c.Name == "0") ?? AddOutputPort(null, "0");
            output0.ShortName = LumosLIB.Tools.I18n.DummyT._("0");
            

            output1 = Outputs.SingleOrDefault(c => c.Name == "1") ?? AddOutputPort(null, "1");
            output1.ShortName = LumosLIB.Tools.I18n.DummyT._("1");
            

            output2 = Outputs.SingleOrDefault(c => c.Name == "2") ?? AddOutputPort(null, "2");
            output2.ShortName = LumosLIB.Tools.I18n.DummyT._("2");
            

            output3 = Outputs.SingleOrDefault(c => c.Name == "3") ?? AddOutputPort(null, "3");
            output3.ShortName = LumosLIB.Tools.I18n.DummyT._("3");
            output0.ShortDescription = output1.ShortDescription = output2.ShortDescription = output3.ShortDescription = LumosLIB.Tools.I18n.DummyT._("Any Value");

        }


        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);

            object val = inputValue0.Value;

            // A MultiTypeValue wrapper is unwrapped, so outputs carry the plain value.
            if (val is MultiTypeValue)
                val = ((MultiTypeValue)val).Value;

            // Integer conversion is tried first. For example, Select 2 passes Between for 0 to 3
            // and writes to the port named "2". A number Between rejects changes nothing.
            if (LumosTools.TryConvertToInt32(inputSelect.Value, out var i))
            {
                if (LumosTools.Between(i, 0, 3))
                    Outputs.Single(c => c.Name == i.ToString()).Value = val;
            }
            else if (LumosTools.TryConvertToBool(inputSelect.Value, out var b))
            {
                // Only a Select that cannot convert to an integer reaches here: false goes to
                // output 0 and true to output 1. A value that converts to neither leaves all
                // outputs unchanged.
                if (!b)
                    output0.Value = val;
                else
                    output1.Value = val;
            }

        }
    }
}
