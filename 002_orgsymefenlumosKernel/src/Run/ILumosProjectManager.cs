/*
 * A project manager reporting a load time and a Dirty flag, with close, save, and a load that
 * takes an ELoadTime.
 */
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Run {
    public interface ILumosProjectManager : ILumosManager, IManager {
        ELoadTime LoadTime { get; }
        bool Dirty { get; }


        void closeProject(LumosIOContext context);
        void loadProject(LumosIOContext context, ELoadTime time);
        void saveProject(LumosIOContext context);
    }
}
