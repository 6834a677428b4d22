/*
 * Beam-level matrix property over a matrix type. It is named "Matrix" while reporting
 * "MatrixProperty" as its property name and the matrix property type.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
	public class MatrixProperty : AbstractDeviceProperty<MatrixType>
	{
	    public MatrixProperty(IDeviceBeam parentBeam) : base(parentBeam)
        {
	        Name = "Matrix";
	    }

		public override EPropertyType PropertyType
		{
			get {
				return EPropertyType.MatrixProperty;
			}
		}

	    public override string PropertyName => "MatrixProperty";
	}
}
