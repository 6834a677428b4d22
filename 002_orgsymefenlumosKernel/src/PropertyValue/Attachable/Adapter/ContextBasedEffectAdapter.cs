/*
 * Applies the effect vectors of adapted effects to only those parts of a property value that each
 * effect's sub-property context points at. A context with StartIndex >= 0 is added element by
 * element onto the converted value array starting at that index. A context with StartIndex -1 and
 * Cardinality 1 changes one named sub-value of an ILumosValue, clamped to the context's bounds.
 * Which of the two paths run is computed from the contexts, cached, and recomputed after each
 * SetSubPropertyContext.
 */
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.PropertyValue.Effect;
using org.symefen.lumos.Kernel.PropertyValue.Filter;
using org.symefen.lumos.Kernel.Resource;

using System;
using System.Linq;
using System.Collections.Generic;

using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter
{
    public class ContextBasedEffectAdapter : EffectAdapter
    {
        public override String AdapteredType { get { return base.AdapteredType + "+Context"; } }

        /// <summary>
        /// Refuses every destination that is not a sub-property; for sub-properties the cardinality
        /// check decides.
        /// </summary>
        public override Boolean CanAdapt(IPropertyAttachable toAdapt, IDevicePropertyBase destProperty) {
            if(destProperty.IsSubProperty)
                return CheckAdaptCardinality(toAdapt);
            return false;
        }

        /// <summary>
        /// Array path: ChangedIndexes is recreated for each call, so flags from an earlier run do
        /// not remain. Effects without a context or with a negative StartIndex are skipped here and
        /// handled by the value path.
        /// </summary>
        protected override Boolean processValue(TypeConverterContext convertedValue) {
            Boolean changed = false;
            convertedValue.ChangedIndexes = new Boolean[convertedValue.Value.Length];
            using(var enumerator = this.GetSynchronizedEnumerator()){
                while(enumerator.MoveNext()) {
                    IPropertyValueEffect cAdaptered = enumerator.Current;
                    SubPropertyContext spc = GetSubPropertyContext(cAdaptered);
                    if (spc == null || spc.StartIndex < 0)
                        continue;

                    Double[] effects = cAdaptered.GetEffectVector();
                    // The loop ends at whichever runs out first, the value array or the effect
                    // vector. Example: StartIndex 2, value length 4, effects [0.1, 0, 0.3]:
                    // Value[2] gets 0.1 and is flagged, Value[3] gets 0 and is not flagged, and
                    // 0.3 is dropped.
                    for(Int32 i = 0; i + spc.StartIndex < convertedValue.Value.Length && i < effects.Length; i++){
                        if (Double.IsNaN(effects[i]) || Double.IsInfinity(effects[i]))
                            continue;
                        Double v = convertedValue.Value[i + spc.StartIndex] + effects[i];
                        convertedValue.Value[i + spc.StartIndex] = v;
                        // A zero element is still added but sets no flag and does not count as a
                        // change. NaN and infinity are skipped before this.
                        if (effects[i] != 0){
                            convertedValue.ChangedIndexes[i + spc.StartIndex] = true;
                            changed = true;
                        }
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Value path: the result is null and false when the input is not an ILumosValue or no
        /// effect contributes.
        /// </summary>
        protected override Boolean processValue(PropertyValue.IPropertyValue input, out PropertyValue.IPropertyValue changedValue, Boolean cloneRequired = true) {
            Boolean changed = false;
            changedValue = null;
            ILumosValue inputValue = input.Value as ILumosValue;
            if(inputValue == null)
                return false;

            Dictionary<String, Double> valueBuffer = new Dictionary<String, Double>();
            using(var enumerator = this.GetSynchronizedEnumerator()) {
                while(enumerator.MoveNext()) {
                    IPropertyValueEffect cAdaptered = enumerator.Current;
                    SubPropertyContext spc = GetSubPropertyContext(cAdaptered);
                    // Only single-valued named contexts (StartIndex -1, Cardinality 1) take part;
                    // all others belong to the array path.
                    if(spc == null || !(spc.StartIndex == -1 && spc.Cardinality == 1))
                        continue;

                    Double effect = cAdaptered.GetEffectVector()[0];
                    if(effect == 0)
                        continue;

                    // Effects on the same name build on each other through the buffer. Example:
                    // sub-value 0.8, effects 0.3 and 0.2, upper bound 1.0: 1.1 is clamped to 1.0,
                    // then 1.2 is clamped to 1.0 again. A sub-value that is not a Double starts
                    // from 0.
                    Double val = valueBuffer.TryGetWithDefault(spc.Name, inputValue.GetSubValue(spc.Name) as Double? ?? 0.0);
                    val += effect;
                    // Bounds apply only when they are boxed Doubles; any other bound type is
                    // ignored.
                    if(spc.LowerBound is Double)
                        val = Math.Max(val, (Double)spc.LowerBound);
                    if(spc.UpperBound is Double)
                        val = Math.Min(val, (Double)spc.UpperBound);

                    valueBuffer[spc.Name] = val;
                }
            }
            // The input is cloned before writing only when cloneRequired. Otherwise the sub-values
            // are written into the caller's value.
            if(valueBuffer.Count > 0){
                changedValue = cloneRequired ? input.baseClone() : input;
                ILumosValue llv = (ILumosValue)changedValue.Value;
                foreach(var cPair in valueBuffer)
                    changed |= llv.SetSubValue(cPair.Key, cPair.Value);
            }
            return changed;
        }

        protected override IPropertyTypeConverter lookupConverter(Type t) {
            if(this.SubPropertyContexts.Count == 0)
                return null;
            var subProps = this.SubPropertyContexts.Values.Where(c => c.StartIndex >= 0);
            if(subProps.Empty())
                return null;

            // Finds the highest slot any context reaches. Example: contexts (StartIndex 0,
            // Cardinality 3) and (3, 1) give 4, so a default converter with cardinality 3 is
            // refused and null is returned.
            Int32 maxCardinality = subProps.Max(c => c.StartIndex + c.Cardinality);
            IPropertyTypeConverter temp = ConverterManager.getInstance().getDefaultConverterInstance(t);
            if(temp.Cardinality >= maxCardinality)
                return temp;
            return null;
        }

        private EAdapterProcess? _convertionProcessBuffer = null;
        /// <summary>
        /// Caches the combination of the array path (Converter) and the named-value path (Value)
        /// that the current contexts need. It is None when there are no matching contexts.
        /// </summary>
        protected override EAdapterProcess ConvertionProcess {
            get {
                if(this._convertionProcessBuffer != null)
                    return this._convertionProcessBuffer.Value;
                EAdapterProcess ep = EAdapterProcess.None;
                if(this.SubPropertyContexts.Values.Any(c => c.StartIndex >= 0))
                    ep |= EAdapterProcess.Converter;
                if(this.SubPropertyContexts.Values.Any(c => c.StartIndex == -1 && c.Cardinality == 1))
                    ep |= EAdapterProcess.Value;

                this._convertionProcessBuffer = ep;
                return ep;
            }
        }

        /// <summary>
        /// Clears the cached process so that the next read takes the new context into account.
        /// </summary>
        protected override void OnSubPropertyContextSet(IPropertyValueEffect toAdapt, SubPropertyContext subProp, Boolean onLoadOrClone) {
            base.OnSubPropertyContextSet(toAdapt, subProp, onLoadOrClone);
            this._convertionProcessBuffer = null;
        }
    }
}
