using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Scene.Preset;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// Creator and manager for presets.
    /// </summary>
    public interface IPresetManager : ILumosProjectManager
    {
        /// <summary>
        /// All presets.
        /// </summary>
        IEnumerable<IPreset> Presets { get; }

        /// <summary>
        /// Get the preset with specified id.
        /// </summary>
        IPreset GetPresetByID(string presetID);

        /// <summary>
        /// Get the preset with specified id and context.
        /// </summary>
        IPreset GetPresetByID(string presetID, LumosIOContext context);

        /// <summary>
        /// Add a new preset from an entry containter.
        /// </summary>
        /// <param name="container">A container of entries</param>
        /// <param name="isCopy">Whether this is a copy operation.</param>
        /// <returns>A new preset.</returns>
        IPreset AddPresetFromEntryContainer(IEntryContainer container, bool isCopy = false);

        /// <summary>
        /// Remove a preset from this manager.
        /// </summary>
        bool RemovePreset(IPreset preset);
    }
}
