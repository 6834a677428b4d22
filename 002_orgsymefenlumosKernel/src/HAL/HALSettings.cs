/*
 * Exposes the HAL's configuration values as static properties that read from the settings manager
 * and fall back to a fixed default, logging the error, whenever a read or parse throws. The
 * Settings enumeration supplies the metadata and default value for each registered key. Ten
 * properties keep their value in a nullable static field after the first read. The static
 * constructor subscribes to setting-change and project-load events that reset those fields to
 * null, so the next access reads the store again. The remaining properties read the store on every
 * access, and initialize rewrites legacy true/false strobe values into enum names.
 */
#region Using Directives

using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Settings;

using LumosLIB.Attributes;
using System;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

#endregion

namespace org.symefen.lumos.Kernel.HAL
{
	/* For me to remember how this works:
	 * You register a "static change event" in HALSettings and for each setting that reads the value from the Setting Manager, 
	 * to avoid having to read the value from the Settings Manager over and over again. That caches the value. If someone saves
	 * a new value, the event will be triggered, which will now read the setting again from settings and cache the new value.
	 * As those settings need a read each time, the first read is needed as well (can throw an exception in some cases)
	 * So the flow is:
	 * register event on settings change -> ret value from Settings 
	 * -> idle until value is called for (=> no exception thrown from settings) -> load value and set to cache
	 * -> idle until setting changes in settings -> trigger event -> clear cache
	 * -> idle until value is called for -> load value and set to cache...
	 */
	public static class HALSettings
	{
		/// <summary>
		/// Shared by every getter's catch block to record why a fallback default was returned.
		/// </summary>
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(HALSettings));

		/// <summary>
		/// Settings paths, used both as registration keys in Settings and as the values the change
		/// handler compares against args.SettingsPath.
		/// </summary>
		private static readonly string HAL_MATCHING_COLOR_MODE = "HAL.MATCHING_COLOR_MODEL";
		private static readonly string HAL_IGNORE_OUT_OF_BOUNDS = "HAL.IGNORE_OUT_OF_BOUND_VALUES";
		private static readonly string HAL_CORRELATE_UNSAFE = "HAL.CORRELATE_UNSAFE";
		private static readonly string HAL_CORRELATE_CPU_USAGE = "HAL.CORRELATE_CPU_USAGE";
		private static readonly string HAL_CORRELATE_SCALE_DELTA = "HAL.CORRELATE_SCALE_DELTA";
		private static readonly string HAL_CORRELATE_ROTATION_DELTA = "HAL.CORRELATE_ROTATION_DELTA";
		private static readonly string HAL_EMULATE_STROBO_ON_TIME = "HAL.EMULATE_STROBE_ON_TIME";
		private static readonly string HAL_TYPE_UNION = "HAL.TYPE_UNION";
		private static readonly string HAL_FIXED_STROBE_TYPE = "HAL.FIXED_STROBE_TYPE";
		private static readonly string HAL_FIXED_RAW_TYPE = "HAL.FIXED_RAW_TYPE";
		private static readonly string HAL_FIXED_ROTATION_TYPE = "HAL.FIXED_ROTATION_TYPE";
		private static readonly string HAL_COLORWHEEL_MODE = "HAL.COLORWHEEL_MODE";
		private static readonly string HAL_SHAREDWHEEL_MODE = "HAL.SHAREDWHEEL_MODE";
		private static readonly string HAL_EXTRAPOLATING_DIMMER = "HAL.EXTRAPOLATING_DIMMER";
		private static readonly string HAL_RGBPLUSW_UTP = "HAL.RGBPLUSW_UTP";

		/// <summary>
		/// Option lists for the enum-backed settings: the Text of each enum value's TAttribute,
		/// handed to SettingsMetadata as its allowed values.
		/// </summary>
		private static readonly string[] HalColorMode_E = EnumHelper.GetAttributesFromEnumValues<TAttribute, EColorModel>().Select(c => c.Text).ToArray();
		private static readonly string[] HalColorwheelMode_E = EnumHelper.GetAttributesFromEnumValues<TAttribute, EColorwheelMode>().Select(c => c.Text).ToArray();
		private static readonly string[] HalCorrelationCpuUsage_E = EnumHelper.GetAttributesFromEnumValues<TAttribute, ECorrelationCPUUsage>().Select(c => c.Text).ToArray();
		private static readonly string[] HalSharedWheelMode_E = EnumHelper.GetAttributesFromEnumValues<TAttribute, ESharedWheelMode>().Select(c => c.Text).ToArray();
		private static readonly string[] HalFixedStrobeType_E = EnumHelper.GetAttributesFromEnumValues<TAttribute, EFixedStrobeType>().Select(c => c.Text).ToArray();

		/// <summary>
		/// Help texts passed as the comment argument of the matching SettingsMetadata entries in
		/// Settings.
		/// </summary>
		private static readonly string HalCorrelationCpuUsageComment = DummyT._("GPU: Use Graphicscard to do correlations.\nNormal: Use N - 1 cores fully (N is the amount in your computer). If the computer has only 1 core, that one is used but not fully.\nForce: Use all available cores fully.\nWARNING: When changed from GPU to another value or vice versa a full correlation is triggered on next startup of the Kernel!");
		private static readonly string HalColorwheelModeComment = DummyT._("Independent: Only CMY or Colorwheels are used. If CMY is used, Colorwheels are set to white, and other way around.\nMerge: CMY and Colorwheels are used together to have Colors merged.");
		private static readonly string HalOutOfBoundsComment = DummyT._("False: In case Value is out of bounds, min / max value is set, e.g. Setting Pan = 200° on a Device with Max Pan = 110° will set the 110°.\nTrue: Out of bounds values will be ignored, e.g. Setting Pan = 200° on a Device with Max Pan = 110° will set nothing, Device won't move.");
		private static readonly string FixedStrobeTypeComment = DummyT._("This defines whether the HAL tries to fallback to a different Strobetype in case multiple devices with differnt Strobetypes are selected.\nFixed: Only Devices with choosen Strobetype will strobe, others strobe will be switched off.\nDefault: HAL tries to fallback to Linear. If linear doesn't exist, strobe will be switched off.\nAny: HAL tries to fallback to Linear. If linear doesn't exist the first available Strobetype is used.");
		private static readonly string RGBPlusWUtpComment = DummyT._("This defines whether the User defined values for e.g. W / A / UV in colors take precedence over the HAL calculated.\nTrue: User defined value is taken if existing.\nFalse: User defined value and HAL calculated are mixed HTP wise.");
		private static readonly string HalSharedWheelComment = DummyT._("This defines how the HAL handles shared wheels (e.g. Colors and Gobos on the same wheel).\nFreeUp: Wheel is considered free when a default value (e.g. White for Color or Open for a Gobo) is set. Other value takes precedence.\nLTP: Whatever last value is set, it will be kept until new value overrides it.");
		private static readonly string HalColorModeComment = "This defines how the HAL finds the next color on a colorwheel if the exact color can't be used.";

		/// <summary>
		/// Migrates the fixed strobe type setting from an older boolean form to enum names before
		/// it is read as an enum.
		/// </summary>
		internal static void initialize()
		{
			var fixedStrobeType = SettingsManager.getInstance().getSetting<string>(ESettingsType.Kernel, HAL_FIXED_STROBE_TYPE, false);
			// The match ignores case, so "TRUE" becomes Fixed and "False" becomes Default; any
			// other stored value, including a valid enum name, is left untouched.
			if (LumosTools.EqualsIgnoreCase("true", fixedStrobeType))
				SettingsManager.getInstance().setSetting(ESettingsType.Kernel, HAL_FIXED_STROBE_TYPE, EFixedStrobeType.Fixed.ToString());
			else if (LumosTools.EqualsIgnoreCase("false", fixedStrobeType))
				SettingsManager.getInstance().setSetting(ESettingsType.Kernel, HAL_FIXED_STROBE_TYPE, EFixedStrobeType.Default.ToString());
		}

		/// <summary>
		/// Lazy iterator yielding eleven (metadata, default value) pairs, all in the "Settings:HAL"
		/// group; each enumeration builds new objects. The unsafe-correlation, scale-delta,
		/// rotation-delta and type-union keys are absent here and are read through
		/// getUnregisteredSetting with inline defaults instead.
		/// </summary>
		internal static System.Collections.Generic.IEnumerable<Pair<SettingsMetadata, Object>> Settings
		{
			get
			{
  				// Enum defaults are stored as their ToString names so the readers can turn them
  				// back with Enum.Parse; boolean and integer defaults are passed as plain values.
  				yield return new Pair<SettingsMetadata, Object>(
          			new SettingsMetadata(ESettingsRegisterType.ForceVisible, "Settings:HAL", DummyT._("Color Model"), HAL_MATCHING_COLOR_MODE, HalColorModeComment, HalColorMode_E),
					EColorModel.CIE_Luv.ToString());
				yield return new Pair<SettingsMetadata, Object>(
          			new SettingsMetadata(ESettingsRegisterType.ForceVisible, "Settings:HAL", DummyT._("Colorwheel Mode"), HAL_COLORWHEEL_MODE, HalColorwheelModeComment, HalColorwheelMode_E),
          			EColorwheelMode.Independent.ToString()); 
				yield return new Pair<SettingsMetadata, Object>(
          			new SettingsMetadata(ESettingsRegisterType.ForceVisible, "Settings:HAL", DummyT._("Shared Wheel Mode"), HAL_SHAREDWHEEL_MODE, HalSharedWheelComment, HalSharedWheelMode_E),
          			ESharedWheelMode.FreeUp.ToString()); 
				// Boolean entries pass null as the allowed-values list, unlike the enum entries
				// that pass their option arrays.
				yield return new Pair<SettingsMetadata, Object>(
          			new SettingsMetadata(ESettingsRegisterType.ForceVisible, "Settings:HAL", DummyT._("Extrapolating between Preheat and Limit"), HAL_EXTRAPOLATING_DIMMER, string.Empty, null),
          			true);
				yield return new Pair<SettingsMetadata, Object>(
          			new SettingsMetadata(ESettingsRegisterType.ForceVisible, "Settings:HAL", DummyT._("Ignore out of Bound Values"), HAL_IGNORE_OUT_OF_BOUNDS, HalOutOfBoundsComment, null),
          			false);
				// Registered as ForceHidden, as is the strobe on-time entry below; the remaining
				// nine entries are ForceVisible.
				yield return new Pair<SettingsMetadata, Object>(
          			new SettingsMetadata(ESettingsRegisterType.ForceHidden, "Settings:HAL", DummyT._("Gobo Correlation GPU/CPU Usage"), HAL_CORRELATE_CPU_USAGE, HalCorrelationCpuUsageComment, HalCorrelationCpuUsage_E),
          			ECorrelationCPUUsage.GPU.ToString());				
				// The default of 40 matches the fallback EmulateStrobeTime returns when reading
				// fails.
				yield return new Pair<SettingsMetadata, Object>(
          			new SettingsMetadata(ESettingsRegisterType.ForceHidden, "Settings:HAL", DummyT._("Strobe Emulation On Time [ms]"), HAL_EMULATE_STROBO_ON_TIME, string.Empty, null),
					40);
				yield return new Pair<SettingsMetadata, Object>(
					new SettingsMetadata(ESettingsRegisterType.ForceVisible, "Settings:HAL", DummyT._("Fixed Strobe Type"), HAL_FIXED_STROBE_TYPE, FixedStrobeTypeComment, HalFixedStrobeType_E),
					EFixedStrobeType.Fixed.ToString());
				yield return new Pair<SettingsMetadata, Object>(
					new SettingsMetadata(ESettingsRegisterType.ForceVisible, "Settings:HAL", DummyT._("RGB Plus / White UTP Mix Mode"), HAL_RGBPLUSW_UTP, RGBPlusWUtpComment, null),
					true);
				yield return new Pair<SettingsMetadata, Object>(
          			new SettingsMetadata(ESettingsRegisterType.ForceVisible, "Settings:HAL", DummyT._("Fixed Rotation Type"), HAL_FIXED_ROTATION_TYPE, string.Empty, null),
          			false);
                yield return new Pair<SettingsMetadata, Object>(
                    new SettingsMetadata(ESettingsRegisterType.ForceVisible, "Settings:HAL", DummyT._("Fixed Raw Type"), HAL_FIXED_RAW_TYPE, string.Empty, null),
                    false);
            }
		}

		/// <summary>
		/// Null means not yet read or invalidated by a setting change or project load; the getter
		/// fills it on the next access.
		/// </summary>
		private static EColorModel? _colorModelCache = null; 
		public static EColorModel ColorModel
		{
			get
			{
				// Once filled, the stored setting is not consulted again until
				// HALSettings_SettingChanged or HALSettings_ProjectLoaded clears this field.
				if(_colorModelCache.HasValue)
					return _colorModelCache.Value;
				// A failed read still fills the cache with the fallback, so an error is logged
				// once per invalidation rather than on every access.
				var value = ReadSettingBoth(HAL_MATCHING_COLOR_MODE, EColorModel.CIE_Luv);
				_colorModelCache = value;
				return value;
			}
		}

		private static EColorwheelMode? _colorwheelModeCache = null; 
		public static EColorwheelMode ColorwheelMode
		{
			get
			{
				if(_colorwheelModeCache.HasValue)
					return _colorwheelModeCache.Value;
				var value = ReadSettingBoth(HAL_COLORWHEEL_MODE, EColorwheelMode.Independent);
				_colorwheelModeCache = value;
				return value;
			}
		}
		
		private static bool? _extrapolatingDimmerCache = null; 
		public static bool ExtrapolatingDimmer
		{
			get
			{
				if(_extrapolatingDimmerCache.HasValue)
					return _extrapolatingDimmerCache.Value;
				// The string argument only names the setting in the log message if the read fails.
				var value = ReadSettingBoth(HAL_EXTRAPOLATING_DIMMER, "ExtrapolatingDimmer",true);
				_extrapolatingDimmerCache = value;
				return value;
            }
		}

		private static bool? _ignoreOutOfBoundsCache = null; 
		public static bool IgnoreOutOfBounds
		{
			get
			{
				if(_ignoreOutOfBoundsCache.HasValue)
					return _ignoreOutOfBoundsCache.Value;
				var value = ReadSettingBoth(HAL_IGNORE_OUT_OF_BOUNDS, "IgnoreOutOfBounds", false);
				_ignoreOutOfBoundsCache = value;
				return value;
			}
		}

		/// <summary>
		/// Uncached: each access queries the settings manager, returning true when the key is
		/// absent or the read throws.
		/// </summary>
		public static bool CorrelateUnsafe
		{
			get
			{
				try
				{
					return SettingsManager.getInstance().getUnregisteredSetting(ESettingsType.Kernel, HAL_CORRELATE_UNSAFE, true);
				}
				catch (Exception e)
				{
				    log.Error("Error retrieving CorrelateUnsafe: {0}", e, e.Message);
				    return true;
				}
			}
		}

		/// <summary>
		/// The kernel run manager's correlation mode takes precedence over the stored value; only a
		/// mode outside the four cases below falls through to the setting.
		/// </summary>
		public static ECorrelationCPUUsage CorrelateCpuUsage
		{
			get
			{
				// For example, mode CPU_GPU yields GPU and mode SKIP yields Normal, whatever the
				// stored setting says.
				switch (KernelRunManager.getInstance().CorrelationMode)
				{
					case ECorrelationMode.CPU_GPU:
					case ECorrelationMode.GPU:
						return ECorrelationCPUUsage.GPU;
					case ECorrelationMode.CPU:
					case ECorrelationMode.SKIP:
						return ECorrelationCPUUsage.Normal;
				}
				ECorrelationCPUUsage ret;
				try
				{
					var usage = SettingsManager.getInstance().getSetting<string>(ESettingsType.Kernel, HAL_CORRELATE_CPU_USAGE, true);
					// Parsing ignores case, so a stored "gpu" yields GPU; a null or unknown string
					// throws and is caught, yielding GPU.
					ret = (ECorrelationCPUUsage)Enum.Parse(typeof(ECorrelationCPUUsage), usage, true);
				}
				catch (Exception e)
				{
					log.Error("Error retrieving CorrelateCpuUsage: {0}", e, e.Message);
					ret = ECorrelationCPUUsage.GPU;
				}
				return ret;
			}
			// Writes are ignored whenever the run manager reports a mode other than NONE, matching
			// the getter, which then reports a value derived from the mode rather than the stored
			// one.
			set
			{
				if (KernelRunManager.getInstance().CorrelationMode != ECorrelationMode.NONE)
				{
					// well, not from here at least
					return;
				}
				SettingsManager.getInstance().setSetting(ESettingsType.Kernel, HAL_CORRELATE_CPU_USAGE, value.ToString());	
			}
		}

		/// <summary>
		/// Uncached. The stored value, defaulting to 4 when unregistered, is passed through
		/// LumosTools.Limit with bounds 1 and 8; a read failure returns 4.
		/// </summary>
		public static int CorrelateScaleDelta
		{
			get
			{
				try
				{
					return LumosTools.Limit(SettingsManager.getInstance().getUnregisteredSetting(ESettingsType.Kernel, HAL_CORRELATE_SCALE_DELTA, 4), 1, 8);
				}
				catch (Exception e)
				{
					log.Error("Error retrieving CorrelateScaleDelta: {0}", e, e.Message);
					return 4;
				}
			}
		}

		/// <summary>
		/// Same pattern as CorrelateScaleDelta, with default 15 and bounds 1 and 30 passed to
		/// LumosTools.Limit.
		/// </summary>
		public static int CorrelateRotationDelta
		{
			get
			{
				try
				{
					return LumosTools.Limit(SettingsManager.getInstance().getUnregisteredSetting(ESettingsType.Kernel, HAL_CORRELATE_ROTATION_DELTA, 15), 1, 30);
				}
				catch (Exception e)
				{
					log.Error("Error retrieving CorrelateRotationDelta: {0}", e, e.Message);
					return 15;
				}
			}
		}

		/// <summary>
		/// Uncached integer read of the strobe emulation on-time in milliseconds, returning 40 if
		/// the read throws.
		/// </summary>
		public static int EmulateStrobeTime
		{
			get
			{
				try
				{
					return SettingsManager.getInstance().getSetting<int>(ESettingsType.Kernel, HAL_EMULATE_STROBO_ON_TIME, true);
				}
				catch (Exception e)
				{
					log.Error("Error retrieving EmulateStrobeTime: {0}", e, e.Message);
					return 40;
				}
			}
		}


		/// <summary>
		/// Cleared both by a change to the fixed strobe type path and by project load; initialize
		/// may rewrite the same path before the first read.
		/// </summary>
		private static EFixedStrobeType? _fixedStrobeTypesCache = null; 
		public static EFixedStrobeType FixedStrobeTypes
		{
			get
			{
				if(_fixedStrobeTypesCache.HasValue)
					return _fixedStrobeTypesCache.Value;
				// Falls back to Fixed, which is also the registered default.
				var value = ReadSettingBoth(HAL_FIXED_STROBE_TYPE, EFixedStrobeType.Fixed);
				_fixedStrobeTypesCache = value;
				return value;
			}
		}

	    private static bool? _fixedRotationTypesCache = null;
	    public static bool FixedRotationTypes
		{
			get
			{
				if(_fixedRotationTypesCache.HasValue)
					return _fixedRotationTypesCache.Value;
				// If the read throws this yields true, while the registered default in Settings
				// for this path is false.
				var value = ReadSettingBoth(HAL_FIXED_ROTATION_TYPE, "FixedRotationTypes", true);
				_fixedRotationTypesCache = value;
				return value;
			}
		}
        private static bool? _fixedRawTypesCache = null;
        public static bool FixedRawTypes
        {
            get
            {
                if (_fixedRawTypesCache.HasValue)
                    return _fixedRawTypesCache.Value;
                var value = ReadSettingBoth(HAL_FIXED_RAW_TYPE, "FixedRawTypes", true);
                _fixedRawTypesCache = value;
                return value;
            }
        }

        /// <summary>
        /// Cached like the registered settings, but read through getUnregisteredSetting, so the
        /// stored default (true) is given inline here.
        /// </summary>
        private static bool? _typesUnionCache = null;
	    public static bool TypeUnion
	    {
	        get
	        {
	            if (_typesUnionCache.HasValue)
	                return _typesUnionCache.Value;
	            bool ret;
	            try
	            {
	                // The caught branch sets the same value as this default, so the cache ends up
	                // true whenever nothing usable is stored.
	                ret = SettingsManager.getInstance().getUnregisteredSetting(ESettingsType.Kernel, HAL_TYPE_UNION, true);
	            }
	            catch (Exception e)
	            {
	                log.Error("Error retrieving TypeUnion: {0}", e, e.Message);
	                ret = true;
	            }
	            _typesUnionCache = ret;
	            return ret;
	        }
	    }

		/// <summary>
		/// Cached flag for letting user-defined W / A / UV values take precedence over
		/// HAL-calculated ones; falls back to true, which is also the registered default.
		/// </summary>
		private static bool? _rgbPlusUtpCache = null;
		public static bool RGBPlusWhiteUTP
		{
			get
			{
				if (_rgbPlusUtpCache.HasValue)
					return _rgbPlusUtpCache.Value;
				var value = ReadSettingBoth(HAL_RGBPLUSW_UTP, "RGBPlusWhiteUTP", true);
				_rgbPlusUtpCache = value;
				return value;
			}
		}

		/// <summary>
		/// Cached shared-wheel handling mode, falling back to FreeUp on read or parse failure.
		/// </summary>
		private static ESharedWheelMode? _sharedWheelModeCache = null;
		public static ESharedWheelMode SharedWheelMode
		{
			get
			{
				if (_sharedWheelModeCache.HasValue)
					return _sharedWheelModeCache.Value;
				var value = ReadSettingBoth(HAL_SHAREDWHEEL_MODE, ESharedWheelMode.FreeUp);
				_sharedWheelModeCache = value;
				return value;
			}
		}

		/// <summary>
		/// Shared reader for the cached enum properties: fetches the path as a string and parses it
		/// into TEnum, returning _default on any exception from the fetch or parse.
		/// </summary>
		private static TEnum ReadSettingBoth<TEnum>(string path, TEnum _default)
		{
			// This check sits outside the try block, so a non-enum TEnum throws to the caller
			// instead of yielding the default.
			if (!typeof(TEnum).IsEnum)
				throw new ArgumentException("TEnum must be an Enum Type");
			TEnum retVal;
			try
			{
				// Reads from ESettingsType.SettingsWellKnown, whereas initialize and the uncached
				// getters use ESettingsType.Kernel.
				var colorModelSetting = SettingsManager.getInstance().getSetting<string>(ESettingsType.SettingsWellKnown, path, true);
				// Case-insensitive parse: a stored "cie_luv" yields EColorModel.CIE_Luv. A null
				// value throws ArgumentNullException and an unmatched name throws
				// ArgumentException, both ending in _default.
				retVal = (TEnum)Enum.Parse(typeof(TEnum), colorModelSetting, true);
			}
			catch (Exception e)
			{
				// The log text is built from the enum type's name, e.g. "Error retrieving
				// EColorModel: ...".
				log.Error("Error retrieving " + typeof(TEnum).Name + ": {0}", e, e.Message);
				retVal = _default;
			}
			return retVal;
		}

		/// <summary>
		/// Boolean counterpart of the enum reader; settingName exists only for the error message,
		/// since a bool has no type name to identify the setting.
		/// </summary>
		private static bool ReadSettingBoth(string path, string settingName, bool _default)
		{
			bool retVal;
			try
			{
				retVal = SettingsManager.getInstance().getSetting<bool>(ESettingsType.SettingsWellKnown, path, true);
			}
			catch (Exception e)
			{
				log.Error("Error retrieving " + settingName + ": {0}", e, e.Message);
				retVal = _default;
			}
			return retVal;
		}

		/*
		 * Just clear cache if any value has changed, a new read will be triggered when the value is accessed next
		 * time from within Lumos
		 * 
		 */
		private static void HALSettings_SettingChanged(object sender, SettingChangedEventArgs args)
		{
			// Clears at most one cache per event. Paths not listed here, such as CPU usage, strobe
			// on-time and the correlation deltas, belong to getters that read on every access and
			// so need no invalidation.
			if (args.SettingsPath == HAL_MATCHING_COLOR_MODE)
				_colorModelCache = null;
			else if (args.SettingsPath == HAL_EXTRAPOLATING_DIMMER)
				_extrapolatingDimmerCache = null;
			else if (args.SettingsPath == HAL_COLORWHEEL_MODE)
				_colorwheelModeCache = null;
			else if (args.SettingsPath == HAL_SHAREDWHEEL_MODE)
				_sharedWheelModeCache = null;
			else if (args.SettingsPath == HAL_IGNORE_OUT_OF_BOUNDS)
				_ignoreOutOfBoundsCache = null;
			else if (args.SettingsPath == HAL_FIXED_STROBE_TYPE)
				_fixedStrobeTypesCache = null;
			else if (args.SettingsPath == HAL_FIXED_ROTATION_TYPE)
				_fixedRotationTypesCache = null;
			else if (args.SettingsPath == HAL_FIXED_RAW_TYPE)
				_fixedRawTypesCache = null;
			else if (args.SettingsPath == HAL_TYPE_UNION)
				_typesUnionCache = null;
			else if (args.SettingsPath == HAL_RGBPLUSW_UTP)
				_rgbPlusUtpCache = null;
		}

		/*
		 * Just clear all caches, reading will be triggered when values are needed
		 */
		private static void HALSettings_ProjectLoaded(object sender, EventArgs e)
		{
			// A newly loaded project may bring different stored values, so every cache field is
			// reset regardless of which settings differ.
			_colorModelCache = null;
			_colorwheelModeCache = null;
			_extrapolatingDimmerCache = null;
			_fixedStrobeTypesCache = null;
			_fixedRotationTypesCache = null;
            _fixedRawTypesCache = null;
			_ignoreOutOfBoundsCache = null;
            _typesUnionCache = null;
			_rgbPlusUtpCache = null;
			_sharedWheelModeCache = null;
		}

        /// <summary>
        /// Runs before any member of the class is first used, so both handlers are attached before
        /// any cache can be filled.
        /// </summary>
        static HALSettings()
        {
			// The handlers stay subscribed for the process's lifetime; the class has no
			// unsubscribe path.
			SettingsManager.getInstance().SettingChanged += HALSettings_SettingChanged;
			ProjectManager.getInstance().ProjectLoaded += HALSettings_ProjectLoaded;
        }
	}
}
