/*
 * Provides a master fader for one device group. It registers an intensity callback on the group
 * that yields this master's MasterIntensity while the group's GroupMaster flag is set, and 1
 * otherwise. MasterIntensity combines the fader value with the Stomp and Flash overrides. The
 * master listens to the group: it forwards Name and Number changes, and it disposes itself when
 * the group is disposed or its GroupMaster flag is switched off. The fader value and both flags
 * can be saved to and restored from a ManagedTreeItem.
 */
using System;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Input;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Master
{
    public class DeviceGroupIntensityMaster:IIntensityMaster
    {
        private readonly IDeviceGroup _group;
        public IDeviceGroup DeviceGroup
        {
            get
            {
                return _group;
            }
        }

        /// <summary>
        /// Raised only when Flash or Stomp change. Fader moves raise FaderValueChanged instead, so
        /// listeners that need the effective intensity must watch both events.
        /// </summary>
        public event EventHandler MasterIntensityChanged;
        public event EventHandler FaderValueChanged;
        public event EventHandler NameChanged;
        public event EventHandler NumberChanged;

        public DeviceGroupIntensityMaster(IDeviceGroup group)
        {
            _group = group;

            // Starts at full, so a new master gives MasterIntensity 1 until the fader is moved.
            faderValue = 1;
            // The callback casts the group it receives to IGUIDeviceGroup, so that group must
            // implement that interface. The flag is read each time the callback runs, so toggling
            // GroupMaster takes effect without registering again.
            _group.RegisterIntensityCallback(this, d => ((IGUIDeviceGroup)d).GroupMaster ? MasterIntensity : 1);

            _group.Disposed += _group_Disposed;
            _group.PropertyChanged+=_group_PropertyChanged;
        }

        public string DeviceGroupID
        {
            get
            {
                return _group.ID;
            }
        }

        void _group_Disposed(object sender, EventArgs e)
        {
            Dispose();
        }

        void _group_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Name" && NameChanged != null)
                NameChanged(this, EventArgs.Empty);

            if (args.PropertyName == "Number" && NumberChanged != null)
                NumberChanged(this, EventArgs.Empty);

            // Switching GroupMaster off removes this master entirely. Equals with a boxed false
            // matches only a bool false NewValue, so null and other types are ignored.
            if (args.PropertyName == "GroupMaster" && Equals(false, args.NewValue))
                Dispose();
        }

        public string Name
        {
            get { return _group.Name + " Master"; }
        }

        public uint Number
        {
            get { return _group.Number; }
        }

        private double masterIntensity;

        private double faderValue;
        /// <summary>
        /// Stomp takes priority over Flash, and both override the fader. With FaderValue 0.4: Flash
        /// on gives 1, Flash and Stomp on gives 0, and neither gives 0.4.
        /// </summary>
        public double MasterIntensity
        {
            get
            {
                if (stomp)
                    return 0;
                if (flash)
                    return 1;
                return FaderValue;
            }
        }

        public double FaderValue
        {
            get { return faderValue; }
            set
            {
                if (faderValue == value)
                    return;

                faderValue = value;

                if (FaderValueChanged != null)
                    FaderValueChanged(this, EventArgs.Empty);

            }
        }

        private bool flash;
        public bool Flash
        {
            get { return flash; }
            set
            {
                if (flash == value)
                    return;

                flash = value;

                if (MasterIntensityChanged != null)
                    MasterIntensityChanged(this, EventArgs.Empty);
            }
        }

        private bool stomp;
        public bool Stomp
        {
            get { return stomp; }
            set
            {
                if (stomp == value)
                    return;

                stomp = value;
                if (MasterIntensityChanged != null)
                    MasterIntensityChanged(this, EventArgs.Empty);
            }
        }

        public void Full()
        {
            FaderValue = 1.0;
        }

        public void Black()
        {
            FaderValue = 0.0;
        }

        /// <summary>
        /// All three keys are checked before any is assigned, so a missing key throws without
        /// changing the master. The values are assigned through the property setters, which raise
        /// their change events.
        /// </summary>
        void IIntensityMaster.LoadFromManagedTree(ManagedTreeItem m)
        {
            if (!m.hasValue<double>("FaderValue"))
                throw ItemLoadException.UnableToLoad("FaderValue", "GroupMaster");

            if (!m.hasValue<bool>("Flash"))
                throw ItemLoadException.UnableToLoad("Flash", "GroupMaster");

            if (!m.hasValue<bool>("Stomp"))
                throw ItemLoadException.UnableToLoad("Stomp", "GroupMaster");

            FaderValue = m.getValue<double>("FaderValue");
            Flash = m.getValue<bool>("Flash");
            Stomp = m.getValue<bool>("Stomp");
        }

        void IIntensityMaster.SaveToManagedTree(ManagedTreeItem m)
        {
            // Name is written but not read back on load; a loaded master still takes its Name from
            // the group.
            m.setValue("Name", Name);
            m.setValue("FaderValue", FaderValue);
            m.setValue("Flash", Flash);
            m.setValue("Stomp", Stomp);
        }

        public void Dispose()
        {
            // Deregisters first so the group stops calling this master, then notifies Disposed
            // listeners, and only then detaches from the group's events.
            _group.DeregisterIntensityCallback(this);

            
            if (Disposed != null)
                Disposed(this, EventArgs.Empty);

            _group.Disposed -= _group_Disposed;
            _group.PropertyChanged -= _group_PropertyChanged;

        }

        public event EventHandler Disposed;
    }
}
