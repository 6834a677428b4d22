/*
 * Declares a bitmap/matrix render target kind and a float 2D vector.
 */
namespace org.symefen.lumos.Kernel.PropertyValue.Filter.BitmapTransform
{
    public enum RenderTargetType
    {
        Bitmap,
        Matrix
    }

    public struct Vector2
    {
        public float X, Y;
    }
}
