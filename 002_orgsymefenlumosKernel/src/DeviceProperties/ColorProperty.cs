/*
 * Models a device's colour as one property that can carry colour-component sub-properties and
 * colour-wheel sub-properties. The three model flags are stored as given, but any one of them
 * being set creates all nine components; with none set, the component fields stay null. Extra
 * colour channels can be added later only on an RGB-capable property.
 */
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;


namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class ColorProperty : AbstractDeviceProperty<ColorType>
    {
        public readonly ColorComponentProperty Red;
        public readonly ColorComponentProperty Green;
        public readonly ColorComponentProperty Blue;
        public readonly ColorComponentProperty Cyan;
        public readonly ColorComponentProperty Magenta;
        public readonly ColorComponentProperty Yellow;
        public readonly ColorComponentProperty Hue;
        public readonly ColorComponentProperty Value;
        public readonly ColorComponentProperty Saturation;

        /// <summary>
        /// Kept exactly as passed, even though the component sub-properties do not depend on which
        /// of the three is set.
        /// </summary>
        public readonly bool HasRGB;
        public readonly bool HasCMY;
        public readonly bool HasHSV;

        public ColorProperty(IDeviceBeam beam, int colorwheelCount = 0, bool hasRgb = false, bool hasCmy = false, bool hasHsv = false)
            : base(beam)
        {
            Name = "Color";
            HasCMY = hasCmy;
            HasRGB = hasRgb;
            HasHSV = hasHsv;
            // For example, hasCmy alone still creates Red, Green, Blue, Hue and the rest; the
            // registration order (Value, Saturation, Hue last) differs from the field order.
            if (hasRgb || hasCmy || hasHsv)
            {
                Red = new ColorComponentProperty(this, EColorComponent.Red);
                Green = new ColorComponentProperty(this, EColorComponent.Green);
                Blue = new ColorComponentProperty(this, EColorComponent.Blue);
                Cyan = new ColorComponentProperty(this, EColorComponent.Cyan);
                Magenta = new ColorComponentProperty(this, EColorComponent.Magenta);
                Yellow = new ColorComponentProperty(this, EColorComponent.Yellow);
                Hue = new ColorComponentProperty(this, EColorComponent.Hue);
                Saturation = new ColorComponentProperty(this, EColorComponent.Saturation);
                Value = new ColorComponentProperty(this, EColorComponent.Value);
                addSubProperties(Red, Green, Blue, Cyan, Magenta, Yellow, Value, Saturation, Hue);
            }


            // Each wheel is inserted with its own index i, so a colorwheelCount of 2 inserts
            // wheels 0 and 1; zero or a negative count adds none.
            for (int i = 0; i < colorwheelCount; i++)
            {
                ColorwheelProperty cw = new ColorwheelProperty(this, i);
                insertSubProperty(cw,i);
            }
        }

        public void AddAdditionalColorChannelSubProperties(AdditionalColorChannelProperty prop)
        {
            // Throws InvalidOperationException unless hasRgb was passed to the constructor.
            if (!HasRGB) throw new System.InvalidOperationException();
            addSubProperty(prop);
        }

        public IEnumerable<ColorwheelProperty> Colorwheels
        {
            // Lazily filters the sub-properties by type, so wheels added later also appear.
            get { return SubProperties.OfType<ColorwheelProperty>(); }
        }

        public override EPropertyType PropertyType
        {
            get { return EPropertyType.ColorProperty; }
        }

        public override string PropertyName
        {
            get { return "ColorProperty"; }
        }
    }
}
