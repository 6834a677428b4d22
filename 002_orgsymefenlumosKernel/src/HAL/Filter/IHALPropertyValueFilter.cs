/*
 * Declares an identified, named filter that maps one IPropertyValue to another.
 */
using org.symefen.lumos.Kernel.PropertyValue;
using System;

namespace org.symefen.lumos.Kernel.HAL.Filter
{
    public interface IHALPropertyValueFilter
    {
        String ID { get; }
        String Name { get; }

        IPropertyValue doFilter(IPropertyValue val);
    }
}
