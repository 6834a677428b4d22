// Stand-in for the XNA renderer's render states (Microsoft.Xna.Framework.Graphics): sampler, blend, depth-stencil and rasterizer state.
namespace Microsoft.Xna.Framework.Graphics
{
    public class SamplerState : System.IDisposable
    {
        public static readonly SamplerState PointClamp = new SamplerState
        {
            Filter = TextureFilter.Point,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp
        };

        public SamplerState()
        {
            Filter = TextureFilter.Linear;
            AddressU = TextureAddressMode.Wrap;
            AddressV = TextureAddressMode.Wrap;
        }

        public TextureFilter Filter { get; set; }
        public TextureAddressMode AddressU { get; set; }
        public TextureAddressMode AddressV { get; set; }

        /// <summary>The stand-in holds no device resource.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Only Opaque exists here: the source replaces the target pixel.</summary>
    public class BlendState
    {
        public static readonly BlendState Opaque = new BlendState();

        private BlendState()
        {
        }
    }

    public class DepthStencilState
    {
    }

    public class RasterizerState
    {
    }
}
