/*
 * Declares an ordered container of scene entries with add, insert, move and delete, either single
 * or in batches, and two indexers, one by entry ID and one by index. It carries fanned fade,
 * fade-down, delay and delay-down values and derived scene times, and raises
 * EntryContainerChanged; informEntryChanged reports changes made inside an entry.
 */
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Fade.Curve;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.SceneList.ValuesStack;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Messaging;

namespace org.symefen.lumos.Kernel.Scene {
    public interface IEntryContainer : IGUIEntryContainer, ILookupable, IDisposable {
        /// <summary>
        /// Informs the container, that an entry has changed, e.g. due to property a property update (like a color fade)
        /// </summary>
        /// <param name="entry"></param>
        void informEntryChanged(ISceneEntry entry);

        event LumosMessageEvent EntryContainerChanged;

        ReadOnlyCollection<ISceneEntry> SceneEntrys { get; }

        bool addSceneEntry(ISceneEntry entry);
        bool addSceneEntrys(IEnumerable<ISceneEntry> entries);
        bool insertSceneEntry(ISceneEntry entry, int index);
        bool insertSceneEntrys(IEnumerable<ISceneEntry> entries, int index);
        bool moveSceneEntry(ISceneEntry entry, int targetIndex);
        bool deleteSceneEntry(ISceneEntry entry);
        bool deleteSceneEntrys(IEnumerable<ISceneEntry> entries);
        void clearSceneEntrys();
        void SuspendEntryChangedEvent();
        void ResumeEntryChangedEvent();

        /// <summary>
        /// There are two indexers: a string key looks up an entry ID and an int key looks up an
        /// entry index, so an int argument never reaches the string overload.
        /// </summary>
        ISceneEntry this[string entryID] { get; }
        ISceneEntry this[int entryIndex] { get; }

        IFannedValue Fade                                   { get; set; }
        IFannedValue FadeDown                               { get; set; }

        IFannedValue Delay                                  { get; set; }
        IFannedValue DelayDown                              { get; set; }

        /// <summary>
        /// Tell whether FadeDown and DelayDown have been set, which is separate from reading the
        /// values themselves.
        /// </summary>
        bool IsDelayDownSet                                 { get; }
        bool IsFadeDownSet                                  { get; }

        /// <summary>
        /// Derived scene times as longs; they are read-only here, with no setter.
        /// </summary>
        long SceneDuration                                  { get; }
        long SceneFadeTime                                  { get; }
        long SceneFadeStart                                 { get; }
        long SceneDelayTime                                 { get; }
        long SceneStartTime                                 { get; }
    }
}
