/*
 * Checks the property value types the output rests on and the converters registered for them. A
 * converter, fetched from ConverterManager by type and cardinality, turns a value into a vector of
 * doubles and rebuilds it from that vector, using the changed slots where they are marked. Further
 * tests check that LumosColor keeps RGB, HSV and CMY in step, and how Kelvin parses and orders.
 * Position and LumosDouble hold separate sub-values, and an intensity keeps its saved bounds when
 * loaded. A list-switch filter survives a deep clone, a matrix parameter is offered as a number,
 * and DMX address text is parsed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using Xunit;

namespace Kernel.Tests
{
    /// <summary>The property values the output rests on and the converters the kernel's scan registers.</summary>
    [Collection("Kernel")]
    public class PropertyTypeTests
    {
        public PropertyTypeTests(KernelFixture kernel)
        {
            Assert.True(kernel.Started);
        }

        /// <summary>
        /// Looks up the registered converter for a type at the given number of vector slots.
        /// </summary>
        private static IPropertyTypeConverter Converter(Type t, int cardinality) => ConverterManager.getInstance().getConverterInstance(t, cardinality);

        /// <summary>
        /// Orange at cardinality 9 shows the slot order: RGB 255,165,0; CMY as 255 minus each,
        /// 0,90,255; hue 38.8°; saturation and value as 1,1. Blue at cardinality 1 gives only its
        /// hue, 240, and true gives 100.
        /// </summary>
        public static IEnumerable<object[]> RoundTrips => new List<object[]> {
            new object[] { Color.FromArgb(255, 165, 0), 9, new[] { 255, 165, 0, 0, 90, 255, 38.8, 1, 1 } },
            new object[] { Color.FromArgb(10, 20, 30), 3, new double[] { 10, 20, 30 } },
            new object[] { Color.FromArgb(0, 0, 255), 1, new double[] { 240 } },
            new object[] { new Kelvin(3200), 1, new double[] { 3200 } },
            new object[] { new Position(10, -20), 2, new double[] { 10, -20 } },
            new object[] { new LumosDouble(5), 1, new double[] { 5 } },
            new object[] { true, 1, new double[] { 100 } },
            new object[] { (byte)200, 1, new double[] { 200 } },
        };

        [Theory]
        [MemberData(nameof(RoundTrips))]
        public void ConvertersTurnValuesIntoVectorsAndBack(object value, int cardinality, double[] vector)
        {
            IPropertyTypeConverter c = Converter(value.GetType(), cardinality);
            TypeConverterContext ctx = c.convertToDoubleVector(value);
            // Rounding to one decimal lets the hue of orange, about 38.82, match 38.8.
            Assert.Equal(vector, ctx.Value.Select(d => Math.Round(d, 1)));
            object back = c.convertFromDoubleVector(ctx);
            // Colours are compared by ARGB because Color equality also looks at whether a colour
            // is named.
            Assert.Equal(value is Color ? ((Color)value).ToArgb() : value, back is Color ? ((Color)back).ToArgb() : back);
        }

        [Fact]
        public void ConvertersRebuildFromTheChangedSlotsAndRejectForeignValues()
        {
            IPropertyTypeConverter full = ConverterManager.getInstance().getDefaultConverterInstance(typeof(Color));
            Assert.Equal(9, full.Cardinality);
            TypeConverterContext red = full.convertToDoubleVector(Color.Red);
            // Only the hue changed: the colour is rebuilt from HSV.
            TypeConverterContext hue = TypeConverterContext.FromTemplate(red, red.Value.Select((d, i) => i == 6 ? 120 : d).ToArray());
            hue.ChangedIndexes = Enumerable.Range(0, 9).Select(i => i == 6).ToArray();
            Assert.Equal(Color.Lime.ToArgb(), ((Color)full.convertFromDoubleVector(hue)).ToArgb());
            // Only cyan changed: red is its complement.
            TypeConverterContext cyan = TypeConverterContext.FromTemplate(red, red.Value.Select((d, i) => i == 3 ? 55 : d).ToArray());
            cyan.ChangedIndexes = Enumerable.Range(0, 9).Select(i => i == 3).ToArray();
            // Cyan slot 3 set to 55 gives red 255 - 55 = 200.
            Assert.Equal(200, ((Color)full.convertFromDoubleVector(cyan)).R);
            // A LumosColor keeps its own 0..1 scale and comes back as a LumosColor.
            LumosColor lc = LumosColor.FromColor(Color.Red);
            TypeConverterContext lctx = full.convertToDoubleVector(lc);
            // The same nine slots on a 0..1 scale: RGB 1,0,0, CMY 0,1,1, hue 0, saturation 1,
            // value 1.
            Assert.Equal(new double[] { 1, 0, 0, 0, 1, 1, 0, 1, 1 }, lctx.Value);
            lctx.Value[1] = 1;
            // No ChangedIndexes are set here; green raised to 1 on red gives yellow.
            Assert.Equal(Color.Yellow.ToArgb(), ((LumosColor)full.convertFromDoubleVector(lctx)).ColorValue.ToArgb());

            // true converts to 100 above; 0.5 comes back as false.
            Assert.False((bool)Converter(typeof(bool), 1).convertFromDoubleVector(new TypeConverterContext(new[] { 0.5 }, typeof(bool))));
            // 300 is above byte's maximum of 255.
            Assert.Throws<OverflowException>(() => Converter(typeof(byte), 1).convertFromDoubleVector(new TypeConverterContext(new double[] { 300 }, typeof(byte))));
            // The Kelvin converter refuses a string, even one that Kelvin itself can parse.
            Assert.ThrowsAny<Exception>(() => Converter(typeof(Kelvin), 1).convertToDoubleVector("3200K"));
            Assert.ThrowsAny<Exception>(() => Converter(typeof(LumosDouble), 1).convertToDoubleVector(new LumosDouble()));
        }

        /// <summary>
        /// (0.5,0.5,1): the maximum is 1, so V = 1 and S = (1 - 0.5) / 1 = 0.5, with the hue at
        /// blue, 240. (0,0.5,0.5): V = 0.5, S = 1, hue 180.
        /// </summary>
        [Theory]
        [InlineData(1, 0, 0, 0, 1, 1)]
        [InlineData(0.5, 0.5, 1, 240, 0.5, 1)]
        [InlineData(0, 0.5, 0.5, 180, 1, 0.5)]
        public void LumosColorKeepsRgbHsvAndCmyInStep(double r, double g, double b, double h, double s, double v)
        {
            var rgb = new LumosColor { Red = r, Green = g, Blue = b };
            Assert.Equal(new[] { h, s, v }, new[] { rgb.Hue, rgb.Saturation, rgb.Value }.Select(d => Math.Round(d, 3)));
            Assert.Equal(1 - r, rgb.Cyan, 6);
            var hsv = new LumosColor { Hue = h, Saturation = s, Value = v };
            Assert.Equal(new[] { r, g, b }, new[] { hsv.Red, hsv.Green, hsv.Blue }.Select(d => Math.Round(d, 3)));
            // IsHSVColorSet is true only for the colour whose values were set through HSV.
            Assert.True(hsv.IsHSVColorSet);
            Assert.False(rgb.IsHSVColorSet);
        }

        [Fact]
        public void LumosColorLimitsComponentsAndKeepsTheHueOfAGrey()
        {
            var c = new LumosColor { Hue = 120, Saturation = 1, Value = 1 };
            // Setting green to 0 on pure green leaves black, which has no hue of its own, yet the
            // hue stays 120.
            c.Green = 0;
            Assert.Equal(120, c.Hue, 3);
            c.Saturation = 1;
            c.Value = 1;
            // With saturation and value back at 1, the kept hue gives Lime again.
            Assert.Equal(Color.Lime.ToArgb(), c.ColorValue.ToArgb());
            c.Red = 1.5;
            // Components are clamped to 1.
            Assert.Equal(1, c.Red);
            c.Hue = -30;
            // A hue of -30 wraps to 330.
            Assert.Equal(330, c.Hue, 3);
            Assert.Equal(Color.White.ToArgb(), LumosColor.HIGHLIGHT_VALUE.ColorValue.ToArgb());
            Assert.Equal(Color.Black.ToArgb(), LumosColor.BLACKOUT_VALUE.ColorValue.ToArgb());
        }

        [Fact]
        public void KelvinParsesOrdersAndRefusesText()
        {
            // A trailing "K" and spaces around the number are accepted.
            Assert.Equal(new Kelvin(3200), new Kelvin("3200K"));
            Assert.Equal(new Kelvin(3200), new Kelvin(" 3200 "));
            Assert.True(new Kelvin("").IsEmpty);
            Assert.True(new Kelvin((string)null).IsNull);
            Assert.Throws<FormatException>(() => new Kelvin("warm"));
            Assert.Throws<InvalidOperationException>(() => Kelvin.Empty.ToDouble());
            // Null sorts below Min, and Default lies between Min and Max.
            Assert.True(Kelvin.Null < Kelvin.Min && Kelvin.Min < Kelvin.Default && Kelvin.Default < Kelvin.Max);
            Kelvin k;
            // A double converts, here 5600.4 to 5600; text that is not a number and booleans do
            // not.
            Assert.True(Kelvin.TryConvertToKelvin(5600.4, out k) && k == new Kelvin(5600));
            Assert.False(Kelvin.TryConvertToKelvin("warm", out k));
            Assert.False(Kelvin.TryConvertToKelvin(true, out k));
        }

        [Fact]
        public void KelvinRelativeDescriptorIsBoundedBothWays()
        {
            var descriptor = new KelvinType(new Kelvin(2000), new Kelvin(10000)).getTypeDescriptor(true);
            // 10000 - 2000 = 8000, so the relative descriptor spans -8000..8000.
            Assert.Equal(new Kelvin(8000), descriptor.UpperBound);
            Assert.Equal(new Kelvin(-8000), descriptor.LowerBound);
        }

        [Fact]
        public void LoadedDoubleTypeClampsItsValueAgainstTheSavedBounds()
        {
            var relative = new IntensityType<double>(0, 100);
            // A relative 0..100 intensity holds values down to -100, which is why -50 can be set.
            relative.makeRelativeValue();
            relative.Value = -50.0;
            var item = new ManagedTreeItem("Value");
            relative.saveToManagedTree(item, new LumosIOContext());
            var loaded = new IntensityType<double>(0, 100);
            loaded.loadFromManagedTree(item, new LumosIOContext());
            // The loaded type takes MIN from the saved tree, not from its own constructor's 0, so
            // -50 is not clamped to 0.
            Assert.Equal(-100.0, loaded.MIN);
            Assert.Equal(-50.0, loaded.DoubleValue);
        }

        [Fact]
        public void PositionAndLumosDoubleKeepTheirPartsApart()
        {
            var pan = new Position(10, null);
            // A missing tilt (null) is not the same as a tilt of 0.
            Assert.NotEqual(new Position(10, 0), pan);
            Assert.Null(pan.GetSubValue("tilt"));
            Assert.True(pan.SetSubValue("Tilt", 5.0));
            Assert.Equal(new Position(10, 5), pan);
            // IndexesToUse marks only the pan slot, because tilt is null.
            Assert.Equal(new[] { true, false }, Converter(typeof(Position), 2).convertToDoubleVector(new Position(1, null)).IndexesToUse);

            var d = new LumosDouble(5);
            // "Gobowheel 2" fills slot 1; slot 0 keeps 5 and MinValue becomes the smaller value,
            // 3.
            Assert.True(d.SetSubValue("Gobowheel 2", 3));
            Assert.Equal(5, d.GetValueFor(0));
            Assert.Equal(3.0, d.GetSubValue("Gobowheel 2"));
            Assert.Equal(3, d.MinValue);
            // "Gobowheel" without a number names no slot, so the set is refused.
            Assert.False(d.SetSubValue("Gobowheel", 1));
            Assert.True(d.CompareTo(new LumosDouble(4)) < 0);
            // Arithmetic acts per slot: 5 + 3 = 8 in slot 0 and 3 × 2 = 6 in slot 1.
            Assert.Equal(8, (d + 3).GetValueFor(0));
            Assert.Equal(6, (d * 2).GetValueFor(1));
        }

        [Fact]
        public void ListSwitchFilterOfACopiedValueStillSwitches()
        {
            string ddf = System.IO.Path.Combine(FileDatasourceConstants.ProfilePath, FileDatasourceConstants.USER_DDF_FOLDER, "GoboSwitch.xml");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ddf));
            // A one-channel gobo wheel with three steps over DMX 0-63, 64-127 and 128-191.
            System.IO.File.WriteAllText(ddf, "<device type=\"DMXDevice\" dmxcversion=\"3.0\" ddfversion=\"1.0\"><information><model>GoboSwitch</model><vendor>V</vendor></information>"
                + "<functions><gobowheel dmxchannel=\"0\"><step type=\"open\" caption=\"Open\" mindmx=\"0\" maxdmx=\"63\"/><step type=\"gobo\" caption=\"A\" mindmx=\"64\" maxdmx=\"127\"/>"
                + "<step type=\"gobo\" caption=\"B\" mindmx=\"128\" maxdmx=\"191\"/></gobowheel></functions></device>");
            var devices = (DeviceManager)DeviceManager.getInstance();
            var device = devices.GetDeviceByID((string)KernelFixture.Run("createDevice", devices.AvailableDevices.First(m => m.Model == "GoboSwitch")));
            // The gobo wheel is the property whose filter context lists enum values.
            var prop = device.Properties.First(p => p.FilterContext != null && p.FilterContext.HasEnumValues);
            var gobos = prop.FilterContext.EnumValues;
            var value = prop.getValueInstance();
            var timestamp = new org.symefen.lumos.Kernel.Scene.RealtimeTimestamp();
            // The filter is given a timestamp that is initialised first.
            timestamp.initialize();
            var filter = new org.symefen.lumos.Kernel.PropertyValue.Filter.ListSwitchFilter { Timestamp = timestamp };
            value.addValueFilter(filter);
            // Start is set only after the filter has been added to the value.
            filter.Start = gobos[1];
            // Storing a value into a scene copies it with its filters; the copy switches from Start on.
            var copy = value.deepClone();
            // The first value of the clone is the Start step, gobos[1].
            Assert.Equal(gobos[1], copy.getPropertyValue(0).Value);
        }

        [Fact]
        public void MatrixRandomPixelCountIsOfferedAsANumber()
        {
            var random = new org.symefen.lumos.Kernel.PropertyValue.Filter.MxRandom();
            var count = (LumosLIB.Kernel.Scene.Fanning.IFannedValueContainer)random.getParameter(random.Parameters.Single(p => p.Name == "Pixel Random"));
            Assert.NotEqual(Lumos.GUI.UICustomization.EUiValueType.COLOR, count.UiValueType);
        }

        /// <summary>
        /// With 512 channels per universe, "2.1" → (2 - 1) × 512 + 1 = 513. The rows also reject
        /// channel 0, channel 513, universe 0, a descending range, text and an empty string.
        /// </summary>
        [Theory]
        [InlineData("1", new[] { 1 })]
        [InlineData("2.1", new[] { 513 })]
        [InlineData("1.510-1.512, 600", new[] { 510, 511, 512, 600 })]
        [InlineData("3;1.5", new[] { 3, 5 })]
        [InlineData("0", null)]
        [InlineData("1.513", null)]
        [InlineData("0.5", null)]
        [InlineData("7-5", null)]
        [InlineData("x", null)]
        [InlineData("", null)]
        public void DmxAddressesParseFlatUniverseAndRanges(string text, int[] expected)
        {
            DMXAddress a;
            Assert.Equal(expected != null, DMXAddress.TryFromString(text, out a));
            if (expected == null) return;
            Assert.Equal(expected, a.Adresses);
            // Writing the address back to text and parsing it again gives an equal address.
            Assert.Equal(a, DMXAddress.FromString(a.ToString()));
        }
    }
}
