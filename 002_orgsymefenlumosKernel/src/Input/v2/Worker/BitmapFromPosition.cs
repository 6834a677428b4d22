/*
 * Graph node that draws a Position, or a fanned set of positions, into a bitmap of the node's
 * configured width and height. AddDefaultPorts binds the position input and nine styling inputs:
 * min, max, count, line width, dot size and four colors. Each styling input gets a default when it
 * has no value and is shown as a parameter. processInternal converts every styling input, clears a
 * new bitmap to the back color and draws with PositionTools.DrawPositionFannedValue, wrapping a
 * single Position in a PositionFannedValue first. Width and height are node parameters, and any
 * other parameter name goes to the base class.
 */
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using Lumos.GUI.UICustomization;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.PropertyType;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// <summary>
    /// Provides you with a Bitmap from a Position
    /// </summary>
    public class BitmapFromPosition : AbstractNode
    {

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(BitmapFromPosition));

        public static readonly string NAME = DummyT._("Bitmap from Position");

        /// <summary>
        /// the node type of this class
        /// </summary>
        public static readonly string BITMAP_FROM_POSITION_TYPE = "__BitmapFromPosition";

        /// <summary>
        /// Output port that receives the drawn bitmap each time every styling input converts.
        /// </summary>
        private IGraphNodeOutputPort bit;
        private IGraphNodeInputPort inputPosition;
        /// <summary>
        /// Min and Max bound the range drawn onto the bitmap; both are passed to the drawing call,
        /// Max before Min.
        /// </summary>
        private IGraphNodeInputPort inputMin;
        private IGraphNodeInputPort inputMax;
        private IGraphNodeInputPort inputCount;
        private IGraphNodeInputPort inputLineWidth;
        private IGraphNodeInputPort inputDotSize;
        private IGraphNodeInputPort inputBackColor;
        private IGraphNodeInputPort inputForeColor;
        private IGraphNodeInputPort inputMainDot;
        private IGraphNodeInputPort inputFannChildren;


        private const string WIDTH = "Width";
        private const string HEIGHT = "Height";
        /// <summary>
        /// Bitmap size in pixels, 72 by 72 by default, changed only through setParameterInternal.
        /// </summary>
        private uint width = 72;
        private uint height = 72;



        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="nodeId"></param>
        public BitmapFromPosition(GraphNodeID nodeId) : base(nodeId, BITMAP_FROM_POSITION_TYPE, KnownCategories.BITMAP)
        {
            this.Name = NAME;
            this.Description = DummyT._("Gives you a Bitmap from a Position");
        }

        public override void AddDefaultPorts()
        {
            // Reuses an existing port named Position if there is one and adds it otherwise; every
            // port below uses the same find-or-add pattern, so running this again keeps the ports
            // already there.
            this.inputPosition = this.Inputs.SingleOrDefault((IGraphNodeInputPort c) => c.Name == "Position") ?? this.AddInputPort(null, "Position");
            this.inputPosition.ShortName = DummyT._("Position");
            this.inputPosition.DefaultParameterType = typeof(PositionFannedValue);
            this.inputPosition.ShortDescription = this.inputPosition.Description = DummyT._("This can be any Position or PositionTemp.");

            this.inputMin = this.Inputs.SingleOrDefault((IGraphNodeInputPort c) => c.Name == "Min") ?? this.AddInputPort(null, "Min");
            this.inputMin.ShortName = DummyT._("Min");
            this.inputMin.DefaultParameterType = typeof(PositionFannedValue);
            // The ?? keeps any value already on the port and supplies -180,-180 only when it is
            // null, so values already set survive another call.
            this.inputMin.Value = this.inputMin.Value ?? new Position(-180, -180);
            this.inputMin.ShowAsParameter = true;

            this.inputMax = this.Inputs.SingleOrDefault((IGraphNodeInputPort c) => c.Name == "Max") ?? this.AddInputPort(null, "Max");
            this.inputMax.ShortName = DummyT._("Max");
            this.inputMax.DefaultParameterType = typeof(PositionFannedValue);
            this.inputMax.Value = this.inputMax.Value ?? new Position(180, 180);
            this.inputMax.ShowAsParameter = true;

            this.inputCount = this.Inputs.SingleOrDefault((IGraphNodeInputPort c) => c.Name == "Count") ?? this.AddInputPort(null, "Count");
            this.inputCount.ShortName = DummyT._("Count");
            this.inputCount.DefaultParameterType = typeof(uint);
            // The default 3 is boxed as int, not uint; processInternal accepts it because it
            // converts through LumosTools.TryConvertToUInt32 instead of casting.
            this.inputCount.Value = this.inputCount.Value ?? 3;
            this.inputCount.ShowAsParameter = true;

            this.inputLineWidth = this.Inputs.SingleOrDefault((IGraphNodeInputPort c) => c.Name == "LineWidth") ?? this.AddInputPort(null, "LineWidth");
            this.inputLineWidth.ShortName = DummyT._("Line Width");
            this.inputLineWidth.DefaultParameterType = typeof(double);
            // The defaults 3 here and 10 for the dot size are also boxed ints and become doubles
            // only at process time.
            this.inputLineWidth.Value = this.inputLineWidth.Value ?? 3;
            this.inputLineWidth.ShowAsParameter = true;

            this.inputDotSize = this.Inputs.SingleOrDefault((IGraphNodeInputPort c) => c.Name == "DotSize") ?? this.AddInputPort(null, "DotSize");
            this.inputDotSize.ShortName = DummyT._("Dot Size");
            this.inputDotSize.DefaultParameterType = typeof(double);
            this.inputDotSize.Value = this.inputDotSize.Value ?? 10;
            this.inputDotSize.ShowAsParameter = true;

            this.inputBackColor = this.Inputs.SingleOrDefault((IGraphNodeInputPort c) => c.Name == "BackColor") ?? this.AddInputPort(null, "BackColor");
            this.inputBackColor.ShortName = DummyT._("Back Color");
            this.inputBackColor.DefaultParameterType = typeof(Color);
            // The colors default to black for the background and white for the foreground, the
            // main dot and the fanned children.
            this.inputBackColor.Value = this.inputBackColor.Value ?? Color.Black;
            this.inputBackColor.ShowAsParameter = true;

            this.inputForeColor = this.Inputs.SingleOrDefault((IGraphNodeInputPort c) => c.Name == "ForeColor") ?? this.AddInputPort(null, "ForeColor");
            this.inputForeColor.ShortName = DummyT._("Fore Color");
            this.inputForeColor.DefaultParameterType = typeof(Color);
            this.inputForeColor.Value = this.inputForeColor.Value ?? Color.White;
            this.inputForeColor.ShowAsParameter = true;

            this.inputMainDot = this.Inputs.SingleOrDefault((IGraphNodeInputPort c) => c.Name == "MainDotColor") ?? this.AddInputPort(null, "MainDotColor");
            this.inputMainDot.ShortName = DummyT._("Main Dot Color");
            this.inputMainDot.DefaultParameterType = typeof(Color);
            this.inputMainDot.Value = this.inputMainDot.Value ?? Color.White;
            this.inputMainDot.ShowAsParameter = true;

            this.inputFannChildren = this.Inputs.SingleOrDefault((IGraphNodeInputPort c) => c.Name == "FannedChildrenColor") ?? this.AddInputPort(null, "FannedChildrenColor");
            this.inputFannChildren.ShortName = DummyT._("Fanned Children Color");
            this.inputFannChildren.DefaultParameterType = typeof(Color);
            this.inputFannChildren.Value = this.inputFannChildren.Value ?? Color.White;
            this.inputFannChildren.ShowAsParameter = true;

            this.bit = this.Outputs.SingleOrDefault((IGraphNodeOutputPort c) => c.Name == "Bitmap") ?? this.AddOutputPort(null, "Bitmap");
            this.bit.ShortName = DummyT._("Bitmap");
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            string error = string.Empty;

            // All nine conversions must succeed. The && chain stops at the first failure, and then
            // no bitmap is built and bit keeps the value it already had.
            if (
                PositionTools.TryConvertToPosition(inputMin?.Value, out Position minPos1) &&
                PositionTools.TryConvertToPosition(inputMax?.Value, out Position maxPos1) &&
                LumosTools.TryConvertToUInt32(inputCount?.Value, out uint count1) &&
                LumosTools.TryConvertToDouble(inputLineWidth?.Value, out double lineWidth1) &&
                LumosTools.TryConvertToDouble(inputDotSize?.Value, out double dotSize1) &&
                ColorTools.TryConvertToColor(inputBackColor?.Value, out Color backColor1) &&
                ColorTools.TryConvertToColor(inputForeColor?.Value, out Color foreColor1) &&
                ColorTools.TryConvertToColor(inputMainDot?.Value, out Color mainDotColor1) &&
                ColorTools.TryConvertToColor(inputFannChildren?.Value, out Color fannedChildrenColor1)
            )
            {
                // A new bitmap is built on each successful pass, with the uint width and height
                // cast to int.
                Bitmap bmp = new Bitmap((int)width, (int)height);
                // The Graphics object is disposed at the end of the block, while the bitmap is
                // kept and stored on the output port.
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(backColor1);
                    // The drawing area is the whole bitmap, for example 0,0,72,72 at the default
                    // size.
                    Rectangle roi = new Rectangle(0, 0, bmp.Width, bmp.Height);
                    // PositionFannedValue is tested first, so a fanned value is drawn with its
                    // children. A plain Position goes to the next branch, and any other value
                    // leaves only the cleared background.
                    if (inputPosition?.Value is PositionFannedValue pfv1)
                    {
                        PositionTools.DrawPositionFannedValue(pfv1, g, roi, maxPos1, minPos1, (int)count1, foreColor1, mainDotColor1, fannedChildrenColor1, (float)lineWidth1, (float)dotSize1);
                    }
                    else if(inputPosition?.Value is Position pos1)
                    {
                        // Wraps the single Position in a one-element fanned value with an empty
                        // name, so both branches use the same drawing routine.
                        PositionFannedValue pfv1a = new PositionFannedValue(new FannedValueCreationContext(string.Empty, new object[] { pos1 }, EUiValueType.Position));
                        PositionTools.DrawPositionFannedValue(pfv1a, g, roi, maxPos1, minPos1, (int)count1, foreColor1, mainDotColor1, fannedChildrenColor1, (float)lineWidth1, (float)dotSize1);
                    }
                    // Assigned after drawing in every case, including when neither position branch
                    // matched.
                    bit.Value = (SerializableBitmap)bmp;
                }
            }
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                yield return new GraphNodeParameter(WIDTH, typeof(uint));
                yield return new GraphNodeParameter(HEIGHT, typeof(uint));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            if (parameter.Name == WIDTH)
                return width;
            else if (parameter.Name == HEIGHT)
                return height;
            else return base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case WIDTH:
                    // The cast needs a boxed uint, which testParameterInternal checks; a value of
                    // another type would throw InvalidCastException.
                    width = (uint)value;
                    return true;
                case HEIGHT:
                    height = (uint)value;
                    return true;
                default:
                    return base.setParameterInternal(parameter, value);
            }
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case WIDTH:
                    // Only boxed uint values pass; a boxed int of the same number is rejected.
                    return value is uint;
                case HEIGHT:
                    return value is uint;
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }

    }

}
