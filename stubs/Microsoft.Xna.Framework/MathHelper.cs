// Stand-in for the XNA renderer's MathHelper (Microsoft.Xna.Framework).
namespace Microsoft.Xna.Framework
{
    public static class MathHelper
    {
        public static float ToRadians(float degrees)
        {
            return (float)(degrees * System.Math.PI / 180.0);
        }
    }
}
