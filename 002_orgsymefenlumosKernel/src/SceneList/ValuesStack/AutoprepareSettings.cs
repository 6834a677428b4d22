/*
 * Serves two autoprepare timing values in milliseconds, the maximum time difference and the
 * default trigger time, read from the global settings manager. It also yields their registration
 * metadata, with defaults of 1000 and 3000. Each getter loads its value once and caches it. The
 * static constructor subscribes to setting changes so that a change to either key clears only that
 * key's cache, and the next read reloads it.
 */
using System;
using System.Collections.Generic;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Settings;

namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    public static class AutoprepareSettings
    {
        public static IEnumerable<Pair<SettingsMetadata, object>> Settings
        {
            get
            {
                // The defaults yielded here match the fallbacks the getters use when a read fails,
                // so a failed read and an unset setting give the same timing.
                yield return Pair.Create(
                                         new SettingsMetadata(ESettingsRegisterType.AppSettings,
                                                              "Cuelist",
                                                              DummyT._("Autoprepare").ToEnumerable(),
                                                              DummyT._("Max Time Difference"), AP_MAX_TIME_DIFFERENCE),
                                         (object)1000);
                yield return Pair.Create(
                                         new SettingsMetadata(ESettingsRegisterType.AppSettings,
                                                              "Cuelist",
                                                              DummyT._("Autoprepare").ToEnumerable(),
                                                              DummyT._("Default Trigger Time"), AP_DEFAULT_TRIGGER_TIME),
                                         (object)3000);
            }
        }

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AutoprepareSettings));

        private const string AP_MAX_TIME_DIFFERENCE = "AUTOPREPARE.MAX_TIME_DIFFERENCE";
        private const string AP_DEFAULT_TRIGGER_TIME = "AUTOPREPARE.DEFAULT_TRIGGER_TIME";

        /// <summary>
        /// A null cache means the value is either not loaded yet or was invalidated by a change
        /// event.
        /// </summary>
        private static int? _timeDiffCache;
        private static int? _defTimeCache;

        static AutoprepareSettings()
        {
            // This runs on first use of the class, so change events raised before then are not
            // observed; later reads fetch the current value anyway.
            SettingsManager.getInstance().SettingChanged += AutoprepareSettings_SettingChanged;
        }

        private static void AutoprepareSettings_SettingChanged(object sender, SettingChangedEventArgs args)
        {
            // Paths are compared against the same keys used for reading; changes to any other
            // setting leave both caches intact.
            if (args.SettingsPath == AP_MAX_TIME_DIFFERENCE)
                _timeDiffCache = null;
            else if (args.SettingsPath == AP_DEFAULT_TRIGGER_TIME)
                _defTimeCache = null;
        }

        public static int MaxTimeDifference
        {
            get
            {
                if (_timeDiffCache.HasValue) return _timeDiffCache.Value;

                int timediff;
                try
                {
                    timediff = SettingsManager.getInstance().getSetting<int>(ESettingsType.Global, AP_MAX_TIME_DIFFERENCE, true);
                }
                catch (Exception e)
                {
                    log.Error("Error retrieving MaxTimeDifference: {0}", e, e.Message);
                    // The fallback is cached too, so a failing read is not retried until a change
                    // event for this key clears the cache.
                    timediff = 1000; // 1 second
                }
                _timeDiffCache = timediff;
                return timediff;
            }
        }

        public static int DefaultTriggerTime
        {
            get
            {
                if (_defTimeCache.HasValue) return _defTimeCache.Value;

                int deftime;
                try
                {
                    deftime = SettingsManager.getInstance().getSetting<int>(ESettingsType.Global, AP_DEFAULT_TRIGGER_TIME, true);
                }
                catch (Exception e)
                {
                    log.Error("Error retrieving DefaultTriggerTime: {0}", e, e.Message);
                    // As with MaxTimeDifference, this fallback stays cached until a change to this
                    // key arrives.
                    deftime = 3000; // 3 seconds
                }
                _defTimeCache = deftime;
                return deftime;
            }
        }
    }
}
