/*
 * Ties one device beam to the HAL handler registry that this beam creates and owns, and to the
 * device properties those handlers offer. The constructor parses the beam's definition into the
 * registry. pushPropertyValue, the type, value, metadata and parameter queries, and blackout and
 * highlight all ask the registry. Property changes mark the beam Dirty and are passed on through
 * both change events. Saving writes the stored parameters of each property under its PropertyName,
 * and loading finds the property again by that name. Dispose disposes the properties and the
 * registry and finally raises Disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools.Saving;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// A beam of a device: the HAL handlers parsed from its part of the device definition and the
    /// device properties they offer. Property values go through the handler registry to the
    /// output; the registry also answers types, output values and parameters of the properties.
    /// Sub devices hang their handlers into the beam of the same number of their parent.
    /// </summary>
    public class DeviceBeam : IDeviceBeam
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(DeviceBeam));

        /// <summary>
        /// Created by this beam and disposed with it.
        /// </summary>
        private readonly HandlerRegistry _registry;
        /// <summary>
        /// Also serves as the lock for every read and change of the list.
        /// </summary>
        private readonly List<IDeviceProperty> _properties = new List<IDeviceProperty>();

        public event PropertyChangedEvent DevicePropertyPropertyChanged;
        public event EventHandler DevicePropertyHALInvoked;
        public event EventHandler<CurrentValueChangedEventArgs> DevicePropertyCurrentValueChanged;
        public event PropertyChangedEvent PropertyChanged;
        public event EventHandler Disposed;

        /// <summary>
        /// Parses the handlers of the definition node at once. With NotPropagateXMLParseException
        /// a definition error is logged and the beam stays without the failing handlers.
        /// </summary>
        public DeviceBeam(IDevice parentDevice, uint beamNumber, DDFParseContext parseContext)
        {
            if (parentDevice == null) throw new ArgumentNullException(nameof(parentDevice));
            ParentDevice = parentDevice;
            BeamNumber = beamNumber;
            ParseContext = parseContext;
            // The registry is created and subscribed before parsing, so value changes it raises
            // while parsing already reach this beam's subscribers.
            _registry = new HandlerRegistry(this);
            _registry.DevicePropertyCurrentValueChanged += Registry_DevicePropertyCurrentValueChanged;
            // Without a parse context the beam has no handlers.
            if (parseContext == null) return;
            try
            {
                _registry.parseXmlFile(parseContext);
            }
            catch (XmlParseException e)
            {
                // The rethrow keeps the original stack trace. When the error is only logged,
                // handlers parsed before the failure stay in place.
                if (!parseContext.NotPropagateXMLParseException) throw;
                log.Error("Error in the definition of beam {0} of {1}: {2}", e, beamNumber, parentDevice.Name, e.Message);
            }
        }

        /// <summary>
        /// Example: beam 2 of a device with ID "12" gets "12-2".
        /// </summary>
        public string ID => ParentDevice.ID + "-" + BeamNumber;

        public uint BeamNumber { get; }

        public IDevice ParentDevice { get; }

        public DDFParseContext ParseContext { get; }

        public string FQN => ParentDevice.FQN + "/DeviceBeam/" + ID;

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// True when a property changed since the last save.
        /// </summary>
        public bool Dirty { get; private set; }

        public IList<IDeviceProperty> Properties
        {
            // Returns a read-only copy taken under the lock, so callers can loop over it while
            // other threads add properties.
            get { lock (_properties) return _properties.ToList().AsReadOnly(); }
        }

        /// <summary>
        /// Adds a property the handlers offer; adding it again changes nothing.
        /// </summary>
        public void addProperty(IDeviceProperty prop)
        {
            if (prop == null) throw new ArgumentNullException(nameof(prop));
            lock (_properties)
            {
                // Returning early here also keeps the PropertyChanged handler from being attached
                // twice.
                if (_properties.Contains(prop)) return;
                _properties.Add(prop);
            }
            // Subscribed outside the lock. From then on a change of the property marks this beam
            // Dirty.
            prop.PropertyChanged += Property_PropertyChanged;
        }

        private void Property_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Dirty is set before either event fires, so handlers already see the beam as changed.
            // Both events get the same sender and arguments.
            Dirty = true;
            DevicePropertyPropertyChanged?.Invoke(sender, args);
            PropertyChanged?.Invoke(sender, args);
        }

        private void Registry_DevicePropertyCurrentValueChanged(object sender, CurrentValueChangedEventArgs e)
        {
            DevicePropertyCurrentValueChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Hands the value to the handler responsible for its property.
        /// </summary>
        public void pushPropertyValue(HALHandleContext ctx)
        {
            if (IsDisposed) return;
            // A null result means no handler took the property. This is only logged, and
            // DevicePropertyHALInvoked still fires below.
            bool? handled = _registry.handlePropertyValue(ctx);
            if (handled == null)
                log.Debug("No handler for property {0} in beam {1} of {2}", ctx.Property?.Name, BeamNumber, ParentDevice.Name);
            DevicePropertyHALInvoked?.Invoke(ctx.Property, EventArgs.Empty);
        }

        public IPropertyType getTypeInstance(IDeviceProperty prop)
        {
            return _registry.getTypeInstance(prop);
        }

        public object getCurrentValue(IDeviceProperty prop)
        {
            return _registry.getCurrentValue(prop);
        }

        public HALDevicePropertyMetadata getHalMetadata(IDeviceProperty prop)
        {
            return _registry.getHalMetadata(prop);
        }

        public List<DevicePropertyParameter> getParameters(IDevicePropertyBase prop)
        {
            return _registry.getParameters(prop);
        }

        public object getParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
        {
            return _registry.getParameter(parameter, prop);
        }

        public bool setParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            // A null result from the registry, meaning no handler answered, counts as failure.
            // testParameter below does the same.
            return _registry.setParameter(parameter, value, prop) ?? false;
        }

        public bool testParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            return _registry.testParameter(parameter, value, prop) ?? false;
        }

        public IEnumerable<ResourceReference> ProjectReferences => _registry.ProjectReferences;

        /// <summary>
        /// The sub device's beam puts out through its own device, with its handlers in this beam.
        /// </summary>
        public void AddSubBeam(IDeviceBeam subBeam)
        {
            // A sub beam without a parse context adds no handlers.
            if (subBeam.ParseContext != null)
                _registry.AddSubHandlerNodes(subBeam.ParseContext, subBeam);
        }

        public void RemoveSubBeam(IDeviceBeam subBeam)
        {
            // Removes only what AddSubBeam hung in for that sub beam.
            _registry.RemoveSubHandlerNodes(subBeam);
        }

        public void initialize()
        {
            _registry.initialize();
        }

        public void shutdown()
        {
            _registry.shutdown();
        }

        /// <summary>
        /// Writes the blackout value of every property that has one into the register.
        /// </summary>
        public void blackout(IMixerRegister targetRegister)
        {
            SetSpecialValues(targetRegister, _registry.getBlackoutValue);
        }

        public void highlight(IMixerRegister targetRegister)
        {
            SetSpecialValues(targetRegister, _registry.getHighlightValue);
        }

        private void SetSpecialValues(IMixerRegister targetRegister, Func<IDeviceProperty, object> valueOf)
        {
            // Works on a snapshot of the properties. A property whose registry value is null is
            // skipped, so it keeps its current register value.
            foreach (IDeviceProperty prop in Properties)
            {
                object value = valueOf(prop);
                if (value == null) continue;
                try
                {
                    // Set straight into the register, so fully faded in (as a scene's value at its end).
                    IPropertyValue v = prop.getValueInstance(value);
                    v.FadePercent = 1;
                    targetRegister.setPropertyValue(v);
                }
                catch (Exception e)
                {
                    // A failure for one property is logged and does not stop the others.
                    log.Warn("Unable to set {0} for {1} of {2}: {3}", value, prop.Name, ParentDevice.Name, e.Message);
                }
            }
        }

        #region saving

        /// <summary>
        /// These keys are what loadFromManagedTree reads, so a change here makes earlier saved
        /// trees unreadable.
        /// </summary>
        private const string BEAM_NUMBER = "BeamNumber";
        private const string DEVICE_PROPERTY = "DeviceProperty";
        private const string NAME = "Name";
        private const string LABEL = "Label";

        /// <summary>
        /// Saves the changeable parameters of every property (one "DeviceProperty" per property,
        /// named by PropertyName and labelled with its name).
        /// </summary>
        public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue(BEAM_NUMBER, BeamNumber);
            foreach (IDeviceProperty prop in Properties)
            {
                ManagedTreeItem propItem = new ManagedTreeItem(DEVICE_PROPERTY);
                propItem.setValue(NAME, prop.PropertyName);
                propItem.setValue(LABEL, prop.Name);
                // Only parameters that pass IsStored are written. StorableValue throws
                // NotSupportedException for a value whose type is not serializable; null passes.
                propItem.AddChildren(prop.Parameters.Where(IsStored).SaveParameters(p => StorableValue(prop.getParameter(p))));
                item.AddChild(propItem);
            }
            // Dirty is cleared only when the context asks for it, so a save that leaves the dirty
            // state alone keeps the beam marked changed.
            if (context.ResetDirty) Dirty = false;
        }

        /// <summary>
        /// Takes a beam tree or (from old projects) the tree of a single property.
        /// </summary>
        public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // A single "DeviceProperty" item is read as a one-entry list, so old and new trees go
            // through the same loop.
            IEnumerable<ManagedTreeItem> propItems = item.Name == DEVICE_PROPERTY ? new[] { item } : item.GetChildren(DEVICE_PROPERTY);
            foreach (ManagedTreeItem propItem in propItems)
            {
                if (!propItem.hasValue<string>(NAME)) continue;
                string propName = propItem.getValue<string>(NAME);
                // Several properties may share a PropertyName. The saved label then picks among
                // them. If the label matches none, the list becomes empty and the entry is skipped
                // with a warning. Without a label the first match is used.
                List<IDeviceProperty> candidates = Properties.Where(c => Equals(c.PropertyName, propName)).ToList();
                if (candidates.Count > 1 && propItem.hasValue<string>(LABEL))
                    candidates = candidates.Where(c => Equals(c.Name, propItem.getValue<string>(LABEL))).ToList();
                IDeviceProperty prop = candidates.FirstOrDefault();
                if (prop == null)
                {
                    log.Warn("Ignoring saved property {0} of {1}: the beam has no such property", propName, ParentDevice.Name);
                    continue;
                }
                propItem.Children.LoadParameters((name, value) =>
                {
                    // Saved parameters the property no longer has are ignored without a log entry.
                    // A failing setParameter is logged, and the remaining parameters still load.
                    DevicePropertyParameter p = prop.Parameters.FirstOrDefault(c => Equals(c.Name, name));
                    if (p == null) return;
                    try
                    {
                        prop.setParameter(p, value);
                    }
                    catch (Exception e)
                    {
                        log.Warn("Unable to load parameter {0} of {1}: {2}", name, prop.Name, e.Message);
                    }
                });
            }
        }

        private static bool IsStored(DevicePropertyParameter p)
        {
            const EGenericParameterOptions notStored = EGenericParameterOptions.ReadOnly | EGenericParameterOptions.read_only
                | EGenericParameterOptions.NOT_EDITABLE | EGenericParameterOptions.DISPLAY | EGenericParameterOptions.CONST_VALUE_AFTER_SET;
            // A parameter carrying any one of these flags is left out of the save.
            return (p.Options & notStored) == 0;
        }

        private static object StorableValue(object value)
        {
            if (value == null || value.GetType().IsSerializable) return value;
            throw new NotSupportedException("Value can't be stored: " + value.GetType().Name);
        }

        #endregion

        public void Dispose()
        {
            if (IsDisposed) return;
            // Set first, so a repeated Dispose returns at once and pushPropertyValue ignores any
            // later values.
            IsDisposed = true;
            foreach (IDeviceProperty prop in Properties)
            {
                // Unsubscribing before disposing keeps change events raised during the property's
                // disposal from marking the beam Dirty or reaching subscribers.
                prop.PropertyChanged -= Property_PropertyChanged;
                prop.Dispose();
            }
            _registry.DevicePropertyCurrentValueChanged -= Registry_DevicePropertyCurrentValueChanged;
            _registry.Dispose();
            // Raised last, after the properties and the registry are gone.
            Disposed?.Invoke(this, EventArgs.Empty);
        }

        public override string ToString()
        {
            return "Beam " + BeamNumber + " of " + ParentDevice.Name;
        }
    }
}
