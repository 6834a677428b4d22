/*
 * Declares a filter that also holds and enumerates a set of attachables, exposing them read-only
 * with a type label. CanAdapt tests an attachable against a destination property, and each held
 * attachable may carry its own sub-property context, given when it is added or set later.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Filter;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter
{
    public interface IPropertyValueFilterAdapter:IPropertyValueFilter, IEnumerable<IPropertyAttachable>
    {
        string AdapteredType { get; }
        ReadOnlyCollection<IPropertyAttachable> AdapteredEffects { get; }

        bool CanAdapt(IPropertyAttachable toAdapt, IDevicePropertyBase destProperty);

        bool AddAdaptable(IPropertyAttachable toAdapt);
        bool AddAdaptable(IPropertyAttachable toAdapt, SubPropertyContext subProp);
        bool RemoveAdaptable(IPropertyAttachable toAdapt);
        void SetSubPropertyContext(IPropertyAttachable toAdapt, SubPropertyContext subProp);
        SubPropertyContext GetSubPropertyContext(IPropertyAttachable toAdapt);
    }
}
