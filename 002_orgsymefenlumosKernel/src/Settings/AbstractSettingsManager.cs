/*
 * Keeps setting values in the managed data of one resource per settings type, which subclasses
 * supply through getLumosResource, and a table of registered settings with their defaults. Typed
 * reads convert the stored value or the registered default to the requested type. Writes store a
 * value only when it differs from the stored one and then raise SettingChanged outside the
 * resource lock. Unregistered settings use the same storage, but the caller supplies their
 * default. Subclasses call initializeProjectSettings after loading a project so listeners learn
 * its values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Settings {
    /// <summary>
    /// Keeps the registered settings (metadata and default) and reads and writes setting values as
    /// values of the settings tree of the application or the project.
    /// </summary>
    public abstract class AbstractSettingsManager : AbstractManagerAndService, ISettingsManager {
        /// <summary>
        /// Keyed by setting path. Each entry pairs the metadata with the default given at
        /// registration, and every access locks this dictionary itself.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<SettingsMetadata, object>> registered = new Dictionary<string, KeyValuePair<SettingsMetadata, object>>();

        public event SettingEvent SettingChanged;

        /// <summary>
        /// The resource holding the settings of the type, or null while there is none (e.g. no
        /// project).
        /// </summary>
        protected abstract LumosResource getLumosResource(ESettingsType type);

        public abstract IEnumerable<string> RegisteredDefaultConfigurations { get; }

        protected virtual void OnSettingChanged(SettingChangedEventArgs args) {
            SettingChanged?.Invoke(this, args);
        }

        public void registerSetting(SettingsMetadata metadata, string defaultValue) {
            register(metadata, defaultValue);
        }

        public void registerSetting(SettingsMetadata metadata, bool defaultValue) {
            register(metadata, defaultValue);
        }

        public void registerSetting(SettingsMetadata metadata, int defaultValue) {
            register(metadata, defaultValue);
        }

        /// <summary>
        /// A second registration of the same path throws AlreadyRegisteredException, so the first
        /// metadata and default stay in place.
        /// </summary>
        private void register(SettingsMetadata metadata, object defaultValue) {
            lock (registered) {
                if (registered.ContainsKey(metadata.Path))
                    throw new AlreadyRegisteredException("Setting already registered: " + metadata.Path);
                registered[metadata.Path] = new KeyValuePair<SettingsMetadata, object>(metadata, defaultValue);
            }
        }

        public IEnumerable<SettingsMetadata> RegisteredSettings {
            // Returns a list copied under the lock, so a caller can enumerate it while other
            // registrations happen.
            get { lock (registered) return registered.Values.Select(c => c.Key).ToList(); }
        }

        public bool IsRegistered(string path) {
            lock (registered) return registered.ContainsKey(path);
        }

        /// <summary>
        /// The value of a registered setting: with projectOverrides a value in the project wins
        /// over the application's; without a stored value the registered default is returned, and
        /// default(T) for a setting that is neither stored nor registered (yet).
        /// </summary>
        public T getSetting<T>(ESettingsType type, string path, bool projectOverrides) {
            object value;
            // Example: getSetting<int>(APPLICATION, p, true) returns the project's value of p if
            // the project stores one, otherwise the application's, otherwise the registered
            // default. With PROJECT as the type, the flag has no effect.
            if (type == ESettingsType.APPLICATION && projectOverrides && tryGetValue(ESettingsType.PROJECT, path, out value))
                return convert<T>(value);
            if (tryGetValue(type, path, out value))
                return convert<T>(value);
            lock (registered) {
                KeyValuePair<SettingsMetadata, object> entry;
                // The registered default goes through the same conversion, so a default registered
                // as a string can be read as an enum.
                if (registered.TryGetValue(path, out entry)) return convert<T>(entry.Value);
            }
            return default(T);
        }

        public bool getSetting(ESettingsType type, string path, bool projectOverrides) {
            return getSetting<bool>(type, path, projectOverrides);
        }

        /// <summary>
        /// Unregistered paths are stored too; registration only sets the flag in the event. The
        /// result is false when getLumosResource has no resource for the type.
        /// </summary>
        public bool setSetting<T>(ESettingsType type, string path, T value) {
            return setValue(type, path, value, IsRegistered(path));
        }

        /// <summary>
        /// The stored value of a setting that needs no registration, or the default.
        /// </summary>
        public T getUnregisteredSetting<T>(ESettingsType type, string path, T defaultValue) {
            object value;
            // A conversion is only tried when the stored value already is a T or implements
            // IConvertible. A failing conversion is logged at debug level, and the caller's
            // default is returned instead of an exception.
            if (tryGetValue(type, path, out value) && (value is T || value is IConvertible)) {
                try {
                    return convert<T>(value);
                } catch (Exception e) {
                    log.Debug("Setting {0} has a value of another type: {1}", path, e.Message);
                }
            }
            return defaultValue;
        }

        public object getUnregisteredSetting(ESettingsType type, string path, object defaultValue) {
            object value;
            // The stored object is returned as it is, without any conversion.
            return tryGetValue(type, path, out value) ? value : defaultValue;
        }

        public bool setUnregisteredSetting<T>(ESettingsType type, string path, T value) {
            return setValue(type, path, value, IsRegistered(path));
        }

        /// <summary>
        /// Tells the listeners about the project's values of registered settings, after the
        /// project settings were loaded.
        /// </summary>
        protected void initializeProjectSettings() {
            LumosResource project = getLumosResource(ESettingsType.PROJECT);
            if (project == null || project.ManagedData == null) return;
            // Only registered paths are announced, each with the project's stored value and
            // isRegistered true.
            foreach (string path in project.ManagedData.ValueNames.Where(IsRegistered))
                OnSettingChanged(new SettingChangedEventArgs(ESettingsType.PROJECT, path, project.ManagedData.getValue(path), true));
        }

        /// <summary>
        /// Returns false both when the type has no resource and when the path has no value. The
        /// lookup runs under a lock on the resource.
        /// </summary>
        private bool tryGetValue(ESettingsType type, string path, out object value) {
            value = null;
            LumosResource resource = getLumosResource(type);
            if (resource == null || resource.ManagedData == null) return false;
            lock (resource) {
                if (!resource.ManagedData.hasValue<object>(path)) return false;
                value = resource.ManagedData.getValue(path);
                return true;
            }
        }

        private bool setValue(ESettingsType type, string path, object value, bool isRegistered) {
            LumosResource resource = getLumosResource(type);
            if (resource == null || resource.ManagedData == null) return false;
            lock (resource) {
                object old;
                // tryGetValue locks the same resource again, which works because a Monitor lock is
                // reentrant for the thread holding it. Writing an equal value returns true without
                // storing it or raising the event.
                if (tryGetValue(type, path, out old) && Equals(old, value)) return true;
                resource.ManagedData.setValue(path, value);
            }
            // Raised after the lock is released, so handlers run while the resource is not held.
            OnSettingChanged(new SettingChangedEventArgs(type, path, value, isRegistered));
            return true;
        }

        /// <summary>
        /// Enums are parsed from the value's text by name or number, ignoring case. Other types go
        /// through Convert.ChangeType with the invariant culture, unwrapping Nullable first, so
        /// int? can read a stored long.
        /// </summary>
        private static T convert<T>(object value) {
            if (value is T || value == null) return (T)value;
            Type t = typeof(T);
            if (t.IsEnum) return (T)Enum.Parse(t, value.ToString(), true);
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(t) ?? t, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
