/*
 * Renders whatever arrives on the single Color input into a new bitmap of Width by Height pixels
 * and publishes it on the Bitmap output. Both sizes start at 72 and can be changed through the
 * node's parameters. AddDefaultPorts reuses ports that already exist under the same name,
 * otherwise creates them, and must run before processInternal so that the output port field is
 * assigned. Each processing pass builds a fresh bitmap rather than reusing the previous one.
 */
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.PropertyType;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2.Worker {

    public class BitmapFromColor : AbstractNode {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(BitmapFromColor));
        public static readonly string NAME = DummyT._("Bitmap from Color");
        public static readonly string BITMAP_FROM_COLOR_TYPE = "__BitmapFromColor";

        private const string WIDTH = "Width";
        private const string HEIGHT = "Height";

        /// <summary>
        /// Stored as uint and cast to int when the bitmap is built; a zero value makes the Bitmap
        /// constructor throw ArgumentException.
        /// </summary>
        private uint width = 72;
        private uint height = 72;

        private IGraphNodeOutputPort bit;
        private IGraphNodeInputPort inputColor;

        public BitmapFromColor(GraphNodeID nodeId) : base(nodeId, BITMAP_FROM_COLOR_TYPE, KnownCategories.BITMAP) {
            this.Name = NAME;
            this.Description = DummyT._("Gives you a Bitmap from a Color or ColorTemp.");
        }

        public override void AddDefaultPorts() {
            // Looking the port up by name first keeps ports restored on an existing node from
            // being duplicated when defaults are added again.
            inputColor = Inputs.SingleOrDefault(c => c.Name == "Color") ?? AddInputPort(default, "Color");
            inputColor.ShortName = DummyT._("Color");
            inputColor.DefaultParameterType = typeof(ColorFannedValue);
            inputColor.ShortDescription = inputColor.Description = DummyT._("This can be any Color or ColorTemp.");

            bit = Outputs.SingleOrDefault(c => c.Name == "Bitmap") ?? AddOutputPort(default, "Bitmap");
            bit.ShortName = DummyT._("Bitmap");
        }

        protected override void processInternal(NodeProcessContext context) {
            base.processInternal(context);

            var value = inputColor?.Value;

            Bitmap bitmap = new Bitmap((int)width, (int)height);

            using (Graphics g = Graphics.FromImage(bitmap)) {
                Rectangle rArea = new Rectangle(0, 0, bitmap.Width, bitmap.Height);

                // The fanned types are tested before the generic conversions, so each gets its own
                // drawing routine instead of being reduced to one color or one Kelvin value; plain
                // colors fill the whole area via Clear.
                if (value is ColorFannedValue) {
                    ColorFannedValue val = (ColorFannedValue)value;
                    ColorTools.DrawColorFannedValue(val, g, rArea);
                } else if (value is ColorTempNumericFannedValue) {
                    ColorTempNumericFannedValue val = (ColorTempNumericFannedValue)value;
                    ColorTools.DrawColorTempFannedValue(val, g, rArea);
                } else if (ColorTools.TryConvertToColor(value, out var color, true)) {
                    g.Clear(color);
                }else if( Kelvin.TryConvertToKelvin(value, out var kelvin)) {
                    ColorTools.DrawColorTempValues(new Kelvin[] { kelvin }, String.Empty, g, rArea);
                }
                // Assigned inside the using block, so the output is set even when no branch
                // matched.
                bit.Value = (SerializableBitmap)bitmap;
            }
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal {
            get {
                yield return new GraphNodeParameter(WIDTH, typeof(uint));
                yield return new GraphNodeParameter(HEIGHT, typeof(uint));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter) {
            switch (parameter.Name) {
                case WIDTH:
                    return width;
                case HEIGHT:
                    return height;
            }
            return base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value) {
            switch (parameter.Name) {
                case WIDTH:
                    // The unboxing cast only succeeds for a boxed uint; a boxed int such as 72
                    // throws InvalidCastException, which is why testParameterInternal accepts uint
                    // alone.
                    width = (uint)value;
                    return true;
                case HEIGHT:
                    height = (uint)value;
                    return true;
            }
            return base.setParameterInternal(parameter, value);
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value) {
            switch (parameter.Name) {
                case WIDTH:
                    return value is uint;
                case HEIGHT:
                    return value is uint;
            }
            return base.testParameterInternal(parameter, value);
        }
    }
}
