/*
 * Renders a Radix arriving on the input port into a bitmap of the configured width and height, and
 * sends it to the output port. Any other input value, including none, sets the output to null.
 * Width and Height are exposed as node parameters, and the next processing pass uses them.
 */
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
  public class BitmapFromRadix : AbstractNode
  {
    private static readonly ILumosLog log = LumosLogger.getInstance(typeof (BitmapFromRadix));

    public static readonly string NAME = DummyT._ ("Bitmap from Radix");
    public static readonly string BITMAP_FROM_RADIX_TYPE = "__BitmapFromRadix";

    private const string WIDTH = "Width";
    private const string HEIGHT = "Height";

    private IGraphNodeOutputPort bit;
    private IGraphNodeInputPort inputRadix;

    /// <summary>
    /// Bitmap size in pixels, 72 by 72 until the parameters change it.
    /// </summary>
    private uint width = 72;
    private uint height = 72;

    public BitmapFromRadix (GraphNodeID nodeId)
      : base (nodeId, BITMAP_FROM_RADIX_TYPE, KnownCategories.BITMAP)
    {
      Name = NAME;
      Description = DummyT._ ("Gives you a Bitmap from a Radix");
    }

    public override void AddDefaultPorts ()
    {
      // Inputs
      inputRadix =
        Inputs.SingleOrDefault (c => c.Name == "Radix") ??
          AddInputPort (null, "Radix");
      inputRadix.ShortName = DummyT._ ("Radix");
      inputRadix.DefaultParameterType = typeof (Radix);
      inputRadix.ShortDescription = inputRadix.Description = DummyT._ ("This can be any Radix");

      // Outputs
      bit =
        Outputs.SingleOrDefault (c => c.Name == "Bitmap") ??
          AddOutputPort (null, "Bitmap");
      bit.ShortName = DummyT._ ("Bitmap");
    }

    protected override void processInternal (NodeProcessContext context)
    {
      base.processInternal (context);

      var r = inputRadix?.Value;
      // Only a real Radix is drawn, so a stale bitmap never stays on the output after the input
      // changes to something else.
      if (r is Radix)
      {
        var cs = (Radix) r;
        // Uses a transparent background, the configured size, 0 and true as the remaining
        // arguments, and casts the result to SerializableBitmap before placing it on the port.
        bit.Value =
          (SerializableBitmap) MatrixTools.CreateBitmapFromRadix (cs, Color.Transparent, (int) width, (int) height, 0,
            true);
      }
      else
        bit.Value = null;
    }

    protected override IEnumerable <GraphNodeParameter> ParametersInternal
    {
      get
      {
        yield return new GraphNodeParameter (WIDTH, typeof (uint));
        yield return new GraphNodeParameter (HEIGHT, typeof (uint));
      }
    }

    protected override object getParameterInternal (GraphNodeParameter parameter)
    {
      if (parameter.Name == WIDTH)
        return width;
      if (parameter.Name == HEIGHT)
        return height;
      return base.getParameterInternal (parameter);
    }

    protected override bool setParameterInternal (GraphNodeParameter parameter, object value)
    {
      switch (parameter.Name)
      {
        case WIDTH:
          // The direct unboxing cast succeeds only for a boxed uint, which matches the check in
          // testParameterInternal.
          width = (uint) value;
          return true;
        case HEIGHT:
          height = (uint) value;
          return true;
        default:
          return base.setParameterInternal (parameter, value);
      }
    }

    protected override bool testParameterInternal (GraphNodeParameter parameter, object value)
    {
      switch (parameter.Name)
      {
        case WIDTH:
          // Only an exact uint passes; an int or a double with the same number is rejected.
          return value is uint;
        case HEIGHT:
          return value is uint;
        default:
          return base.testParameterInternal (parameter, value);
      }
    }
  }
}
