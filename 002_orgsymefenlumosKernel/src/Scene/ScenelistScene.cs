/*
 * Defines a scene that drives another scene list instead of outputting entries. When played, or
 * when a FADE_IN bypass starts, it calls the list method matching Action. Persistence writes the
 * target list's ID and the action under a "Scenelist" child. Loading resolves that ID through
 * SceneListManager and throws if the ID or action is missing or the list is unknown. Clones share
 * the same target list and action, and entries are never saved or loaded.
 */
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.SceneList;
using System;

namespace org.symefen.lumos.Kernel.Scene
{
    [Obsolete("Replaced by GotoGUIObject")]
    public class ScenelistScene : AbstractScene, IScenelistScene
    {
        #region Attributes

        private readonly static ILumosLog log = LumosLogger.getInstance(typeof(ScenelistScene));


        #endregion

        internal ScenelistScene(String id) : base(id, ESceneType.SCENELIST) { }

        #region getter / setter

        /// <summary>
        /// While this is null, play and bypass do nothing to any list.
        /// </summary>
        public ISceneList Scenelist { get; set; }

        public EScenelistAction Action { get; set; }


        /// <summary>
        /// The list action runs after base.play and before OnScenePlayed, so the played event fires
        /// only once the action has been issued.
        /// </summary>
        public override void play()
        {
            base.play();
            doAction();
            this.OnScenePlayed();
        }


        public override void bypass(ESceneBypassedType bypassedType)
        {
            base.bypass(bypassedType);

            // Bypasses of any other type only run the base behaviour and never touch the target
            // list.
            if (bypassedType == ESceneBypassedType.FADE_IN) // Start bypass
            {
                // A STOP action is skipped when the target list already reports IsReleasing. Every
                // other action still runs.
                if (Action == EScenelistAction.STOP && Scenelist != null && Scenelist.IsReleasing)
                    return;
                else
                    doAction();
            }
        }

        private void doAction()
        {
            if (this.Scenelist != null)
            {
                // Action values not listed here fall through and do nothing.
                switch (Action)
                {
                    case EScenelistAction.GO:
                        this.Scenelist.go();
                        break;
                    case EScenelistAction.GO_BACK:
                        this.Scenelist.goBack();
                        break;
                    case EScenelistAction.PAUSE:
                        this.Scenelist.pause();
                        break;
                    case EScenelistAction.PLAY:
                        this.Scenelist.play();
                        break;
                    case EScenelistAction.STOP:
                        this.Scenelist.stop();
                        break;
                    case EScenelistAction.RELEASE:
                        // RELEASE maps to stop(true), while STOP calls stop() with no argument.
                        this.Scenelist.stop(true);
                        break;
                }
            }
        }
        #endregion

        protected override AbstractScene CreateClonedInstance()
        {
            ScenelistScene cloned = new ScenelistScene(Guid.NewGuid().ToString());
            cloned.Scenelist = this.Scenelist;
            cloned.Action = this.Action;

            return cloned;
        }


        #region For ILumosSaveable

        public override void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            base.loadFromManagedTree(item, context);
            // A missing "Scenelist" child leaves both Scenelist and Action untouched.
            if (item.GetChild("Scenelist") != null)
            {
                ManagedTreeItem scenelist_item = item.GetChild("Scenelist");
                if (scenelist_item.hasValue<string>("ID") == false)
                    throw ItemLoadException.UnableToLoadIn("ID", "Scenelist", "ScenelistScene");
                if (scenelist_item.hasValue<EScenelistAction>("Action") == false)
                    throw ItemLoadException.UnableToLoadIn("Action", "Scenelist", "ScenelistScene");
                // Action is assigned before the list lookup. If the lookup then throws, Action has
                // already changed but Scenelist has not.
                this.Action = scenelist_item.getValue<EScenelistAction>("Action");

                ISceneList scenelist = SceneListManager.getInstance().GetSceneListByID(scenelist_item.getValue<string>("ID"), context);
                if (scenelist != null)
                    this.Scenelist = scenelist;
                else
                    throw new ItemLoadException(Translatable._("A Cuelist with the ID {0} doesn't exist", scenelist_item.getValue<string>("ID")));


            }
        }

        public override void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            base.saveToManagedTree(item, context);
            if (this.Scenelist != null)
            {
                ManagedTreeItem scenelist_item = new ManagedTreeItem("Scenelist");
                scenelist_item.setValue<string>("ID", this.Scenelist.ID);
                scenelist_item.setValue<EScenelistAction>("Action", this.Action);
                item.AddChild(scenelist_item);
            }
        }
        #endregion

        protected override bool SaveAndLoadEntries
        {
            get { return false; }
        }

    }
}
