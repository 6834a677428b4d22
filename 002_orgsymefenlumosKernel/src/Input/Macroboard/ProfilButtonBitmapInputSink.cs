/*
 * Input sink that sets the image of one button on a profile. The base class receives an ID and
 * name built from the 1-based row and column, plus a delegate that passes each value to
 * setBitmapDelegate. A null value clears the button. Other values are handled as in the background
 * sink: Colors become 1 by 1 bitmaps, Bitmaps are used directly, byte arrays are decoded, and
 * SerializableBitmap values are unwrapped first.
 */
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Input;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.src.Kernel.Input.v2.GeneralInput;
using System;
using I18n = LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    class ProfilButtonBitmapInputSink : BitmapInputSink
    {
        public readonly IMacroBoardProfile Profile;
        public readonly uint X;
        public readonly uint Y;

        public ProfilButtonBitmapInputSink(ParameterCategory category, IMacroBoardProfile profile, uint x, uint y) : base(getID(profile, x, y), getName(x, y), category,
           value => setBitmapDelegate(value, profile, x, y))
        {
            if (profile == null)
                throw new NullReferenceException($"The Parameter {nameof(Profile)} can't be null");
            this.Profile = profile;
            this.X = x;
            this.Y = y;
        }

        private static string getName(uint x, uint y)
        {
            // The name lists the row first and both numbers count from 1: x = 2, y = 0 shows as
            // Button(Bitmap) 1.3.
            return $"{I18n.DummyT.@_("Button")}(Bitmap) {y + 1}.{x + 1}";
        }

        private static string getID(IMacroBoardProfile profile, uint x, uint y)
        {
            // x = 2, y = 0 on profile P gives 1.3-sink-profile[P]. The word sink keeps it apart
            // from the matching input source ID.
            return $"{y + 1}.{x + 1}-sink-profile[{profile.ID}]";
        }

        private static bool setBitmapDelegate(object value, IMacroBoardProfile profile, uint x, uint y)
        {
            try
            {
                value = MultiTypeValue.Unbox(value);
                // After clearing, none of the type checks below match null, so the call goes on to
                // return true.
                if (value == null)
                    profile.ClearButton(x, y);

                if (value is SerializableBitmap)
                {
                    var tmp = value as SerializableBitmap;
                    // Unwrap order: the live Bitmap first, then the serialized bytes if not empty,
                    // and Black when both are missing.
                    if (tmp.Bitmap != null)
                        value = tmp.Bitmap;
                    else if (tmp.SerializedBitmap.NotEmpty())
                        value = tmp.SerializedBitmap;
                    else
                        value = System.Drawing.Color.Black;
                }

                if (value is System.Drawing.Color)
                {
                    var color = (System.Drawing.Color)value;
                    // The profile's merge step fills the whole button with the color of a 1 by 1
                    // bitmap.
                    var colorBitmap = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var fastBitmap = new FastBitmap(colorBitmap, true))
                    {
                        fastBitmap.SetPixel(0, 0, color);
                    }
                    profile.SetButtonImage(x, y, colorBitmap);
                }
                else if (value is System.Drawing.Bitmap)
                    profile.SetButtonImage(x, y, value as System.Drawing.Bitmap);
                else if (value is byte[])
                    profile.SetButtonImage(x, y, System.Drawing.Image.FromStream((value as byte[]).ToMS()) as System.Drawing.Bitmap);
                // true is also returned for an unhandled type, which changes nothing.
                return true;
            }
            catch (Exception) { }
            // An exception during unboxing, decoding or setting the image makes the delegate
            // return false.
            return false;
        }
    }
}
