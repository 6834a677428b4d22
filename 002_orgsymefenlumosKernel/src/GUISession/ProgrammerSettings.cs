/*
 * Defines one global setting that picks the mixer priority used for the programmer, stored as an
 * enum member name. Settings yields the setting's metadata, naming NORMAL and PROGRAMMER, paired
 * with NORMAL's name as its value. Priority reads and writes that same string through
 * SettingsManager under PRIORITY_SETTING.
 */
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Settings;
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.GUISession
{
    public static class ProgrammerSettings
    {
        public static readonly string PRIORITY_SETTING = "Programmer.Priority";

        public static IEnumerable<Pair<SettingsMetadata, object>> Settings
        {
            get
            {
                yield return Pair.Create(
                    new SettingsMetadata(ESettingsRegisterType.GLOBAL, "Settings:General", DummyT._("Programmer Priority"), PRIORITY_SETTING, string.Empty,
                        System.Enum.GetName(typeof(SYMEFENMixer.EMixerPriorityDefaults), SYMEFENMixer.EMixerPriorityDefaults.NORMAL),
                        System.Enum.GetName(typeof(SYMEFENMixer.EMixerPriorityDefaults), SYMEFENMixer.EMixerPriorityDefaults.PROGRAMMER)),
                    (object)System.Enum.GetName(typeof(SYMEFENMixer.EMixerPriorityDefaults), SYMEFENMixer.EMixerPriorityDefaults.NORMAL)
                );
            }
        }

        public static SYMEFENMixer.EMixerPriorityDefaults Priority
        {
            get
            {
                try
                {
                    var value = SettingsManager.getInstance().getSetting<string>(ESettingsType.Global, PRIORITY_SETTING, true);
                    // Parsing ignores case, so "programmer" matches PROGRAMMER; a missing or
                    // unknown name throws and lands in the catch.
                    return (SYMEFENMixer.EMixerPriorityDefaults)Enum.Parse(typeof(SYMEFENMixer.EMixerPriorityDefaults), value, true);
                }
                catch
                {
                    // Any failure while reading or parsing yields NORMAL instead of propagating.
                    return SYMEFENMixer.EMixerPriorityDefaults.NORMAL;
                }
            }
            set
            {
                // Only the enum's zero value or PROGRAMMER is written; any other value is ignored,
                // so the stored setting stays unchanged.
                if (value == 0 || value == SYMEFENMixer.EMixerPriorityDefaults.PROGRAMMER)
                {
                    SettingsManager.getInstance().setSetting(ESettingsType.Global, PRIORITY_SETTING, System.Enum.GetName(typeof(SYMEFENMixer.EMixerPriorityDefaults), value));
                }
            }
        }
    }
}
