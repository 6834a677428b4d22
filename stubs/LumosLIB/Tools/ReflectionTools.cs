// Stand-in for the maker's shared library (LumosLIB): type inspection helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LumosLIB.Tools
{
    /// <summary>
    /// Name and value of a string constant (or static readonly string) of a type.
    /// </summary>
    public sealed class StringConstant
    {
        public StringConstant(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public static class ReflectionTools
    {
        public static bool implementsInterface(this Type type, Type interfaceType)
        {
            return type != null && interfaceType != null && interfaceType.IsInterface && interfaceType.IsAssignableFrom(type);
        }

        /// <summary>
        /// True if type is baseType, derives from it or implements it.
        /// </summary>
        public static bool inherritsType(this Type type, Type baseType)
        {
            return type != null && baseType != null && baseType.IsAssignableFrom(type);
        }

        public static bool isClassOrSubclass<T>(this Type type)
        {
            return isClassOrSubclass(type, typeof(T));
        }

        public static bool isClassOrSubclass(Type type, Type baseClass)
        {
            return type != null && baseClass != null && (type == baseClass || type.IsSubclassOf(baseClass));
        }

        /// <summary>
        /// True if the type has a public constructor without parameters; with throwIfMissing a
        /// missing one throws.
        /// </summary>
        public static bool hasEmptyPublicConstructor(this Type type, bool throwIfMissing = false)
        {
            bool has = type != null && (type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null);
            if (!has && throwIfMissing) throw new MissingMethodException(type + " has no public empty constructor");
            return has;
        }

        /// <summary>
        /// True if the type has a constructor without parameters of any visibility.
        /// </summary>
        public static bool hasEmptyConstructor(this Type type, bool throwIfMissing = false)
        {
            bool has = type != null && (type.IsValueType ||
                type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null);
            if (!has && throwIfMissing) throw new MissingMethodException(type + " has no empty constructor");
            return has;
        }

        public static bool hasPublicConstructorWithTypes(this Type type, params Type[] parameterTypes)
        {
            return type != null && type.GetConstructor(parameterTypes ?? Type.EmptyTypes) != null;
        }

        public static bool hasAttributeAttached<T>(Type type) where T : Attribute
        {
            return type != null && type.IsDefined(typeof(T), true);
        }

        /// <summary>
        /// The base classes of type up to object (type itself first if includeSelf).
        /// </summary>
        public static IEnumerable<Type> getInheritances(Type type, bool includeSelf)
        {
            var result = new List<Type>();
            for (Type t = includeSelf ? type : type?.BaseType; t != null; t = t.BaseType)
                result.Add(t);
            return result;
        }

        public static IEnumerable<StringConstant> getStringConstants(this Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(f => f.IsLiteral && !f.IsInitOnly && f.FieldType == typeof(string))
                .Select(f => new StringConstant(f.Name, (string)f.GetRawConstantValue()))
                .ToList();
        }

        public static IEnumerable<StringConstant> getStringStaticReadonlys(Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(f => f.IsInitOnly && f.FieldType == typeof(string))
                .Select(f => new StringConstant(f.Name, (string)f.GetValue(null)))
                .ToList();
        }

        /// <summary>
        /// The file an assembly was loaded from (empty for one loaded from bytes).
        /// </summary>
        public static string GetFileLocation(Assembly assembly)
        {
            if (assembly == null || assembly.IsDynamic) return string.Empty;
            if (!string.IsNullOrEmpty(assembly.Location)) return assembly.Location;
            try
            {
                return new Uri(assembly.CodeBase).LocalPath;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The link time (UTC) in the PE header of an assembly image; null if the bytes are no PE
        /// image or the stamp is no time (deterministic builds write a hash there).
        /// </summary>
        public static DateTime? getAssemblyBuildTime(byte[] assemblyBytes)
        {
            const int peHeaderOffsetPosition = 0x3C;
            const int timeStampOffset = 8;
            if (assemblyBytes == null || assemblyBytes.Length < peHeaderOffsetPosition + 4) return null;
            if (assemblyBytes[0] != 'M' || assemblyBytes[1] != 'Z') return null;
            int peHeader = BitConverter.ToInt32(assemblyBytes, peHeaderOffsetPosition);
            if (peHeader < 0 || peHeader + timeStampOffset + 4 > assemblyBytes.Length) return null;
            if (BitConverter.ToUInt32(assemblyBytes, peHeader) != 0x00004550) return null; // "PE\0\0"
            uint seconds = BitConverter.ToUInt32(assemblyBytes, peHeader + timeStampOffset);
            DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
            return time > DateTime.UtcNow.AddDays(1) ? (DateTime?)null : time;
        }
    }
}
