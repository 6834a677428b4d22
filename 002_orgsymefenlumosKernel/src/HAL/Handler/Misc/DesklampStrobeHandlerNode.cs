/*
 * Sends strobe speeds from a beam's strobe property to a desk lamp as a single byte. Assigning
 * ParentBeam validates the device type, copies the lamp ID into the private DeskLampInstance and
 * follows later ID changes. The handler lifecycle switches the instance on and off, and
 * DisposeHook releases it. Each strobe value passes through handleDeskLampValue, which filters by
 * strobe type and by lamp capability before converting the speed.
 */
using System;
using System.Collections.Generic;
using DeskLamp;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler.Misc
{
    internal sealed class DesklampStrobeHandlerNode : AbstractHandlerNode
    {
        private DesklampStrobeHandlerNode()
        {
        }

        private readonly DeskLampInstance _instance = new DeskLampInstance(false, "0");

        public override IDeviceBeam ParentBeam
        {
            get { return base.ParentBeam; }
            set
            {
                // Only a non-null beam on a desk lamp device is accepted; anything else throws
                // ArgumentException before base.ParentBeam changes.
                if (value != null && ((IGUIDevice)value.ParentDevice).Type.Equals(DeskLampDevice.DESKLAMP_DEVICE_TYPE_NAME))
                {
                    base.ParentBeam = value;
                    ((DeskLampDevice)value.ParentDevice).DeskLampIDChanged += DesklampStrobeHandlerNode_DeskLampIDChanged;
                    this._instance.ID = ((DeskLampDevice)value.ParentDevice).DesklampID;
                }
                else
                {
                    throw new System.ArgumentException("This Type of Handler needs to be assigned to a " + DeskLampDevice.DESKLAMP_DEVICE_TYPE_NAME);
                }
            }
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is StrobeProperty)
                return this.handleDeskLampValue;
            return null;
        }

        #region init

        /// <summary>
        /// Gets the strobe device property of the handler node
        /// </summary>
        private StrobeProperty StrobeProperty { get; set; }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                var ret = new List<PropertyDependencyBag>();
                if (this.StrobeProperty == null)
                {
                    // Unlike the colour handler, the strobe property is always published. It is
                    // created on the first read and then reused.
                    this.StrobeProperty = new StrobeProperty(this.ParentBeam, false, false);
                }
                ret.Add(new PropertyDependencyBag(this.StrobeProperty, this.getDependencies()));

                return ret;
            }
        }
        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            // The same two bounds, 1.1165 and 30.5176, form the input range used for the byte
            // conversion in handleDeskLampValue.
            return new StrobeType(1.1165, 30.5176);
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                return this.StrobeProperty;
            }
        }
        #endregion
        private void DesklampStrobeHandlerNode_DeskLampIDChanged(object sender, System.EventArgs e)
        {
            var node = sender as DeskLampDevice;
            if (node != null) _instance.ID = node.DesklampID;
        }

        protected override void initializeHandler()
        {
            base.initializeHandler();
            this._instance.Enabled = true;
        }

        protected override void shutdownHandler()
        {
            this._instance.Enabled = false;
            base.shutdownHandler();
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            _instance.Dispose();
        }

        private bool handleDeskLampValue(HALHandleContext ctx)
        {
            var type = ctx.Value as Strobe;
            if (type == null) return false;
            // When strobe types are fixed in HALSettings, any type other than the default is
            // refused. Otherwise every type is handled as a plain speed.
            if ((type.Type != Strobe.DEFAULT_STROBE_TYPE) &&
                (HALSettings.FixedStrobeTypes == EFixedStrobeType.Fixed))
                return false;

            // A lamp without strobe support returns false, so the value counts as unhandled.
            if (this._instance.HasStrobe)
            {
                var speed = type.Speed;
                // Speeds within 0.01 of zero, positive or negative, switch the strobe off by
                // writing 0 directly instead of going through the logarithmic conversion.
                if (Math.Abs(speed) < 0.01)
                {
                    this._instance.Strobe = 0;
                    return true;
                }
                else
                {
                    // The speed is scaled with LumosTools.RuleOfThree using the pairs
                    // 30.5176/1.1165 and 255/1 in logarithmic mode. The cast to byte drops any
                    // fraction, so a result of 127.8 becomes 127.
                    var realValue = LumosTools.RuleOfThree(
                        speed, 30.5176, 1.1165, 255, 1,
                        LumosTools.ERuleOfThreeBehavior.LOG_VALUES);
                    this._instance.Strobe = (byte) realValue;
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        protected override IEnumerable<string> getDependencies()
        {
            yield return "";
        }
    }
}
