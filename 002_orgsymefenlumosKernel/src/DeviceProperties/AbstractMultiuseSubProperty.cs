/*
 * Base for sub-properties whose property name comes from the caller at construction; the name is
 * captured once, and the sealed override returns it unchanged to every subclass.
 */
using LumosLIB.Kernel;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public abstract class AbstractMultiuseSubProperty : AbstractSubProperty
    {
        private readonly string _initialName;
        protected AbstractMultiuseSubProperty(IDeviceProperty parentProperty, string propertyname, bool hidden) : base(parentProperty, hidden)
        {
            _initialName = propertyname;
        }

        public sealed override string PropertyName => _initialName;

    }
}
