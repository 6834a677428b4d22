namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// How a scene list group finds matching scenes in its lists; NO turns that off.
    /// </summary>
    public enum ESceneListIntelligent
    {
        NO = 0,
        Numbers,
        Text,
        Property
    }
}
