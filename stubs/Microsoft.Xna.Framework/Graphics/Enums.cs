// Stand-in for the XNA renderer's enums (Microsoft.Xna.Framework.Graphics): profile, device status, formats, sampling and sprite sorting.
namespace Microsoft.Xna.Framework.Graphics
{
    public enum GraphicsProfile
    {
        Reach,
        HiDef
    }

    public enum GraphicsDeviceStatus
    {
        Normal,
        Lost,
        NotReset
    }

    /// <summary>Color: four bytes per pixel; Single: one float per pixel (kept in the red channel).</summary>
    public enum SurfaceFormat
    {
        Color,
        Single
    }

    public enum DepthFormat
    {
        None
    }

    public enum TextureFilter
    {
        Linear,
        Point,
        Anisotropic
    }

    public enum TextureAddressMode
    {
        Wrap,
        Clamp,
        Mirror
    }

    public enum SpriteSortMode
    {
        Deferred,
        Immediate,
        Texture
    }
}
