// Stand-in for the XNA renderer's IGraphicsDeviceService (Microsoft.Xna.Framework.Graphics): hands out the graphics device.
namespace Microsoft.Xna.Framework.Graphics
{
    public interface IGraphicsDeviceService
    {
        GraphicsDevice GraphicsDevice { get; }
    }
}
