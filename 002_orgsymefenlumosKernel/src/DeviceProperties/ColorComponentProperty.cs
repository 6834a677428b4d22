/*
 * Represents one channel of a parent ColorProperty: an RGB, CMY or HSV component. The constructor
 * checks the parent, sets Name and stores the component. PropertyType, PropertyName and
 * SubPropertyCategory each map that stored component through their own switch. FilterContext
 * derives a bounded double view of the root property's current color by extracting just this
 * component from it.
 */
using System;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
	public class ColorComponentProperty : AbstractSubProperty
	{
		private readonly EColorComponent _component;
		
		public ColorComponentProperty(IDeviceProperty parentProperty, EColorComponent component)
            : base(parentProperty)
        {
			// The parent must be a ColorProperty; otherwise construction fails before any field is
			// set.
			if (!(parentProperty.IsInstanceOf<ColorProperty>()))
				throw new ArgumentException("ParentProperty is no ColorProperty", nameof(parentProperty));

			// Only the nine listed components are accepted; anything else throws, so every
			// constructed instance holds a supported component. The names set here must stay
			// identical to those returned by PropertyName.
			switch (component)
            {
				case EColorComponent.RED:
					this.Name = "Red";
					break;
				case EColorComponent.GREEN:
					this.Name = "Green";
					break;
				case EColorComponent.BLUE:
					this.Name = "Blue";
					break;
				case EColorComponent.CYAN:
					this.Name = "Cyan";
					break;
				case EColorComponent.MAGENTA:
					this.Name = "Magenta";
					break;
				case EColorComponent.YELLOW:
					this.Name = "Yellow";
					break;
				case EColorComponent.HUE:
					this.Name = "Hue";
					break;
				case EColorComponent.VALUE:
					this.Name = "Value";
					break;
				case EColorComponent.SATURATION:
					this.Name = "Saturation";
					break;
				default:
					throw new ArgumentException("Illegal ColorComponent: " + component, nameof(component));
			}
			this._component = component;
		}
		
		public EColorComponent Component {
			get {
				return _component;
			}
		}

		/// <summary>
		/// One property type per component. The default branch cannot be reached for a constructed
		/// instance, because the constructor already rejected other components.
		/// </summary>
		public override EPropertyType PropertyType
        {
			get
            {
				switch (Component)
                {
					case EColorComponent.RED: return EPropertyType.ColorR;
					case EColorComponent.GREEN: return EPropertyType.ColorG;
					case EColorComponent.BLUE: return EPropertyType.ColorB;
					case EColorComponent.CYAN: return EPropertyType.ColorC;
					case EColorComponent.MAGENTA: return EPropertyType.ColorM;
					case EColorComponent.YELLOW: return EPropertyType.ColorY;
					case EColorComponent.HUE: return EPropertyType.ColorH;
					case EColorComponent.VALUE: return EPropertyType.ColorV;
					case EColorComponent.SATURATION: return EPropertyType.ColorS;
					default:
						throw new ArgumentException("Illegal ColorComponent: " + Component, "component");
				}

			}
		}

		public override string PropertyName
        {
			get
			{
				switch (Component)
				{
					case EColorComponent.RED: return "Red";
					case EColorComponent.GREEN: return "Green";
					case EColorComponent.BLUE: return "Blue";
					case EColorComponent.CYAN: return "Cyan";
					case EColorComponent.MAGENTA: return "Magenta";
					case EColorComponent.YELLOW: return "Yellow";
					case EColorComponent.HUE: return "Hue";
					case EColorComponent.VALUE: return "Value";
					case EColorComponent.SATURATION: return "Saturation";
					default:
						throw new ArgumentException("Illegal ColorComponent: " + _component, "component");
				}
			}
		}

		/// <summary>
		/// Groups the components into three categories of three. The base category is used only in
		/// the default branch, which the constructor's check makes unreachable.
		/// </summary>
		public override string SubPropertyCategory
		{
			get
			{
				switch (Component)
				{
					case EColorComponent.RED:
					case EColorComponent.GREEN:
					case EColorComponent.BLUE:
						return "1_RGB";
					case EColorComponent.CYAN:
					case EColorComponent.MAGENTA:
					case EColorComponent.YELLOW:
						return "2_CMY";
					case EColorComponent.HUE:
					case EColorComponent.SATURATION:
					case EColorComponent.VALUE:
						return "3_HSV";
					default:
						return base.SubPropertyCategory;
				}
			}
		}
		
		public override SubPropertyContext FilterContext
		{
			get
			{
				// The root context's Value is cast to LumosColor below, so a root value of another
				// type throws.
				var pc = RootDeviceProperty.FilterContext;

				// Only hue is bounded 0 to 360; every other component, including saturation and
				// value, is bounded 0 to 1. In both cases the bounds flag is copied from the root
				// context, and the component's enum value is passed as the integer index.
				if (_component == EColorComponent.HUE)
				{
					return new SubPropertyContext(this.Name, 1, (int)_component)
					{
						HasFilterBounds = pc.HasFilterBounds,
						LowerBound = 0d,
						UpperBound = 360d,
						Value = ColorTools.getColorComponent((LumosColor)pc.Value, _component),
						ValueType = typeof(double)
					};
				}
				
				return new SubPropertyContext(this.Name, 1, (int)_component)
				{
					HasFilterBounds = pc.HasFilterBounds,
					LowerBound = 0d,
					UpperBound = 1d,
					Value = ColorTools.getColorComponent((LumosColor)pc.Value, _component),
					ValueType = typeof(double)
				};
			}
		}

	    /// <summary>
	    /// Text form is the fixed prefix, then Name and DisplayName separated by a slash.
	    /// </summary>
	    public override string ToString()
	    {
	        return "CCP: " + Name + "/" + DisplayName;
	    }
	}
}
