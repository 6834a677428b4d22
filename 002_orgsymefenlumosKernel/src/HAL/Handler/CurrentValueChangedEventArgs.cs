/*
 * Carries the event data for a changed current value: the property, the handler node involved and
 * the new value, each fixed at construction.
 */
using System;
using org.symefen.lumos.Kernel.DeviceProperties.Base;

namespace org.symefen.lumos.Kernel.HAL.Handler {
  
  public class CurrentValueChangedEventArgs : System.EventArgs{
    public readonly IDevicePropertyBase Property;
    public readonly IPropertyHandlerNode Node;
    public readonly object NewCurrentValue;

    public CurrentValueChangedEventArgs(IDevicePropertyBase prop, IPropertyHandlerNode node, object ncv) {
      Property = prop;
      Node = node;
      NewCurrentValue = ncv;
    }
  }
}
