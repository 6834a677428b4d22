/*
 * Maps a Position to (pan, tilt) and a Scale to (x, y), checking Position first. For a Position it
 * also records in IndexesToUse which of pan and tilt are set. The reverse builds a new object from
 * only the two values and the recorded type.
 */
using System;
using org.symefen.lumos.Kernel.Exceptions;

namespace org.symefen.lumos.Kernel.PropertyType.Converter {
	public class _2DTypeConverter : AbstractConverter {
		public override TypeConverterContext convertToDoubleVector(Object value) {
			Position pos = value as Position;
			if (pos != null) {
				return new TypeConverterContext(new double[] {pos.Pan, pos.Tilt}, typeof (Position)) {IndexesToUse = new[] {pos.PanSet, pos.TiltSet}};
			}
			Scale scale = value as Scale;
			if (scale != null) {
				return new TypeConverterContext(new[] { scale.ScaleX, scale.ScaleY }, typeof(Scale));
			}
			throw new UnsupportedConvertionException("Value is not convertable to Double");
		}

		public override object convertFromDoubleVector(TypeConverterContext vector) {
			// Any length other than 2, or any other recorded type, throws.
			if (vector.Value.Length == 2) {
				if (vector.ConvertedType == typeof(Position)) {
					return new Position(vector.Value[0], vector.Value[1]);
				}
				if (vector.ConvertedType == typeof(Scale)) {
					return new Scale(vector.Value[0], vector.Value[1]);
				}
			}
			throw new UnsupportedConvertionException("Vector Cardinality != 2 or Type no Position / Scale");
		}

		public override int Cardinality {
			get { return 2; }
		}

		public override Type[] SupportedTypes {
			get { return new [] {typeof (Position), typeof (Scale)}; }
		}
	}
}
