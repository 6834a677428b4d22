/*
 * Converts PropertyContext and SubPropertyContext objects to ManagedTreeItem trees and back.
 * serialize picks a path by runtime type and names the root node after it; deserialize uses that
 * root name to choose the matching reader. Both types share the writing and reading of the common
 * fields, and the sub-context adds Cardinality, StartIndex and Name on top. Optional values are
 * written only when they are non-null and read back only when present, so unset values stay unset
 * after a round trip.
 */
namespace org.symefen.lumos.Kernel.Resource.Serializer {
  using LumosLIB.Tools;
  using LumosLIB.Tools.I18n;
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Reflection;
  using org.symefen.lumos.Kernel.Exceptions;
  using org.symefen.lumos.Kernel.PropertyType;
  using org.symefen.lumos.Kernel.PropertyValue.Attachable;
  using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
  using org.symefen.lumos.Kernel.Resource;

  public sealed class PropertyContextSerializer : IResourceSerializer {


    public string SerializerName {
      get {
        return "PropertyContextSerializer";
      }
    }

    public ReadOnlyCollection<Type> SerializableTypes {
      get {
        return new List<Type> { typeof(PropertyContext), typeof(SubPropertyContext) }.AsReadOnly();
      }
    }

    public ManagedTreeItem serialize(object o) {
      if (o == null) throw new ArgumentNullException("o", "Can't Serialize a Null Value!");
      // SubPropertyContext is tested first because it is also a PropertyContext; in the other
      // order it would take the base path and lose Cardinality, StartIndex and Name.
      if (o is SubPropertyContext) return serializeSubPropertyContext((SubPropertyContext)o);
      else if (o is PropertyContext) return serializePropertyContext((PropertyContext)o);
      else throw new InvalidOperationException("Unable to serialize this Type: " + o.GetType());
    }

    public object deserialize(ManagedTreeItem item, List<IOError> error) {
      if (item == null) throw new ArgumentNullException("item", "Can't Deserialize a Null Item!");
      // The error list must be non-null, although neither deserialize path adds anything to it.
      if (error == null) throw new ArgumentNullException("error");
      // These names match the root names written by serializePropertyContext and
      // serializeSubPropertyContext; any other root gives an ItemLoadException.
      switch (item.Name) {
        case "SerializedPropertyContext":
          return deserializePropertyContext(item);
        case "SerializedSubPropertyContext":
          return deserializeSubPropertyContext(item);
        default:
          throw new ItemLoadException(Translatable._("Can't deserialize this Tree, it wasn't created by this Serializer"));
      }
    }

    private ManagedTreeItem serializePropertyContext(PropertyContext ctx) {
      ManagedTreeItem ret = new ManagedTreeItem("SerializedPropertyContext");
      FillManagedTreeItem(ctx, ret);
      return ret;
    }

    private object deserializePropertyContext(ManagedTreeItem item) {
      PropertyContext ret = new PropertyContext();

      FillPropertyContext(ret, item);
      return ret;
    }

    private void FillManagedTreeItem(PropertyContext ctx, ManagedTreeItem toFill) {
      if (ctx.UpperBound != null)
        toFill.setValue<object>("UpperBound", ctx.UpperBound);
      if (ctx.LowerBound != null)
        toFill.setValue<object>("LowerBound", ctx.LowerBound);
      if (ctx.Value != null)
        toFill.setValue<object>("Value", ctx.Value);
      if (ctx.ValueType != null)
        toFill.setValue<Type>("ValueType", ctx.ValueType);
      if (ctx.EnumValues != null) {
        // Enum values are stored under numbered keys, so three values become EnumValue_0,
        // EnumValue_1 and EnumValue_2.
        for (int i = 0; i < ctx.EnumValues.Length; i++)
          toFill.setValue<IEnumObject>("EnumValue_" + i, ctx.EnumValues[i]);
      }
      // The private flag fields are read by reflection because a null there means the flag was
      // never set, and it is then left out of the tree. A renamed field makes GetField return
      // null, and GetValue then throws NullReferenceException.
      FieldInfo hasFilterBoundsInfo = typeof(PropertyContext).GetField("_hasFilterBounds", BindingFlags.NonPublic | BindingFlags.Instance);
      bool? hasFilterBounds = (bool?)hasFilterBoundsInfo.GetValue(ctx);
      if (hasFilterBounds != null)
        toFill.setValue<bool>("HasFilterBounds", hasFilterBounds.Value);

      FieldInfo hasEnumValuesInfo = typeof(PropertyContext).GetField("_hasEnumValues", BindingFlags.NonPublic | BindingFlags.Instance);
      bool? hasEnum = (bool?)hasEnumValuesInfo.GetValue(ctx);
      if (hasEnum != null)
        toFill.setValue<bool>("HasEnumValues", hasEnum.Value);

    }

    private void FillPropertyContext(PropertyContext ctx, ManagedTreeItem source) {
      if (source.hasValue<object>("UpperBound"))
        ctx.UpperBound = source.getValue<object>("UpperBound");
      if (source.hasValue<object>("LowerBound"))
        ctx.LowerBound = source.getValue<object>("LowerBound");
      if (source.hasValue<object>("Value"))
        ctx.Value = source.getValue<object>("Value");
      if (source.hasValue<Type>("ValueType"))
        ctx.ValueType = source.getValue<Type>("ValueType");
      List<IEnumObject> vals = new List<IEnumObject>();
      // Reading stops at the first missing index, so with stored keys 0, 1 and 3 only the first
      // two values are loaded.
      for (int i = 0; source.hasValue<IEnumObject>("EnumValue_" + i); i++)
        vals.Add(source.getValue<IEnumObject>("EnumValue_" + i));
      // With no stored values, EnumValues keeps whatever the new context already holds.
      if (vals.Count > 0)
        ctx.EnumValues = vals.ToArray();
      // The flags are set only when stored, so a flag that was null when saved stays unset on the
      // loaded context.
      if (source.hasValue<bool>("HasFilterBounds"))
        ctx.HasFilterBounds = source.getValue<bool>("HasFilterBounds");
      if (source.hasValue<bool>("HasEnumValues"))
        ctx.HasEnumValues = source.getValue<bool>("HasEnumValues");
    }

    private ManagedTreeItem serializeSubPropertyContext(SubPropertyContext ctx) {
      ManagedTreeItem ret = new ManagedTreeItem("SerializedSubPropertyContext");
      FillManagedTreeItem(ctx, ret);
      ret.setValue<int>("Cardinality", ctx.Cardinality);
      ret.setValue<int>("StartIndex", ctx.StartIndex);
      ret.setValue<string>("Name", ctx.Name);
      return ret;
    }

    private object deserializeSubPropertyContext(ManagedTreeItem item) {
      SubPropertyContext ret = new SubPropertyContext();
      // The shared fields are filled first, and the three sub-context values must all be present,
      // or an ItemLoadException is thrown.
      FillPropertyContext(ret, item);

      if (!item.hasValue<int>("Cardinality"))
        throw Throw("Cardinality", "SubPropertyContext");
      if (!item.hasValue<int>("StartIndex"))
        throw Throw("StartIndex", "SubPropertyContext");
      if (!item.hasValue<string>("Name"))
        throw Throw("Name", "SubPropertyContext");
      ret.Cardinality = item.getValue<int>("Cardinality");
      ret.StartIndex = item.getValue<int>("StartIndex");
      ret.Name = item.getValue<string>("Name");
      return ret;
    }

    /// <summary>
    /// Returns the exception so that callers write throw Throw(...); the translatable message names
    /// the missing attribute, the type being read and this serializer.
    /// </summary>
    private static ItemLoadException Throw(string missingAttribute, string whatToDeserialize) {
      return new ItemLoadException(Translatable._("Unable to find {0} for {1} deserialization in {2}", missingAttribute, whatToDeserialize, "PropertyContextSerializer"));
    }
  }
}
