/*
 * A logic graph node that picks one element from a list input by index and reports how many
 * elements the list has. processInternal turns the List value into an object array. A string is
 * split on the configured separator, an object array is used as it is, and an IList or ICollection
 * is copied. Count then gets the array length, and Output gets the element at Select when the
 * index is in range. The separator is a node parameter, read, written and validated through the
 * three parameter overrides.
 */
using System;
using System.Linq;
using LumosLIB.Tools.I18n;
using LumosLIB.Tools;
using System.Collections.Generic;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
  public class ListSelectorNode : AbstractNode
  {
    public const string P_STRINGSEPERATOR = "String Seperator";
    public static readonly string NAME = DummyT._("List Selector");
    public static readonly string SELECTOR_TYPE = "__L_SELECTOR";
    private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ListSelectorNode));
    private IGraphNodeOutputPort output;
    private IGraphNodeOutputPort count;
    private IGraphNodeInputPort inputSelect;
    private IGraphNodeInputPort inputList;
    /// <summary>
    /// The string separator defaults to ";" and can be changed only through the P_STRINGSEPERATOR
    /// parameter.
    /// </summary>
    private string stringSeperator = ";";

    public ListSelectorNode(GraphNodeID id)
      : base(id, SELECTOR_TYPE, KnownCategories.LOGIC)
    {
      Name = NAME;
      Description = DummyT._("This Node sets the Output configured using Select Port");
    }

    public override void AddDefaultPorts()
    {
      inputSelect = Inputs.SingleOrDefault(c => c.Name == "Select") ?? AddInputPort(null, "Select");
      inputSelect.ShortName = DummyT._("Select");
      inputSelect.Value = inputSelect.Value ?? 0;

      inputList = Inputs.SingleOrDefault(c => c.Name == "List") ?? AddInputPort(null, "List");
      inputList.ShortName = "List";

      output = Outputs.SingleOrDefault(c => c.Name == "Output") ?? AddOutputPort(null, "Output");
      output.ShortName = DummyT._("Output");
      output.ShortDescription = DummyT._("Any Value");

      count = Outputs.SingleOrDefault(c => c.Name == "Count") ?? AddOutputPort(null, "Count");
      count.ShortName = DummyT._("Count");
      count.ShortDescription = DummyT._("The count of Objects in the List");
    }

    protected override void processInternal(NodeProcessContext context)
    {
      base.processInternal(context);

      // Values that are neither a string nor one of the handled collection types leave this empty
      // array, so Count becomes 0.
      object[] _values = new object[0];
      object oVal = inputList.Value;
      if (oVal is string)
      {
        string sVal = (string)oVal;
        // A blank string returns before Count or Output are written, so both keep their previous
        // values.
        if (string.IsNullOrWhiteSpace(sVal))
          return;
        // Only the separator followed by a space counts as a split point. The text is rewritten to
        // a one-character marker first because Split takes characters here. With ";", "a; b;c"
        // becomes "a☺b;c" and splits into "a" and "b;c".
        _values = sVal.Replace(stringSeperator + " ", "☺").Split(new char[] { '☺' }).ToArray();
      }
      else
      {
        try
        {
          // Object arrays are checked first and used directly. Other lists and collections are
          // copied into a new array.
          if (oVal is object[])
            _values = oVal as object[];
          else if (oVal is System.Collections.IList)
            _values = ((System.Collections.IList)oVal).ToEnumerable().ToArray();
          else if (oVal is System.Collections.ICollection)
            _values = ((System.Collections.ICollection)oVal).ToEnumerable().ToArray();
        }
        catch (Exception ex)
        {
          // A failed conversion is logged, and the method goes on with the empty array.
          log.Error(string.Empty, ex);
        }
      }

      if (_values != null)
      {
        count.Value = _values.Length;
        int res;
        if (inputSelect.Value.TryConvertToInt32(out res))
        {
          // An index outside the list, for example 3 on a three-element list, leaves Output at its
          // previous value rather than clearing it.
          if (res >= 0 && res < _values.Length)
            output.Value = _values[res];
        }
      }
      else
        count.Value = null;
    }

    protected override IEnumerable<GraphNodeParameter> ParametersInternal
    {
      get
      {
        // The separator is the only parameter this node adds.
        yield return new GraphNodeParameter(P_STRINGSEPERATOR, typeof(object));
      }
    }

    protected override object getParameterInternal(GraphNodeParameter parameter)
    {
      switch (parameter.Name)
      {
        case P_STRINGSEPERATOR:
          return stringSeperator;
        default:
          return base.getParameterInternal(parameter);
      }
    }

    protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
    {
      switch (parameter.Name)
      {
        case P_STRINGSEPERATOR:
          stringSeperator = value as string;
          return true;
        default:
          return base.setParameterInternal(parameter, value);
      }
    }

    protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
    {
      switch (parameter.Name)
      {
        case P_STRINGSEPERATOR:
          // Only string values pass validation for the separator.
          return value is string;
        default:
          return base.testParameterInternal(parameter, value);
      }
    }
  }
}
