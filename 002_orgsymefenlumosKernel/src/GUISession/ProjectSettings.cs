/*
 * Declares the setting keys for fogger priority, for asking all sessions when the project closes,
 * and for project autosave. Settings yields each key with its registration metadata and default
 * value. FoggerPriority reads the global fogger setting back and parses it into the mixer priority
 * enum. If reading or parsing fails, it falls back to FOGGER.
 */
using System.Collections.Generic;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Settings;
using System;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.GUISession
{
    public static class ProjectSettings
    {

        /// <summary>
        /// These key strings are the names used both to register the settings below and to read
        /// them back, as FoggerPriority does.
        /// </summary>
        public static readonly string FOGGER_PRIORITY_SETTING = "Fogger.Priority";

        public static readonly string PROJECT_ASK_ON_CLOSE = "PROJECT.ASK_ALL_ON_CLOSE";

	    public static readonly string PROJECT_AUTO_SAVE_ENABLED = "PROJECT.AUTO_SAVE_ENABLED";

        public static readonly string PROJECT_AUTO_SAVE_INTERVAL = "PROJECT.AUTO_SAVE_INTERVAL";

        public static readonly string PROJECT_AUTO_SAVE_SUSPEND_ON_ACTIVITY = "PROJECT.AUTO_SAVE_SUSPEND_ON_ACTIVITY";

        public static readonly string PROJECT_AUTO_SAVE_KEEP_FILES = "PROJECT.AUTO_SAVE_KEEP_FILES";

        public static readonly string PROJECT_AUTO_SAVE_MAX_MB = "PROJECT.AUTO_SAVE_MAX_MB";

        /// <summary>
        /// The iterator runs again on each enumeration, so every pass builds new metadata objects
        /// rather than reusing earlier ones.
        /// </summary>
        public static IEnumerable<Pair<SettingsMetadata, object>> Settings
        {
            get
            {

                // An INT-typed entry whose offered values are the enum member names NORMAL, FOGGER
                // and PROGRAMMER; its default is the string "FOGGER", not a number.
                yield return Pair.Create(new SettingsMetadata(ESettingsRegisterType.INT, "Settings:General", DummyT._("Fogger Priority"), FOGGER_PRIORITY_SETTING, "", Enum.GetName(typeof(SYMEFENMixer.EMixerPriorityDefaults), SYMEFENMixer.EMixerPriorityDefaults.NORMAL), Enum.GetName(typeof(SYMEFENMixer.EMixerPriorityDefaults), SYMEFENMixer.EMixerPriorityDefaults.FOGGER), Enum.GetName(typeof(SYMEFENMixer.EMixerPriorityDefaults), SYMEFENMixer.EMixerPriorityDefaults.PROGRAMMER)), (object)Enum.GetName(typeof(SYMEFENMixer.EMixerPriorityDefaults), SYMEFENMixer.EMixerPriorityDefaults.FOGGER));

                yield return Pair.Create(new SettingsMetadata(ESettingsRegisterType.BOOL, "Settings:General", DummyT._("Ask All Sessions on Project Close"), PROJECT_ASK_ON_CLOSE, DummyT._("If set to yes, all sessions will be asked when one trys to close the project"), null), (object)SettingsConst.PROJECT_ASK_ALL_ON_CLOSE_DEFAULT);

                // All autosave entries share this single group label, wrapped as an enumerable,
                // and use the constructor overload that takes the group before the display name.
                var strAutoSave = DummyT._("Project Autosave").ToEnumerable();                
		        yield return Pair.Create(new SettingsMetadata(ESettingsRegisterType.BOOL, "Settings:General", strAutoSave, DummyT._("Enabled"), PROJECT_AUTO_SAVE_ENABLED, "", null), (object)false);
		        // The interval is bounded to 5 through 300 and defaults to 15.
		        yield return Pair.Create(new SettingsMetadata(ESettingsRegisterType.INT, "Settings:General", strAutoSave, DummyT._("Interval"), PROJECT_AUTO_SAVE_INTERVAL, "", null) { Min = 5.0, Max = 300.0 }, (object)15);
                yield return Pair.Create(new SettingsMetadata(ESettingsRegisterType.BOOL, "Settings:General", strAutoSave, DummyT._("Suspend on activity"), PROJECT_AUTO_SAVE_SUSPEND_ON_ACTIVITY, "", null), (object)false);
		        // Keep Files and Maximum MB both allow 0 up to int.MaxValue and default to 5 and
		        // 500.
		        yield return Pair.Create(new SettingsMetadata(ESettingsRegisterType.INT, "Settings:General", strAutoSave, DummyT._("Keep Files"), PROJECT_AUTO_SAVE_KEEP_FILES, "", null) { Min = 0.0, Max = (double)int.MaxValue }, (object)5);
                yield return Pair.Create(new SettingsMetadata(ESettingsRegisterType.INT, "Settings:General", strAutoSave, DummyT._("Maximum MB"), PROJECT_AUTO_SAVE_MAX_MB, "", null) { Min = 0.0, Max = (double)int.MaxValue }, (object)500);
            }
        }

        public static SYMEFENMixer.EMixerPriorityDefaults FoggerPriority
        {
            get
            {
                SYMEFENMixer.EMixerPriorityDefaults foggerPriority;
                try
                {
                    string setting = SettingsManager.getInstance().getSetting<string>(ESettingsType.GLOBAL, FOGGER_PRIORITY_SETTING, true);

                    // The parse ignores case, so a stored "fogger" or "Fogger" still yields
                    // EMixerPriorityDefaults.FOGGER.
                    foggerPriority = (SYMEFENMixer.EMixerPriorityDefaults)Enum.Parse(typeof(SYMEFENMixer.EMixerPriorityDefaults), setting, true);
                }
                catch
                {
                    // Any exception, whether from a null setting, an unknown name or the settings
                    // lookup itself, gives FOGGER, which matches the registered default.
                    foggerPriority = SYMEFENMixer.EMixerPriorityDefaults.FOGGER;
                }
                return foggerPriority;
            }
        }
    }
}
