/*
 * Declares project load, close and save with an IO context; close returns nothing.
 */
namespace org.symefen.lumos.Kernel.Resource {
    public interface IProjectResourceManager {
        bool loadProject(string filename, LumosIOContext context);
        void closeProject(LumosIOContext context);
        bool saveProject(string filename, LumosIOContext context);
    }
}
