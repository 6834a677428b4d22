/*
 * Declares the core device contracts. IDeviceBeam owns a list of device properties and sub-beams,
 * reports property changes through three events, and gives per-property type, current value, HAL
 * metadata and parameter get, set and test. IDeviceGroup holds devices and nested groups, offers
 * several read-only views of them, and adds, removes, replaces and moves devices. IDeviceOrGroup
 * is the base IDeviceGroup builds on: a number, an image, procedure execution and an intensity fed
 * by keyed callbacks.
 */
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.Misc;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Devices
{
   public interface IDeviceBeam : IGUIDeviceBeam, ILookupable, IHighlightable, ILumosSaveable, IDisposable
   {
      event PropertyChangedEvent DevicePropertyPropertyChanged;
      event EventHandler DevicePropertyHALInvoked;
      event EventHandler<CurrentValueChangedEventArgs> DevicePropertyCurrentValueChanged;

      IDevice ParentDevice { get; }

      IList<IDeviceProperty> Properties { get; }
      void addProperty(IDeviceProperty prop);
      /// <summary>
      /// Takes the HALHandleContext type that IPropertyHandlerNode.handleValue also receives, so a
      /// beam push and a handler run share one context shape.
      /// </summary>
      void pushPropertyValue(HALHandleContext ctx);
      IPropertyType getTypeInstance(IDeviceProperty prop);
      object getCurrentValue(IDeviceProperty prop);
      void AddSubBeam(IDeviceBeam subBeam);
      void RemoveSubBeam(IDeviceBeam subBeam);

      // DDF parsing
      DDFParseContext ParseContext { get; }

      void initialize();
      void shutdown();
      /// <summary>
      /// The caller passes the mixer register to write into, so the beam itself does not choose the
      /// target register.
      /// </summary>
      void blackout(IMixerRegister targetRegister);

      /// <summary>
      /// Parameters are addressed per property, so one beam can expose a different parameter list
      /// for each property.
      /// </summary>
      List<DevicePropertyParameter> getParameters(IDevicePropertyBase prop);

      object getParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop);

      bool setParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop);

      /// <summary>
      /// Takes the same arguments as setParameter, so a value can be checked and then applied with
      /// one argument set.
      /// </summary>
      bool testParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop);
      IEnumerable<ResourceReference> ProjectReferences { get; }

      HALDevicePropertyMetadata getHalMetadata(IDeviceProperty prop);
   }

   public interface IDeviceGroup : IDeviceOrGroup, IGUIDeviceGroup,
       LumosLIB.Kernel.IParameterable<GroupParameter>
   {
      /// <summary>
      /// Both pair views yield each device together with a group, unlike Devices and
      /// DevicesWithoutSubgroups, which yield bare devices.
      /// </summary>
      ReadOnlyCollection<LumosLIB.Tools.Pair<IDevice, IDeviceGroup>> DevicesUnion { get; }
      ReadOnlyCollection<LumosLIB.Tools.Pair<IDevice, IDeviceGroup>> DevicesInAllGroups { get; }
      ReadOnlyCollection<IDevice> Devices { get; }
      ReadOnlyCollection<IDevice> DevicesWithoutSubgroups { get; }
      ReadOnlyCollection<IDeviceGroup> Groups { get; }
      ReadOnlyCollection<IDeviceOrGroup> DevicesAndGroups { get; }

      /// <summary>
      /// searchInSubgroups chooses between direct members only and members of nested groups as
      /// well.
      /// </summary>
      bool containsDevice(IDevice device, bool searchInSubgroups);

      bool containsDeviceGroup(IDeviceGroup group, bool searchInSubgroups);

      IDevice this[string deviceID] { get; }

      /// <summary>
      /// Both merged and union property views are SynchronizedReadOnlyCollection instances rather
      /// than the ReadOnlyCollection used for the other views.
      /// </summary>
      LumosLIB.Tools.SynchronizedReadOnlyCollection<IDeviceProperty> PropertiesMerged { get; }

      LumosLIB.Tools.SynchronizedReadOnlyCollection<IDeviceProperty> PropertiesUnion { get; }

      bool addDevice(IDevice device);

      bool addDevices(IEnumerable<IDevice> devices);

      bool removeDevice(IDevice device);

      bool removeDevices(IEnumerable<IDevice> devices);

      bool replaceDevice(IDevice device, IDevice replacement);

      void moveDevice(string deviceId, int destIndex);

      /// <summary>
      /// Unlike moveDevice, this takes an array of IDs and no destination index.
      /// </summary>
      void moveDevices(string[] deviceIDs);
      void addGroup(IDeviceGroup group);
      void removeGroup(IDeviceGroup group);
      /// <summary>
      /// Uses the same (parts, pointer) shape as lookupExecutor, lookupSession, lookupAffinityClass
      /// and lookupExecutorPage: a split path plus an index into it.
      /// </summary>
      object lookupDeviceGroup(string[] parts, int pointer);
   }

   public interface IDeviceOrGroup : IGUIDeviceOrGroup, ILookupable, ILumosSaveable, IHighlightable, IDisposable
   {
      uint Number { get; set; }
      DeviceImage Image { get; set; }

      bool executeProcedure(ProcedureMetadata procedure, IValueSource source, bool executeOnFreeze = true);

      double Intensity { get; }

      /// <summary>
      /// The key given here is what DeregisterIntensityCallback takes to remove this callback
      /// again.
      /// </summary>
      void RegisterIntensityCallback(object key, Func<IDeviceOrGroup, double> callback);

      void DeregisterIntensityCallback(object key);
   }
}
