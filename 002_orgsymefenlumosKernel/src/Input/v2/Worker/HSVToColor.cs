/*
 * Builds a single color output from hue, saturation and value inputs. AddDefaultPorts creates or
 * reuses the three inputs and the Color output. Inputs with no value get hue 0 and saturation and
 * value 1. processInternal relies on those port fields: it converts all three inputs to double and
 * passes them to ColorTools.FromHSV.
 */
using System;
using System.Linq;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using System.Drawing;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class HSVToColor : AbstractNode
    {
        public static readonly string NAME = DummyT._("HSV to Color");
        public static readonly string HSV2COLOR_TYPE = "__HSV2Color";

        public HSVToColor(GraphNodeID nodeId)
            : base(nodeId, HSV2COLOR_TYPE, KnownCategories.CONVERTER)
        {
            Name = NAME;
            Description = DummyT._("Converts a HSV to a Color-Object");
        }

        private IGraphNodeInputPort h, s, v;
        private IGraphNodeOutputPort o;
        private string description;

        public override void AddDefaultPorts()
        {
            // Each input is looked up by name first, so an existing port keeps its stored value
            // instead of being duplicated. The null-coalescing default then only fills a port that
            // has no value yet.
            h = Inputs.SingleOrDefault(c => c.Name == "H") ?? AddInputPort(null, "H");
            h.ShortName = "H";
            h.Value = h.Value ?? 0.0;
            h.Description = DummyT._("Hue is the color portion of the color model, expressed as a number from 0.0° to 360.0°.");
            h.ShortDescription = DummyT._("A Value between 0.0° - 360.0°");

            s = Inputs.SingleOrDefault(c => c.Name == "S") ?? AddInputPort(null, "S");
            s.ShortName = "S";
            s.Value = s.Value ?? 1.0;
            s.Description = DummyT._("Saturation is the amount of gray in the color, from 0 to 100 percent. Reducing the saturation toward zero to introduce more gray produces a faded effect. Sometimes, saturation is expressed in a range from just 0.0 – 1.0, where 0.0 is gray and 1.0 is a primary color.");
            s.ShortDescription = DummyT._("A Value between 0.0 - 1.0");
            
            v = Inputs.SingleOrDefault(c => c.Name == "V") ?? AddInputPort(null, "V");
            v.ShortName = "V";
            v.Value = v.Value ?? 1.0;
            v.Description = DummyT._("Value works in conjunction with saturation and describes the brightness or intensity of the color, from 0–100 percent, where 0.0 is completely black, and 1.0 is the brightest and reveals the most color.");
            v.ShortDescription = DummyT._("A Value between 0.0 - 1.0");


            o = Outputs.SingleOrDefault(c => c.Name == "Color") ?? AddOutputPort(null, "Color");
            o.ShortName = DummyT._("Color");
            o.DisplayName = DummyT._("Color");
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            double ho, so, vo;
            // The && chain stops at the first input that fails to convert. In that case FromHSV is
            // not called and the output keeps its last color.
            if(h.Value.TryConvertToDouble(out ho) && s.Value.TryConvertToDouble(out so) && v.Value.TryConvertToDouble(out vo))
            {
                var color = ColorTools.FromHSV(ho, so, vo, 360, true);
                // FromHSV can return no color. The output is written only when it returns one, so
                // the previous color stays in place otherwise.
                if (color != null)
                    o.Value = (Color)color;
            }
        }
    }
}
