/*
 * Graph node that combines its Boolean input ports into a result using an operator chosen through
 * the parameter interface. AddDefaultPorts gives it at least two Boolean inputs, which default to
 * false, and one output, and the input-count parameter later grows or shrinks the input list. On
 * each processing pass the node skips any input it cannot convert to bool. It then either negates
 * each input onto the output at the same index (Not) or folds all readable inputs into one value
 * for the first output.
 */
using System;
using System.Collections.Generic;
using LumosLIB.Tools;
using LumosLIB.Kernel;

using System.Linq;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Input.v2.Worker {
  /// <summary>
  /// Node that performs logical operations on a list if inputs.
  /// </summary>
  public class LogicNode : AbstractNode {
    /// <summary>
    /// Name der Node (gezeigt im Pool)
    /// </summary>
    public static readonly String NAME = LumosLIB.Tools.I18n.DummyT._("Logic");

    public static readonly String LOGIC_TYPE = "__LOGIC";

    /// <summary>
    /// Initializes a new instance of the <see cref="LogicNode"/> class.
    /// </summary>
    /// <param name="id">The unique runtime node ID.</param>
    public LogicNode(GraphNodeID id) : base(id, LOGIC_TYPE, KnownCategories.LOGIC) {
      Name = NAME;
    }

    #region Worker-Properties
    /// <summary>
    /// Gets or sets the operator of the logical operation.
    /// </summary>
    /// <value>
    /// The operator.
    /// </value>
    public ELogicOperator Operator { get; set; }
    #endregion

    public override void AddDefaultPorts() {
      // Ports are named by their index when created, so the first two inputs become "0" and "1";
      // ports that already exist are kept.
      while (Inputs.Count < 2) {
        AddInputPort(name: Inputs.Count.ToString());
      }
      Inputs.ForEach((i) => i.DefaultParameterType = typeof(Boolean), false);
      Inputs.Where((c) => c.Value == null).ForEach((c) => c.Value = false, false);

      while (Outputs.Count < 1) {
        AddOutputPort(name: Outputs.Count.ToString());
      }
    }

    protected override void processInternal(NodeProcessContext context) {
      base.processInternal(context);
      if (Operator == ELogicOperator.None) return; // Operator not specified. Nothing to do.

      var ins = Inputs;
      var outs = Outputs;

      // Sonderfall: NOT
      if (Operator == ELogicOperator.Not) {
        // Not pairs input i with output i, and surplus ports on either side are ignored; an input
        // that cannot be read as bool leaves its output holding its previous value.
        var c = Math.Min(ins.Count, outs.Count);
        for (int i = 0; i < c; i++) {
          if (!ins[i].Value.TryConvertToBool(out Boolean bTemp)) continue;
          outs[i].Value = !bTemp;
        }
      } else {
        // b stays null until the first readable input, so a list with no readable input writes
        // nothing. nandFalse holds the first value for Equal, and whether any true has been seen
        // for NotEqual.
        Boolean? b = null;
        // Unterstützte Operatoren: Or, Nor, And, Nand, Xor, Xnor, Equal, Not Equal
        Boolean nandFalse = false;
        foreach (var p in ins) {
          if (!p.Value.TryConvertToBool(out Boolean bTemp)) { continue; }

          // The first readable input seeds the fold; Equal starts as true because a single value
          // matches itself.
          if (b == null) {
            switch (Operator) {
              case ELogicOperator.Equal: nandFalse = bTemp; b = true; break;
              case ELogicOperator.NotEqual: nandFalse = bTemp; b = bTemp; break;
              default: b = bTemp; break;
            }
          } else {
            switch (Operator) {
              case ELogicOperator.Or:
              case ELogicOperator.Nor:
              // Or stops at the first true and And stops at the first false; the goto skips the
              // remaining inputs because the result can no longer change.
              b = bTemp ? true : b; if (b == true) goto endOfLoop; break;

              case ELogicOperator.And:
              case ELogicOperator.Nand:
              b = bTemp ? b : false; if (b == false) goto endOfLoop; break;

              case ELogicOperator.Xor:
              case ELogicOperator.Xnor:
              // Xor tracks parity, e.g. true, true, true gives true because an odd number of
              // inputs are true.
              b = b ^ bTemp; break;

              case ELogicOperator.Equal:
              if (nandFalse != bTemp) { b = false; goto endOfLoop; } break;

              // NotEqual ends true only when exactly one readable input is true: for false, true,
              // false, b becomes true at the second input and stays true, while a second true
              // input forces false and stops the loop.
              case ELogicOperator.NotEqual:
              if (bTemp) {
                if (nandFalse) { b = false; goto endOfLoop; }
                b = true;
              }
              nandFalse |= bTemp;
              break;
            }
          }
        } endOfLoop:
        if (b != null) {
          // The negated variants reuse the Or, And and Xor folds and invert only the final value.
          if (Operator == ELogicOperator.Nor || Operator == ELogicOperator.Nand ||
            Operator == ELogicOperator.Xnor) {
            b = !b;
          }
          // Only the first output receives the result.
          var outNode = Outputs.FirstOrDefault();
          if (outNode != null) outNode.Value = b.Value;
        }
      }
    }

    #region ParameterCollection
    protected override IEnumerable<GraphNodeParameter> ParametersInternal {
      get {
        yield return ParameterTools.GetParameterFromEnum<ELogicOperator, GraphNodeParameter>(
          (name, displayName, type, enumValues) => new GraphNodeParameter(name, type, EGenericParameterOptions.Enum, enumValues) {
            DisplayName = displayName,
            ShowInTitle = true});

        yield return new GraphNodeParameter(GraphNodeParameter.PARA_INPUT_COUNT, typeof(int));
      }
    }

    protected override object getParameterInternal(GraphNodeParameter parameter) {
      if (parameter.Name == "Operator") return Operator.GetValueContainer();
      if (parameter.Name == GraphNodeParameter.PARA_INPUT_COUNT) return Inputs.Count;
      return base.getParameterInternal(parameter);
    }

    protected override bool setParameterInternal(GraphNodeParameter parameter, object value) {
      if (parameter.Name == "Operator") { if (!value.HasValue<ELogicOperator>()) return false; Operator = value.GetValue<ELogicOperator>(); return true; }
      if (parameter.Name == GraphNodeParameter.PARA_INPUT_COUNT) {
        var _value = value.TryConvertToInt32();
        // Any value convertible to an integer is accepted here, while testParameterInternal
        // requires a boxed int; counts outside Between(2, 12) are refused and leave the ports
        // unchanged.
        if (_value == null || !_value.Value.Between(2, 12)) return false;
        var res = Inputs.Count;
        // Shrinking removes ports from the end, e.g. setting 5 inputs to 3 removes the last two.
        // Growing appends ports named by their index, typed and defaulted like the ones from
        // AddDefaultPorts.
        if (res > _value) {
          for (int i = res - 1; i >= _value; i--) {
            var port = Inputs.Last();
            RemovePort(port);
          }
        } else if (res < _value) {
          do {
            var port = AddInputPort(name: res.ToString());
            port.DefaultParameterType = typeof(Boolean);
            port.Value = false;
            res++;
          } while (res < _value);
        }
        return true;
      }
      return base.setParameterInternal(parameter, value);
    }

    protected override Boolean testParameterInternal(GraphNodeParameter parameter, object value) {
      if (parameter.Name == "Operator") return value.HasValue<ELogicOperator>();
      if (parameter.Name == GraphNodeParameter.PARA_INPUT_COUNT) return value is int && ((int)value).Between(2, 12);
      return base.testParameterInternal(parameter, value);
    }
    #endregion

  }
}
