/*
 * Builds a dynamic assembly holding public copies of the given types, then converts values between
 * the originals and the copies by reflection. EmitAssembly emits every type that CompatibleType
 * rejects, recursing into field and property types. It saves the module to the temp resource
 * folder, registers it with the AssemblyManager, and returns the file bytes along with a
 * dictionary from each original type to its copy. MapObjectToGUI and MapObjectToKernel use that
 * dictionary in opposite directions: enums are converted by name, and other objects are created
 * fresh and filled member by member.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Plugin
{
    static class EmitAssemblyBuilder
    {
        public static byte[] EmitAssembly(string name, IEnumerable<Type> types, out Dictionary<Type, Type> mapping)
        {
            Dictionary<Type, Type> l_mapping = new Dictionary<Type, Type>();
            // Only the folder of the temp resource path is used; the assembly file itself is the
            // name plus ".dll" in that folder.
            string tempfile = ResourceManager.getInstance().getTempResourceFilepath();
            string dir = Path.GetDirectoryName(tempfile);
            string filename = name + ".dll";
            // RunAndSave lets the assembly be used in this process and also be written to disk by
            // Save below.
            AssemblyBuilder asmbuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.RunAndSave, dir);
            ModuleBuilder modbuilder = asmbuilder.DefineDynamicModule("MainModule", filename);
            // Where is evaluated lazily, so the ContainsKey test sees types that earlier
            // iterations added while recursing into members. For types {Fixture, Channel}, where
            // Fixture has a Channel field, Channel is emitted while emitting Fixture and is then
            // skipped; a type listed twice is also skipped.
            foreach (Type t in types.Where(c => !CompatibleType(c) && !l_mapping.ContainsKey(c)))
                EmitType(name, modbuilder, t, l_mapping);
            // Save must run before the file is read back, and the returned bytes are exactly the
            // saved file.
            asmbuilder.Save(filename);
            byte[] ret = File.ReadAllBytes(Path.Combine(dir, filename));
            AssemblyManager.getInstance().registerAssembly(asmbuilder, ret, EAssemblyType.Test, false);
            // Keys are the original types and values the created copies; callers pass this
            // dictionary on to MapObjectToGUI and MapObjectToKernel.
            mapping = l_mapping;
            return ret;
        }

        /// <summary>
        /// Emits one copy of t into modBuilder and records it in mapping; for a type already in
        /// mapping it does nothing.
        /// </summary>
        private static void EmitType(string name, ModuleBuilder modBuilder, Type t, Dictionary<Type, Type> mapping)
        {
            if (mapping.ContainsKey(t))
                return;
            // Every copy is named from the assembly name and the short type name; a second original
            // with the same Name in another namespace gets its full name instead.
            string typename = name + "." + t.Name;
            if (modBuilder.GetType(typename) != null)
                typename = name + "." + t.FullName;
            if (t.IsEnum)
            {
                // Each literal keeps the original's name and numeric value, so the copy's members
                // match the original's one to one.
                Type underType = Enum.GetUnderlyingType(t);
                EnumBuilder enumBuilder = modBuilder.DefineEnum(typename, TypeAttributes.Public, underType);
                string[] enumNames = Enum.GetNames(t);
                Array enumVals = Enum.GetValues(t);

                for (int i = 0; i < enumNames.Length && i < enumVals.Length; i++)
                {
                    var val = enumVals.GetValue(i);
                    // Enum.GetValues yields boxed enum values, while DefineLiteral needs a value
                    // of the underlying type; a member of a byte-based enum, for example, becomes
                    // a boxed byte here.
                    val = Convert.ChangeType(val, underType);
                    enumBuilder.DefineLiteral(enumNames[i], val);
                }
                Type resultt = enumBuilder.CreateType();
                mapping.Add(t, resultt);
            }
            else
            {
                TypeBuilder typebuilder = modBuilder.DefineType(typename, TypeAttributes.Public);
                // The builder goes into mapping before any member is processed, which lets
                // recursive references resolve; it is replaced by the created type at the end.
                mapping.Add(t, typebuilder);
                foreach (var field in t.GetFields())
                {
                    Type resultField = field.FieldType;
                    // Non-compatible field types are emitted first so the copy's field refers to
                    // the copied type. A type that refers back to itself finds its own builder
                    // already in the mapping.
                    if (!CompatibleType(resultField))
                    {
                        if (!mapping.ContainsKey(resultField))
                            EmitType(name, modBuilder, resultField, mapping);
                        resultField = mapping[resultField];
                    }
                    // Every public field of the original becomes a public field with the same name
                    // on the copy.
                    typebuilder.DefineField(field.Name, resultField, FieldAttributes.Public);
                }

                foreach (var prop in t.GetProperties())
                {
                    // Write-only properties get no copy, while readable ones get both a getter and
                    // a setter, even when the original has no setter.
                    if (!prop.CanRead)
                        continue;
                    Type propType = prop.PropertyType;
                    if (!CompatibleType(propType))
                    {
                        if (!mapping.ContainsKey(propType))
                            EmitType(name, modBuilder, propType, mapping);
                        propType = mapping[propType];
                    }
                    // The property is backed by a private field named "_yy_" plus the property
                    // name.
                    FieldBuilder backingField = typebuilder.DefineField("_yy_" + prop.Name, propType, FieldAttributes.Private);
                    PropertyBuilder propBuilder = typebuilder.DefineProperty(prop.Name, PropertyAttributes.None, propType, Type.EmptyTypes);
                    MethodBuilder getter = typebuilder.DefineMethod("get_" + prop.Name, MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.SpecialName, propType, Type.EmptyTypes);
                    ILGenerator getIL = getter.GetILGenerator();
                    // Getter body: load this, load the backing field, return it.
                    getIL.Emit(OpCodes.Ldarg_0);
                    getIL.Emit(OpCodes.Ldfld, backingField);
                    getIL.Emit(OpCodes.Ret);
                    MethodBuilder setter = typebuilder.DefineMethod("set_" + prop.Name, MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.SpecialName, null, new Type[] { propType });
                    ILGenerator setIL = setter.GetILGenerator();
                    // Setter body: load this and the value argument, then store the value into the
                    // backing field.
                    setIL.Emit(OpCodes.Ldarg_0);
                    setIL.Emit(OpCodes.Ldarg_1);
                    setIL.Emit(OpCodes.Stfld, backingField);
                    setIL.Emit(OpCodes.Ret);
                    propBuilder.SetGetMethod(getter);
                    propBuilder.SetSetMethod(setter);
                }
                // After CreateType, mapping holds the runtime type rather than the builder.
                Type resultt = typebuilder.CreateType();
                mapping[t] = resultt;
            }
        }

        /// <summary>
        /// Copies members from source onto dest by name: fields first, then readable non-indexed
        /// properties. Members missing on dest are skipped, as are literal or read-only dest fields
        /// and dest properties that cannot be written. Equal types are assigned directly, so
        /// reference values are shared; enums are converted by name; any other pair is copied
        /// recursively.
        /// </summary>
        private static void CopyContent(Object source, Object dest)
        {
            foreach (FieldInfo field in source.GetType().GetFields())
            {
                var t = dest.GetType().GetField(field.Name);
                if (t != null && !t.IsLiteral && !t.IsInitOnly)
                {
                    if (t.FieldType.Equals(field.FieldType))
                        t.SetValue(dest, field.GetValue(source));
                    else if (t.FieldType.IsEnum && field.FieldType.IsEnum)
                        t.SetValue(dest, CopyEnum(field.GetValue(source), t.FieldType));
                    else
                    {
                        // An existing dest member object is reused, so any of its content that the
                        // source does not overwrite stays.
                        Object o = t.GetValue(dest);
                        Object value = field.GetValue(source);
                        // A null destination member is created only when the source member is set
                        // and its type has a parameterless constructor. Otherwise the member is left
                        // null and its content is not copied.
                        if (o == null && value != null && ReflectionTools.hasEmptyConstructor(t.FieldType))
                        {
                            o = Activator.CreateInstance(t.FieldType);
                            t.SetValue(dest, o);
                        }
                        if (o != null && value != null)
                            CopyContent(value, o);
                    }
                }
            }
            foreach (PropertyInfo prop in source.GetType().GetProperties())
            {
                if (prop.CanRead && prop.GetIndexParameters().Length == 0)
                {
                    var t = dest.GetType().GetProperty(prop.Name);
                    if (t != null && t.CanWrite)
                    {
                        // Same rules as for fields: direct assignment, enum by name, otherwise a
                        // recursive copy into the existing or a newly created value.
                        if (t.PropertyType.Equals(prop.PropertyType))
                            t.SetValue(dest, prop.GetValue(source, Type.EmptyTypes), Type.EmptyTypes);
                        else if (t.PropertyType.IsEnum && prop.PropertyType.IsEnum)
                            t.SetValue(dest, CopyEnum(prop.GetValue(source, Type.EmptyTypes), t.PropertyType), Type.EmptyTypes);
                        else
                        {
                            Object o = t.GetValue(dest, Type.EmptyTypes);
                            Object value = prop.GetValue(source, Type.EmptyTypes);
                            if (o == null && value != null && ReflectionTools.hasEmptyConstructor(t.PropertyType))
                            {
                                o = Activator.CreateInstance(t.PropertyType);
                                t.SetValue(dest, o, Type.EmptyTypes);
                            }
                            if (o != null && value != null)
                                CopyContent(value, o);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Types that need no copy are primitives, string, and any type whose namespace starts with
        /// "System", such as DateTime or List&lt;T&gt;; arrays count too, since their namespace is
        /// System. Every other type, including types in the global namespace, gets an emitted copy.
        /// </summary>
        private static bool CompatibleType(Type t)
        {
            // Namespace is null for types in the global namespace, so it is checked before
            // StartsWith.
            return (t.IsPrimitive || t.Equals(typeof(string))) || (t.Namespace != null && t.Namespace.StartsWith("System"));
        }

        /// <summary>
        /// Converts a kernel value to its copy when the value's exact runtime type is a key of
        /// mapping; otherwise, or when mapping is null, value is returned as it is. value must not
        /// be null, since GetType is called on it.
        /// </summary>
        public static object MapObjectToGUI(object value, Dictionary<Type, Type> mapping)
        {
            Type t = value.GetType();
            if (mapping != null && mapping.ContainsKey(t))
            {
                Type copyType = mapping[t];
                if (copyType.IsEnum)
                    return CopyEnum(value, copyType);
                else
                    return CopyObject(value, copyType);
            }
            else
                return value;
        }

        /// <summary>
        /// Reverse direction: KeyOf gives the original type for the copy's runtime type. When it
        /// yields null, or when mapping is null, value is returned unchanged.
        /// </summary>
        public static object MapObjectToKernel(object value, Dictionary<Type, Type> mapping)
        {
            if (mapping != null)
            {
                Type t = value.GetType();
                Type s = mapping.KeyOf(t);
                if (s != null)
                {
                    if (s.IsEnum)
                        return CopyEnum(value, s);
                    else
                        return CopyObject(value, s);
                }
            }
            return value;
        }

        /// <summary>
        /// Converts by name: the "g" format gives the member name, and Parse reads it back in
        /// targetEnum; a value without a name is formatted as its number and parsed as that number.
        /// </summary>
        private static object CopyEnum(object sourceEnum, Type targetEnum)
        {
            string sourceS = Enum.Format(sourceEnum.GetType(), sourceEnum, "g");
            Object targetEnumObject = Enum.Parse(targetEnum, sourceS);
            return targetEnumObject;
        }

        /// <summary>
        /// targetType needs a public parameterless constructor; emitted copies get a default one,
        /// because none is defined for them explicitly.
        /// </summary>
        private static object CopyObject(object sourceObject, Type targetType)
        {
            Object targetObject = Activator.CreateInstance(targetType);
            CopyContent(sourceObject, targetObject);
            return targetObject;
        }
    }

    public static class EmitAssemblyBuilderUnitTestBridge
    {
        public static byte[] EmitAssembly(string name, List<Type> types, out Dictionary<Type, Type> mapping)
        {
            throw new InvalidOperationException();
        }

        public static object MapObjectToKernel(object value, Dictionary<Type, Type> mapping)
        {
            throw new InvalidOperationException();
        }

        public static object MapObjectToGUI(object value, Dictionary<Type, Type> mapping)
        {
            throw new InvalidOperationException();
        }
    }
}
