/*
 * Declares callbacks for a loaded project and a closing project.
 */
namespace org.symefen.lumos.Kernel.Resource {
    public interface IResourceUser {
        void projectLoaded();
        void projectClosing();
    }
}
