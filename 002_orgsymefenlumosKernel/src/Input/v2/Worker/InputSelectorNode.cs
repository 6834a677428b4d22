/*
 * A logic graph node that forwards one of four input values to its output, choosing the input from
 * the Select port. AddDefaultPorts first looks for an existing port with each name and creates one
 * only if none is found, so it keeps ports that are already on the node. processInternal reads
 * Select as an integer first, then as a boolean, and writes the chosen value to Output through
 * MultiTypeValue.Unbox.
 */
using System.Linq;
using LumosLIB.Tools.I18n;
using LumosLIB.Tools;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
  public class InputSelectorNode : AbstractNode
  {
    public static readonly string NAME = DummyT._("Input Selector");
    public static readonly string SELECTOR_TYPE = "__SELECTOR";
    private IGraphNodeOutputPort output;
    private IGraphNodeInputPort inputSelect;
    private IGraphNodeInputPort inputValue0;
    private IGraphNodeInputPort inputValue1;
    private IGraphNodeInputPort inputValue2;
    private IGraphNodeInputPort inputValue3;

    public InputSelectorNode(GraphNodeID id)
      : base(id, SELECTOR_TYPE, KnownCategories.LOGIC)
    {
      Name = NAME;
      Description = DummyT._("This Node let through the Port with the number on the Select Port");
    }

    public override void AddDefaultPorts()
    {
      inputSelect = Inputs.SingleOrDefault(c => c.Name == "Select") ?? AddInputPort(null, "Select");
      inputSelect.ShortName = DummyT._("Select");
      // Select starts at 0 when it has no value, so port "0" is forwarded until something else is
      // set.
      inputSelect.Value = inputSelect.Value ?? 0;

      inputValue0 = Inputs.SingleOrDefault(c => c.Name == "0") ?? AddInputPort(null, "0");
      inputValue0.ShortName = "0";
      inputValue0.DefaultParameterType = typeof(MultiTypeValue);

      inputValue1 = Inputs.SingleOrDefault(c => c.Name == "1") ?? AddInputPort(null, "1");
      inputValue1.ShortName = "1";
      inputValue1.DefaultParameterType = typeof(MultiTypeValue);

      inputValue2 = Inputs.SingleOrDefault(c => c.Name == "2") ?? AddInputPort(null, "2");
      inputValue2.ShortName = "2";
      inputValue2.DefaultParameterType = typeof(MultiTypeValue);

      inputValue3 = Inputs.SingleOrDefault(c => c.Name == "3") ?? AddInputPort(null, "3");
      inputValue3.ShortName = "3";
      inputValue3.DefaultParameterType = typeof(MultiTypeValue);

      // All four value ports share one description, set here in a single chained assignment.
      inputValue0.ShortDescription = 
        inputValue1.ShortDescription =
        inputValue2.ShortDescription =
        inputValue3.ShortDescription = DummyT._("Any Value");

      output = Outputs.SingleOrDefault(c => c.Name == "Output") ?? AddOutputPort(null, "Output");
      output.ShortName = DummyT._("Output");
      output.ShortDescription = DummyT._("The Value of any Type from the Selected Port");
    }

    protected override void processInternal(NodeProcessContext context)
    {
      base.processInternal(context);

      int res;
      object val = null;
      // An integer selects the port whose name equals its text, so 2 selects port "2". If Between
      // rejects the number, val stays null.
      if (inputSelect.Value.TryConvertToInt32(out res))
      {
        if (res.Between(0, 3))
          val = Inputs.Single(c => c.Name == res.ToString()).Value;
      }
      else
      {
        bool r;
        // If Select is not an integer but converts to a boolean, false picks port 0 and true picks
        // port 1. If neither conversion works, val stays null.
        if (inputSelect.Value.TryConvertToBool(out r))
        {
          if (!r)
            val = inputValue0.Value;
          else
            val = inputValue1.Value;
        }
      }
      output.Value = MultiTypeValue.Unbox(val);
    }
  }
}
