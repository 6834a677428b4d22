/*
 * Graph node that folds its numeric input ports from left to right with one arithmetic operator
 * and publishes the result on every output port. The constructor leaves the operator at None, so
 * processing does nothing until a parameter set chooses one. AddDefaultPorts and the input-count
 * parameter keep two or more double inputs that default to 0.0. Inputs that cannot be converted to
 * a double are skipped during processing.
 */
using System;
using System.Collections.Generic;
using LumosLIB.Tools;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;

using System.Linq;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Input.v2.Worker {
  /// <summary>
  /// Node that performs mathematical operations on a list if inputs.
  /// </summary>
  public class MathNode : AbstractNode {
    /// <summary>
    /// Name der Node (gezeigt im Pool)
    /// </summary>
    public static readonly String NAME = LumosLIB.Tools.I18n.DummyT._("Math");

    public static readonly String MATH_TYPE = "__MATH";

    /// <summary>
    /// Initializes a new instance of the <see cref="MathNode"/> class.
    /// </summary>
    /// <param name="id">The unique runtime node ID.</param>
    public MathNode(GraphNodeID id) : base(id,MATH_TYPE, KnownCategories.LOGIC) {
      Name = NAME;
      Operator = EMathOperator.None;
    }

    #region Worker-Properties
    /// <summary>
    /// Gets or sets the operator some of mathematical calculation.
    /// </summary>
    /// <value>
    /// The operator.
    /// </value>
    public EMathOperator Operator { get; set; }
    #endregion

    public override void AddDefaultPorts() {
      while (Inputs.Count < 2) {
        AddInputPort(name: Inputs.Count.ToString());
      }
      Inputs.ForEach((i) => i.DefaultParameterType = typeof(double), false);
      Inputs.Where((c) => c.Value == null).ForEach((c) => c.Value = 0.0, false);

      while (Outputs.Count < 1) {
        AddOutputPort(name: Outputs.Count.ToString());
      }
    }

    protected override void processInternal(NodeProcessContext context) {
      base.processInternal(context);
      if (Operator == EMathOperator.None) return; // Operator not specified. Nothing to do.

      var ins = Inputs;
      var outs = Outputs;

      // Unterstützte Operatoren sind: +, -, *, /, %, ^, log, min, max
      double? d = null;
      foreach (var p in ins) {
        // Double-Wert holen. Falls Wert null/Empty/Ungültig: überspringen
        if (!FannedValueManager.TryToDouble(p.Value, out Double dTemp, "Hz")) { continue; }

        if (d == null) d = dTemp;
        else {
          // Each step applies the operator to the running value and the next input. For example,
          // Sub on 10, 3, 2 gives (10 - 3) - 2 = 5, and Power on 2, 3, 2 gives (2^3)^2 = 64.
          switch (Operator) {
            case EMathOperator.Add:    d = d + dTemp; break;
            case EMathOperator.Sub:    d = d - dTemp; break;
            case EMathOperator.Mul:    d = d * dTemp; break;
            case EMathOperator.Div:
              // A divisor with a magnitude up to 0.0001 yields NaN instead of a very large or
              // infinite quotient.
              if (Math.Abs(dTemp) > 0.0001) {
                d = d / dTemp;
              } else d = double.NaN;
              break;
            case EMathOperator.Min:    d = Math.Min(d.Value, dTemp); break;
            case EMathOperator.Max:    d = Math.Max(d.Value, dTemp); break;
            case EMathOperator.Mod:    d = d % dTemp; break;
            case EMathOperator.Power:  d = Math.Pow(d.Value, dTemp); break;
            // Math.Log(d, dTemp) takes the logarithm of the running value to the base of the next
            // input, so 8 then 2 gives 3.
            case EMathOperator.Log:    d = Math.Log(d.Value, dTemp); break;
          }
        }
        // A NaN can come from the division guard, Mod by zero, Log of a negative value or a NaN
        // input. The loop stops at the first one, and NaN is what gets published.
        if (double.IsNaN(d.Value)) break;
      }

      // Ergebnis veröffentlichen
      if (d != null) {
        foreach (var pUp in outs) {
          pUp.Value = d.Value;
        }
      }
    }

    #region ParameterCollection
    protected override IEnumerable<GraphNodeParameter> ParametersInternal {
      get {
        yield return ParameterTools.GetParameterFromEnum<EMathOperator, GraphNodeParameter>(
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
      if (parameter.Name == "Operator") { if (!value.HasValue<EMathOperator>()) return false; Operator = value.GetValue<EMathOperator>(); return true; }
      if (parameter.Name == GraphNodeParameter.PARA_INPUT_COUNT) {
        // Any value convertible to an integer is accepted here, while testParameterInternal only
        // accepts a boxed int; counts outside Between(2, 12) return false and leave the ports
        // untouched.
        var _value = value.TryConvertToInt32();
        if (_value == null || !_value.Value.Between(2, 12)) return false;
        var res = Inputs.Count;
        // Shrinking drops ports from the end, e.g. setting 4 inputs to 2 removes the last two.
        // Growing appends ports named by their index, with type double and value 0.0.
        if (res > _value) {
          for (int i = res - 1; i >= _value; i--) {
            var port = Inputs.Last();
            RemovePort(port);
          }
        } else if (res < _value) {
          do {
            var port = AddInputPort(name: res.ToString());
            port.DefaultParameterType = typeof(double);
            port.Value = 0.0;
            res++;
          } while (res < _value);
        }
        return true;
      }
      return base.setParameterInternal(parameter, value);
    }

    protected override Boolean testParameterInternal(GraphNodeParameter parameter, object value) {
      if (parameter.Name == "Operator") return value.HasValue<EMathOperator>();
      if (parameter.Name == GraphNodeParameter.PARA_INPUT_COUNT) return value is int && ((int)value).Between(2, 12);
      return base.testParameterInternal(parameter, value);
    }
    #endregion


  }
}
