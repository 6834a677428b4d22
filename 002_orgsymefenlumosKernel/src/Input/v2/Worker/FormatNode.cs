/*
 * Formats up to four input values into a single output string with a configurable composite format
 * string, as a converter node in the input graph. AddDefaultPorts creates or reuses the four
 * string inputs and the output and stores them in fields. processInternal reads those fields, so
 * if AddDefaultPorts has not run, the ports are null and no output is written. The format
 * parameter is read and written in escaped form: carriage return, line feed and tab appear as
 * backslash sequences when read and are turned back into the real characters when set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Input.v2.Worker;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools.I18n;
// ReSharper disable LoopCanBeConvertedToQuery

namespace org.symefen.lumos.Kernel.Input.v2.Worker {
    public class FormatNode : AbstractNode {
        public const string P_FORMATSTRING = "Format";

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(FormatNode));

        public static readonly string NAME = DummyT._("Format");

        public static readonly string FORMAT_TYPE = "__Format";        

        private IGraphNodeOutputPort output;

        private IGraphNodeInputPort inputValue0;
        private IGraphNodeInputPort inputValue1;
        private IGraphNodeInputPort inputValue2;
        private IGraphNodeInputPort inputValue3;

        /// <summary>
        /// With the default format, inputs "a", "b", "" and "" produce "a, b, , ".
        /// </summary>
        private string formatString = @"{0}, {1}, {2}, {3}";

        public FormatNode(GraphNodeID nodeId)
            : base(nodeId, FORMAT_TYPE, KnownCategories.CONVERTER)
        {
            Name = NAME;
        }

        public override void AddDefaultPorts() {
            // The node reuses an existing port with this name or adds a new one, and
            // SingleOrDefault throws if two inputs share the name. A null value becomes an empty
            // string, so the format receives text.
            inputValue0 = Inputs.SingleOrDefault(c => c.Name == "0") ?? base.AddInputPort(null, "0");
            inputValue0.ShortName = "0";
            inputValue0.DefaultParameterType = typeof(string);
            inputValue0.Value = inputValue0.Value ?? string.Empty;

            inputValue1 = Inputs.SingleOrDefault(c => c.Name == "1") ?? base.AddInputPort(null, "1");
            inputValue1.ShortName = "1";
            inputValue1.DefaultParameterType = typeof(string);
            inputValue1.Value = inputValue1.Value ?? string.Empty;

            inputValue2 = Inputs.SingleOrDefault(c => c.Name == "2") ?? base.AddInputPort(null, "2");
            inputValue2.ShortName = "2";
            inputValue2.DefaultParameterType = typeof(string);
            inputValue2.Value = inputValue2.Value ?? string.Empty;

            inputValue3 = Inputs.SingleOrDefault(c => c.Name == "3") ?? base.AddInputPort(null, "3");
            inputValue3.ShortName = "3";
            inputValue3.DefaultParameterType = typeof(string);
            inputValue3.Value = inputValue3.Value ?? string.Empty;            

            output = Outputs.SingleOrDefault(c => c.Name == "Output") ?? this.AddOutputPort(null, "Output");
            output.ShortName = DummyT._("Output");
        }

        protected override void processInternal(NodeProcessContext context) {
            base.processInternal(context);
            try {                
                // string.Format throws a FormatException for an index above 3 or for unbalanced
                // braces. The catch logs the error, and the output keeps its previous value. A
                // null format yields an empty output.
                if (output != null) output.Value = string.Format(formatString ?? string.Empty, 
                    inputValue0?.Value,
                    inputValue1?.Value, 
                    inputValue2?.Value, 
                    inputValue3?.Value);
            }
            catch (Exception e) {
                FormatNode.log.Error(string.Empty, e);
            }
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal {
            get {
                yield return new GraphNodeParameter(P_FORMATSTRING, typeof (object));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter) {
            switch (parameter.Name) {
                case P_FORMATSTRING:
                    // Control characters are escaped for display, so a line break becomes the two
                    // characters backslash and n.
                    return (formatString?.Replace("\r", "\\r")
                        .Replace("\n", "\\n")
                        .Replace("\t", "\\t"))
                        ?? (string.Empty);
                default:
                    return base.getParameterInternal(parameter);
            }
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value) {
            switch (parameter.Name)
            {
                case P_FORMATSTRING:
                    // This reverses the escaping done in getParameterInternal. A value that is not
                    // a string sets formatString to null, which processInternal formats as empty,
                    // and the method still returns true.
                    formatString = (value as string)?            
                            .Replace("\\r", "\r")
                            .Replace("\\n", "\n")
                            .Replace("\\t", "\t");
                            return true;
                default:
                    return base.setParameterInternal(parameter, value);
            }
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value) {

            switch (parameter.Name)
            {
                case P_FORMATSTRING:
                    // Null fails this check, so only actual strings pass.
                    return  value is string;
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }
    }
}
