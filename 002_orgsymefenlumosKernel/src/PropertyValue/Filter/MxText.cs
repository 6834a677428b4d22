/*
 * Renders a text string into a bitmap and assigns it to the inherited Bitmap, while the base class
 * receives the layout, filter, wrap, scroll, scale, rotation and speed settings. The Text,
 * FontStyle, TextSize and MainColor setters keep a cached Font, Brush and measured string size in
 * step, disposing the GDI+ objects they replace, and each ends by re-rendering through
 * GetBitmapFromText. FontStyle holds a font family name, and the measured size sets both the
 * bitmap dimensions and the width of a gradient brush. Until a font, a brush and a measured size
 * all exist, the rendered image is a 1x1 placeholder. Parameters are exposed by name, with text,
 * font, size and color replacing the base bitmap parameter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using LumosLIB.Kernel.Log;

using org.symefen.lumos.Kernel.PropertyValue.Attachable;

using org.symefen.lumos.Kernel.PropertyType;

using Bitmap = System.Drawing.Bitmap;
using Graphics = System.Drawing.Graphics;
using org.symefen.lumos.Kernel.Scene.Fanning;
using LumosLIB.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public class MxText : MxBitmap
    {
        private String _text;
        public const String TEXT = "Text";

        public const String TEXTSIZE = "Size";

        /// <summary>
        /// Size of Text in the current font; it gives the rendered bitmap's dimensions and the
        /// gradient span, and stays empty until a font exists to measure with.
        /// </summary>
        private SizeF _stringSize;

        public String _fontStyle;
        public const String FONTSTYLE = "Font Style";

        public const String MAINCOLOR = "Color";

        private int _textSize;
        private static readonly ILumosLog log = LumosLogger.getInstance<MxText>();

        protected override LumosLIB.Kernel.Log.ILumosLog Log
        {
            get { return log; }
        }

        /// <summary>
        /// GDI+ objects owned by this instance; a setter that replaces one disposes the previous
        /// instance.
        /// </summary>
        private Font _font = null;
        private Brush _brush = null;

        [UpdateParameter]
        public string Text
        {
            get { return _text; }
            set
            {
                if (!Equals(value, _text))
                {
                    // Null is stored as an empty string, so later rendering never receives a null
                    // Text.
                    _text = value ?? string.Empty;

                    // Without a font there is nothing to measure yet; FontStyle or TextSize fills
                    // in the size once it creates one.
                    if (_font != null)
                    {
                        _stringSize = MeasureStringSize(Text, _font);
                    }
                    Bitmap = GetBitmapFromText();
                }
            }
        }

        [UpdateParameter]
        public string FontStyle
        {
            get
            {
                return _fontStyle;
            }
            set
            {
                // The value is used as a font family name; null is ignored and the current font
                // kept.
                if (value != null && !Equals(value, _fontStyle))
                {
                    try
                    {
                        Font oldFont = _font;
                        // The font is built with the current TextSize, so TextSize must already be
                        // above zero; with a size of 0 the Font constructor throws and the warning
                        // below is logged.
                        _font = new Font(value, TextSize);
                        _fontStyle = value;
                        if (oldFont != null)
                        {
                            oldFont.Dispose();
                        }

                        if (!String.IsNullOrEmpty(Text))
                        {
                            _stringSize = MeasureStringSize(Text, _font);
                        }

                        Bitmap = GetBitmapFromText();
                    }
                    catch (Exception e)
                    {
                        // Failures, including an oversized result from MeasureStringSize, are
                        // logged rather than passed to the caller.
                        log.Warn("Exception when setting FontStyle: {0}", e, e.Message);
                    }
                }
            }
        }

        [UpdateParameter]
        public object MainColor
        {
            get
            {
                return _mainColor;
            }

            set
            {
                // The brush is rebuilt only in this setter, so a gradient keeps the width
                // _stringSize had when the color was assigned.
                if (value != null && !Equals(value, _mainColor))
                {
                    _mainColor = value;
                    bool useSolidBrush = true;
                    Brush oldBrush = _brush;

                    if(_mainColor is LumosLIB.Kernel.Scene.Fanning.ColorFannedValue)
                    {
                        LumosLIB.Kernel.Scene.Fanning.ColorFannedValue fan = (LumosLIB.Kernel.Scene.Fanning.ColorFannedValue)_mainColor;

                        // A fanned color with exactly two values becomes a gradient whose
                        // direction comes from Operator; other colors, and an empty Operator, get
                        // a solid brush. An Operator of three or more characters throws out of the
                        // setter after _mainColor has been stored.
                        if(fan.FanningValues.Length == 2)
                        {
                            useSolidBrush = false;

                            System.Drawing.Drawing2D.LinearGradientBrush gradient = null;

                            // One character gives a horizontal two-color gradient across the text
                            // width: ">" runs from value 0 to value 1, "<" from value 1 to value
                            // 0, and any other character uses value 0 at both ends. Math.Max keeps
                            // the gradient at least 1 pixel wide before any measurement.
                            if (fan.Operator.Length == 0)
                                useSolidBrush = true;
                            else if (fan.Operator.Length == 1)
                                gradient = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.PointF(0.0f, 0.0f), new System.Drawing.PointF(Math.Max(_stringSize.Width, 1.0f), 0.0f),
                                    FannedValueManager.ToColor(fan.FanningValues[(fan.Operator.Equals("<") ? 1 : 0)]),
                                    FannedValueManager.ToColor(fan.FanningValues[(fan.Operator.Equals(">") ? 1 : 0)]));
                            else if (fan.Operator.Length == 2)
                            {
                                // Two characters give a three-stop blend across the text
                                // rectangle: "><" puts value 1 at both edges and value 0 in the
                                // middle, "<>" the reverse, and other pairs use value 0
                                // throughout. InterpolationColors replaces the black start and end
                                // colors.
                                gradient = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.RectangleF(0.0f, 0.0f, Math.Max(_stringSize.Width, 1.0f), Math.Max(_stringSize.Height, 1.0f)),
                                    Color.Black, Color.Black, System.Drawing.Drawing2D.LinearGradientMode.Horizontal);

                                System.Drawing.Drawing2D.ColorBlend blend = new System.Drawing.Drawing2D.ColorBlend();
                                blend.Positions = new float[]{ 0.0f, 0.5f, 1.0f };
                                blend.Colors = new Color[]{
                                    FannedValueManager.ToColor(fan.FanningValues[(fan.Operator.Equals("><") ? 1 : 0)]),
                                    FannedValueManager.ToColor(fan.FanningValues[(fan.Operator.Equals("<>") ? 1 : 0)]),
                                    FannedValueManager.ToColor(fan.FanningValues[(fan.Operator.Equals("><") ? 1 : 0)])
                                };

                                gradient.InterpolationColors = blend;

                            }
                            else throw new IndexOutOfRangeException();

                            _brush = gradient;
                        }
                    }

                    if(useSolidBrush)
                    {
                        _brush = new SolidBrush(FannedValueManager.ToColor(_mainColor));
                    }
                    if (oldBrush != null && oldBrush != _brush)
                    {
                        oldBrush.Dispose();
                    }
                    Bitmap = GetBitmapFromText();
                }
            }
        }



        /// <summary>
        /// Raw color value, plain or fanned, from which the brush is derived.
        /// </summary>
        private object _mainColor
        {
            get;
            set;
        }

        [UpdateParameter]
        public int TextSize
        {
            get
            {
                return _textSize;
            }
            set
            {
                // Sizes of zero or below are ignored, so the Font constructor never gets an
                // invalid size from here.
                if (value > 0 && (value != _textSize))
                {
                    Font font = _font;
                    try
                    {
                        // Without a family name the current font, possibly null, is kept at its
                        // old size until FontStyle is set.
                        if (!String.IsNullOrEmpty(FontStyle))
                        {
                            font = new Font(FontStyle, value);
                        }

                        // Measuring before anything is committed means a size too large for
                        // MeasureStringSize leaves the old font, size and bitmap in place.
                        if (!String.IsNullOrEmpty(Text) && font != null)
                        {
                            _stringSize = MeasureStringSize(Text, font);
                        }

                        if (_font != null && _font != font)
                        {
                            _font.Dispose();
                        }
                        _font = font;
                        _textSize = value;

                        Bitmap = GetBitmapFromText();
                    }
                    catch (Exception e)
                    {
                        // A font built for the rejected size is disposed unless it had already
                        // been installed.
                        if (font != null && font != _font)
                        {
                            font.Dispose();
                        }
                        log.Warn("Exception when setting TextSize: {0}", e, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Defaults: the text "Text" in Cambria Math at size 8 and white, with the listed layout,
        /// filter and wrap modes and the scroll, scale, rotation and speed values passed to the
        /// base.
        /// </summary>
        public MxText()
            : this("Text", "Cambria Math", 8, "Normal", "Linear", "Wrap",(object)NumericFannedValue.FromOperatorAndValues(">", new object[] { 0.0, 360.0}, Lumos.GUI.UICustomization.EUiValueType.Color), (object)0.0, (object)100.0, (object)100.0, (object)0.0, (object)1.0, (org.symefen.lumos.Kernel.PropertyType.LumosColor)Color.White)
        {
            
        }

        /// <summary>
        /// The base starts with a 1x1 bitmap, which the setters below replace.
        /// </summary>
        private MxText(String Text, String FontStyle, int TextSize, String LayoutMode, String FilterMode, String WrapMode, Object Scroll_X, Object Scroll_Y, Object Scale_X, Object Scale_Y, Object Rotation, Object Speed,
            object MainColor)
            : base(new Bitmap(1, 1), LayoutMode, FilterMode, WrapMode, Scroll_X, Scroll_Y, Scale_X, Scale_Y, Rotation, Speed)
        {
            // Order matters: TextSize comes before FontStyle so the font gets a nonzero size, and
            // MainColor comes last so a gradient brush spans the measured text. With this order
            // the first three renders are 1x1 placeholders.
            this.Text = Text;
            this.TextSize = TextSize;
            this.FontStyle = FontStyle;
            this.MainColor = MainColor;
        }

        public override string Name
        {
            get { return TEXT; }
        }

        public Bitmap GetBitmapFromText()
        {
            // A missing piece gives a 1x1 placeholder rather than an exception, which covers the
            // partly initialised state during construction.
            if (_stringSize.IsEmpty ||
                Text == null || _font == null || _brush == null)
            {
                return new Bitmap(1, 1);
            }

            // Fractional sizes are truncated, e.g. 53.7 x 12.4 becomes 53 x 12 pixels.
            Bitmap bitmap = new Bitmap((int)_stringSize.Width, (int)_stringSize.Height);

            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // Drawing from the top-left corner lines the gradient's coordinates up with the
                // measured string.
                graphics.DrawString(Text, _font, _brush, 0, 0);
                graphics.Flush();
            }

            return bitmap;
        }

        /// <summary>
        /// Gets the size of a string with the given font.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="font">The font.</param>
        /// <returns>Dimensions of the area used by a string when drawn in the given font.</returns>
        public static SizeF MeasureStringSize(String text, Font font)
        {
            SizeF size;

            // The 1x1 bitmap only supplies a Graphics context for measuring; both are disposed
            // before returning.
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                size = graphics.MeasureString(text, font);
            }

            // A result above 22000 pixels in either dimension throws. The TextSize and FontStyle
            // setters catch this and log it, while the Text setter lets it reach
            // setParameterInternal.
            if (size.Width > 22000 ||
                size.Height > 22000)
            {
                throw new Exception(string.Format("The choosen TextSize is to much, the maximum allowed size of the resulting Bitmap is 22.000 x 22.000 Pixel, you have {0} x {1} Pixel", (int)size.Width, (int)size.Height));
            }

            return size;
        }

        /// <summary>
        /// Gets the installed fonts.
        /// </summary>
        public static string[] GetInstalledFonts()
        {
            // ParametersInternal calls this on each read, so the offered list follows the fonts
            // installed at that moment.
            System.Drawing.Text.InstalledFontCollection collection = new System.Drawing.Text.InstalledFontCollection();

            FontFamily[] families = collection.Families;
            List<string> res = new List<string>();

            //prüfen, ob die Schriftart normal gezeichnet werden kann
            foreach (FontFamily family in families)
            {
                if (family.IsStyleAvailable(System.Drawing.FontStyle.Regular))
                    res.Add(family.Name);
            }

            collection.Dispose();

            return res.ToArray();
        }

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                // Drops null entries and the base BITMAP parameter, then adds text, font family
                // with choices from GetInstalledFonts, size limited to 1..100, and color.
                return base.ParametersInternal.Where(delegate(AttachableParameter p) { return p != null && p.Name != BITMAP; }).
                    Concat(new List<AttachableParameter>
                        {
							new AttachableParameter(TEXT, null, typeof(System.String)),
							new AttachableParameter(FONTSTYLE, null, typeof(System.String), GetInstalledFonts()),
							new AttachableParameter(TEXTSIZE, null, typeof(System.Int32))
							{
								LowerBound = 1,
								UpperBound = 100
							},
                            new AttachableParameter(MAINCOLOR, null, typeof(ColorFannedValue))
                        });
            }
        }

        /// <summary>
        /// Exceptions from the setters, such as a gradient Operator longer than two characters or
        /// an oversized measurement in the Text setter, are logged and reported as false. Values of
        /// another type fall through to the base, e.g. a size that isn't exactly an Int32.
        /// </summary>
        protected override bool setParameterInternal(string name, object value)
        {
            try
            {
                if (name.Equals(TEXT) && value is System.String)
                {
                    this.Text = (System.String)value;
                    return true;
                }
                else if (name.Equals(FONTSTYLE) && value is System.String)
                {
                    this.FontStyle = (System.String)value;
                    return true;
                }
                else if (name.Equals(TEXTSIZE) && value is System.Int32)
                {
                    this.TextSize = (System.Int32)value;
                    return true;
                }
                else if (name.Equals(MAINCOLOR))
                {                    
                    // Any value is passed on; MainColor ignores null and values equal to the
                    // current one.
                    this.MainColor = value;
                    return true;
                }
            }
            catch (Exception e)
            {
                this.Log.Warn("Can't set Parameter in cause of:", e);
                return false;
            }

            return base.setParameterInternal(name, value);
        }

        protected override object getParameterInternal(string name)
        {
            if (name.Equals(TEXT))
            {
                return Text;
            }
            else if (name.Equals(FONTSTYLE))
            {
                return FontStyle;
            }
            else if (name.Equals(TEXTSIZE))
            {
                return TextSize;
            }
            else if (name.Equals(MAINCOLOR))
            {
                return MainColor;
            }
            return base.getParameterInternal(name);
        }

        protected override AbstractMxEffect cloneAbstractMxEffect()
        {
            // The private constructor runs the setters again, so the clone builds its own Font and
            // Brush and disposing one instance's GDI+ objects leaves the other's intact.
            return new MxText(Text, FontStyle, TextSize, LayoutMode, FilterMode, WrapMode, Scroll_X, Scroll_Y, Scale_X, Scale_Y, Rotation, Speed, MainColor);
        }
    }
}
