/*
 * Base for Modbus output parameters that keeps a fixed ushort address and forwards the sealed
 * public UpdateValue, Min and Max to protected abstract members. A subclass therefore supplies
 * only update, min and max.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Input.v2;

namespace org.symefen.lumos.Kernel.Modbus
{
    public abstract class AbstractModbusOutputSink : AbstractInputSink
    {
        public readonly ushort Address;

        public AbstractModbusOutputSink(string id, ushort address, string name, ParameterCategory category) : base(id, name, category)
        {
            Address = address;
        }
        
        protected abstract bool update(object newValue);
        /// <summary>
        /// Sealed, so every value change goes through the subclass's update, and its bool result is
        /// returned unchanged.
        /// </summary>
        public sealed override bool UpdateValue(object newValue)
        {
            return update(newValue);
        }
        public override EWellKnownInputType AutoGraphIOType
        {
            get
            {
                return EWellKnownInputType.IO_OTHER;
            }
        }


        protected abstract object min { get; }
        /// <summary>
        /// Returns whatever object the subclass's min yields, unconverted; Max works the same way
        /// through max.
        /// </summary>
        public sealed override object Min
        {
            get
            {
                return min;
            }
        }

        protected abstract object max { get; }
        public sealed override object Max
        {
            get
            {
                return max;
            }
        }
    }
}
