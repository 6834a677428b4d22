/*
 * Builds a scene whose entries come from a linked preset rather than from its own list.
 * SceneEntrys reads through to the preset, and SaveAndLoadEntries answers false. Beyond the base
 * data, only the preset's ID is persisted, under a "Preset" child. Loading resolves that ID
 * through PresetManager and throws if it is absent or unknown. A clone gets a fresh GUID and
 * points at the same preset object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Preset;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Scene
{
    public class PresetScene : AbstractScene, IPresetScene
    {
        #region attributes

        private readonly static ILumosLog log = LumosLogger.getInstance(typeof(PresetScene));

        private IPreset preset;

        #endregion

        internal PresetScene(string id) : base(id, ESceneType.PRESET) { }

        #region getter / setter

        public IPreset Preset
        {
            get { return this.preset; }
            set
            {
                // The scene is marked dirty on every assignment, even when the same preset is set
                // again.
                preset = value;
                this.Dirty = true;
            }
        }

        public override ReadOnlyCollection<ISceneEntry> SceneEntrys
        {
            get
            {
                // With no preset linked, callers get an empty read-only list rather than null.
                if (this.Preset == null)
                    return new List<ISceneEntry>().AsReadOnly();

                return this.Preset.SceneEntrys;
            }
        }

        #endregion

        protected override AbstractScene CreateClonedInstance()
        {
            PresetScene cloned = new PresetScene(Guid.NewGuid().ToString());
            // The copy shares the preset reference, and going through the setter marks the clone
            // dirty.
            cloned.Preset = this.Preset;
            return cloned;
        }

        

        #region ILumosSaveable implementation

        public override void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            base.loadFromManagedTree(item, context);
            // A missing "Preset" child is allowed and leaves the preset unchanged. A child without
            // an "ID" value is an error.
            if (item.GetChild("Preset") != null)
            {
                ManagedTreeItem preset_item = item.GetChild("Preset");
                if (preset_item.hasValue<string>("ID") == false)
                    throw ItemLoadException.UnableToLoadIn("ID", "Preset", "PresetScene");
                IPreset preset = PresetManager.getInstance().GetPresetByID(preset_item.getValue<string>("ID"), context);
                if (preset != null)
                    this.Preset = preset;
                else
                    throw new ItemLoadException(Translatable._("A Preset with the ID {0} doesn't exist", preset_item.getValue<string>("ID")));
            }

            // This runs after the Preset setter has set Dirty, so a freshly loaded scene can be
            // reported unchanged when the context asks for it.
            if (context.ResetDirty)
                Dirty = false;
        }

        public override void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            base.saveToManagedTree(item, context);
            if (this.Preset != null)
            {
                ManagedTreeItem preset_item = new ManagedTreeItem("Preset");
                preset_item.setValue<string>("ID", this.Preset.ID);
                item.AddChild(preset_item);
            }
        }

        #endregion

        /// <summary>
        /// The entries live in the preset, so this scene does not handle them itself.
        /// </summary>
        protected override bool SaveAndLoadEntries
        {
            get { return false; }
        }

        public override String ToString()
        {
            return "PresetScene: " + Name;
        }
    }
}
