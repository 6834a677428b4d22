/*
 * Renders a bitmap of a set size on each pass. The node clears the bitmap to a background color,
 * stretches an optional input bitmap over it, and draws optional centred text as a filled and
 * optionally outlined path. It can then convert the result to grayscale before publishing it as a
 * SerializableBitmap. Colors, the bitmap, the text and the grayscale flag come from input ports.
 * Size, Font, Format and DrawOutlines are node parameters, and the font crosses the parameter
 * boundary as an invariant font string. Disconnecting the bitmap input clears its value, so the
 * next pass draws without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class DrawBitmapNode: AbstractNode, IEdgeRemoveConnectNotify
    {
        public static readonly string NAME = DummyT._("Draw Bitmap");
        public static readonly string DRAWBITMAP_TYPE = "__DrawBitmap";
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (DrawBitmapNode));

        /// <summary>
        /// These fields back the Size, Font, Format and Draw Outlines parameters and are read on
        /// every processInternal pass.
        /// </summary>
        public Size Size = new Size(72,72);
        public Font Font = new Font(FontFamily.GenericMonospace, 14);
        public bool DrawOutlines = true;
        public SerializableStringFormat Format;
        private IGraphNodeOutputPort output;
        private IGraphNodeInputPort inputBackColor, inputBitmap, inputStringColor, inputString, inputOutlineColor, inputGrayScale;

        public DrawBitmapNode(GraphNodeID id): base(id, DRAWBITMAP_TYPE, KnownCategories.BITMAP)
        {
            Name = NAME;
            // Starts from a copy of the generic typographic format, centred on both axes, so text
            // sits in the middle of the bitmap.
            Format = (SerializableStringFormat)new StringFormat(StringFormat.GenericTypographic);
            Format.Alignment = StringAlignment.Center;
            Format.LineAlignment = StringAlignment.Center;
        }

        public override void AddDefaultPorts()
        {
            // Ports are reused by name or added, and a default value is written only where the
            // port has none, so values already on the ports are kept.
            inputBackColor = Inputs.SingleOrDefault(c => c.Name == "Background Color") ?? AddInputPort(null, "Background Color");
            inputBackColor.ShortName = DummyT._("Background Color");
            inputBackColor.DefaultParameterType = typeof(Color);
            inputBackColor.Value = inputBackColor.Value ?? Color.Black;
            inputBitmap = Inputs.SingleOrDefault(c => c.Name == "Bitmap") ?? AddInputPort(null, "Bitmap");
            inputBitmap.ShortName = DummyT._("Bitmap");
            inputBitmap.DefaultParameterType = typeof(SerializableBitmap);
            inputStringColor = Inputs.SingleOrDefault(c => c.Name == "Text Color") ?? AddInputPort(null, "Text Color");
            inputStringColor.ShortName = DummyT._("Text Color");
            inputStringColor.DefaultParameterType = typeof(Color);
            inputStringColor.Value = inputStringColor.Value ?? Color.White;
            inputString = Inputs.SingleOrDefault(c => c.Name == "Text") ?? AddInputPort(null, "Text");
            inputString.ShortName = DummyT._("Text");
            inputString.DefaultParameterType = typeof (string);
            inputString.Value = inputString.Value ?? "Text";
            inputOutlineColor = Inputs.SingleOrDefault(c => c.Name == "Outline Color") ?? AddInputPort(null, "Outline Color");
            inputOutlineColor.ShortName = DummyT._("Outline Color");
            inputOutlineColor.DefaultParameterType = typeof(Color);
            inputOutlineColor.Value = inputOutlineColor.Value ?? Color.Black;
            inputGrayScale = Inputs.SingleOrDefault(c => c.Name == "GrayScale") ?? AddInputPort(null, "GrayScale");
            inputGrayScale.ShortName = DummyT._("GrayScale");
            inputGrayScale.DefaultParameterType = typeof(bool);
            inputGrayScale.Value = inputGrayScale.Value ?? false;
            output = Outputs.SingleOrDefault(c => c.Name == "Bitmap") ?? AddOutputPort(null, "Bitmap");
            output.ShortName = DummyT._("Bitmap");
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            // A new bitmap is created on every pass; its size comes from the Size field at the
            // time of the pass.
            Bitmap map = new Bitmap(Size.Width, Size.Height);
            var name = default(string);
            var gray = false;
            // When none of the three ports is set, nothing is drawn and the output is the blank
            // new bitmap with a null name.
            if (inputBackColor != null || inputBitmap != null || inputString != null)
            {
                // Any port value that is not a Color falls back to the same default that
                // AddDefaultPorts writes.
                Color cBack = (inputBackColor?.Value is Color ? (Color)inputBackColor?.Value : Color.Black);
                Bitmap bitmap = null;
                if (inputBitmap?.Value is SerializableBitmap) bitmap = (Bitmap)(inputBitmap.Value as SerializableBitmap);
                Color cText = (inputStringColor?.Value is Color ? (Color)inputStringColor?.Value : Color.White);
                Color cOutline = (inputOutlineColor?.Value is Color ? (Color)inputOutlineColor?.Value : Color.Black);
                // A string value is used as is; any other value is drawn as its ToString result.
                string text = inputString?.Value as string ?? inputString?.Value?.ToString();
                // Only a boxed true turns grayscale on; a missing port, false or a non-bool value
                // leaves it off.
                gray = Equals(inputGrayScale?.Value, true);
                // The output name combines the text and the bitmap input, shown as empty when the
                // bitmap value is null.
                name = $"Text:{text}\r\nBitmap:{inputBitmap?.Value ?? string.Empty}";
                
                using (Graphics g = Graphics.FromImage(map))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.Clear(cBack);
                    // The input bitmap is stretched from its full size onto the whole output,
                    // whatever its aspect ratio.
                    if (bitmap != null) g.DrawImage(bitmap, new Rectangle(Point.Empty, map.Size), new Rectangle(Point.Empty, bitmap.Size), GraphicsUnit.Pixel);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        using (GraphicsPath path = new GraphicsPath())
                        {
                        // The text is laid out as a path inside the full bitmap rectangle, using
                        // the font's family, style and size with Format for alignment.
                        path.AddString(text, Font.FontFamily, (int) Font.Style, Font.Size, new Rectangle(Point.Empty, map.Size), Format.StringFormat);
                        // The outline is drawn before the fill, so the fill covers the inner part
                        // of the stroke; the pen width is 0 instead of 2 when the text color is
                        // fully transparent.
                        if (DrawOutlines)
                            using (Pen pen = new Pen(cOutline, cText.A == 0 ? 0 : 2))
                                g.DrawPath(pen, path);
                        using (SolidBrush brush = new SolidBrush(cText))
                            g.FillPath(brush, path);
                        }
                    }
                }
            }
            // In grayscale mode the converted image is published and the drawn bitmap is disposed;
            // otherwise the drawn bitmap itself becomes the output.
            var bmp = gray ? (SerializableBitmap) ImageTools.ConvertToGreyScale(map) : (SerializableBitmap) map;
            if (gray) map.Dispose();
            bmp.Name = name;
            output.Value = bmp;
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                // Font is exposed as a SerializableFont, not a Font, and the get, set and test
                // methods convert between the two.
                yield return new GraphNodeParameter(P_Size, typeof(Size));
                yield return new GraphNodeParameter(P_Font, typeof(SerializableFont));
                yield return new GraphNodeParameter(P_Format, typeof(SerializableStringFormat));
                yield return new GraphNodeParameter(P_DrawOutlines, typeof(bool));
            }
        }

        public const string P_Size = "Size";
        public const string P_Font = "Font";
        public const string P_Format = "Format";
        public const string P_DrawOutlines = "Draw Outlines";

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            switch (parameter.Name)
            {
                case P_Size:
                    return Size;
                case P_Font:
                    // The font is turned into an invariant-culture string so that it reads the
                    // same in any locale.
                    return (SerializableFont)new FontConverter().ConvertToInvariantString(Font);
                case P_Format:
                    return Format;
                case P_DrawOutlines:
                    return DrawOutlines;
                default:
                    return base.getParameterInternal(parameter);
            }
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case P_Size:
                    Size = (Size) value;
                    return true;
                case P_Font:
                    // Parses the invariant font string back into a Font; the cast throws if value
                    // is not a SerializableFont.
                    Font = (Font)new FontConverter().ConvertFromInvariantString(((SerializableFont)value).FontString);
                    return true;
                case P_Format:
                    Format = (SerializableStringFormat)value;
                    return true;
                case P_DrawOutlines:
                    DrawOutlines = (bool) value;
                    return true;
                default:
                    return base.setParameterInternal(parameter, value);
            }
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case P_Size:
                    return value is Size;
                case P_Font:
                    try
                    {
                        // A font string is accepted only if it parses to a font; a parse error or
                        // wrong type is logged as a warning and rejected with false.
                        var font = (Font)new FontConverter().ConvertFromInvariantString(((SerializableFont)value).FontString);
                        return font != null;
                    }
                    catch (Exception ex)
                    {
                        log.Warn(string.Empty, ex);
                        return false;
                    }
                case P_Format:
                    return (value is SerializableStringFormat);
                case P_DrawOutlines:
                    return (value is bool);
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }

        /// <summary>
        /// No state depends on the output connection, so there is nothing to reset.
        /// </summary>
        void IEdgeRemoveConnectNotify.OutputPortEdgeRemoved(GraphNodePortID portId)
        {
        }

        void IEdgeRemoveConnectNotify.InputPortEdgeRemoved(GraphNodePortID portId)
        {
            // Clearing the value when the bitmap edge is removed stops the last received bitmap
            // from being drawn on later passes; other inputs keep their values.
            if (inputBitmap != null && portId == inputBitmap.ID)
            {
                inputBitmap.Value = null;
            }
        }
    }
}
