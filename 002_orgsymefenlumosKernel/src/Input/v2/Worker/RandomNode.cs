/*
 * A logic graph node that produces a random number between the Low and High inputs, rounded to
 * DecimalPoints digits. It does this each time TRIGGER receives a value that converts to true. The
 * trigger handler set up in AddDefaultPorts calls newRandom, which reads both bounds, writes
 * Output and then requests processing. DecimalPoints is also exposed as a node parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
  public class RandomNode : AbstractNode
  {
    public double HighValue { get; set; }
    public double LowValue { get; set; }
    /// <summary>
    /// The constructor sets this to 3. It rounds both the bounds and the result.
    /// </summary>
    public byte DecimalPoints { get; set; }

    public static readonly string NAME = DummyT._("Random");
    public static readonly string RANDOM_TYPE = "__RANDOM";
    private IGraphNodeInputPort trigger;
    private IGraphNodeInputPort high;
    private IGraphNodeInputPort low;
    private IGraphNodeOutputPort output;
    /// <summary>
    /// The fixed seed 42 means every new node produces the same sequence of numbers.
    /// </summary>
    private Random Random = new Random(42);
    public const string P_DECIMALPOINTS = "Decimal Points";

    public RandomNode(GraphNodeID id)
      : base(id, RANDOM_TYPE, KnownCategories.LOGIC)
    {
      Name = NAME;
      DecimalPoints = 3;
    }

    public override void AddDefaultPorts()
    {
      trigger = Inputs.SingleOrDefault(c => c.Name == "TRIGGER") ?? AddInputPort(null, "TRIGGER");
      trigger.ShortName = DummyT._("TRIGGER");
      trigger.ShowAsParameter = false;
      trigger.DefaultParameterType = typeof(bool);
      // Only values that convert to true draw a new number. False or unconvertible values are
      // ignored.
      trigger.InputValueChanged += (o, value) =>
      {
        if (ConvertToBoolResult(value) == true)
          newRandom();
      };

      high = Inputs.SingleOrDefault(c => c.Name == "High") ?? AddInputPort(null, "High");
      high.ShortName = DummyT._("High");
      high.ShowAsParameter = true;
      high.DefaultParameterType = typeof(double);
      // High and Low default to 1.0 and 0.0, so an unconfigured node draws between 0 and 1.
      high.Value = high.Value ?? 1.0;

      low = Inputs.SingleOrDefault(c => c.Name == "Low") ?? AddInputPort(null, "Low");
      low.ShortName = DummyT._("Low");
      low.ShowAsParameter = true;
      low.DefaultParameterType = typeof(double);
      low.Value = low.Value ?? 0.0;

      output = Outputs.SingleOrDefault(c => c.Name == "Output") ?? AddOutputPort(null, "Output");
      output.ShortName = DummyT._("Output");
    }

    private void newRandom()
    {
      double? _h = LumosTools.TryConvertToDouble(high.Value);
      double? _l = LumosTools.TryConvertToDouble(low.Value);

      // If either bound does not convert to a double, Output is left alone and no processing is
      // requested.
      if (!_h.HasValue || !_l.HasValue)
        return;
      // When Low is above High, Output is cleared to null instead of producing a number.
      if (_h < _l)
        output.Value = null;
      else
      {
        // NextDouble gives a value from 0 up to but not including 1. RuleOfThree receives it with
        // the 1..0 source pair and the High..Low bounds, both rounded first. With DecimalPoints 3,
        // a High of 1.23456 is passed as 1.235.
        double _r = Random.NextDouble();
        output.Value = Math.Round(LumosTools.RuleOfThree(_r, 1, 0, Math.Round(_h.Value, DecimalPoints), Math.Round(_l.Value, DecimalPoints)), DecimalPoints);
      }
      // Processing is requested after every attempt that reaches this point, including when Output
      // was set to null.
      OnProcessRequested();
    }

    protected override IEnumerable<GraphNodeParameter> ParametersInternal
    {
      get
      {
        yield return new GraphNodeParameter(P_DECIMALPOINTS, typeof(byte));
      }
    }

    protected override object getParameterInternal(GraphNodeParameter parameter)
    {
      switch (parameter.Name)
      {
        case P_DECIMALPOINTS:
          return DecimalPoints;
        default:
          return base.getParameterInternal(parameter);
      }
    }

    protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
    {
      switch (parameter.Name)
      {
        case P_DECIMALPOINTS:
          // Convert.ToByte turns the incoming value, such as an int or a numeric string, into the
          // byte count.
          DecimalPoints = Convert.ToByte(value);
          return true;
        default:
          return base.setParameterInternal(parameter, value);
      }
    }

    protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
    {
      switch (parameter.Name)
      {
        case P_DECIMALPOINTS:
          // Validation only requires the value to be numeric.
          return LumosTools.IsNumeric(value);
        default:
          return base.testParameterInternal(parameter, value);
      }
    }
  }
}
