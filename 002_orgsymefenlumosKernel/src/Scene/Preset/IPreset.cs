/*
 * A preset is an entry container that can be saved and highlighted; containsPreset, lookupPreset
 * and copy match the entry and scene members of the same shape.
 */
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Properties;
using org.symefen.lumos.Kernel.Resource;
using ICSharpCode.SharpZipLib.Zip;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Misc;

namespace org.symefen.lumos.Kernel.Scene.Preset {
    public interface IPreset : IEntryContainer, IGUIPreset, IHighlightable, ILumosSaveable {
        bool containsPreset(IPreset preset);
        object lookupPreset(string[] parts, int pointer);
        IPreset copy();
    }
}
