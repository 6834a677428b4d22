/*
 * Wraps a DMX register so that a device's enabled state is enforced on it. Every member forwards
 * to the wrapped register. While the parent device is disabled, each address also holds a zero on
 * the DEACTIVATED port. The constructor subscribes to the device's EnabledChanged event and runs
 * the handler once, so the current state applies at once. Successful writes made while the device
 * is disabled put that zero back. Dispose disposes the wrapped register and unsubscribes, and
 * DeviceDisabledSource is the single source attached to every such zero.
 */
using org.symefen.lumos.Kernel.DMX;
using org.symefen.lumos.Kernel.DMX.Register;
using org.symefen.lumos.Kernel.Mixer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Devices
{
    class DMXDeviceDMXRegisterDecorator : IDMXRegister
    {
        readonly IDMXRegister _member;
        readonly DMXDevice _parent;

        public DMXDeviceDMXRegisterDecorator(DMXDevice parent, IDMXRegister register)
        {
            this._member = register;
            this._parent = parent;
            _parent.EnabledChanged += _parent_EnabledChanged;
            // Applying the current state right away matters: a device built while disabled would
            // otherwise keep live values until its first toggle.
            _parent_EnabledChanged(_parent, EventArgs.Empty);
        }

        private void _parent_EnabledChanged(object sender, EventArgs e)
        {
            if (_parent.Enabled)
            {
                // ToList copies the address sequence first, so the loop does not enumerate the
                // wrapped register's addresses while it calls into that register.
                foreach (var address in this.Addresses.ToList())
                {
                    // Enabling removes only the zero on the DEACTIVATED port and leaves values on
                    // every other port as they are.
                    _member.removeDMXValue(address, KnownDMXRegisterPorts.DEACTIVATED);
                }
            }
            else
            {
                foreach (var address in this.Addresses.ToList())
                {
                    // Disabling writes zero on the DEACTIVATED port for each address with
                    // useFilter false and setOnFreeze true.
                    _member.setDMXValue(address, 0, KnownDMXRegisterPorts.DEACTIVATED, DeviceDisabledSource.INSTANCE, false, true);
                }
            }
        }

        public void Dispose()
        {
            this._member?.Dispose();
            if (_parent != null)
                _parent.EnabledChanged -= _parent_EnabledChanged;
        }

        public IEnumerable<int> Addresses => this._member.Addresses;

        public string Name => this._member.Name;

        public int Count => this._member.Count;

        public bool IsDisposed => this._member.IsDisposed;

        public byte? getDMXValue(int address) => this._member.getDMXValue(address);
        public byte? getDMXValue(int address, int port) => this._member.getDMXValue(address, port);


        public bool setDMXValue(int address, byte value, IValueSource source)
        {
            var result = this._member.setDMXValue(address, value, source);
            // A write that succeeds while the device is disabled is followed by a zero on the
            // DEACTIVATED port for the same address. This also covers addresses that did not exist
            // when the device was disabled.
            if (result && !_parent.Enabled)
            {
                this._member.setDMXValue(address, 0, KnownDMXRegisterPorts.DEACTIVATED, DeviceDisabledSource.INSTANCE, true, false);
            }
            return result;
        }

        public bool setDMXValue(int address, byte value, int port, IValueSource source, bool useFilter = true, bool setOnFreeze = false)
        {
            var result = this._member.setDMXValue(address, value, port, source, useFilter, setOnFreeze);
            if (result && !_parent.Enabled)
            {
                // Same follow-up write as the three-argument overload, passing useFilter false and
                // setOnFreeze true.
                this._member.setDMXValue(address, 0, KnownDMXRegisterPorts.DEACTIVATED, DeviceDisabledSource.INSTANCE, false, true);
            }
            return result;
        }
        public bool removeDMXValue(int address, int port) => this._member.removeDMXValue(address, port);

        public void clearRegister() => this._member.clearRegister();

        public void SuspendProcessing() => this._member.SuspendProcessing();

        public void ResumeProcessing() => this._member.ResumeProcessing();


        public bool QueryProcessing => this._member.QueryProcessing;

        public IList<KeyValuePair<int, DMXValue>> process(bool onlyProcessOnFreezed) => this._member.process(onlyProcessOnFreezed);
    }

    /// <summary>
    /// Source that marks the zeros written for disabled devices, so they can be told apart from
    /// other writers' values.
    /// </summary>
    class DeviceDisabledSource : IValueSource
    {
        private DeviceDisabledSource()
        {
        } // Force singleton

        public static readonly DeviceDisabledSource INSTANCE = new DeviceDisabledSource();

        public string SourceID => "{CDB1E521-3CCC-4E94-A062-CFBCB5542FCD}";
        public string Name => string.Empty;

        public bool Active => true;
    }
}
