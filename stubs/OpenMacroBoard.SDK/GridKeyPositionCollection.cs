// Stand-in for the key-panel SDK's key layout (OpenMacroBoard.SDK): a grid of CountX by CountY keys.
namespace OpenMacroBoard.SDK
{
    public sealed class GridKeyPositionCollection
    {
        public GridKeyPositionCollection(int countX, int countY)
        {
            CountX = countX;
            CountY = countY;
        }

        public int CountX { get; }
        public int CountY { get; }
        public int Count => CountX * CountY;
    }
}
