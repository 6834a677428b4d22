/*
 * Graph node that turns a Matrix arriving on its input port into a bitmap on its output port.
 * AddDefaultPorts binds the two ports, and processInternal reads the input, renders it at the
 * node's width and height, and publishes the result. Width and height are node parameters, 72 each
 * by default. They are listed by ParametersInternal and read, validated and written by the get,
 * test and set overrides, which pass any other parameter name to the base class.
 */
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.PropertyType;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// <summary>
    /// Provides you with a Bitmap from a Matrix
    /// </summary>
    public class BitmapFromMatrix : AbstractNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(BitmapFromMatrix));

        public static readonly string NAME = DummyT._("Bitmap from Matrix");

        /// <summary>
        /// the node type of this class
        /// </summary>
        public static readonly string BITMAP_FROM_MATRIX_TYPE = "__BitmapFromMatrix";

        /// <summary>
        /// Output port that receives the rendered bitmap, or null when the input holds no Matrix.
        /// </summary>
        private IGraphNodeOutputPort bit;
        private IGraphNodeInputPort inputMatrix;

        private const string WIDTH = "Width";
        private const string HEIGHT = "Height";
        /// <summary>
        /// Pixel size passed to the renderer; it changes only through setParameterInternal.
        /// </summary>
        private uint width = 72;
        private uint height = 72;



        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="nodeId"></param>
        public BitmapFromMatrix(GraphNodeID nodeId) : base(nodeId, BITMAP_FROM_MATRIX_TYPE, KnownCategories.BITMAP)
        {
            this.Name = NAME;
            this.Description = DummyT._("Gives you a Bitmap from a Matrix");
        }

        public override void AddDefaultPorts()
        {
            // Looks for an existing port named Matrix before adding one, so calling this again
            // reuses that port instead of adding a duplicate; SingleOrDefault throws if two inputs
            // share the name.
            this.inputMatrix = this.Inputs.SingleOrDefault((IGraphNodeInputPort c) => c.Name == "Matrix") ?? this.AddInputPort(null, "Matrix");
            this.inputMatrix.ShortName = DummyT._("Matrix");
            this.inputMatrix.DefaultParameterType = typeof(Matrix);
            this.inputMatrix.ShortDescription = this.inputMatrix.Description = DummyT._("This can be any Matrix");

            this.bit = this.Outputs.SingleOrDefault((IGraphNodeOutputPort c) => c.Name == "Bitmap") ?? this.AddOutputPort(null, "Bitmap");
            this.bit.ShortName = DummyT._("Bitmap");
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            string error = string.Empty;

            // A missing port, a null value and any value that is not a Matrix all take the else
            // branch and clear the output.
            if (inputMatrix?.Value is Matrix m1)
            {
                // The uint sizes are cast to int for the renderer, and its result is cast to
                // SerializableBitmap before it is stored on the port.
                bit.Value = (SerializableBitmap)LumosLIB.Tools.MatrixTools.CreateBitmapFromMatrix(m1, (int)width, (int)height);
            }
            else
                bit.Value = null;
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
                    // another type would throw InvalidCastException here.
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
                    // Only a boxed uint passes, so 72 boxed as an int is rejected even though the
                    // number is in range.
                    return value is uint;
                case HEIGHT:
                    return value is uint;
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }

    }

}
