/*
 * Creates scene entries and preset entries. The parameterless overloads give each new entry a
 * fresh GUID string as its ID and pass it to the ID-taking overloads, which construct the entry
 * with that ID.
 */
using System;

namespace org.symefen.lumos.Kernel.Scene.Entry.Factory
{
    /// <summary>
    /// Use for create SceneEntrys or PresetEntrys.
    /// </summary>
    public static class SceneEntryFactory
    {
        public static ISceneEntry CreateSceneEntry()
        {
            return CreateSceneEntry(Guid.NewGuid().ToString());
        }

        public static ISceneEntry CreateSceneEntry(String id)
        {
            return new SceneEntry(id);
        }

        public static IPresetEntry CreatePresetEntry()
        {
            return CreatePresetEntry(Guid.NewGuid().ToString());
        }
        public static IPresetEntry CreatePresetEntry(String id)
        {
            return new PresetEntry(id);
        }
    }
}
