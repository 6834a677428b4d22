/*
 * Contract for a default configuration that is lookupable, saveable and a project item, takes
 * GenericParameter parameters, and resolves path parts starting at a pointer index.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.DefaultConfiguration {
    public interface IDefaultConfiguration : IGUIDefaultConfiguration, ILookupable, IParameterable<GenericParameter>, ILumosSaveable, IProjectItem {
        IDefaultParameterable Parameterable { get; }

        object lookupDefaultConfiguration(string[] parts, int pointer);
    }
}
