/*
 * Flattens every segment colour of a Radix into one vector, three RGB slots per segment in ring
 * order, using the helpers inherited from RGBColorConverter. The ring layout and the Empty flag
 * travel in Tag, because the vector alone cannot say how its slots split into rings.
 */
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Exceptions;
using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    public class RadixConverter : RGBColorConverter
    {
        public override TypeConverterContext convertToDoubleVector(Object value)
        {
            Radix obj = value as Radix;
            if (obj != null)
            {
                int[] rings = obj.RingSegments;
                // The length is three times the total segment count. Rings {1, 4} give 15 slots,
                // and the segment at ring 1, position 2 starts at slot (1 + 2) * 3 = 9.
                double[] result = new double[rings.Sum() * 3];
                // An empty Radix leaves every slot at zero.
                if (!obj.Empty)
                {
                    int index = 0;
                    for (int i = 0; i < obj.Rings; i++)
                    {
                        int segments = obj[i];
                        for (int p = 0; p < segments; p++)
                        {
                            this.convertToDoubleVector(obj[i, p], result, index);
                            index += 3;
                        }
                    }
                }
                TypeConverterContext tcc = new TypeConverterContext(result.ToArray(), typeof(Radix));
                tcc.Tag = Tuple.Create(obj.Empty, rings);
                return tcc;
            }
            throw new UnsupportedConvertionException("Value is no Radix");
        }
        public override Object convertFromDoubleVector(TypeConverterContext vector)
        {
            Tuple<bool, int[]> t = vector.Tag as Tuple<bool, int[]>;
            if (t != null && vector.ConvertedType == typeof(Radix))
            {
                int size = t.Item2.Sum() * 3;
                // Checks that the vector length matches the ring layout from Tag before any slot
                // is read.
                if (vector.Value.Length != size) throw new UnsupportedConvertionException("Vector Cardinality != " + size);
                Radix result = Radix.FromRings(t.Item2);
                if (t.Item1)
                {
                    // For an empty source, the vector values are ignored and a fresh Radix with
                    // the same rings is marked Empty.
                    result.Empty = true;
                    return result;
                }
                else
                {
                    int index = 0;
                    for (int i = 0; i < result.Rings; i++)
                    {
                        int segments = result[i];
                        for (int p = 0; p < segments; p++)
                        {
                            result[i, p] = this.convertFromDoubleVector(vector.Value, index);
                            index += 3;
                        }
                    }
                    return result;
                }
            }
            throw new UnsupportedConvertionException("Type not Radix or Size unknown");
        }

        /// <summary>
        /// Cardinality stays 3 from RGBColorConverter, so the manager files this converter under
        /// Radix with cardinality 3, whatever the real vector length.
        /// </summary>
        public override Type[] SupportedTypes
        {
            get
            {
                return new Type[] { typeof(Radix) };
            }
        }
    }
}
