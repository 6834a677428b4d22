/*
 * Compares input values in consecutive pairs and writes one boolean per pair to the outputs.
 * Inputs 0 and 1 feed output 0, inputs 2 and 3 feed output 1, and so on. The ordering operators
 * compare both values as doubles. Equals and NotEquals try a numeric comparison first, then a
 * boolean one, then plain object equality. The chosen operator is an enum exposed through the
 * parameter get, set and test overrides, and None skips processing entirely.
 */
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class CompareNode : AbstractNode
    {
        public static readonly string NAME = DummyT._("Compare");
        public static readonly string COMPARE_TYPE = "__COMPARE";

        public CompareNode(GraphNodeID id) : base(id, COMPARE_TYPE, KnownCategories.LOGIC)
        {
            Name = NAME;
        }

        public ECompareOperator Operator { get; set; }

        public override void AddDefaultPorts()
        {
            // Existing ports, such as those of a loaded node, are kept; only missing ones up to
            // two are added, named by their index ("0", "1").
            while (Inputs.Count < 2)
                AddInputPort(Inputs.Count.ToString());

            // Every input, including any beyond the first two, defaults to double.
            Inputs.ForEach(i => i.DefaultParameterType = typeof (double));

            while (Outputs.Count < 1)
                AddOutputPort(Outputs.Count.ToString());
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);

            // With None no output is written, so outputs keep whatever values they had.
            if (Operator == ECompareOperator.None)
                return;

            var inputs = Inputs;
            var outputs = Outputs;

            // Example with four inputs and two outputs: i=1 compares inputs 0 and 1 into output 0,
            // and i=3 compares inputs 2 and 3 into output 1. An odd last input, or a pair with no
            // matching output, is never read.
            for (var i = 1; i < inputs.Count && (i/2) < outputs.Count; i += 2)
            {
                var a = inputs[i - 1].Value;
                var b = inputs[i].Value;
                var o = outputs[i/2];

                if (Operator != ECompareOperator.Equals && Operator != ECompareOperator.NotEquals)
                {
                    double valueA, valueB;
                    // If either side cannot become a double, this pair's output is left unchanged
                    // and the loop moves to the next pair.
                    if (!FannedValueManager.TryToDouble(a, out valueA)) continue;
                    if (!FannedValueManager.TryToDouble(b, out valueB)) continue;
                    // Only the four ordering operators are handled here; any other operator value
                    // leaves the output untouched.
                    switch (Operator)
                    {
                        case ECompareOperator.Less:
                            o.Value = valueA < valueB;
                            break;
                        case ECompareOperator.LessOrEquals:
                            o.Value = valueA <= valueB;
                            break;
                        case ECompareOperator.Greater:
                            o.Value = valueA > valueB;
                            break;
                        case ECompareOperator.GreaterOrEquals:
                            o.Value = valueA >= valueB;
                            break;
                    }
                }
                else
                {
                    // Two nulls count as equal, and exactly one null counts as unequal; neither
                    // case reaches the type-based comparisons below.
                    if (a == null && b == null)
                        o.Value = Operator == ECompareOperator.Equals;
                    else if (a == null || b == null)
                        o.Value = Operator == ECompareOperator.NotEquals;
                    else
                    {
                        bool result;
                        // Checking numbers first makes values of different numeric types
                        // comparable; for example, boxed int 1 and double 1.0 are both converted,
                        // whereas a plain object equality check would report them unequal.
                        if (LumosTools.IsNumeric(a) && LumosTools.IsNumeric(b)) //as numeric type
                        {
                            var valueA = FannedValueManager.TryToDouble(a);
                            var valueB = FannedValueManager.TryToDouble(b);
                            result = Equals(valueA, valueB);
                        }
                        else if ((LumosTools.TryConvertToBool(a) != null) && (LumosTools.TryConvertToBool(b) != null)) //as bool
                        {
                            var valueA = LumosTools.TryConvertToBool(a);
                            var valueB = LumosTools.TryConvertToBool(b);
                            result = valueA != null && valueB != null && valueA.Value == valueB.Value;
                        }
                        else //as generic type
                            result = Equals(a, b);

                        // NotEquals is derived by inverting the result of whichever of the three
                        // paths ran.
                        if (Operator == ECompareOperator.NotEquals) result = !result;

                        o.Value = result;
                    }
                }
            }
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                // The operator parameter is built from the enum's values; it is editable, limited
                // to those options, and shown in the node title.
                yield return ParameterTools.GetParameterFromEnum<ECompareOperator, GraphNodeParameter>((name, displayName, type, enumValues) => new GraphNodeParameter(name, type, LumosLIB.Kernel.EGenericParameterOptions.Editable | LumosLIB.Kernel.EGenericParameterOptions.OptionsFixed, enumValues) {DisplayName = displayName, ShowInTitle = true});
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            return parameter.Name == "Operator" ? ParameterTools.GetValueContainer(Operator) : base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            if (parameter.Name == "Operator")
            {
                // A value not holding an ECompareOperator is rejected with false, and Operator
                // keeps its old value.
                if (!ParameterValueContainer.HasValue<ECompareOperator>(value)) return false;
                Operator = ParameterValueContainer.GetValue<ECompareOperator>(value);
                return true;
            }
            return base.setParameterInternal(parameter, value);
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
        {
            // This applies the same check as the setter but does not change Operator.
            return parameter.Name == "Operator" ? ParameterValueContainer.HasValue<ECompareOperator>(value) : base.testParameterInternal(parameter, value);
        }
    }
}
