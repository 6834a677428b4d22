/*
 * Keeps two registries: one maps fanning operator strings to IFannedValue implementation types,
 * the other maps plain value types to IFannedValueContainer types. It builds instances of both
 * through reflection, and converts objects among plain values, fanned values and containers by
 * looking up those registries. It also serializes fanned values and containers into
 * ManagedTreeItem trees and rebuilds them. Static helpers coerce values to double, int, Color,
 * LumosColor and Position, resolving "{...}" parameter strings through ParameterManager and a Jace
 * formula. Registration happens in IManager.initialize, so the registries are empty until that
 * call and every conversion misses before it; most conversions log failures and return null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using Lumos.GUI.UICustomization;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Kernel.Scene.Fanning.Parameter;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Resource.Serializer;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Fanning.Parameter;
using Position = org.symefen.lumos.Kernel.PropertyType.Position;
using Scale = org.symefen.lumos.Kernel.PropertyType.Scale;
namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    public class FannedValueManager : AbstractManagerAndService, ILumosManager, IManager, ILumosService, IService, IResourceSerializer
    {
        /// <summary>
        /// Created eagerly when the class is first used; the private constructor leaves getInstance
        /// as the only way to reach it.
        /// </summary>
        private static readonly FannedValueManager instance = new FannedValueManager();

        /// <summary>
        /// Operator string to value type. Each operator maps to exactly one type because
        /// registerValueType rejects duplicates; the empty string is the default operator used when
        /// a plain value is wrapped.
        /// </summary>
        private readonly Dictionary<string, Type> registeredValues = new Dictionary<string, Type>();

        /// <summary>
        /// Source value type to container type. Several source types may share one container type,
        /// as ColorFannedValue does for LumosColor and Color, which is why Containers applies
        /// Distinct.
        /// </summary>
        private readonly Dictionary<Type, Type> registeredContainers = new Dictionary<Type, Type>();

        private FannedValueManager()
        {
        }

        public static FannedValueManager getInstance()
        {
            return instance;
        }

        public ReadOnlyCollection<string> Operators
        {
            // Ordered longest first, so an operator that is a prefix of another comes after it. A
            // new list is built on each call.
            get { return (from c in registeredValues.Keys orderby c.Length descending select c).ToList().AsReadOnly(); }
        }

        public ReadOnlyCollection<Type> Containers
        {
            get { return (from c in registeredContainers.Values.Distinct() select c).ToList().AsReadOnly(); }
        }

        public ReadOnlyCollection<Type> ContainerTypes
        {
            get { return (from c in registeredContainers.Keys select c).ToList().AsReadOnly(); }
        }

        /// <summary>
        /// Exact type lookup: a subclass of a registered type is not matched, and an unregistered
        /// type gives null.
        /// </summary>
        public Type GetContainer(Type valueType)
        {
            if (registeredContainers.ContainsKey(valueType))
                return registeredContainers[valueType];
            return null;
        }

        public void registerValueType<T>() where T : IFannedValue
        {
            registerValueType(typeof (T));
        }

        /// <summary>
        /// Every check runs before the registry is written, so a rejected type leaves no partial
        /// entries. The (string, object[]) constructor is the one getValueInstance calls; the empty
        /// constructor is needed to build the probe instance below and read its operators.
        /// </summary>
        public void registerValueType(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException("valueType");
            if (valueType.IsAbstract) throw new WrongValueTypeException("The Type " + valueType + " is abstract");
            if (!valueType.IsClass) throw new WrongValueTypeException("The Type " + valueType + " is not a classtype");
            if (!ReflectionTools.implementsInterface(valueType, typeof (IFannedValue)))
                throw new WrongValueTypeException("The Type " + valueType + " doesn't implement IFannedValue");
            if (!ReflectionTools.hasEmptyPublicConstructor(valueType, false))
                throw new WrongValueTypeException(
                    "The Type " + valueType + " doesn't have an empty public Constructor");
            if (!ReflectionTools.hasPublicConstructorWithTypes(valueType, new Type[] {typeof (string), typeof (object[])}))
                throw new WrongValueTypeException(
                    "The Type " + valueType + " doesn't have a Constructor (string, object[])");
            IFannedValue instance = (IFannedValue)Activator.CreateInstance(valueType);
            // A type that declares no operators is registered under "", making it the default that
            // convertToValueInstance uses for plain values.
            IEnumerable<string> ops = LumosTools.Empty(instance.Operators) ? LumosTools.ToEnumerable("") : instance.Operators.NotNull();
            // Checked before trimming: a non-empty all-whitespace operator would otherwise trim to
            // "" and silently become the default. "" itself passes.
            if (ops.Any(c => c.Length > 0 && c.Trim() == ""))
                throw new WrongValueTypeException("At least one operator is only whitespaces: \"" + ops.Implode("\",\"") + "\"");
            // ToList fixes the trimmed, de-duplicated set so the later queries do not re-run the
            // projection.
            ops = ops.Select(c => c.Trim()).Distinct().ToList();
            IEnumerable<string> oc = ops.Intersect(LumosConstants.INVALID_FANNING_OPS);
            if (oc.NotEmpty())
                throw new WrongValueTypeException("These operators are not permitted: \"" + oc.Implode("\",\"") + "\"");
            // String.Intersect compares characters, so any shared character rejects the operator.
            // For example, op "ab" against invalid "bc" reports Overlap ['b']. The empty operator
            // has no characters and never matches.
            var oi = from o in ops from i in LumosConstants.INVALID_FANNING_OPS select new { Op = o, Invalid = i, Overlap = i.Intersect(o).ToList() } into c where c.Overlap.Count > 0 select c;
            if (oi.NotEmpty())
                throw new WrongValueTypeException("These operators do overlap with not permitted: \"" + oi.Select(c => string.Format("Op: {0}, Invalid: {1}, Overlap: ['{2}']", c.Op, c.Invalid, c.Overlap.Implode("','"))).Implode("\",\"") + "\"");
            // Duplicates are checked against all operators of the type at once, so either all of
            // its operators are registered or none.
            IEnumerable<string> al = ops.Intersect(registeredValues.Keys);
            if (al.NotEmpty())
                throw new WrongValueTypeException("For these operators is already a value registered: " + al.Implode("\",\""));

            // Several operators of one type all point to the same Type entry.
            foreach (string op in ops)
                registeredValues[op] = instance.GetType();
        }

        public void registerContainerType<T>(Type sourceType) where T : IFannedValueContainer
        {
            registerContainerType(sourceType, typeof (T));
        }

        /// <summary>
        /// The container type must have a (FannedValueCreationContext) constructor, because
        /// getContainerInstance creates containers with exactly that argument.
        /// </summary>
        public void registerContainerType(Type sourceType, Type containerType)
        {
            if (sourceType == null) throw new ArgumentNullException("sourceType");
            if (containerType == null) throw new ArgumentNullException("containerType");
            if (containerType.IsAbstract)
                throw new WrongValueTypeException("The Type " + containerType + " is abstract");
            if (!containerType.IsClass)
                throw new WrongValueTypeException("The Type " + containerType + " is not a classtype");
            if (!ReflectionTools.implementsInterface(containerType, typeof (IFannedValueContainer)))
                throw
                    new WrongValueTypeException("The Type " + containerType +
                                                " doesn't implement IFannedValueContainer");
            if (!ReflectionTools.hasPublicConstructorWithTypes(containerType, new[] {typeof (FannedValueCreationContext)}))
                throw
                    new WrongValueTypeException("The Type " + containerType +
                                                " doesn't have a Constructor (FannedValueCreationContext)");
            var hasAttribute = ReflectionTools.hasAttributeAttached<SupportsTypeAttribute>(containerType);
            if (!hasAttribute)
            {
                // Generic bases are reduced to their definitions, so a base of
                // AbstractFannedValueContainer<double> matches the open generic
                // AbstractFannedValueContainer<>.
                var inheritances = ReflectionTools.getInheritances(containerType, false).Select(c => c.IsGenericType ? c.GetGenericTypeDefinition() : c);
                hasAttribute = inheritances.Contains(typeof (AbstractFannedValueContainer<>));
            }
            if (!hasAttribute)
                throw
                    new WrongValueTypeException("The Type " + containerType +
                                                " doesn't have a SupportsTypeAttribute attached nor does it inherrit from AbstractFannedValueContainer!");
            // Only the source type must be unique; one container type may be registered for
            // several source types.
            if (!registeredContainers.ContainsKey(sourceType))
                registeredContainers[sourceType] = containerType;
            else
                throw new AlreadyRegisteredException("For this Type a Container is already registered!");
        }

        /// <summary>
        /// Follows the same branch order as convertToValueInstance but only checks that an operator
        /// is registered, not that construction would succeed. A plain value depends on a default
        /// "" operator existing.
        /// </summary>
        public bool canConvertToValueInstance(object value)
        {
            try
            {
                if (value == null)
                    return false;
                if (value is IFannedValue)
                    return true;
                if (value is IFannedValueContainer)
                    return registeredValues.ContainsKey(((IFannedValueContainer)value).Operator);
                return registeredValues.ContainsKey("");
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
            }
            return false;
        }

        /// <summary>
        /// A container is rebuilt from its Operator and its FanningValues cast to object[]. Any
        /// other object becomes the single parameter of the default "" operator. Exceptions are
        /// logged and give null.
        /// </summary>
        public IFannedValue convertToValueInstance(object value)
        {
            try
            {
                if (value == null)
                    return null;
                if (value is IFannedValue)
                    return (IFannedValue)value;
                if (value is IFannedValueContainer)
                    return getValueInstance(((IFannedValueContainer)value).Operator, (object[])((IFannedValueContainer)value).FanningValues);
                return getValueInstance("", value);
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
            }
            return null;
        }

        /// <summary>
        /// Same branches as convertToValueInstance, but string parameters are first resolved
        /// through getValueInstanceReplaceParameter. count reaches the COUNT variable of any ':'
        /// formula.
        /// </summary>
        public IFannedValue convertToValueInstanceReplaceParameter(object value, int count, string parameterDataType = "Hz")
        {
            try
            {
                if (value == null)
                    return null;
                if (value is IFannedValue)
                    return (IFannedValue)value;
                if (value is IFannedValueContainer)
                    return getValueInstanceReplaceParameter(((IFannedValueContainer)value).Operator, count, parameterDataType, (object[])((IFannedValueContainer)value).FanningValues);
                return getValueInstanceReplaceParameter("", count, parameterDataType, value);
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
            }
            return null;
        }

        public bool canConvertToContainerInstance(object value)
        {
            try
            {
                if (value == null)
                    return false;
                if (value is IFannedValueContainer)
                    return true;
                // An empty fanned value gives false. Otherwise the first element's type must have
                // a container, or every element must be a parameter string.
                if (value is IFannedValue)
                {
                    object[] values = ((IFannedValue)value).ToObjectArray();

                    if (values.Length != 0)
                    {
                        if (registeredContainers.ContainsKey(values[0].GetType()))
                            return true;
                        if (values.All(LumosTools.IsParameter))
                            return true;
                    }
                    return false;
                }
                // Plain values need an exact-type container registration.
                return registeredContainers.ContainsKey(value.GetType());
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
            }
            return false;
        }

        public IFannedValueContainer convertToContainerInstance(object value, EUiValueType uitype = EUiValueType.FREE_INPUT)
        {
            try
            {
                if (value == null)
                    return null;
                if (value is IFannedValueContainer)
                    return (IFannedValueContainer)value;
                if (value is IFannedValue)
                {
                    object[] values = ((IFannedValue)value).ToObjectArray();
                    // Only the first operator of the fanned value is kept for the container.
                    return getContainerInstance(((IFannedValue)value).Operators[0], uitype, values);
                }
                return getContainerInstance("", uitype, value);
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
            }
            return null;
        }

        public IFannedValue getValueInstance(string op, params object[] paras)
        {
            try
            {
                if (registeredValues.ContainsKey(op))
                {
                    Type type = registeredValues[op];
                    // paras is passed as the object[] argument of the (string, object[])
                    // constructor. An unregistered operator returns null without logging; a
                    // constructor exception is logged and also gives null.
                    return (IFannedValue)Activator.CreateInstance(type, op, paras);
                }
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
            }
            return null;
        }

        public IFannedValue getValueInstanceReplaceParameter(string op, int count, string parameterDataType = "Hz", params object[] paras)
        {
            try
            {

                // Replaces each string element of the passed array in place, so an array handed in
                // by the caller is altered. Non-string elements are left as they are.
                for (int i = 0; i < paras.Length; i++)
                    if (paras[i] is string)
                        paras[i] = getValueFromParameter((string)paras[i], count, parameterDataType);
                return getValueInstance(op, paras);
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
            }
            return null;
        }

        public IFannedValueContainer getContainerInstance(string op, EUiValueType uitype, params object[] paras)
        {
            try
            {
                if (paras.Length != 0)
                    if (paras[0] != null && (registeredContainers.ContainsKey(paras[0].GetType()) || LumosTools.IsParameter(paras[0])))
                    {
                        // A parameter string is resolved with count 1 and "Hz" only to learn its
                        // runtime type, for example a double selects NumericFannedValue. If that
                        // type is unregistered, the indexer throws and the catch below returns
                        // null.
                        Type type = registeredContainers[(LumosTools.IsParameter(paras[0]) ? getValueFromParameter((string)paras[0], 1, "Hz") : paras[0]).GetType()];
                        // The context gets the original, unresolved parameters.
                        var context = new FannedValueCreationContext(op, paras, uitype);
                        var fv = (IFannedValueContainer)Activator.CreateInstance(type, context);
                        // A container that reports itself invalid is discarded and null is
                        // returned.
                        if (fv.isValid)
                            return fv;
                    }
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
            }
            return null;
        }

        /// <summary>
        /// Scales chosen components of each base element by percent and rebuilds them as
        /// typeToExtract under the base's first operator. For example, element vector [10, 20, 30]
        /// with indexes {0, 2} and percent 0.5 becomes [5, 15]. Every element is read with the
        /// default converter of the first element's type.
        /// </summary>
        public IFannedValue extractInstance(Type typeToExtract, double percent, object baseValue, params int[] indexesToExtract)
        {
            if (!canConvertToValueInstance(baseValue))
                throw new ArgumentException("Can't convert baseValue into a value instance!", "baseValue");
            var bi = convertToValueInstance(baseValue);
            object[] baseValues = bi.ToObjectArray();
            if (baseValues.Length == 0)
                throw new ArgumentException("FannedBaseValues are empty!");
            // The target converter's cardinality is the number of requested indexes.
            var to = ConverterManager.getInstance().getConverterInstance(typeToExtract, indexesToExtract.Length);
            var bo = ConverterManager.getInstance().getDefaultConverterInstance(baseValues[0].GetType());
            if (to == null)
                throw new ArgumentException("No converter found for Type to Extract: " + typeToExtract + " and Cardinality: " + indexesToExtract.Length);
            if (bo == null)
                throw new ArgumentException("No converter found for Base to Merge: " + baseValues[0].GetType());

            var bl = new List<TypeConverterContext>();
            var tl = new List<TypeConverterContext>();
            for (int i = 0; i < baseValues.Length; i++)
            {
                var context = bo.convertToDoubleVector(baseValues[i]);
                bl.Add(context);
                // Each target context keeps the source element's Max and Min.
                tl.Add(new TypeConverterContext(new double[indexesToExtract.Length], typeToExtract, context.Max, context.Min));
            }
            for (int i = 0; i < indexesToExtract.Length; i++)
            {
                var x = indexesToExtract[i];
                for (int n = 0; n < bl.Count; n++)
                {
                    var c = bl[n];
                    var pc = tl[n];

                    // i indexes the target vector and x the source vector; an x beyond the source
                    // length throws.
                    pc.Value[i] = c.Value[x] * percent;

                }
            }
            object[] oc = new object[tl.Count];
            for (int n = 0; n < oc.Length; n++)
                oc[n] = to.convertFromDoubleVector(tl[n]);
            return getValueInstance(bi.Operators[0], oc);
        }

        string IResourceSerializer.SerializerName
        {
            get { return "FannedValueManager"; }
        }

        ReadOnlyCollection<Type> IResourceSerializer.SerializableTypes
        {
            get
            {
                List<Type> types = new List<Type> { typeof(IFannedValue), typeof(IFannedValueContainer) };
                return types.AsReadOnly();
            }
        }

        /// <summary>
        /// The root names match those written by serializeIFannedValue and
        /// serializeIFannedValueContainer; any other name throws ItemLoadException.
        /// </summary>
        object IResourceSerializer.deserialize(ManagedTreeItem item, List<IOError> errors)
        {
            if (item == null)
                throw new ArgumentNullException("item", "Can't Deserialize a Null Item!");

            if (errors == null)
                throw new ArgumentNullException("errors");

            switch (item.Name)
            {
                //IFannedValue
                case "SerializedIFannedValue":
                    return deserializeIFannedValue(item);
                //IFannedValueContainer
                case "SerializedIFannedValueContainer":
                    return deserializeIFannedValueContainer(item);
            }
            throw new ItemLoadException("Can't deserialize this Tree, it wasn't created by this Serializer".@_());
        }

        ManagedTreeItem IResourceSerializer.serialize(object toSerialize)
        {
            if (toSerialize == null)
                throw new ArgumentNullException("toSerialize", "Can't Serialize a Null Value!");

            // IFannedValue is tested first, so an object implementing both interfaces is stored as
            // a fanned value.
            if (toSerialize is IFannedValue)
                return serializeIFannedValue((IFannedValue)toSerialize);
            if (toSerialize is IFannedValueContainer)
                return serializeIFannedValueContainer((IFannedValueContainer)toSerialize);
            throw new InvalidOperationException("Unable to serialize this Type: " + toSerialize.GetType());
        }

        /// <summary>
        /// Stores the first operator and one "Value" child per element. In direct mode each element
        /// is stored as is. Otherwise each is stored as a double vector with its assembly-qualified
        /// type, converter cardinality, optional tag and components under keys "0", "1", and so on.
        /// </summary>
        private ManagedTreeItem serializeIFannedValue(IFannedValue value)
        {
            ManagedTreeItem item = new ManagedTreeItem("SerializedIFannedValue");
            item.setValue("Operator", value.Operators[0]);

            object[] children = value.ToObjectArray();
            HashSet<Type> types = (from c in children select c.GetType()).ToHashSet();
            bool direct;

            // Types stored as is: the three listed interfaces plus
            // Xml2ManagedTreeConverter.DirectTypes.
            HashSet<Type> typesSupportedForDirect = new HashSet<Type> { typeof(ILumosValue), typeof(IResourceSerializerSupport), typeof(IEnumObject) };
            typesSupportedForDirect.AddRange(Xml2ManagedTreeConverter.DirectTypes);

            // Direct mode needs every element type to qualify; one unsupported type switches all
            // elements to the converter path. With no elements, All is true and direct mode is
            // chosen with no children.
            direct = types.All(c => typesSupportedForDirect.Any(t => c.inherritsType(t)));

            // On the converter path, each element type needs a default converter, or the whole
            // value is rejected before any child is written.
            if (!direct && !types.All(c => ConverterManager.getInstance().hasDefaultConverter(c)))
            {
                string ts = types.Select(c => c.Name).Implode(", ");
                log.Error("Unable to serialize IFannedValue with Types: {0}", ts);
                throw new WrongValueTypeException("There is no Converter for Type: " + ts);
            }

            if (direct)
            {
                item.setValue("Direct", true);
                foreach (object o in children)
                {
                    ManagedTreeItem ci = new ManagedTreeItem("Value");
                    ci.setValue("Value", o);
                    item.AddChild(ci);
                }
            }
            else
            {
                foreach (object o in children)
                {
                    ManagedTreeItem ci = new ManagedTreeItem("Value");
                    IPropertyTypeConverter converter = ConverterManager.getInstance().getDefaultConverterInstance(o.GetType());

                    TypeConverterContext context = converter.convertToDoubleVector(o);
                    ci.setValue("ValueType", o.GetType().AssemblyQualifiedName);
                    ci.setValue("Cardinality", converter.Cardinality);
                    if (context.Tag != null)
                        ci.setValue("ValueTag", context.Tag);
                    // Keys are consecutive from "0"; deserializeIFannedValue reads them until the
                    // first missing key.
                    for (int i = 0; i < context.Value.Length; i++)
                        ci.setValue(i.ToString(), context.Value[i]);

                    item.AddChild(ci);
                }
            }
            return item;
        }

        /// <summary>
        /// Reverses serializeIFannedValue. A missing "Direct" flag means converter mode. A
        /// Cardinality of 3 requires exactly keys "0" to "2"; fewer found keys fail the count
        /// check.
        /// </summary>
        private IFannedValue deserializeIFannedValue(ManagedTreeItem item)
        {

            if (!item.hasValue<string>("Operator"))
                throw ItemLoadException.UnableToLoadIn("Operator", "IFannedValue", "FannedValueManager");
            string op = item.getValue<string>("Operator");

            List<object> children = new List<object>();
            bool direct = item.hasValue<bool>("Direct") && item.getValue<bool>("Direct");


            foreach (ManagedTreeItem ci in item.GetChildren("Value"))
            {
                if (direct)
                {
                    if (!ci.hasValue<object>("Value"))
                        throw ItemLoadException.UnableToLoadIn("Value", "IFannedValue", "FannedValueManager");
                    object value = ci.getValue<object>("Value");

                    children.Add(value);
                }
                else
                {
                    if (!ci.hasValue<int>("Cardinality"))
                        throw ItemLoadException.UnableToLoadIn("Cardinality", "IFannedValue", "FannedValueManager");
                    if (!ci.hasValue<string>("ValueType"))
                        throw ItemLoadException.UnableToLoadIn("ValueType", "IFannedValue", "FannedValueManager");

                    int c = ci.getValue<int>("Cardinality");
                    // Type.GetType resolves the assembly-qualified name written during
                    // serialization.
                    Type t = Type.GetType(ci.getValue<string>("ValueType"));

                    if (!ConverterManager.getInstance().hasConverter(t, c))
                        throw new ItemLoadException("No Converter found for Type: {0}, Cardinality: {1}".@_(t, c));
                    IPropertyTypeConverter converter = ConverterManager.getInstance().getConverterInstance(t, c);
                    List<double> vv = new List<double>();
                    for (int i = 0; ci.hasValue<double>(i.ToString()); i++)
                        vv.Add(ci.getValue<double>(i.ToString()));
                    if (vv.Count != c)
                        throw new ItemLoadException("Invalid Number of Double Values in FannedValueManager".@_());
                    // Only the values, type and tag are restored; Max and Min are not set here.
                    TypeConverterContext context = new TypeConverterContext(vv.ToArray(), t);
                    if (ci.hasValue<object>("ValueTag"))
                        context.Tag = ci.getValue<object>("ValueTag");
                    object valueObj = converter.convertFromDoubleVector(context);
                    children.Add(valueObj);
                }
            }

            // A tree with no "Value" children is rejected, including one written from an empty
            // fanned value.
            if (children.Count == 0)
                throw new ItemLoadException("No fanned Objects defined".@_());

            // An operator that is no longer registered makes this return null instead of throwing.
            return getValueInstance(op, children.ToArray());
        }

        /// <summary>
        /// A container is stored as the fanned value it converts to, under the key "Value"; its UI
        /// value type is not stored.
        /// </summary>
        private ManagedTreeItem serializeIFannedValueContainer(IFannedValueContainer container)
        {
            if (canConvertToValueInstance(container))
            {
                var value = convertToValueInstance(container);
                ManagedTreeItem item = new ManagedTreeItem("SerializedIFannedValueContainer");
                item.setValue("Value", value);
                return item;
            }
            throw new ArgumentException("Can't Serialize this Container: " + container.GetType(), "container");
        }

        /// <summary>
        /// The container is rebuilt with the default FREE_INPUT UI type. Null is returned when the
        /// fanned value has no registered container.
        /// </summary>
        private IFannedValueContainer deserializeIFannedValueContainer(ManagedTreeItem item)
        {
            if (!item.hasValue<IFannedValue>("Value"))
                throw ItemLoadException.UnableToLoad("Value", "IFannedValueContainer");
            IFannedValue value = item.getValue<IFannedValue>("Value");
            if (canConvertToContainerInstance(value))
                return convertToContainerInstance(value);
            return null;
        }

        /// <summary>
        /// Resolves the path segment at pointer case-insensitively. No segment left gives the
        /// manager itself, and an unknown segment gives null.
        /// </summary>
        private object lookupFanningValueManager(string[] parts, int pointer)
        {
            if (parts.Length == pointer)
                return this;
            if (parts[pointer].EqualsIgnoreCase("Operators"))
                return Operators;
            if (parts[pointer].EqualsIgnoreCase("Containers"))
                return Containers;
            if (parts[pointer].EqualsIgnoreCase("ContainerTypes"))
                return ContainerTypes;
            return null;
        }

        /// <summary>
        /// Registers the built-in value and container types, then the naming mapping and the
        /// serializer, then marks the manager initialized. Shutdown does not clear the registries,
        /// so a second call throws at the first re-registration.
        /// </summary>
        void IManager.initialize()
        {
            this.registerValueType<StaticFannedValue>();
            this.registerValueType<LinearFannedValue>();
            this.registerValueType<CurveFannedValue>();
            this.registerValueType<ListFannedValue>();
            this.registerValueType<ListMirrorFannedValue>();
            this.registerValueType<List2FannedValue>();
            this.registerValueType<List2MirrorFannedValue>();
            this.registerValueType<RandomFannedValue>();
            this.registerValueType<RandomMirrorFannedValue>();

            this.registerContainerType<ColorFannedValue>(typeof(LumosColor));
            this.registerContainerType<ColorFannedValue>(typeof(Color));
            this.registerContainerType<PositionFannedValue>(typeof(Position));
            this.registerContainerType<ScaleFannedValue>(typeof(Scale));
            this.registerContainerType<NumericFannedValue>(typeof(double));
            this.registerContainerType<ColorTempNumericFannedValue>(typeof(Kelvin));
            this.registerContainerType<LumosDoubleFannedValue>(typeof(LumosDouble));
            this.registerContainerType<StrobeFannedValue>(typeof(Strobe));
            this.registerContainerType<RawFannedValue>(typeof(Raw));
            this.registerContainerType<BladesFannedValue>(typeof(Blades));

            NamingManager.getInstance().registerMapping("FannedValueManager", lookupFanningValueManager);

            ResourceManager.getInstance().registerResourceSerializer(this);
            initializeManager();
        }

        /// <summary>
        /// Undoes initialize in reverse order; registered types stay in the dictionaries.
        /// </summary>
        void IManager.shutdown()
        {
            shutdownManager();
            ResourceManager.getInstance().deregisterResourceSerializer(this);
            NamingManager.getInstance().deregisterMapping("FannedValueManager");
        }

        bool IManager.IsInitialized { get { return base.IsInitialized; } }

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                return new List<Type> { typeof(NamingManager), typeof(ConverterManager), typeof(ResourceManager) }.AsReadOnly();
            }
        }

        void IService.startService()
        {
            base.startService();
        }

        void IService.stopService()
        {
            base.stopService();
        }

        string IService.ServiceName { get { return base.ServiceName; } }

        bool IService.IsStarted { get { return base.IsStarted; } }

        ReadOnlyCollection<Type> IService.ServiceDependencies
        {
            get
            {
                return new List<Type> { typeof(ConverterManager) }.AsReadOnly();
            }
        }

        /// <summary>
        /// Checked in order: a FannedParameter is resolved first; numeric primitives convert
        /// directly; a fanned value or NumericFannedValue yields its first element; a parameter
        /// string is resolved; anything else goes to the TryConvertToDouble extension. A thrown
        /// exception is rewrapped as InvalidOperationException.
        /// </summary>
        private static object ToDoubleOrParameterHandler(object value, string parameterDataType = "Hz")
        {
            try
            {
                if (value == null)
                    return null;

                if (value is FannedParameter)
                {
                    FannedParameter tmp = (FannedParameter)value;
                    value = tmp.GetFannedValue(parameterDataType);
                }
                if (value is byte || value is sbyte || value is Single ||
                    value is short || value is UInt16 || value is int ||
                    value is uint || value is long || value is ulong)
                {
                    
                    return Convert.ToDouble(value);
                }
                if (value is double)
                {
                    return (double)value;
                }

                if (value is IFannedValue)
                {
                    double erg;
                    ((IFannedValue)value).ToObjectArray()[0].TryConvertToDouble(out erg);
                    return erg;
                }
                
                if (value is NumericFannedValue)
                {
                    double erg;
                    var test = ((object[])((NumericFannedValue)value).FanningValues)[0];
                    test.TryConvertToDouble(out erg);
                    return erg;
                }

                // A string that is not a parameter falls through to the general conversion below.
                if (value is string)
                {
                    
                    if (((string) value).IsParameter())
                    {
                        double erg;
                        var test = getValueFromParameter((string) value, 1,parameterDataType);
                        // With a null data type, the raw parameter value is returned, which
                        // TryToDouble accepts only if it is a double.
                        if (parameterDataType == null)
                            return test;
                     
                     
                        if (   test != null)
                        {
                            test.TryConvertToDouble(out erg);
                            return erg;
                        }
                    }
                }
                return value.TryConvertToDouble();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(string.Format("Value of Type {0} can't convert to double", value.GetType().Name), e);
            }
        }

        /// <summary>
        /// A value that cannot be converted gives 0, not an exception.
        /// </summary>
        public static double ToDouble(object value, string parameterDataType = "Hz")
        {
            return TryToDouble(value, parameterDataType).GetValueOrDefault();
        }

        public static double? TryToDouble(object value, string parameterDataType = "Hz")
        {
            double erg;
            if (TryToDouble(value, out erg, parameterDataType))
                return erg;
            return null;
        }

        public static bool TryToDouble(object value, out double erg, string parameterDataType = "Hz")
        {
            erg = 0;
            if (value == null)
                return false;

            try
            {
                var test = ToDoubleOrParameterHandler(value, parameterDataType);

                // Only a boxed double counts as success; a handler exception is swallowed and
                // gives false.
                if (test is double)
                {
                   
                    erg = (double) test;
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Truncates toward zero and clamps. For example, 3.9 gives 3, -3.9 gives -3, 1e12 gives
        /// int.MaxValue, and NaN, infinity or an unconvertible value give 0.
        /// </summary>
        public static int ToInt(object value, string parameterDataType = "Hz")
        {
            double erg = ToDouble(value, parameterDataType);
            if (double.IsInfinity(erg) || double.IsNaN(erg))
                return 0;
            if (erg > int.MaxValue)
                return int.MaxValue;
            if (erg < int.MinValue)
                return int.MinValue;
            return (int)erg;
        }

        /// <summary>
        /// Takes the first element of a fanned value or color container. An empty array throws
        /// inside the try and gives false.
        /// </summary>
        private static bool tryToColor(object value, out object maybeColor)
        {
            maybeColor = null;

            try
            {
                if (value is IFannedValue)
                {
                    maybeColor = ((IFannedValue)value).ToObjectArray()[0];
                    return true;
                }
                if (value is ColorFannedValue)
                {
                    maybeColor = ((object[])((ColorFannedValue)value).FanningValues)[0];
                    return true;
                }
            }
            catch (Exception )
            {
            }
            return false;
        }

        public static bool TryToColor(object value, out Color c)
        {
            if (value.TryConvertToColor(out c, true))
                return true;
            // Falls back to the first element of a fanned value or container when direct
            // conversion fails; value is reused as the out target.
            if (tryToColor(value, out value) && value.TryConvertToColor(out c, true))
                return true;
            return false;
        }

        public static Color ToColor(Object value)
        {
            Color c;
            if (TryToColor(value, out c))
                return c;
            throw new InvalidOperationException(string.Format("Value of Type {0} can't convert to Color", value.GetType().Name));
        }

        public static bool TryToLumosColor(object value, out LumosColor c)
        {
            if (value.TryConvertToLumosColor(out c, true))
                return true;
            if (tryToColor(value, out value) && value.TryConvertToLumosColor(out c, true))
                return true;
            return false;
        }

        public static LumosColor ToLumosColor(Object value)
        {
            LumosColor c;
            if (TryToLumosColor(value, out c))
                return c;
            throw new InvalidOperationException(string.Format("Value of Type {0} can't convert to LumosColor", value.GetType().Name));
        }

        /// <summary>
        /// Same unwrapping as tryToColor, for position values.
        /// </summary>
        private static bool tryToPosition(object value, out object maybePosition)
        {
            maybePosition = null;
            try
            {
                if (value is IFannedValue)
                {
                    maybePosition = ((IFannedValue)value).ToObjectArray()[0];
                    return true;
                }
                if (value is PositionFannedValue)
                {
                    maybePosition = ((object[])((PositionFannedValue)value).FanningValues)[0];
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool TryToPosition(object value, out Position p)
        {
            if (value.TryConvertToPosition(out p))
                return true;
            if (tryToPosition(value, out value) && value.TryConvertToPosition(out p))
                return true;
            return false;
        }

        public static Position ToPosition(Object value)
        {
            Position p;
            if (TryToPosition(value, out p))
                return p;
            throw new InvalidOperationException(string.Format("Value of Type {0} can't convert to Position", value.GetType().Name));
        }

        /// <summary>
        /// Braces are trimmed from both ends only, and the trimmed text is used for the lookup.
        /// Text after ':' is a formula suffix applied to the parameter's value through
        /// processFactor.
        /// </summary>
        public static object getValueFromParameter(string value, int count, string parameterDataType = "Hz")
        {
            IParameter parameter = ParameterManager.getInstance().GetParameterInstance(value.Trim(new[] { '{', '}' }), true);
            if (!value.Contains(':'))
                return parameter.GetValue(parameterDataType);
            // The parameter value must be a boxed double here, or the cast throws.
            return processFactor((double)parameter.GetValue(parameterDataType), value, count);
        }

        /// <summary>
        /// Prefixes the text between the first and second ':' with "x", with x bound to value and
        /// COUNT to count. For example, "{P:*COUNT}" with value 10 and count 4 evaluates "x*COUNT"
        /// to 40.
        /// </summary>
        private static double processFactor(double value, string stringValue, int count)
        {
            string formula = "x" + stringValue.Split(':')[1].Replace("}", "");
            var parameters = new Dictionary<string, double> { { "x", (double)value }, { "COUNT", (double)count } };

            // A new engine is created on every call.
            var engine = new Jace.CalculationEngine();
            double result = engine.Calculate(formula, parameters);
            return result;
        }
    }
}
