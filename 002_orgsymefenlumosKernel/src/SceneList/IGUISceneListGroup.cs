namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// A scene list group as the GUI sees it.
    /// </summary>
    public interface IGUISceneListGroup
    {
        string ID { get; }

        string Name { get; set; }

        uint Number { get; set; }
    }
}
