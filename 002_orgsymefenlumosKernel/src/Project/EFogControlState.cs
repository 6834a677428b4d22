namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// Global fog level. LIGHT1..MIDDLE2 are pulsed by the device manager; Level1..Level4 are
    /// steady levels from full down to a quarter; FOG_ON is full fog.
    /// </summary>
    public enum EFogControlState
    {
        OFF = 0,
        LIGHT1,
        LIGHT2,
        MIDDLE1,
        MIDDLE2,
        Level1,
        Level2,
        Level3,
        Level4,

        FOG_ON = Level1
    }
}
