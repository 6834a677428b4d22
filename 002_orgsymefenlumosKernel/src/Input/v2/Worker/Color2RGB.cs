/*
 * Exposes a graph node that splits one color input into three byte outputs for red, green and
 * blue. AddDefaultPorts has to run before processInternal, because it fills the port fields that
 * processing reads. Processing then converts the input and writes one value to each channel
 * output.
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
    public class Color2RGB : AbstractNode
    {
        public static readonly string NAME = DummyT._("Color to RGB");
        public static readonly string COLOR2RGB_TYPE = "__Color2RGB";

        public Color2RGB(GraphNodeID nodeId)
            : base(nodeId, COLOR2RGB_TYPE, KnownCategories.CONVERTER)
        {
            Name = NAME;
            Description = DummyT._("Converts a Color-Object to Red, Green and Blue DMX Values");
        }

        private IGraphNodeOutputPort r, g, b;
        private IGraphNodeInputPort i;

        public override void AddDefaultPorts()
        {
            // Reuses a port already named Color, such as one restored with the node, or adds a new
            // one. A null value falls back to black, so processing always has something to
            // convert.
            i = Inputs.SingleOrDefault(c => c.Name == "Color") ?? AddInputPort(null, "Color");
            i.ShortName = "Color";
            i.Value = i.Value ?? Color.Black;

            r = Outputs.SingleOrDefault(c => c.Name == "R") ?? AddOutputPort(null, "R");
            r.ShortName = "R";

            g = Outputs.SingleOrDefault(c => c.Name == "G") ?? AddOutputPort(null, "G");
            g.ShortName = "G";

            b = Outputs.SingleOrDefault(c => c.Name == "B") ?? AddOutputPort(null, "B");
            b.ShortName = "B";

            string tmp;
            // The chained assignment gives all three outputs the same short description.
            r.ShortDescription = tmp = g.ShortDescription = b.ShortDescription = DummyT._("A DMX Value between 0 - 255");
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            Color color;
            // If the input cannot be converted, the outputs keep their previous values. A
            // converted color of (255, 128, 0) writes R 255, G 128 and B 0.
            if (i.Value.TryConvertToColor(out color, true))
            {
                r.Value = color.R;
                g.Value = color.G;
                b.Value = color.B;
            }
        }
    }
}
