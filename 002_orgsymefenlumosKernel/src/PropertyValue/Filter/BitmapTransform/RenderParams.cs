/*
 * Carries one render request from TransformBitmap to the renderer: geometry, source image, target
 * size, sampling options and the slot for the result.
 */
using System.Drawing;
using Microsoft.Xna.Framework.Graphics;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter.BitmapTransform
{
    public class RenderParams
    {
        public Vector2 RotationPoint { get; set; }
        public float Rotation { get; set; }
        public Vector2 Scaling { get; set; }
        public Bitmap SourceImage { get; set; }
        public Bitmap TargetImage { get; set; }
        public Matrix SourceMatrix { get; set; }
        /// <summary>
        /// TransformBitmap reads this after the worker pulses; it is the only result it uses.
        /// </summary>
        public Matrix TargetMatrix { get; set; }
        public RenderTargetType TargetType { get; set; }
        public int TargetWidth { get; set; }
        public int TargetHeight { get; set; }
        public TextureFilter Filter { get; set; }
        public TextureAddressMode WrapMode { get; set; }  
    }
}
