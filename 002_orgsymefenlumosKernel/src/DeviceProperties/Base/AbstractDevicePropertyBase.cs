using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Naming;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace org.symefen.lumos.Kernel.DeviceProperties.Base
{
    /// <summary>
    /// <para>Abstract class to represent the basic structure of an <see cref="IDevicePropertyBase"/>.</para>
    /// <para>This is a non-newable class that is not an end-user-creatable class. This class contains all related information and helper methods to implement <see cref="IDevicePropertyBase"/>.</para>
    /// <para>
    ///     This specific class is useful if you have multiple levels of <see cref="IGUIDevicePropertyBase"/>, for example if you wanted to create a <see cref="IDeviceProperty"/>, with <see cref="IDeviceSubProperty"/>,
    ///     which have <see cref="IDeviceSubProperty">it's own</see> <see cref="IDeviceSubProperty"/>.
    /// </para>
    /// </summary>
    public abstract class AbstractDevicePropertyBase : LumosRemoteObject, IDevicePropertyBase
    {
        /// <summary>
        /// Holds private informatione
        /// </summary>
        private readonly IDeviceBeam parentBeam;
        private string name;

        /// <summary>
        /// sub properties holder
        /// </summary>
        private readonly List<IDeviceSubProperty> subProperties = new List<IDeviceSubProperty>();

        /// <summary>
        /// backup info
        /// </summary>
        protected string _parentDeviceBackupNameForObjectDisposedException = "";


        /// <summary>
        /// Returns this device's name.
        /// </summary>
        public virtual string Name
        {
            get { return name; }
            protected set
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(_parentDeviceBackupNameForObjectDisposedException + "-" + this.ToString());
                }

                name = value;

                OnPropertyChanged(new PropertyChangedEventArgs("Name", value));
            }
        }

        /// <summary>
        /// This device property's display name. Some GUIs may want to use this instead of the standard name when displaying the device property to the user.
        /// </summary>
        public virtual string DisplayName { get { return Name; } }

        /// <summary>
        /// Description on how to display this type of device property.
        /// <para>See <see cref="Property_Types"/> for available types.</para>
        /// </summary>
        public int TypePriority { get; protected set; }

        /// <summary>
        /// Access this device property's dynamic unique id.
        /// </summary>
        public string ID { get { return id; } }


        /// <summary>
        /// Returns this device property's parent device.
        /// </summary>
        public IDevice ParentDevice { get { return ParentBeam.ParentDevice; } }

        /// <summary>
        /// Returns this device property's parent device.
        /// </summary>
        public IGUIDevice ParentGUIDevice { get { return ParentDevice; } }


        /// <summary>
        /// Returns this device property's parent beam.
        /// </summary>
        public virtual IDeviceBeam ParentBeam { get { return parentBeam; } }

        /// <summary>
        /// Returns this device property's parent beam.
        /// </summary>
        public IGUIDeviceBeam ParentGUIBeam { get { return ParentBeam; } }

        private readonly string id;

        /// <summary>
        /// Access this device property's FQN in the device tree.
        /// </summary>
        public virtual String FQN { get { if (ParentDevice != null) return ParentDevice.FQN + "/DeviceProperty/" + ID; throw new ArgumentNullException("I don't know how you got this DeviceProperty, but it is not attached to a IDevice!"); } }

        /// <summary>
        /// Gets the EPropertyType of the DeviceProperty. This determines necesary behaviors for mixing
        /// </summary>
        public virtual EPropertyType PropertyType { get { return EPropertyType.NONE; } }

        public abstract string PropertyName { get; }

        /// <summary>
        /// Gets the root device property of this instance.
        /// </summary>
        public abstract IDeviceProperty RootDeviceProperty { get; }

        /// <summary>
        /// Determines if this instance is a subproperty. If this returns true, this can be cast into IDeviceSubProperty
        /// </summary>
        public bool IsSubProperty { get { return this is IDeviceSubProperty; } }

        /// <summary>
        /// Determines whether this instance is of type TType.
        /// </summary>
        /// <typeparam name="TType">Type to check this isinstanceof.</typeparam>
        /// <returns></returns>
        public bool IsInstanceOf<TType>()
        {
            return this is TType;
        }

        /// <summary>
        /// Returns the value provided by 'GetType()'. Can be used to determine which kind of parameter this is.
        /// </summary>
        private readonly Type _instanceType;
        private readonly int _hashCode;
        public Type GetUnwrappedType()
        {
            return _instanceType;
        }


        /// <summary>
        /// Returns a readonly collection of all sub-properties.
        /// </summary>
        public SynchronizedReadOnlyCollection<IDeviceSubProperty> SubProperties { get { return new SynchronizedReadOnlyCollection<IDeviceSubProperty>(subProperties, "AbstractDeviceProperty.SubProperties"); } }

        /// <summary>
        /// Returns true if the parameter prop is contained inside of this object or any of its sub-properties (deep check).
        /// </summary>
        /// <param name="prop"></param>
        /// <returns></returns>
        public bool containsSubProperty(IDeviceSubProperty prop)
        {
            return SubProperties.Any(c => c.Equals(prop) || c.containsSubProperty(prop));
        }


        /// <summary>
        /// Directly access sub properties by Dynamic ID.
        /// </summary>
        public IDeviceSubProperty this[string subPropertyId] { get { return SubProperties.FirstOrDefault(c => c.ID.Equals(subPropertyId)); } }

        /// <summary>
        /// Gets a ReadOnlyCollection of IGUIDeviceSubPropertys
        /// </summary>
        public ReadOnlyCollection<IGUIDeviceSubProperty> GUISubProperties { get { return SubProperties.Cast<IGUIDeviceSubProperty>().ToList().AsReadOnly(); } }


        /// <summary>
        /// Event that gets raised when a property got changed.
        /// </summary>
        public event PropertyChangedEvent PropertyChanged;

        /// <summary>
        /// Raise the PropertyChanged event
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, args);
        }

        /// <summary>
        /// Raised when this is disposed.
        /// </summary>
        public event EventHandler Disposed;

        /// <summary>
        /// Raise the Disposed event.
        /// </summary>
        protected virtual void OnDisposed()
        {
            if (Disposed != null)
                Disposed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected AbstractDevicePropertyBase(string id, IDeviceBeam beam)
        {
            this.id = id;
            parentBeam = beam;

            _instanceType = GetType();
            _hashCode = _instanceType.FullName.GetHashCode();
        }

        /// <summary>
        /// <para>Gets this devices's parameters.</para>
        /// <para>This property call chain will end at the <see cref="AbstractDevicePropertyBase"/>.</para>
        /// <para>A DeviceProperty should, after using all their parameters in <see cref="ParametersInternal"/>, call <see cref="IDeviceBeam.getParameters"/> on the beam, this creates the parameter chain.</para>
        /// <para>In you sub-classes you should always add the parameters to the beam in the getParameters method, as it is the mutable end of the chain.</para>
        /// <para>There is a convenience property called <see cref="ParametersInternal"/> to make this a little easier, it should always be included in any getParameters calls from your DeviceProperty.</para>
        /// </summary>
        public List<DevicePropertyParameter> Parameters
        {
            get
            {
                if (ParentBeam != null)
                {

                    List<DevicePropertyParameter> data = new List<DevicePropertyParameter>();

                    data.AddRange(ParametersInternal);

                    List<DevicePropertyParameter> other = ParentBeam.getParameters(this);
                    if (other != null) data.AddRange(other);

                    var pid = ID;

                    var did = ParentDevice.ID;

                    // append data to all elements
                    data.ForEach(c => { c.DeviceID = did; c.PropertyID = pid; });

                    return data;
                }
                throw new ArgumentNullException("I don't know how you got this DeviceProperty, but it is not attached to a IDeviceBeam!");
            }
        }

        /// <summary>
        /// <para>Override this and return all the internal parameters you supply. All the parameter information contained herein is immutable.</para>
        /// <para>Do not expect the outside world to use generic objects when accessing your parameters, specify the actual type.</para>
        /// <para>If you want to create mutable, outside settable parameters do so in <see cref="IDeviceBeam.getParameters"/> in the <see cref="IDeviceBeam"/> object. All the parameters returned there are mutable and directly cast-able to a <see cref="DevicePropertyParameter"/>.</para>
        /// </summary>
        protected virtual IEnumerable<DevicePropertyParameter> ParametersInternal { get { return Enumerable.Empty<DevicePropertyParameter>(); } }

        /// <summary>
        /// <para>Gets the parameter with a certain parameter name.</para>
        /// <para>Returns a generic object cast to the actual type of the parameter, determined by the <see cref="DevicePropertyParameter.TypeOf"/> property.</para>
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public object getParameter(string name)
        {
            DevicePropertyParameter par = this.WithName(name, false);
            if (par != null) return getParameter(par);
            return null;
        }

        /// <summary>
        /// <para>Gets the requested parameter using the parameter object itself.</para>
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public object getParameter(DevicePropertyParameter parameter)
        {
            object ret = getParameterInternal(parameter);
            if (ret != null) return ret;

            if (ParentBeam != null) return ParentBeam.getParameter(parameter, this);
            throw new ArgumentNullException("I don't know how you got this DeviceProperty, but it is not attached to a IDeviceBeam!");
        }

        /// <summary>
        /// Gets the requested parameter using the parameter object itself.
        /// <para>Only subclasses of <see cref="AbstractDevicePropertyBase"/> are asked this.</para>
        /// <para>Return "false" if the parameter is not part of your device property or part of your set of internal parameters, and have <see cref="IDeviceBeam"/> handle it.</para>
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        protected virtual object getParameterInternal(DevicePropertyParameter parameter)
        {
            return null;
        }

        /// <summary>
        /// Sets the requested parameter. Starts up the chain to potientially find some way to set the parameter value. If you are sending this to remote, you MUST send the entire DevicePropetyParameter structure that you got from getParameters (or browsed for). If you are running in-memory, you may setParameter(p, value), but sending "p" to remote when remote knows about it is illegal.
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool setParameter(DevicePropertyParameter parameter, object value)
        {
            bool ret = false;
            if (setParameterInternal(parameter, value)) ret = true;
            else if (ParentBeam != null) ret = ParentBeam.setParameter(parameter, value, this);
            else throw new ArgumentNullException("I don't know how you got this DeviceProperty, but it is not attached to a IDeviceBeam!");

            if (ret) OnPropertyChanged(new ParameterChangedEventArgs("Parameter", parameter, value));

            return ret;
        }

        /// <summary>
        /// Sets the requested parameter using the parameter object itself.
        /// <para>Only subclasses of <see cref="AbstractDevicePropertyBase"/> are asked this.</para>
        /// <para>Return "false" if the parameter is not part of your device property or part of your set of internal parameters, and have <see cref="IDeviceBeam"/> handle it.</para>
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected virtual bool setParameterInternal(DevicePropertyParameter parameter, object value)
        {
            return false;
        }

        /// <summary>
        /// Tests if a parameter can be set in this beam's set of parameters. Use this to test the feasibility of testing.
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool testParameter(DevicePropertyParameter parameter, object value)
        {
            if (testParameterInternal(parameter, value)) return true;
            else if (ParentBeam != null) return ParentBeam.testParameter(parameter, value, this);
            else throw new ArgumentNullException("I don't know how you got this DeviceProperty, but it is not attached to a IDeviceBeam!");
        }

        /// <summary>
        /// <para>Test if a parameter can be set in this device property object.</para>
        /// <para>Only subclasses of <see cref="AbstractDevicePropertyBase"/> are asked this.</para>
        /// <para>Return "false" if the parameter is not part of your device property or part of your set of internal parameters, and have <see cref="IDeviceBeam"/> handle it.</para>
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected virtual bool testParameterInternal(DevicePropertyParameter parameter, object value)
        {
            return false;
        }

        /// <summary>
        /// Goes through all of the passed sub-properties of the current object and uses their override: <see cref="AbstractDevicePropertyBase.FindDeviceProperty"/>.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public IGUIDevicePropertyBase FindDeviceProperty(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;

            if (ID.Equals(id)) return this;

            return SubProperties.Select(sub => sub.FindDeviceProperty(id)).FirstOrDefault(prop => prop != null);
        }

        #region Remote Access
        /// <summary>
        /// Runs through the parts and evaluates the query as against this context.
        /// </summary>
        /// <param name="parts">Query</param>
        /// <param name="pointer">Offset</param>
        /// <returns>A query evaluation.</returns>
        public object lookupDeviceProperty(string[] parts, int pointer)
        {
            if (parts.Length == pointer)
            {
                if (IsSubProperty) return this;
                return (IGUIDeviceProperty)this;
            }
            //Device Property
            if (parts[pointer].EqualsIgnoreCase("SubProperty", true))
            {
                if (parts.Length == pointer + 1) return GUISubProperties; //Be specific

                IDevicePropertyBase device = SubProperties.FirstOrDefault(c => c.ID.Equals(parts[pointer + 1]));
                if (device != null)
                    return device.lookupDeviceProperty(parts, pointer + 2);
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Utility method to add many sub properties to our list. Ignores errors on add. Errors are written through to logger at warning level.
        /// </summary>
        /// <param name="p">List of sub prpoerties to append.</param>
        protected void addSubProperties(params IDeviceSubProperty[] p)
        {
            if (p.NotEmpty()) p.NotNull().ForEach(c => addSubProperty(c), false);
        }

        /// <summary>
        /// Utility method to add one sub property to our list. "append last" effect. Ignores errors on add. Errors are written through to logger at warning level.
        /// </summary>
        /// <param name="p">Sub prpoerty to append.</param>
        protected void addSubProperty(IDeviceSubProperty p)
        {
            insertSubProperty(p, -1);
        }

        /// <summary>
        /// Utility method to add one sub property to our list. Ignores errors on add. Errors are written through to logger at warning level.
        /// </summary>
        /// <param name="p">Sub prpoerty to append.</param>
        /// <param name="index">The position to insert at. If this is out of bounds, then we insert at end.</param>
        protected void insertSubProperty(IDeviceSubProperty p, int index)
        {
            if (p == null) throw new ArgumentNullException("SubProperty can't be null!");
            if (p.Name == null) throw new ArgumentNullException("The Name of the SubProperty can't be Null");

            if (subProperties.Any(c => object.Equals(c.Name, p.Name))) throw new AlreadyRegisteredException("A SubProperty with this Name \"" + p.Name + "\" is already registered");

            if (index < 0 || index > subProperties.Count) index = subProperties.Count;

            subProperties.Insert(index, p);
        }

        /// <summary>
        /// <para>Compares this <see cref="IDevicePropertyBase"/> to another. The two will be considered equal if they are non-null, and are of the same type.</para>
        /// <para>If two <see cref="IDeviceSubProperty"/> are compared, then the will be considered equal if they are of the same type and Dynamic ID.</para>
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            IDevicePropertyBase other = null;
            if (obj is GroupPropertyWrapperBase) other = ((GroupPropertyWrapperBase)obj).Member;
            else if (obj is IDevicePropertyBase) other = (IDevicePropertyBase)obj;

            if (other != null)
            {
                if (!other.IsSubProperty && !IsSubProperty)
                {
                    bool ret = GetType() == other.GetType();
                    ret = ret && other.ParentBeam.BeamNumber == ParentBeam.BeamNumber;
                    return ret;
                }
                else if (other.IsSubProperty && IsSubProperty)
                {
                    IDeviceSubProperty other2 = other as IDeviceSubProperty;
                    IDeviceSubProperty me = this as IDeviceSubProperty;
                    bool ret = GetType() == other.GetType();
                    ret = ret && Name.Equals(other.Name);
                    ret = ret && other2.ParentDeviceProperty.Equals(me.ParentDeviceProperty);

                    return ret;
                }
                else return false;
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Returns a hashcode based on the instance type
        /// </summary>
        /// <returns>the hashcode</returns>
        public override int GetHashCode()
        {
            return _hashCode;
        }

        protected override void DisposeHook(bool disposing)
        {
            base.DisposeHook(disposing);
            _parentDeviceBackupNameForObjectDisposedException = ParentBeam != null && ParentDevice != null ? ParentDevice.Name : "Unknown"; //Fix when we don't have a parent.
        }
    }
}
