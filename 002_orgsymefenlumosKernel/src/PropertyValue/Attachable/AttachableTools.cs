/*
 * Copies the properties marked with UpdateParameterAttribute from one attachable to a set of
 * destinations of the exact same runtime type, by reflection. A fanned value is spread across the
 * destinations, one element each, cycling when there are more destinations than elements. A
 * fanning that contains parameters is wrapped, and each destination gets its own child of it. The
 * file also holds the result struct of such an update, a context with bounds, enum values and
 * override flags for a property value, and per-usage metadata with a typed store of shared values.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyValue.Effect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable {
    public static class AttachableTools {
        /// <summary>
        /// A fanned value is expanded to count elements; any other value becomes a one-element
        /// array and is then reused for every destination.
        /// </summary>
        public static Object[] FillObjectArrays(this Object value, int count) {
            if (value is Scene.Fanning.IFannedValue)
                return ((Scene.Fanning.IFannedValue)value).getFannedValues(count);
            else
                return new Object[] { value };
        }

        public static UpdatePropertiesResult UpdateProperties<T>(T source, IEnumerable<T> destinations, LumosLIB.Kernel.Log.ILumosLog log) {
            return UpdateProperties(source, destinations, true, log);
        }
        /// <summary>
        /// All values are read from the source and buffered before any destination is written, so
        /// every destination receives values from the same source state.
        /// </summary>
        public static UpdatePropertiesResult UpdateProperties<T>(T source, IEnumerable<T> destinations, bool expandFannings, LumosLIB.Kernel.Log.ILumosLog log) {
            if(source == null)
                throw new ArgumentNullException("source");
            if(destinations == null)
                throw new ArgumentNullException("destinations");
            Int32 destSize = destinations.Count();
            if(destSize == 0)
                return UpdatePropertiesResult.EMPTY;
            Type st = source.GetType();
            // Returns EMPTY unless every destination has exactly the source's runtime type;
            // subtypes do not match.
            if(!destinations.Select(c => c.GetType()).All(c => c == st))
                return UpdatePropertiesResult.EMPTY;
            List<KeyValuePair<PropertyInfo, Object[]>> buffered = new List<KeyValuePair<PropertyInfo, Object[]>>();
            foreach(var cProperty in GetUpdateProperties(st)) {

                Object value = cProperty.Item1.GetValue(source, null);
                // Expansion is skipped when it is turned off or the property's attribute sets
                // KeepFannedValue; the value is then assigned as it is to every destination.
                if(expandFannings && !cProperty.Item2.KeepFannedValue){
                    Boolean expanded = false;
                    if(value is Scene.Fanning.IFannedValue) {
                        Scene.Fanning.IFannedValue fanning = value as Scene.Fanning.IFannedValue;
                        expanded = fanning.ToObjectArray().Any(fv => fv.IsParameter());
                        if (expanded) {
                            // The fanning is turned into its container instance and wrapped in a
                            // FannedParameter sized to the number of destinations; destination n
                            // later gets GetChild(n).
                            buffered.Add(new KeyValuePair<PropertyInfo, Object[]>(cProperty.Item1, new Object[] { new Scene.Fanning.Parameter.FannedParameter(Scene.Fanning.FannedValueManager.getInstance().convertToContainerInstance(fanning), destSize) }));
                            continue;
                        }
                    }
                    if(!expanded) {
                        // Example: three destinations and a fanning of two values give
                        // destinations 0, 1, 2 the elements 0, 1, 0 through the modulo below.
                        Object[] fanned = AttachableTools.FillObjectArrays(value, destSize);
                        buffered.Add(new KeyValuePair<PropertyInfo, Object[]>(cProperty.Item1, fanned));
                        continue;
                    }
                }
                buffered.Add(new KeyValuePair<PropertyInfo, Object[]>(cProperty.Item1, new Object[] { value }));
            }

            Int32 counter = 0;   
            Int32 res = 0;
            foreach (T destination in destinations) {
                Boolean error = false;
                foreach (var cBuffered in buffered) {
                    try {
                        if (cBuffered.Value[0] is Scene.Fanning.Parameter.FannedParameter) {
                            cBuffered.Key.SetValue(destination, (cBuffered.Value[0] as Scene.Fanning.Parameter.FannedParameter).GetChild(counter), null);
                        } else {
                            // A one-element array gives every destination the same value.
                            cBuffered.Key.SetValue(destination, cBuffered.Value[counter % cBuffered.Value.Length], null);
                        }
                    } catch(Exception ex){
                        if(log != null)
                            log.Error("Error when Setting Parameter {0} in Type {1}.", ex, cBuffered.Key.Name, destination.GetType());
                        // A failed property is logged and the rest are still set on this
                        // destination, but the destination is not counted as processed.
                        error = true;
                    }
                }
                counter++;
                if(!error)
                    res++;
            }
            // Reports the number of buffered properties and the number of destinations written
            // without error.
            return new UpdatePropertiesResult(buffered.Count, res);
        }

        public static IEnumerable<Tuple<PropertyInfo, UpdateParameterAttribute>> GetUpdateProperties(Object source) {
            if(source == null)
                throw new ArgumentNullException("source");
            return GetUpdateProperties(source.GetType());
        }

        public static IEnumerable<Tuple<PropertyInfo, UpdateParameterAttribute>> GetUpdateProperties(Type st) {
            foreach(var cProperty in st.GetProperties().Where(c => c.CanRead && c.CanWrite)) {
                UpdateParameterAttribute att = cProperty.GetCustomAttributes(true).OfType<UpdateParameterAttribute>().FirstOrDefault();
                // With Inherrit false, a property counts only when it is declared on exactly that
                // type, not when it is inherited from a base class.
                if(att != null && (att.Inherrit || cProperty.DeclaringType == st))
                    yield return Tuple.Create(cProperty, att);
            }
        }
    }

    public struct UpdatePropertiesResult {
        /// <summary>
        /// The -1 counts tell "nothing attempted" apart from a run that processed zero items.
        /// </summary>
        public static readonly UpdatePropertiesResult EMPTY = new UpdatePropertiesResult(-1, -1);

        public readonly Int32 PropertysProcessed;
        public readonly Int32 DestinationsProcessed;

        public UpdatePropertiesResult(Int32 props, Int32 dest) {
            this.PropertysProcessed = props;
            this.DestinationsProcessed = dest;
        }

        /// <summary>
        /// Sums both counters over the input. The input is converted to a list when needed so that
        /// it is enumerated only once per sum.
        /// </summary>
        public static UpdatePropertiesResult Union(IEnumerable<UpdatePropertiesResult> input) {
            input = input.ToListIfRequired(LumosTools.EToCollectionBehaviour.ContentCopyRequiresReadOnly);
            Int32 p = input.Sum(c => c.PropertysProcessed);
            Int32 d = input.Sum(c => c.DestinationsProcessed);
            return new UpdatePropertiesResult(p, d);
        }
    }

    [Serializable()]
    public class PropertyContext : IEquatable<PropertyContext>
    {
        /// <summary>
        /// Null means that no explicit value was set, and the matching Has… property then derives
        /// its value from the data.
        /// </summary>
        private bool? _hasFilterBounds = null;
        private bool? _hasEnumValues = null;

        public Object UpperBound { get; set; }
        public Object LowerBound { get; set; }
        public Boolean HasFilterBounds {
            // Without an explicit value, a property has filter bounds if either bound is non-null.
            get { return _hasFilterBounds != null ? _hasFilterBounds.GetValueOrDefault() : this.UpperBound != null || this.LowerBound != null; }
            set { _hasFilterBounds = value; }
        }
        /// <summary>
        /// Referenzwert des 2D Files
        /// </summary>
        public Object Value { get; set; }
        /// <summary>
        /// Zugewiesener .Net Type    
        /// </summary>
        public Type ValueType { get; set; }
        public PropertyType.IEnumObject[] EnumValues { get; set; }
        public Boolean HasEnumValues {
            get { return _hasEnumValues != null ? _hasEnumValues.GetValueOrDefault() : EnumValues.NotEmpty(); }
            set { _hasEnumValues = value; }
        }

        public void CopyValues(PropertyContext ctx) {
            this.UpperBound = ctx.UpperBound;
            this.LowerBound = ctx.LowerBound;
            this.Value = ctx.Value;
            this.ValueType = ctx.ValueType;
            this.EnumValues = ctx.EnumValues;

            // The explicit flags are copied too, so the copy derives or overrides HasFilterBounds
            // and HasEnumValues in the same way.
            this._hasEnumValues = ctx._hasEnumValues;
            this._hasFilterBounds = ctx._hasFilterBounds;
        }

        public override bool Equals(object obj) {
            if(obj is PropertyContext)
                return this.Equals((PropertyContext)obj);
            return false;
        }

        public bool Equals(PropertyContext other) {
            if(other == null)
                return false;
            // Compares the explicit override flags rather than the derived Has… values, and
            // compares the enum values through EqualsContent instead of by reference.
            return Object.Equals(this.UpperBound, other.UpperBound)
                && Object.Equals(this.LowerBound, other.LowerBound)
                && Object.Equals(this.Value, other.Value)
                && Object.Equals(this.ValueType, other.ValueType)
                && this.EnumValues.EqualsContent(other.EnumValues)
                && Object.Equals(this._hasFilterBounds, other._hasFilterBounds)
                && Object.Equals(this._hasEnumValues, other._hasEnumValues);
        }
    }

    /// <summary>
    /// Gives one filter usage its device count, filter index and group size, plus a typed store of
    /// values shared under string keys.
    /// </summary>
    public sealed class UsingContextMetadata
    {
        public readonly Int32 DeviceCount;
        public readonly Int32 FilterIndex;
        public readonly Int32 GroupSize;

        private readonly Dictionary<String, Object> sharedValues = new Dictionary<String, Object>();


        public UsingContextMetadata(Int32 deviceCount, Int32 filterIndex, Int32 groupSize) {
            this.DeviceCount = deviceCount;
            this.FilterIndex = filterIndex;
            this.GroupSize = groupSize;
        }

        public Int32 CalcDeviceCount{
            // The number of groups, rounded up. Example: 10 devices in groups of 3 give 4.
            get { return (Int32)Math.Ceiling((Double)this.DeviceCount / (Double)this.GroupSize); }
        }

        /// <summary>
        /// Storing null removes the key, so the store never holds a null value.
        /// </summary>
        public void SetSharedValue<T>(String key, T value) {
            if(value != null)
                this.sharedValues[key] = value;
            else
                this.sharedValues.Remove(key);
        }

        /// <summary>
        /// False when the key is missing or the stored value is not a T; value is then default(T).
        /// </summary>
        public Boolean GetSharedValue<T>(String key, out T value) {
            value = default(T);
            Object rawValue;
            if (!this.sharedValues.TryGetValue(key, out rawValue))
                return false;
            if (rawValue is T){
                value = (T)rawValue;
                return true;
            }
            return false;
        }
    }

    //- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - 
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public class UpdateParameterAttribute : Attribute
    {
        /// <summary>
        /// Inherrit lets GetUpdateProperties accept the property on derived types. KeepFannedValue
        /// makes UpdateProperties pass a fanned value unchanged instead of spreading it.
        /// </summary>
        public readonly Boolean Inherrit = true;
        public readonly Boolean KeepFannedValue = false;

        public UpdateParameterAttribute(Boolean inherrit = true, Boolean keepFannedValue = false) {
            this.Inherrit = inherrit;
            this.KeepFannedValue = keepFannedValue;
        }
    }
}
