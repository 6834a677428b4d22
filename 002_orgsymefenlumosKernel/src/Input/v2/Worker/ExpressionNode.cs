/*
 * Evaluates a formula string taken from the "f(x)=" input with Jace's CalculationEngine and writes
 * the result to the "f(x)=" output. The named variable inputs supply the formula's values. The
 * variable list is set through a semicolon-separated "Variables" parameter. Assigning it rebuilds
 * the input ports: missing variables get new ports, and every input other than the formula input
 * and the listed variables is removed. AddDefaultPorts has to run before processing or before
 * setting that parameter, because it assigns the port fields that both of them use. A result is
 * computed only when every distinct variable has a numeric value; otherwise the output is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jace;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class ExpressionNode : AbstractNode
    {
        public static readonly string NAME = DummyT._("Expression");
        public static readonly string EXPRESSION_TYPE = "__EXPRESSION";
        private IGraphNodeOutputPort output_F_x_ ;
        private IGraphNodeInputPort inputF_x_ ;
        private const string VARIABLES = "Variables";
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ExpressionNode));

        /// <summary>
        /// This field is null until AddDefaultPorts assigns a list; processing and the parameter
        /// getter iterate it.
        /// </summary>
        private string[] variables;

        public ExpressionNode(GraphNodeID id) : base(id, EXPRESSION_TYPE, KnownCategories.LOGIC)
        {
            Name = NAME;
            Operator = EMathOperator.Addition;
        }

        public EMathOperator Operator { get; set; }        
        private string[] Variables
        {
            get {return variables;}
            set
            {
                // The check compares references, so assigning a new array with the same names
                // still runs the rebuild and raises the change notification.
                if(variables==value)
                    return;

                variables = value;

                generateVariablesInputs();
            }
        }

        public override void AddDefaultPorts ()
        {
            inputF_x_ = Inputs.SingleOrDefault (c => c.Name == "f(x)=") ?? AddInputPort ("f(x)=");
            inputF_x_.ShortName = "f(x)=";
            inputF_x_.DefaultParameterType = typeof(string);
            // The sample formula is applied only when the input has no value yet, so a saved or
            // connected formula is kept.
            inputF_x_.Value = inputF_x_.Value ?? "y+x^2";
            // Assigned here, after the formula input exists, because rebuilding the ports compares
            // against its name.
            // A loaded node keeps the variables of its saved ports (typed like new ones), so their
            // edges and values load back.
            var saved = Inputs.Where(c => c != inputF_x_).ToList();
            saved.ForEach(c => c.DefaultParameterType = typeof(double));
            // A fresh node has only the formula input, so saved is empty and the variables default
            // to x and y.
            Variables = saved.Count > 0 ? saved.Select(c => c.Name).ToArray() : new[] { "x", "y" };
            output_F_x_ = Outputs.SingleOrDefault(c => c.Name == "f(x)=") ?? AddOutputPort("f(x)=");
            output_F_x_.ShortName = "f(x)=";
        }

        private void generateVariablesInputs()
        {
            // New variable ports default to double with a value of 1, so a new formula evaluates
            // without further input.
            foreach (var variable in variables)
            {
                if (Inputs.Any(iv => iv.Name.Equals(variable)))
                {
                    continue;
                }

                var newInputPort = AddInputPort(variable);
                newInputPort.ShortName = variable;
                newInputPort.DefaultParameterType = typeof(double);
                newInputPort.Value = newInputPort.Value ?? 1;
            }
            // The names are copied into an array first, so removing ports does not change the
            // sequence being walked.
            var inputs = Inputs.Select(iv => iv.Name).ToArray();
            foreach (var iv in inputs)
            {
                if (inputF_x_.Name.Equals(iv))
                {
                    continue;
                }
                if (variables.Contains(iv))
                {
                    continue;
                }
                // Only the first port carrying that name is removed per listed name.
                RemovePort(Inputs.First(i => i.Name.Equals(iv)));
            }
            OnNodeChanged();
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);

            var fX = inputF_x_.Value as string;
            // A non-string formula value leaves the output unchanged.
            if (fX == null) return;
            var variablesDictionary = new Dictionary<string, double>();
            foreach (var variable in Variables)
            {
                var iPort = Inputs.FirstOrDefault(iv => iv.Name.Equals(variable));
                if (iPort != null)
                {
                    double variableValue;
                    // A variable whose value cannot become a double is left out of the dictionary,
                    // which the count check below detects.
                    if (!FannedValueManager.TryToDouble(iPort.Value, out variableValue))
                    {
                        continue;
                    }
                    variablesDictionary[variable] = variableValue;
                }
            }
            // Duplicates in the list are collapsed before counting. For example, with variables
            // {"x","y"} and y not numeric, the dictionary holds 1 entry against 2 distinct names,
            // so the output becomes null.
            if (variablesDictionary.Count != Variables.Distinct().Count())
            {
                output_F_x_.Value = null;
                return;
            }

            try
            {
                // A new engine is created on every evaluation.
                var engine = new CalculationEngine();
                var result = engine.Calculate(fX, variablesDictionary);
                output_F_x_ .Value = result;
            }
            catch (VariableNotDefinedException)
            {
                // A formula that uses a name not present in the dictionary puts this text on the
                // output instead of a number.
                output_F_x_ .Value = DummyT._("At least one variable is not defined.");
            }
            catch (Exception e)
            {
                // Other errors are logged, and the output is cleared.
                log.Error(string.Empty, e);
                output_F_x_ .Value = null;
            }
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                // The variables are exposed as a single free-text string parameter.
                yield return new GraphNodeParameter(VARIABLES, typeof(string));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            switch (parameter.Name)
            {
                case VARIABLES:
                    // The names are joined with "; ", for example {"x","y"} becomes "x; y", which
                    // the setter splits back into the same two names.
                    var builder = new StringBuilder();
                    var first = true;
                    foreach (var vari in Variables)
                    {
                        if (first) first = false;
                        else builder.Append("; ");
                        builder.Append(vari);
                    }
                    return builder.ToString();
                default:
                    return base.getParameterInternal(parameter);
            }
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case VARIABLES:
                    // Example: "a; b;c" becomes "a;b;c" and then {a,b,c}. Only a single space
                    // after each semicolon is stripped. The cast relies on the value being a
                    // string, which is what testParameterInternal checks.
                    Variables = ((string)value).Replace("; ", ";").Split(';');
                    return true;
                default:
                    return base.setParameterInternal(parameter, value);
            }
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case VARIABLES:
                    return value is string;
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }
    }
}
