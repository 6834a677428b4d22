// Stand-in for the maker's shared library (LumosLIB): image conversions.
using System.Drawing;
using System.Drawing.Imaging;

namespace LumosLIB.GUI.Windows.PropertyGrid
{
    public static class ImageTools
    {
        /// <summary>
        /// A grey scale copy (luminance 0.3 R + 0.59 G + 0.11 B), alpha kept.
        /// </summary>
        public static Bitmap ConvertToGreyScale(Image image)
        {
            var result = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            var matrix = new ColorMatrix(new[]
            {
                new[] { 0.3f, 0.3f, 0.3f, 0, 0 },
                new[] { 0.59f, 0.59f, 0.59f, 0, 0 },
                new[] { 0.11f, 0.11f, 0.11f, 0, 0 },
                new float[] { 0, 0, 0, 1, 0 },
                new float[] { 0, 0, 0, 0, 1 }
            });
            using (var g = Graphics.FromImage(result))
            using (var attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(matrix);
                g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
            }
            return result;
        }
    }
}
