using System;
using System.Linq;
using DMXLIB;
using LumosLIB;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DMX.Register;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.HAL.Handler.Helper
{
    /// <summary>
    /// Buffers raw values per channel offset of one handler node and writes them to every start
    /// address of the output device.
    /// </summary>
    internal sealed class DMXOutputBuffer
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (DMXOutputBuffer));
        /// <summary>
        /// Repeats of the same warning are collapsed, since setDMXValue can run on every value
        /// change.
        /// </summary>
        private static readonly ILumosLog singlelog = new SingleLogDecorator( log) { ReLogCount = 10 };
        private readonly AbstractHandlerNode parentNode;
        private readonly object outputBufferLock = new object();
        private byte?[] outputBuffer = new byte?[32];
        private IValueSource[] sources = new IValueSource[32];
        private IDeviceBeam _parentBeamForOutput;

        public DMXOutputBuffer(AbstractHandlerNode parentNode)
        {
            this.parentNode = parentNode;
        }

        /// <summary>
        /// The ParentNode where this OutputBuffer is from.
        /// </summary>
        public AbstractHandlerNode ParentNode
        {
            get { return parentNode; }
        }

        public IDeviceBeam ParentBeamForOutput
        {
            get
            {
                // With no explicit beam set, output goes to the parent node's own beam.
                return _parentBeamForOutput ?? ParentNode.ParentBeam;
            }
            set
            {
                if (value != null)
                {
                    //Check Device Type
                    if (!value.ParentDevice.Type.Equals(DMXDevice.DMX_DEVICE_TYPE_NAME)) throw new ArgumentException("This DMXOutputBuffer needs to be assigned to a " + DMXDevice.DMX_DEVICE_TYPE_NAME);
                }
                _parentBeamForOutput = value;
            }
        }

        private bool CheckOffset(int offset)
        {
            // Offsets must lie inside one universe: 0 to UNIVERSE_SIZE - 1.
            return offset.Between(0, LumosDMXConstants.UNIVERSE_SIZE - 1);
        }

        /// <summary>
        /// Sets the value to the given dmx offset. Only sets the value when there is no other handler running upon it.
        /// </summary>
        /// <param name="dmxOffset">The DMX offset inside the DMX universe.</param>
        /// <param name="value">The raw value.</param>
        /// <param name="source">The source the value comes from, to overwrite value loss.</param>
        /// <returns>Returns true, if the value has been set, false if an other handler is blocking the value.</returns>
        public bool setDMXValue(int dmxOffset, byte value, IValueSource source)
        {
            //Check offset
            if (!CheckOffset(dmxOffset))
            {
                log.Error("DMXOffset out of Range: {0}", dmxOffset);
                return false;
            }
            //set buffered values
            setValue(dmxOffset, value, source);


            //Hold block here, because it might block event removeHandler which would remove the HALHandleContext
            var blockValue = parentNode.holdsBlock(dmxOffset.ToString(), false);

            //Check Output block - dmx blocks
            if (blockValue == true)
            {
                IDMXRegister reg = ((DMXDevice) ParentBeamForOutput.ParentDevice).DMXRegister;
                if (reg != null)
                {
                    //Set DMX values
                    DMXAddress addr = ((DMXDevice) ParentBeamForOutput.ParentDevice).DMXStartAddress;
                    // A device can have several start addresses; each receives the same value at
                    // start + offset.
                    foreach (var a in addr.Adresses)
                        reg.setDMXValue(a + dmxOffset, value, source);
                    return true;
                }
                else if(KernelRunManager.getInstance().KernelStartupOrRunning)
                {
                    singlelog.Warn($"DMXRegister of Device {ParentBeamForOutput.ParentDevice.Name} is null. DMX Values can't be set!");
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the value of the given offset to DMX (inside appropriate ranges and device dependencies. This is a convenience method, only using value (and values of all dependencies) and source of the buffer.
        /// </summary>
        /// <param name="dmxOffset">The dmx offset</param>
        /// <returns>Returns The value set or null if nothing has been set.</returns>
        public byte? setBufferedValue(int dmxOffset)
        {
            //Check offset
            if (!CheckOffset(dmxOffset))
            {
                log.Error("DMXOffset out of Range: {0}", dmxOffset);
                return null;
            }
            try
            {
                var val = getValue(dmxOffset);
                if (val != null)
                {
                    var src = getSource(dmxOffset);
                    if (setDMXValue(dmxOffset, val.Value, src)) return val;
                }
                return null;
            }
            catch (Exception e)
            {
                log.Error("Setting buffered value at DMXOffset {0} failed: {1}", dmxOffset, e);
                return null;
            }
        }

        /// <summary>
        /// Removes the value from DMX buffer.
        /// </summary>
        /// <param name="dmxOffset">The DMX offset</param>
        public void removeValue(int dmxOffset)
        {
            lock (outputBufferLock)
            {
                // Offsets beyond the buffer were never set, so there is nothing to clear.
                if (dmxOffset < 0 || dmxOffset >= outputBuffer.Length) return;
                outputBuffer[dmxOffset] = null;
            }
        }

        /// <summary>
        /// Gets the value of the given offset's buffer
        /// </summary>
        /// <param name="dmxOffset">The DMX offset.</param>
        /// <returns></returns>
        public byte? getValue(int dmxOffset)
        {
            lock (outputBufferLock)
            {
                if (dmxOffset < 0 || dmxOffset >= outputBuffer.Length) return null;

                return outputBuffer[dmxOffset];
            }
        }

        /// <summary>
        /// Gets the Value Source of the given offset's buffered value.
        /// </summary>
        /// <param name="dmxOffset">The DMX offset.</param>
        /// <returns></returns>
        public IValueSource getSource(int dmxOffset)
        {
            lock (outputBufferLock)
            {
                if (dmxOffset < 0 || dmxOffset >= sources.Length) return null;

                return sources[dmxOffset];
            }
        }

        private void setValue(int dmxOffset, byte value, IValueSource source)
        {
            lock (outputBufferLock)
            {
                // The buffers grow in steps of 32 to cover the offset: offset 70 on a 32-slot
                // buffer gives 96 slots. Both arrays resize together so indexes stay aligned.
                if (dmxOffset >= outputBuffer.Length)
                {
                    var newLen = outputBuffer.Length + 32;
                    while (dmxOffset >= newLen) newLen += 32;

                    Array.Resize(ref outputBuffer, newLen);
                    Array.Resize(ref sources, newLen);
                }
                outputBuffer[dmxOffset] = value;
                sources[dmxOffset] = source;
            }
        }

        /// <summary>
        /// Sets the last buffered values, because Parent Address has been changed
        /// </summary>
        public void ParentDevice_DMXAddressesChanged()
        {
            var device = ParentBeamForOutput.ParentDevice as DMXDevice;
            if (device != null)
            {
                var dReg = device.DMXRegister;
                if (dReg != null)
                {
                    for (int i = 0; i < outputBuffer.Length; i++)
                    {
                        // Read once under the lock so the null check and the write use the same
                        // value.
                        var value = getValue(i); //Get value once.

                        if (value != null && !(parentNode.holdsBlock(i.ToString(), true) != true))
                        {
                            var hc = ParentNode.getLastHandleContext(i.ToString());
                            foreach (var adr in device.DMXStartAddress.Adresses)
                                dReg.setDMXValue(adr + i, value.Value, hc != null ? hc.Source : null);
                        }
                    }
                }
                else if(KernelRunManager.getInstance().KernelStartupOrRunning)
                {
                    log.Warn("DMXRegister of Device {0} is null. DMX Values can't be set!", device.Name);
                }
            }
        }
    }
}
