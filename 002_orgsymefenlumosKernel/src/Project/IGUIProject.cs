using LumosLIB.Kernel.Project;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// The part of a project the GUI and the project manager read.
    /// </summary>
    public interface IGUIProject
    {
        string ID { get; }

        ProjectMetadata ProjectData { get; set; }

        int ProjectFileVersion { get; }
    }
}
