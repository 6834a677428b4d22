/*
 * Keeps a flattened list of the devices patched into this handler node and pushes computed
 * property values to them. Each device is wrapped in a bag that caches its dimmer, shutter, colour
 * and matrix properties. Setting Patching first sends reset values to the current devices, then
 * copies the new patches and drops the patch of the beam's own device. After that it rebuilds the
 * list. ProcessFlatedList runs a function from the subclass on each bag and sends each resulting
 * value to the context's mixer register, or, when the context has none, through chained tasks on
 * nested contexts. The list is guarded by locking on itself because the device-disposal handler
 * also removes bags from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyValue;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    /// <summary>
    /// Subclasses supply the log, the mapping from a patch to a device ID and the reset function.
    /// They may also override UsePatchedDevice to filter devices, and the hooks that run around
    /// patching changes.
    /// </summary>
    public abstract class AbstractPatchedDevicesHandlerNode<TPatching, TPatch> : AbstractHandlerNode where TPatching : IDevicePatching<TPatch>
    {
        private enum EProcessType { NORMAL, PARALLEL, VIA_MIXER }

        /// <summary>
        /// Fixed to VIA_MIXER, so values go to the context's mixer register and fall back to the
        /// PARALLEL path only when the context's Mixable is not an IMixerRegister; the NORMAL
        /// branch is not reached with this value.
        /// </summary>
        private static readonly EProcessType PROCESS_TYPE = EProcessType.VIA_MIXER;

        private readonly TPatching _patching;
        /// <summary>
        /// Holds the bags built from Patching.FilteredPatches. Every access locks on this list,
        /// since the device Disposed handler can modify it from another caller.
        /// </summary>
        private readonly List<PatchedDeviceBag> _flatedList = new List<PatchedDeviceBag>();
        
        protected AbstractPatchedDevicesHandlerNode(TPatching patching)
        {
            _patching = patching;
            ControlShutter = true;
        }

        protected TPatching Patching
        {
            get { return _patching; }
            // The incoming object is not stored; its patches are copied into the existing
            // _patching instance.
            set
            {
                // The reset runs before the patches are cleared, so reset values still reach the
                // old devices held in _flatedList.
                OnPatchingChanging();
                var parentPatchedDeviceId = ParentBeam.ParentDevice.ID;
                _patching.ClearPatches();
                _patching.AddPatches(value.AllPatches);

                // A patch pointing at the device that owns this beam is removed after the copy, so
                // the node does not drive its own device.
                if (_patching.RemovePatch(parentPatchedDeviceId))
                    Log.Warn("Own Device removed from Patching. Fix in GUI!");
                OnPatchingChanged();
            }
        }

        public bool ControlShutter { get; set; }

        protected double DimmerValue { get; set; }

        protected virtual void OnPatchingChanging()
        {
            ResetPatchedDevices();
        }
        protected virtual void OnPatchingChanged()
        {
            RecreateFlattedList();
        }

        protected void RecreateFlattedList()
        {
            lock (_flatedList)
            {
                // Each bag is unsubscribed from its device's Disposed event before it is disposed,
                // so a later disposal of that device no longer calls into this node.
                while (_flatedList.Count > 0)
                {
                    var bag = _flatedList[_flatedList.Count - 1];
                    _flatedList.RemoveAt(_flatedList.Count - 1);
                    bag.Device.Disposed -= OnPatchedDeviceDisposed;
                    bag.Dispose();
                }

                // The IDs are collected here and removed after the loop, which leaves
                // FilteredPatches unchanged while it is being enumerated.
                var removeList = new HashSet<string>();
                foreach (var patch in Patching.FilteredPatches)
                {
                    var deviceID = GetDeviceIDFromPatch(patch);
                    var device = DeviceManager.getInstance().GetDeviceByID(deviceID);
                    if (device == null)
                    {
                        removeList.Add(deviceID);
                        Log.Warn("Device with ID {0} is not found! It is removed from Patching list!", deviceID);
                        continue;
                    }

                    // The subscription is made before UsePatchedDevice decides. A rejected device
                    // is unsubscribed again and its patch is removed, the same as for a missing
                    // device.
                    device.Disposed += OnPatchedDeviceDisposed;
                    var bag = new PatchedDeviceBag(device, patch);
                    if (!UsePatchedDevice(bag))
                    {
                        removeList.Add(device.ID);
                        device.Disposed -= OnPatchedDeviceDisposed;
                        bag.Dispose();
                    }
                    else
                        _flatedList.Add(bag);
                }

                if (removeList.Count > 0)
                    Patching.RemovePatches(removeList);
            }
        }

        protected void ResetPatchedDevices()
        {
            // Without an earlier handle context there is no timestamp or fade to build reset
            // values from, so nothing is reset.
            var ctx = getLastHandleContext();
            if (ctx == null)
                return;
            
            var resetPatchedDevicesFunc = GetResetPatchedDevicesFunc();

            if (resetPatchedDevicesFunc == null)
                return;

            var newHalCtxs =
                ProcessFlatedList(resetPatchedDevicesFunc, ctx);
            // Only nested contexts from the task path are returned. Values written to the mixer
            // register produce none, so the mixer is called here only on the fallback path.
            if (newHalCtxs.Count > 0)
                SYMEFENMixer.getInstance().ProcessExternalHALContext(newHalCtxs.ToArray());

            AfterResetPatchedDevicesHook();
        }

        protected abstract ILumosLog Log { get; }

        protected virtual void AfterResetPatchedDevicesHook()
        {
            
        }
        protected virtual bool UsePatchedDevice(PatchedDeviceBag bag)
        {
            return true;
        }

        private void OnPatchedDeviceDisposed(object sender, EventArgs args)
        {
            var device = sender as IDevice;
            if (device == null)
                return;

            lock (_flatedList)
            {
                // Iterates backwards so that RemoveAt does not shift entries not yet visited.
                // Every bag with the disposed device's ID is removed, which covers the same device
                // being patched more than once.
                for (var i = _flatedList.Count - 1; i >= 0; --i)
                {
                    var bag = _flatedList[i];
                    if (bag.Device.ID != device.ID)
                        continue;
                    
                    _flatedList.RemoveAt(i);
                    bag.Dispose();
                }
            }

            device.Disposed -= OnPatchedDeviceDisposed;
        }

        protected abstract Func<PatchedDeviceBag, Tuple<IDeviceProperty, object>[]> GetResetPatchedDevicesFunc();

        protected ICollection<HALHandleContext> ProcessFlatedList(Func<PatchedDeviceBag, Tuple<IDeviceProperty, object>[]> processFunc, HALHandleContext ctx)
        {
            if(processFunc == null)
                throw new ArgumentNullException("processFunc");

            var newHalCtxs = new List<HALHandleContext>();
            lock (_flatedList)
            {
                var tasks = new List<Task>(_flatedList.Count);
                // This is null when Mixable is not a mixer register, and then every value takes
                // the PARALLEL path.
                var mixerRegister = ctx.Mixable as IMixerRegister;
                foreach (var bag in _flatedList)
                {
                    var pvpArray = processFunc(bag);
                    // Bags for which the function returns null or an empty array are skipped.
                    if (pvpArray == null || pvpArray.Length == 0)
                        continue;

                    Task firstTask = null;
                    Task secondTask = null;
                    for(var i = 0; i < pvpArray.Length; i++)
                    {
                        var pvp = pvpArray[i];
                        // A null entry ends processing for this bag, and any later entries are
                        // ignored.
                        if (pvp == null)
                            break;

                        var newPvp = pvp.Item1.getValueInstance(pvp.Item2);
                        // The context's own timestamp wins when it is set; if ctx.Timestamp is
                        // null, the timestamp of the triggering property value is used instead.
                        newPvp.Timestamp = ctx.Timestamp == null ? ctx.PropertyValue.Timestamp : ctx.Timestamp.Value;
                        newPvp.FadePercent = ctx.PropertyValue.FadePercent;

                        HALHandleContext nested = null;
                        switch (PROCESS_TYPE)
                        {
                            case EProcessType.VIA_MIXER:
                                // Falls through to the task-based path when the context offers no
                                // mixer register.
                                if(mixerRegister == null)
                                    goto case EProcessType.PARALLEL;

                                mixerRegister.setPropertyValue(newPvp);
                                break;
                            case EProcessType.PARALLEL:
                                nested = ctx.CreateNestedContext(newPvp, HandlerName);
                                
                                // Within one bag, values are set in array order: the first goes in
                                // firstTask and each further one is chained as a continuation of
                                // the previous. With three values the chain runs first, then
                                // second, then third, while chains for different bags run
                                // concurrently.
                                if (firstTask == null)
                                    firstTask = new Task(() => pvp.Item1.setCurrentValue(nested));
                                else
                                    secondTask = (secondTask ?? firstTask).ContinueWith(pt => { pvp.Item1.setCurrentValue(nested); });
                                
                                break;
                            case EProcessType.NORMAL:
                                nested = ctx.CreateNestedContext(newPvp, HandlerName);
                                pvp.Item1.setCurrentValue(nested);
                                break;
                        }

                        if(nested != null)
                            newHalCtxs.Add(nested);
                    }
                    
                    // Tasks are created unstarted and started only after the whole chain is built.
                    // The last link is awaited, and it completes only after every earlier link.
                    if(firstTask != null)
                    {
                        firstTask.Start();
                        tasks.Add(secondTask ?? firstTask);
                    }
                }

                // The wait happens while still holding the lock, so the list cannot change until
                // every property value has been set.
                if (tasks.NotEmpty())
                    Task.WaitAll(tasks.ToArray());
            }

            return newHalCtxs;
        }


        protected abstract string GetDeviceIDFromPatch(TPatch patch);
        
        protected class PatchedDeviceBag : IDisposable
        {
            public readonly IDevice Device;
            public readonly TPatch Patch;
            
            public PatchedDeviceBag(IDevice d, TPatch p)
            {
                Device = d;
                Patch = p;
                Device.SubDevicesChanged += OnSubDevicesChanged;
                // Called once directly so the property fields are filled at construction, and
                // called again whenever the sub-devices change.
                OnSubDevicesChanged(d, EventArgs.Empty);
            }

            private void OnSubDevicesChanged(object sender, EventArgs e)
            {
                // Takes the first property of each type, or null when the device has none.
                DimmerProperty = Device.Properties.FirstOrDefault(c => c.PropertyType == EPropertyType.DIMMER);
                ShutterProperty = Device.Properties.FirstOrDefault(c => c.PropertyType == EPropertyType.SHUTTER);
                ColorProperty = Device.Properties.FirstOrDefault(c => c.PropertyType == EPropertyType.COLOR);
                MatrixProperty = Device.Properties.FirstOrDefault(c => c.PropertyType == EPropertyType.MATRIX);

                if (MatrixProperty != null)
                {
                    var rowsObj = MatrixProperty.getParameter("Rows");
                    var colsObj = MatrixProperty.getParameter("Columns");

                    // Rows and Columns change only when both parameters are positive ints.
                    // Otherwise they keep their previous values, which are 0 for a new bag.
                    if(rowsObj is int && 0 < (int) rowsObj && colsObj is int && 0 < (int)colsObj)
                    {
                        Rows = (int) rowsObj;
                        Columns = (int) colsObj;
                    }
                }
            }

            public IDeviceProperty DimmerProperty { get; private set; }
            public IDeviceProperty ShutterProperty { get; private set; }
            public IDeviceProperty ColorProperty { get; private set; }
            public IDeviceProperty MatrixProperty { get; private set; }
            
            public int Rows { get; private set; }
            public int Columns { get; private set; }

            public System.Drawing.Color? PropColor
            {
                get
                {
                    // Only a DMX device that has a device colour yields a colour; every other case
                    // returns null.
                    var dmxDevice = Device as DMXDevice;
                    if (dmxDevice == null) return null;
                    var devCol = dmxDevice.DeviceColor;
                    if (devCol == null) return null;
                    return devCol.Color;
                }
            }

            public void Dispose()
            {
                // Removes only the SubDevicesChanged subscription; the device's Disposed
                // subscription is managed by the enclosing node.
                Device.SubDevicesChanged -= OnSubDevicesChanged;
            }
        }
    }
}
