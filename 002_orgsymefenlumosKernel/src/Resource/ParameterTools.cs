using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using LumosLIB.Kernel;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Resource;

namespace LumosLIB.Tools {
    /// <summary>
    /// Makes parameters from enums (one choice parameter, or one bool parameter per flag) and
    /// saves and loads the parameters of an object as values of a ManagedTreeItem. Kernel-side
    /// because it works on the kernel's ManagedTreeItem.
    /// </summary>
    public static class ParameterTools {
        /// <summary>
        /// A parameter to choose a value of the enum; the factory gets name, display name, type
        /// and the choices (ParameterValueContainers).
        /// </summary>
        public static TParam GetParameterFromEnum<TEnum, TParam>(Func<string, string, Type, object[], TParam> factory) where TEnum : struct {
            Type t = typeof(TEnum);
            string name = GetParameterName(t);
            object[] values = Enum.GetValues(t).Cast<Enum>().Distinct().Select(c => (object)c.GetValueContainer()).ToArray();
            return factory(name, ToDisplayName(name), t, values);
        }

        /// <summary>
        /// One bool parameter per single flag of the enum, named the enum's parameter name plus the
        /// flag's name; with categorize they get a category named after the enum.
        /// </summary>
        public static IEnumerable<TParam> GetParametersFromFlagsEnum<TEnum, TParam>(Func<string, string, Type, ParameterCategory, TParam> factory,
            bool categorize = false) where TEnum : struct {
            Type t = typeof(TEnum);
            string prefix = GetParameterName(t);
            ParameterCategory category = categorize ? new ParameterCategory(ToDisplayName(prefix)) : null;
            List<TParam> result = new List<TParam>();
            HashSet<ulong> seen = new HashSet<ulong>();
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Static)) {
                ulong v = Convert.ToUInt64(f.GetValue(null));
                if (v == 0 || (v & (v - 1)) != 0 || !seen.Add(v)) continue;
                result.Add(factory(prefix + f.Name, displayText(f), typeof(bool), category));
            }
            return result;
        }

        /// <summary>
        /// Whether the flag named by the flag parameter is set.
        /// </summary>
        public static bool GetValueForFlagsParameter<TEnum>(this ParameterBase parameter, Func<TEnum, bool> hasFlag) where TEnum : struct {
            return hasFlag(flagOf<TEnum>(parameter));
        }

        public static void SetValueForFlagsParameter<TEnum>(this ParameterBase parameter, bool value, Action<TEnum> setFlag, Action<TEnum> clearFlag)
            where TEnum : struct {
            TEnum flag = flagOf<TEnum>(parameter);
            if (value) setFlag(flag);
            else clearFlag(flag);
        }

        /// <summary>
        /// The value of a choice parameter: ID is the enum name, Value the enum value.
        /// </summary>
        public static ParameterValueContainer GetValueContainer(this Enum value) {
            return new ParameterValueContainer(value.ToString(), value);
        }

        /// <summary>
        /// Writes the value of every parameter as value of the item under the parameter's name
        /// (choices by their ID).
        /// </summary>
        public static void SaveParameters<T>(this IParameterable<T> parameterable, ManagedTreeItem item) where T : ParameterBase {
            foreach (T p in parameterable.Parameters) {
                object value = parameterable.getParameter(p);
                ParameterValueContainer container = value as ParameterValueContainer;
                item.setValue(p.Name, container != null ? container.ID : value);
            }
        }

        /// <summary>
        /// Sets every parameter that has a value in the item; stored names and text values can be
        /// converted first (e.g. from older files), values without parameter go to unknown, values
        /// of another type than the parameter's are left to the caller.
        /// </summary>
        public static void LoadParameters<T>(this IParameterable<T> parameterable, ManagedTreeItem item, Func<string, string> convertName = null,
            Func<T, string, string> convertValue = null, Action<string, object> unknown = null) where T : ParameterBase {
            List<T> parameters = parameterable.Parameters;
            foreach (string stored in item.ValueNames) {
                string name = convertName == null ? stored : convertName(stored);
                object value = item.getValue(stored);
                T p = parameters.FirstOrDefault(c => c.Name == name);
                if (p == null) {
                    if (unknown != null) unknown(name, value);
                    continue;
                }
                if (convertValue != null && value is string) value = convertValue(p, (string)value);
                // Choices are stored by their ID (SaveParameters) and come back as their container.
                if (value is string && p.ParameterType != null && p.ParameterType.IsEnum) value = ((Enum)Enum.Parse(p.ParameterType, (string)value, true)).GetValueContainer();
                // A value of another type under a parameter's name (e.g. a fanned value the owner
                // stores beside its parameters and reads back itself) is not the parameter's.
                if (value != null && !(value is string) && p.ParameterType != null && !p.ParameterType.IsInstanceOfType(value)
                    && !(value is IConvertible && typeof(IConvertible).IsAssignableFrom(p.ParameterType))) continue;
                parameterable.setParameter(p, value);
            }
        }

        public static string GetParameterName(Type enumType) {
            ParameterNameAttribute a = (ParameterNameAttribute)Attribute.GetCustomAttribute(enumType, typeof(ParameterNameAttribute));
            if (a != null) return a.Name;
            string n = enumType.Name;
            return n.Length > 1 && n[0] == 'E' && char.IsUpper(n[1]) ? n.Substring(1) : n;
        }

        private static TEnum flagOf<TEnum>(ParameterBase parameter) where TEnum : struct {
            string prefix = GetParameterName(typeof(TEnum));
            string flag = parameter.Name.StartsWith(prefix) ? parameter.Name.Substring(prefix.Length) : parameter.Name;
            return (TEnum)Enum.Parse(typeof(TEnum), flag, true);
        }

        private static string displayText(FieldInfo f) {
            TAttribute t = (TAttribute)Attribute.GetCustomAttribute(f, typeof(TAttribute));
            return t != null ? t.Text : ToDisplayName(f.Name);
        }

        /// <summary>
        /// "ReleaseMode" gives "Release Mode", "STOP_AT_LAST" gives "Stop At Last".
        /// </summary>
        private static string ToDisplayName(string name) {
            if (name.Contains("_") || name.ToUpperInvariant() == name)
                return string.Join(" ", name.Split('_').Where(c => c.Length > 0).Select(c => c.Substring(0, 1) + c.Substring(1).ToLowerInvariant()));
            return Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " ");
        }
    }
}
