/*
 * Offers a stored preset as a target that a session's programmer content can be written into. The
 * constructor subscribes to the preset manager's change event and sets Valid from whether the
 * preset exists at that moment. A removal message for the same preset ID clears Valid, after which
 * Update does nothing. Dispose detaches the handler again.
 */
using LumosLIB.GUI;
using LumosLIB.GUI.Windows;
using LumosLIB.GUI.Windows.Programmer;
using org.symefen.lumos.Kernel;
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.SceneList;
using System;

namespace org.symefen.lumos.Kernel.GUISession
{
    public class PresetContentSource : AbstractContentSource
    {
        public readonly string PresetID;

        public PresetContentSource(string presetId)
        {
            PresetID = presetId;

            PresetManager presetManager = (PresetManager)PresetManager.getInstance();
            presetManager.OnPresetChanged += PresetManager_OnPresetChanged;

            Valid = GetSourcePreset() != null;
        }

        public override void Update(string sessionName, ProgrammerFilterPredicate predicate)
        {
            if (!Valid)
            {
                return;
            }

            // The replacement is carried out by the kernel command looked up by name, which gets
            // the session, the preset ID and the filter predicate.
            ICommand command = CommandManager.getInstance().getCommandInstance("Kernel", "replacePresetWithProgrammer");
            command.execute(sessionName, PresetID, predicate);
        }

        private IPreset GetSourcePreset()
        {
            return PresetManager.getInstance().GetPresetByID(PresetID);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Any error while detaching is caught here, so it does not escape Dispose.
            try
            {
                PresetManager presetManager = (PresetManager)PresetManager.getInstance();
                presetManager.OnPresetChanged -= PresetManager_OnPresetChanged;
            }
            catch
            {
            }
        }

        private void PresetManager_OnPresetChanged(IMessage message)
        {
            // The cast expects every message raised on this event to be a PresetChangedMessage;
            // any other type would throw.
            PresetChangedMessage msg = (PresetChangedMessage)message;

            if (!msg.PresetID.Equals(PresetID))
            {
                return;
            }
            // Only removal invalidates the source; other change types leave Valid as it is, and
            // nothing here sets it back to true.
            if (msg.Type == PresetChangedMessage.EChangeType.REMOVED)
            {
                Valid = false;
            }
        }
    }
}
