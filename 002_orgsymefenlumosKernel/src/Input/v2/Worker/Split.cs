/*
 * Breaks one input into up to three outputs. A position becomes pan and tilt with the third output
 * cleared. A color becomes three components chosen by ColorMode: RGB, CMY or HSV. The position
 * conversion is tried first, and if neither conversion succeeds the outputs keep their previous
 * values. AddDefaultPorts binds the port fields, reusing ports found by name, and must run before
 * processing reads them.
 */
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class Split : AbstractNode
    {
        public static readonly string NAME = DummyT._("Split");
        public static readonly string SPLIT_TYPE = "__Split";
        /// <summary>
        /// Starts as RGB; the "Color Mode" parameter replaces it.
        /// </summary>
        private string ColorMode { get; set; } = "RGB";
        private IGraphNodeOutputPort o1, o2, o3;
        private IGraphNodeInputPort i;

        public Split(GraphNodeID nodeId) : base(nodeId, SPLIT_TYPE, KnownCategories.CONVERTER)
        {
            Name = NAME;
            Description = DummyT._("Splits Position into Pan/Tilt or Color into RGB, CMY or HSV");
        }

        public override void AddDefaultPorts()
        {
            // Looking ports up by name lets a loaded node reuse its saved ports instead of adding
            // duplicates.
            i = Inputs.SingleOrDefault(c => c.Name == "Input") ?? AddInputPort("Input");
            i.ShortName = "Input";
            o1 = Outputs.SingleOrDefault(c => c.Name == "Output 1") ?? AddOutputPort("Output 1");
            o1.ShortName = "Output 1";
            o2 = Outputs.SingleOrDefault(c => c.Name == "Output 2") ?? AddOutputPort("Output 2");
            o2.ShortName = "Output 2";
            o3 = Outputs.SingleOrDefault(c => c.Name == "Output 3") ?? AddOutputPort("Output 3");
            o3.ShortName = "Output 3";
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);

            Position position;
            // Because position is tried first, a value that converts to both a position and a
            // color is split as pan and tilt.
            if (FannedValueManager.TryToPosition(i.Value, out position))
            {
                o1.Value = position.Pan;
                o2.Value = position.Tilt;

                // The third output is cleared so a color component from an earlier run does not
                // remain next to pan and tilt.
                o3.Value = null;
            }
            else
            {
                LumosColor color;
                if (!FannedValueManager.TryToLumosColor(i.Value, out color)) return;
                switch (ColorMode)
                {
                    // Mode names match case-sensitively, so any string other than "CMY" or "HSV",
                    // lowercase "hsv" included, produces RGB components.
                    default:
                    case "RGB":
                        o1.Value = color.Red;
                        o2.Value = color.Green;
                        o3.Value = color.Blue;
                        break;
                    case "CMY":
                        o1.Value = color.Cyan;
                        o2.Value = color.Magenta;
                        o3.Value = color.Yellow;
                        break;
                    case "HSV":
                        o1.Value = color.Hue;
                        o2.Value = color.Saturation;
                        o3.Value = color.Value;
                        break;
                }
            }
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                // The parameter offers only the three mode names as fixed options.
                yield return new GraphNodeParameter("Color Mode", typeof (string), EGenericParameterOptions.Editable | EGenericParameterOptions.OptionsFixed, "RGB", "CMY", "HSV");
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            // The parameter name is matched ignoring case, and a null mode is reported as RGB.
            return parameter.Name.EqualsIgnoreCase("Color Mode") ? ColorMode ?? "RGB" : base.getParameterInternal(parameter);
        }
        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            if (parameter.Name.EqualsIgnoreCase("Color Mode"))
            {
                // A null value is stored as RGB; any other value is stored through ToString
                // without checking it against the three options.
                ColorMode = value?.ToString() ?? "RGB";
                return true;
            }
            return base.setParameterInternal(parameter, value);
        }
    }
}
