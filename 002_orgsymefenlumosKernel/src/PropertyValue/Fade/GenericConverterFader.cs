/*
 * Fades any value that a type converter can express as a double vector: both values are converted,
 * each component is weighted, and the result is converted back using the end context as a
 * template. The last start and end values and their contexts are kept in fields and matched with
 * EqualsReferential, so repeated fades between the same pair skip conversion; this cache is
 * per-instance state.
 */
using System;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyType.Converter;

namespace org.symefen.lumos.Kernel.PropertyValue.Fade
{
    public class GenericConverterFader : AbstractFader<object>
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(GenericConverterFader));

        private readonly IPropertyTypeConverter converter;

        private object startCache;
        private object endCache;

        private TypeConverterContext startCtx;
        private TypeConverterContext endCtx;

        public GenericConverterFader(IPropertyTypeConverter converter)
        {
            if (converter == null) throw new ArgumentNullException("converter");
            this.converter = converter;
        }

        protected override object fade(object startValue, object endValue, double percentStart, double percentEnd)
        {
            // Contexts of different lengths cannot be blended, so both cache keys are cleared to
            // force a new conversion of both values below.
            if (startCtx != null && endCtx != null && startCtx.Value.Length != endCtx.Value.Length)
            {
                //Caching does not work anymore; so reset caches
                startCache = null;
                endCache = null;
            }

            if (startCache == null || !startCache.EqualsReferential(startValue))
            {
                startCache = startValue;
                startCtx = converter.convertToDoubleVector(startValue);
            }
            if (endCache == null || !endCache.EqualsReferential(endValue))
            {
                endCache = endValue;
                endCtx = converter.convertToDoubleVector(endValue);
            }

            if (startCtx.Value.Length == endCtx.Value.Length)
            {
                //Fade color values
                double[] fadedValues = new double[startCtx.Value.Length];
                for (int i = 0; i < startCtx.Value.Length; i++)
                {
                    // A null IndexesToUse means every component is used; a component used by only
                    // one side takes that side's weighted value alone, e.g. start 0.8 at weight
                    // 0.5 with end unused gives 0.4.
                    bool startUse = startCtx.IndexesToUse == null || startCtx.IndexesToUse[i];
                    bool endUse = endCtx.IndexesToUse == null || endCtx.IndexesToUse[i];

                    double startValue2 = startCtx.Value[i] * percentStart;
                    double endValue2 = endCtx.Value[i] * percentEnd;
                    if (startUse && endUse)
                        fadedValues[i] = startValue2 + endValue2;
                    else if (startUse)
                        fadedValues[i] = startValue2;
                    else
                        fadedValues[i] = endValue2;
                }

                //Build context with faded channels
                return converter.convertFromDoubleVector(TypeConverterContext.FromTemplate(endCtx, fadedValues));
            }
            else
            {
                log.Debug("StartCtx.Lenght != EndCtx.Length: {0}, {1}", startCtx.Value.Length, endCtx.Value.Length);
                //No idea what to do, so invalidate cache
                startCache = null;
                endCache = null;

                // When the lengths still differ, the start value is returned unfaded.
                return startValue;
            }
        }
    }
}
