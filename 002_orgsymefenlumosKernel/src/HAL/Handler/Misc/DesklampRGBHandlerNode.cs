/*
 * Drives a desk lamp's colour from a beam's colour property. Setting ParentBeam checks the device
 * type, copies the lamp ID into the private DeskLampInstance and subscribes to later ID changes.
 * initializeHandler and shutdownHandler switch the instance's Enabled flag on and off, and
 * DisposeHook releases it. Colour values reach handleDeskLampValue through getPropertyWorker and
 * are written directly to the instance.
 */
using System.Collections.Generic;
using DeskLamp;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler.Misc
{

    internal sealed class DesklampRGBHandlerNode : AbstractHandlerNode
    {
        private DesklampRGBHandlerNode()
        {
        }

        private readonly DeskLampInstance _instance = new DeskLampInstance(false, "0");

        public override IDeviceBeam ParentBeam
        {
            get { return base.ParentBeam; }
            set
            {
                // A null beam, or a parent device whose Type differs from the desk lamp type name,
                // is rejected with ArgumentException, so base.ParentBeam is set only for desk
                // lamps. The casts assume the parent device implements IGUIDevice and, once the
                // check passes, is a DeskLampDevice.
                if (value != null && ((IGUIDevice)value.ParentDevice).Type.Equals(DeskLampDevice.DESKLAMP_DEVICE_TYPE_NAME))
                {
                    base.ParentBeam = value;
                    ((DeskLampDevice)value.ParentDevice).DeskLampIDChanged += DesklampIntensityHandlerNode_DeskLampIDChanged;
                    this._instance.ID = ((DeskLampDevice) value.ParentDevice).DesklampID;
                }
                else
                {
                    throw new System.ArgumentException("This Type of Handler needs to be assigned to a " + DeskLampDevice.DESKLAMP_DEVICE_TYPE_NAME);
                }
            }
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is ColorProperty)
                return handleDeskLampValue;
            return null;
        }

        #region init

        /// <summary>
        /// Gets the color device property of the handler node
        /// </summary>
        private ColorProperty ColorProperty { get; set; }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                var ret = new List<PropertyDependencyBag>();

                // No property is published unless the instance reports RGB support; without it the
                // list is empty and SingleHandleProperty stays null.
                if (_instance.IsRGB)
                {
                    if (this.ColorProperty == null)
                    {
                        // The property is created once and reused on later reads, so every bag
                        // refers to the same ColorProperty.
                        this.ColorProperty = new ColorProperty(this.ParentBeam, 0, true, false, false);
                    }
                    ret.Add(new PropertyDependencyBag(this.ColorProperty, this.getDependencies()));
                }

                return ret;
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            return new ColorType();
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                return this.ColorProperty;
            }
        }
        #endregion
        private void DesklampIntensityHandlerNode_DeskLampIDChanged(object sender, System.EventArgs e)
        {
            var node = sender as DeskLampDevice;
            // Keeps the instance's ID in step with the device; events whose sender is not a
            // DeskLampDevice are ignored.
            if (node != null) _instance.ID = node.DesklampID;
        }

        protected override void initializeHandler()
        {
            base.initializeHandler();
            // Enabled only after the base initialisation has run; shutdownHandler reverses this
            // order, disabling first and then calling the base.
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
            // Values that are not a System.Drawing.Color are refused with false, and the lamp's
            // colour is left unchanged.
            if (ctx.Value is System.Drawing.Color)
            {
                var cvalue = (System.Drawing.Color)ctx.Value;
                this._instance.Color = cvalue;
                return true;
            }
            return false;
        }

        protected override IEnumerable<string> getDependencies()
        {
            // Yields exactly one dependency entry, which PropHandleProperties places in the
            // property's bag.
            yield return "";
        }
    }
}
