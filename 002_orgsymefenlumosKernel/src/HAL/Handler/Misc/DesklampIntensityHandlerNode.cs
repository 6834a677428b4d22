/*
 * Controls a desk lamp's brightness through a DeskLampInstance bound to the parent DeskLampDevice.
 * Assigning ParentBeam subscribes to the device's DeskLampIDChanged event so the instance's ID
 * follows the device, and moving to another beam unsubscribes from the old device. Dimmer values
 * go through handleDeskLampValue, which converts them into a byte brightness. initializeHandler
 * enables the instance, shutdownHandler disables it, and DisposeHook detaches the event and
 * disposes it.
 */
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;
using System.Windows.Forms;
using log4net;
using log4net.Core;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Kernel;
using System.Collections;
using DeskLamp;

namespace org.symefen.lumos.Kernel.HAL.Handler.Misc
{
	internal sealed class DesklampIntensityHandlerNode : AbstractHandlerNode
	{
        /// <summary>
        /// This single instance lives as long as the handler and is disposed in DisposeHook.
        /// </summary>
        private readonly DeskLampInstance _instance = new DeskLampInstance(false, "0");

		private DesklampIntensityHandlerNode() : base()
		{
		}

		DimmerProperty DimmerProperty { get; set; }

		public override IDeviceBeam ParentBeam
		{
			get
			{
				return base.ParentBeam;
			}
			set
			{
				// Null, or a device whose Type differs from the desk-lamp type name, throws
				// ArgumentException. The casts assume the parent device is an IGUIDevice and, once
				// the name matches, a DeskLampDevice.
				if (value != null && ((IGUIDevice)(value.ParentDevice)).Type.Equals(DeskLampDevice.DESKLAMP_DEVICE_TYPE_NAME))
				{
					// The old device is read before the base assignment so its event subscription
					// can still be removed afterwards.
					var oldDevice = base.ParentBeam != null ? base.ParentBeam.ParentDevice as DeskLampDevice : null;
					base.ParentBeam = value;
					if (oldDevice != null) oldDevice.DeskLampIDChanged -= DesklampIntensityHandlerNode_DeskLampIDChanged;
                    ((DeskLampDevice)value.ParentDevice).DeskLampIDChanged += DesklampIntensityHandlerNode_DeskLampIDChanged;
                    // The ID is copied right away, so it is correct even before any change event
                    // fires.
                    _instance.ID = ((DeskLampDevice)value.ParentDevice).DesklampID;
				}
				else
				{
					throw new ArgumentException("This Type of Handler needs to be assigned to a " + DeskLampDevice.DESKLAMP_DEVICE_TYPE_NAME);
                }

			}
		}

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
		{
			// Only dimmer properties are handled; any other property gets no worker.
			if (prop is DimmerProperty) return new PropertyHandlerWorker(handleDeskLampValue);
			else return null;
		}

		protected override System.Collections.Generic.List<PropertyDependencyBag> PropHandleProperties
		{
			get
			{
				if (DimmerProperty == null)
				{
					DimmerProperty = new DimmerProperty(ParentBeam);
                }
				var result = new List<PropertyDependencyBag>();
				result.Add(new PropertyDependencyBag(DimmerProperty, getDependencies()));
				return result;
			}
		}

		protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
		{
			// The 0 to 100 range matches the blackout value of 0 and the highlight value of 100
			// below.
			return new IntensityType<double>(0, 100);
		}

		protected override IDeviceProperty SingleHandleProperty
		{
			get
			{
				return DimmerProperty;
			}
		}

		protected override object getPropBlackoutValue(IDeviceProperty prop)
		{
			return 0.0;
		}

		protected override object getPropHighlightValue(IDeviceProperty prop)
		{
			return 100.0;
		}

        private void DesklampIntensityHandlerNode_DeskLampIDChanged(object sender, EventArgs e)
        {
            var device = sender as DeskLampDevice;
            // A sender that is not a DeskLampDevice is ignored.
            if (device != null) _instance.ID = device.DesklampID;
        }

		protected override void initializeHandler()
		{
			base.initializeHandler();
            // The base initialization runs first, then the lamp output is switched on. Shutdown
            // does the reverse, disabling the lamp before the base shutdown.
            _instance.Enabled = true;
		}

		protected override void shutdownHandler()
		{
            _instance.Enabled = false;
			base.shutdownHandler();
		}

		protected override void DisposeHook()
		{
			// The handler is detached before the instance is disposed, so a late ID change cannot
			// touch a disposed instance.
			var device = ParentBeam != null ? ParentBeam.ParentDevice as DeskLampDevice : null;
			if (device != null) device.DeskLampIDChanged -= DesklampIntensityHandlerNode_DeskLampIDChanged;
			base.DisposeHook();
            _instance.Dispose();
		}

        private bool handleDeskLampValue(HALHandleContext ctx)
		{
			if (ctx.Value is double)
			{
			    var sscResult = (double) ctx.Value;
                // The dimmer value is scaled by rule of three against 100 and 255, and the cast to
                // byte truncates any fraction.
                double lampValue = LumosTools.RuleOfThree<double>(sscResult, 100,0,255);
                _instance.Brightness = (byte)lampValue;
				return true;
			}
			else return false;
		}
				
		protected override IEnumerable<string> getDependencies()
		{
			// Returns one dependency, the empty string.
			yield return "";
		}
    }
}
