/*
 * Input sink that turns an incoming value into a profile's background image. The base class
 * receives an ID and a name built from the profile, plus a delegate that passes each value to
 * setBitmapDelegate. Colors become 1 by 1 bitmaps, which the profile treats as a solid fill.
 * Bitmaps are used as they are, byte arrays are decoded as images, and SerializableBitmap values
 * are first unwrapped into one of these forms.
 */
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Input;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.src.Kernel.Input.v2.GeneralInput;
using System;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    class ProfilBackgroundBitmapInputSink : BitmapInputSink
    {
        public readonly IMacroBoardProfile Profile;

        public ProfilBackgroundBitmapInputSink(ParameterCategory category, IMacroBoardProfile profile) : base(getID(profile), getName(), category,
       value => setBitmapDelegate(value, profile))
        {
            if (profile == null)
                throw new NullReferenceException($"The Parameter {nameof(Profile)} can't be null");
            this.Profile = profile;
        }

        private static string getName()
        {
            return $"Background(Bitmap)";
        }

        private static string getID(IMacroBoardProfile profile)
        {
            // For a profile with ID P this gives background-sink-profile[P].
            return $"background-sink-profile[{profile.ID}]";
        }

        private static bool setBitmapDelegate(object value, IMacroBoardProfile profile)
        {
            try
            {
                value = MultiTypeValue.Unbox(value);
                // Unwrap order: the live Bitmap first, then the serialized bytes if not empty, and
                // Black when both are missing.
                if (value is SerializableBitmap)
                {
                    var tmp = value as SerializableBitmap;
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
                    // A single pixel is enough, because the profile's composition stretches a 1 by
                    // 1 image into a solid fill.
                    var colorBitmap = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var fastBitmap = new FastBitmap(colorBitmap, true))
                    {
                        fastBitmap.SetPixel(0, 0, color);
                    }
                    profile.SetBackgroundImage(colorBitmap);
                }
                else if (value is System.Drawing.Bitmap)
                    profile.SetBackgroundImage(value as System.Drawing.Bitmap);
                else if (value is byte[])
                    profile.SetBackgroundImage(System.Drawing.Image.FromStream((value as byte[]).ToMS()) as System.Drawing.Bitmap);
                // true is returned for any value that reaches this point. That includes null or an
                // unhandled type, which leave the background unchanged.
                return true;
            }
            catch (Exception) { }
            return false;
        }
    }
}
