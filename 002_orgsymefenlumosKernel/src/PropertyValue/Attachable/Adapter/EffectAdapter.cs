/*
 * Combines a set of effects into one filter that adds their effect vectors onto an incoming
 * property value. The first effect added fixes the adapter's cardinality, and after that only
 * effects with the same cardinality pass CanAdapt. doFilter converts the value to a double vector
 * with a converter that is looked up once and then kept, lets processValue add every effect's
 * vector into it, and converts back only when something changed or the conversion was lossy.
 * Subclasses pick through ConvertionProcess whether the converter stage, the value-based
 * processValue hook, or both run. Cloning and fanning create adapters of the runtime type through
 * Activator, so subclasses need a public parameterless constructor.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.PropertyValue.Effect;
using org.symefen.lumos.Kernel.PropertyValue.Filter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter
{
    public class EffectAdapter : AbstractFilterAdapter<IPropertyValueEffect>
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(EffectAdapter));

        [Flags]
        protected enum EAdapterProcess
        {
            None = 0,
            Converter = 1,
            Value = 2
        }

        public EffectAdapter() : base(Guid.NewGuid().ToString())
        {
        }

        /// <summary>
        /// The default is the converter stage alone, so the value-based processValue overload is
        /// skipped unless a subclass adds the Value flag.
        /// </summary>
        protected virtual EAdapterProcess ConvertionProcess
        {
            get
            {
                return EAdapterProcess.Converter;
            }
        }

        private IPropertyTypeConverter converter = null;
        private int? cardinality = null;

        /// <summary>
        /// Write-once: any second assignment throws, even with the same value, which is why
        /// AddAdaptable only assigns it while it is still null.
        /// </summary>
        private int? Cardinality
        {
            get { return cardinality; }
            set
            {
                if (cardinality != null)
                    throw new InvalidOperationException("Cardinality has already been set!");
                cardinality = value;
            }
        }

        public override string Name
        {
            get
            {
                return "EffectAdapter";
            }
        }

        protected override ILumosLog Log
        {
            get
            {
                return log;
            }
        }

        public override string AdapteredType
        {
            get {
                return "Effect";
            }
        }

        public override bool CanAdapt(IPropertyAttachable toAdapt, DeviceProperties.Base.IDevicePropertyBase destProperty)
        {
            // Sub-properties are rejected before the effect type or cardinality is looked at.
            if (destProperty.IsSubProperty) return false;
            return CheckAdaptCardinality(toAdapt);
        }

        protected bool CheckAdaptCardinality(IPropertyAttachable toAdapt)
        {
            if(toAdapt is IPropertyValueEffect)
            {
                var effToAdapt = (IPropertyValueEffect) toAdapt;
                // An empty adapter accepts an effect of any cardinality; once it is fixed at, say,
                // 3, an effect with cardinality 1 is rejected.
                if (this.Cardinality != null)
                    return effToAdapt.Cardinality == this.Cardinality.Value;
                   
                return true;
            }

            return false;
        }

        public override bool AddAdaptable(IPropertyAttachable toAdapt)
        {
            var added = base.AddAdaptable(toAdapt);
            // Only the first successful add sets the cardinality; later adds leave it as it is.
            if(added && Cardinality == null)
                Cardinality = ((IPropertyValueEffect)toAdapt).Cardinality;

            return added;
        }

        protected sealed override AbstractFilter cloneAbstractFilter()
        {
            // Each effect is cloned on its own, and the context found for the original is passed,
            // as the same object, to the clone in the new adapter.
            EffectAdapter cEff = (EffectAdapter)Activator.CreateInstance(this.GetType());
            foreach(IPropertyValueEffect eff in this)
            {
                IPropertyValueEffect cur = (IPropertyValueEffect)eff.clone();
                SubPropertyContext ctx = GetSubPropertyContext(eff);
                // The first clone added also fixes the new adapter's cardinality.
                cEff.AddAdaptable(cur);

                if (ctx != null)
                    cEff.SetSubPropertyContext(cur, ctx);
            }

            return cEff;
        }

        public override IPropertyValue doFilter(IPropertyValue input)
        {
            // With no effects, the input instance itself is returned unchanged.
            if (Count == 0) return input;

            bool replace = false;
            IPropertyValue output = input;

            if((ConvertionProcess & EAdapterProcess.Converter) != 0)
            {
                // The lookup is only tried for a supported runtime type once cardinality is known;
                // if it yields null, it is tried again on the next call, and once found it is kept
                // in the field for later calls.
                if(this.converter == null && ConverterManager.getInstance().SupportedTypes.Contains(input.Value.GetType()) && Cardinality != null)
                {
                    this.converter = lookupConverter(input.Value.GetType());
                }
                if(converter != null)
                {
                    TypeConverterContext ctx = converter.convertToDoubleVector(input.Value);
                    // processValue runs first and is not skipped by short-circuiting, so the
                    // effects are always applied; a new value is built when any component changed
                    // or the round trip is lossy, and the input itself is not modified.
                    if (ctx != null && (processValue(ctx) || !ctx.ConvertionLoseless))
                    {
                        output = input.baseClone();
                        // replace tells the value stage that output is already a fresh copy, so it
                        // is called with cloneRequired set to false.
                        replace = true;
                        output.Value = converter.convertFromDoubleVector(ctx);
                    }
                }
                
            }

            if ((ConvertionProcess & EAdapterProcess.Value) != 0)
            {
                IPropertyValue changedVal;
                // The default hook returns false, so output stays as the converter stage left it.
                if (processValue(output, out changedVal, !replace)) output = changedVal;
            }

            return output;
        }

        protected virtual IPropertyTypeConverter lookupConverter(Type t)
        {
            return ConverterManager.getInstance().getConverterInstance(t, Cardinality.Value);
        }

        /// <summary>
        /// Adds each effect's vector component-wise into the converted vector, over the shorter of
        /// the two lengths, skipping NaN and infinite entries. Example: value [0.2, 0.5] and effect
        /// [0.1, 0] give [0.3, 0.5], ChangedIndexes [true, false], and a result of true. Function
        /// effects are evaluated with the real-time millisecond delta; all others use their own
        /// vector.
        /// </summary>
        protected virtual bool processValue(TypeConverterContext convertedValue)
        {
            bool? changed = false;
            // ChangedIndexes is rebuilt on every call, so flags from an earlier frame never carry
            // over.
            convertedValue.ChangedIndexes = new bool[convertedValue.Value.Length];
            using (var enumerator = GetSynchronizedEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var eff = enumerator.Current;
                    double[] result;
                    if (eff is AbstractFunctionEffect)
                        result = ((AbstractFunctionEffect)eff).GetEffectVector(Timestamp.RealTimestampMillisecondsDelta);
                    else
                        result = eff.GetEffectVector();

                    for (int i = 0; i < convertedValue.Value.Length && i < result.Length; i++)
                    {
                        if (Double.IsNaN(result[i]) || Double.IsInfinity(result[i])) continue;
                        var newVal = convertedValue.Value[i] + result[i];
                        convertedValue.Value[i] = newVal;
                        // A zero entry leaves the sum as it was and does not count as a change.
                        if (result[i] != 0)
                        {
                            convertedValue.ChangedIndexes[i] = true;
                            changed = true;
                        }
                    }
                }
            }

            return changed == true;
        }

        /// <summary>
        /// Default hook for the value stage: it produces nothing and reports no change.
        /// </summary>
        protected virtual bool processValue(IPropertyValue input, out IPropertyValue changedValue, bool cloneRequired = true)
        {
            changedValue = null;
            return false;
        }

        protected override void clearFannedChildrenBlocksInternal()
        {
            foreach(IPropertyValueEffect eff in this)
            {
                eff.clearFannedChildrenBlocks();
            }
        }

        /// <summary>
        /// Splits this adapter into count adapters: each effect yields its own children, and
        /// adapter i gets the i-th child of every effect, with each child given its parent's
        /// sub-property context. Example: 2 effects and count 3 give 3 adapters holding 2 effects
        /// each. Because it uses yield, nothing runs until the result is enumerated, and each child
        /// list must hold at least count items.
        /// </summary>
        protected override IEnumerable<AbstractFilter> getFannedChildrenBlockInternal(int count)
        {
            Dictionary<IPropertyValueEffect, SubPropertyContext> dollyContexts = new Dictionary<IPropertyValueEffect, SubPropertyContext>();
            List<IPropertyValueEffect[]> dollyList = new List<IPropertyValueEffect[]>();

            foreach (IPropertyValueEffect eff in this)
            {
                var cdList = eff.getFannedChildrenBlock(count);
                dollyList.Add(cdList);
                var ctx = GetSubPropertyContext(eff);
                if (ctx != null)
                    cdList.ForEach((eff2) => { dollyContexts.Add(eff2, ctx); });
            }

            for (int i = 0; i < count; ++i)
            {
                List<IPropertyValueEffect> eList = new List<IPropertyValueEffect>();
                dollyList.ForEach((d) =>
                {
                    eList.Add(d[i]);
                });

                // This is a lazy filter over the child-to-context map; it is evaluated when the
                // ForEach below runs.
                var dCon = dollyContexts.Where(dc => eList.Contains(dc.Key));

                EffectAdapter newAdapt = (EffectAdapter)Activator.CreateInstance(this.GetType());
                eList.ForEach((eff) => { newAdapt.AddAdaptable(eff); });
                dCon.ForEach((kvp) => { newAdapt.SetSubPropertyContext(kvp.Key, kvp.Value); });
                yield return newAdapt;
            }
        }
    }
}
