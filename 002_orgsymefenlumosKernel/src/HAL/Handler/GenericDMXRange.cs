/*
 * Describes the DMX value range of a channel parameter read from a DDF XML node, and turns a value
 * between 0 and 1 into up to four DMX bytes (coarse, fine, ultra, ultra fine). The node-based
 * constructor first sets full 0..255 defaults. parseXmlNode then reads the min/max attributes,
 * turns reversed pairs into the Invert flag and calls calculateDmxValueRange.
 * calculateDmxValueRange folds the per-byte limits, or an explicit mindmxrange/maxdmxrange pair,
 * into one combined minimum, maximum and span. The getDMX*Value methods scale the input onto that
 * combined range and split the result back into bytes: by shifting when no lower byte is limited,
 * by mixed-radix division otherwise. Setting DMXRangeType to a new value recomputes the combined
 * range, so the split always matches the current byte count.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Handler;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public abstract class GenericDMXRange : AbstractValue
    {
        /// <summary>
        /// Used only by ConvertCommaToDotBecauseOfStupidUserEntryAndRemoveTrailingUnit to warn
        /// about comma decimals.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(GenericDMXRange));

        /// <summary>
        /// XML attribute names, looked up through LumosTools.GetAttributeIgnoreCase; each min/max
        /// pair bounds one DMX byte, and the "range" pair gives the combined range directly.
        /// </summary>
        private static readonly string MIN_DMX_ATTRIBUTE = "mindmx";
        private static readonly string MAX_DMX_ATTRIBUTE = "maxdmx";
        private static readonly string MIN_FINE_DMX_ATTRIBUTE = "minfinedmx";
        private static readonly string MAX_FINE_DMX_ATTRIBUTE = "maxfinedmx";
        private static readonly string MIN_ULTRA_DMX_ATTRIBUTE = "minultradmx";
        private static readonly string MAX_ULTRA_DMX_ATTRIBUTE = "maxultradmx";
        private static readonly string MIN_ULTRA_FINE_DMX_ATTRIBUTE = "minultrafinedmx";
        private static readonly string MAX_ULTRA_FINE_DMX_ATTRIBUTE = "maxultrafinedmx";
        private static readonly string MIN_DMX_RANGE_ATTRIBUTE = "mindmxrange";
        private static readonly string MAX_DMX_RANGE_ATTRIBUTE = "maxdmxrange";

        /// <summary>
        /// Lists the ten attribute names this class reads, in min/max pairs, so other code can tell
        /// them apart from attributes of its own.
        /// </summary>
        public static IEnumerable<String> GenericAttributes
        {
            get
            {
                yield return MIN_DMX_ATTRIBUTE;
                yield return MAX_DMX_ATTRIBUTE;
                yield return MIN_FINE_DMX_ATTRIBUTE;
                yield return MAX_FINE_DMX_ATTRIBUTE;
                yield return MIN_ULTRA_DMX_ATTRIBUTE;
                yield return MAX_ULTRA_DMX_ATTRIBUTE;
                yield return MIN_ULTRA_FINE_DMX_ATTRIBUTE;
                yield return MAX_ULTRA_FINE_DMX_ATTRIBUTE;
                yield return MIN_DMX_RANGE_ATTRIBUTE;
                yield return MAX_DMX_RANGE_ATTRIBUTE;
            }
        }

        /// <summary>
        /// Sets every byte to its full 0..255 range and clears the explicit range, so UseRange is
        /// false; an attribute missing from the XML keeps these values. The Limited flags are not
        /// touched here and start as false.
        /// </summary>
        private void setDefaultValues()
        {
            const byte maxByteValue = 255;
            const byte minByteValue = 0;

            MaxDMXValue = maxByteValue;
            MaxFineDMXValue = maxByteValue;
            MaxUltraDMXValue = maxByteValue;
            MaxUltraFineDMXValue = maxByteValue;

            MinDMXValue = minByteValue;
            MinFineDMXValue = minByteValue;
            MinUltraDMXValue = minByteValue;
            MinUltraFineDMXValue = minByteValue;

            MaxDMXRangeValue = null;
            MinDMXRangeValue = null;
        }

        /// <summary>
        /// Parst einen Überblick über die Werte des Knotens des DMX-DDFs.
        /// </summary>
        /// <param name="ddfnode">XML Knoten eines Features</param>
        private void parseXmlNode(XmlNode ddfnode)
        {
            // Holds each raw attribute string in turn; a missing or empty attribute leaves the
            // default from setDefaultValues in place.
            string tValue = null;

            // MIN_DMX_RANGE_ATTRIBUTE ist nur zulässig, wenn auch MAX_DMX_RANGE_ATTRIBUTE angegeben ist.
            // Sollte MIN_DMX_RANGE_ATTRIBUTE ausgelesen werden, muss der Wert zwingend gefüllt sein. Wenn
            // es nicht möglich ist, eine Zahl zu lesen, wird eine XmlParseException geworfen.
            // Sollte der Wert nicht gefüllt sein, sind MIN_DMX_RANGE_ATTRIBUTE und MAX_DMX_RANGE_ATTRIBUTE
            // ungültig. Das ist jedoch nicht fatal.
            tValue =
                LumosTools.GetAttributeIgnoreCase(ddfnode, MIN_DMX_RANGE_ATTRIBUTE);
            if (!string.IsNullOrEmpty(tValue))
            {
                try
                {
                    // Parsed as UInt32 but stored in a long?, so both negative numbers and values
                    // above 4294967295 fail the parse and become an InvalidAttribute exception.
                    MinDMXRangeValue = Convert.ToUInt32(tValue);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute(MIN_DMX_RANGE_ATTRIBUTE, tValue, ddfnode);
                }
            }

            // MAX_DMX_RANGE_ATTRIBUTE ist nur zulässig, wenn auch MIN_DMX_RANGE_ATTRIBUTE angegeben ist.
            // Sollte MAX_DMX_RANGE_ATTRIBUTE ausgelesen werden, muss der Wert zwingend gefüllt sein. Wenn
            // es nicht möglich ist, eine Zahl zu lesen, wird eine XmlParseException geworfen.
            // Sollte der Wert nicht gefüllt sein, sind MIN_DMX_RANGE_ATTRIBUTE und MAX_DMX_RANGE_ATTRIBUTE
            // ungültig. Das ist jedoch nicht fatal.
            tValue =
                LumosTools.GetAttributeIgnoreCase(ddfnode, MAX_DMX_RANGE_ATTRIBUTE);
            if (!string.IsNullOrEmpty(tValue))
            {
                try
                {
                    MaxDMXRangeValue = Convert.ToUInt32(tValue);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute(MAX_DMX_RANGE_ATTRIBUTE, tValue, ddfnode);
                }
            }

            // MIN_DMX_ATTRIBUTE ist immer zulässig. Sollte MIN_DMX_ATTRIBUTE ausgelesen werden,
            // muss der Wert zwingend gefüllt sein. Wenn es nicht möglich ist, eine Zahl zu lesen,
            // wird eine XmlParseException geworfen.
            // Sollte der Wert nicht gefüllt sein, ist MIN_DMX_ATTRIBUTE ungültig. Das ist jedoch
            // nicht fatal, da der Standardwert bereits in setDefaultValues gesetzt ist.
            tValue =
                LumosTools.GetAttributeIgnoreCase(ddfnode, MIN_DMX_ATTRIBUTE);
            // Convert.ToByte rejects anything outside 0..255, so for example maxdmx="300" throws
            // and is reported as an invalid attribute instead of wrapping.
            if (!string.IsNullOrEmpty(tValue))
            {

                try
                {
                    MinDMXValue = Convert.ToByte(tValue);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute(MIN_DMX_ATTRIBUTE, tValue, ddfnode);
                }
            }

            // MAX_DMX_ATTRIBUTE ist immer zulässig. Sollte MAX_DMX_ATTRIBUTE ausgelesen werden,
            // muss der Wert zwingend gefüllt sein. Wenn es nicht möglich ist, eine Zahl zu lesen,
            // wird eine XmlParseException geworfen.
            // Sollte der Wert nicht gefüllt sein, ist MAX_DMX_ATTRIBUTE ungültig. Das ist jedoch
            // nicht fatal, da der Standardwert bereits in setDefaultValues gesetzt ist.
            tValue =
                LumosTools.GetAttributeIgnoreCase(ddfnode, MAX_DMX_ATTRIBUTE);
            if (!string.IsNullOrEmpty(tValue))
            {
                try
                {
                    MaxDMXValue = Convert.ToByte(tValue);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute(MAX_DMX_ATTRIBUTE, tValue, ddfnode);
                }
            }

            // The lower bytes also mark their level as limited. A minimum above 0 or a maximum
            // below 255 sets the flag, and |= keeps it set once either attribute has done so. With
            // minfinedmx="0" and maxfinedmx="255" the flag stays false and the fine byte is
            // treated as a plain 0..255 byte.
            tValue = LumosTools.GetAttributeIgnoreCase(ddfnode, MIN_FINE_DMX_ATTRIBUTE);
            if (!string.IsNullOrEmpty(tValue))
            {
                try
                {
                    MinFineDMXValue = Convert.ToByte(tValue);
                    FineLimited |= (MinFineDMXValue > 0);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute(MIN_FINE_DMX_ATTRIBUTE, tValue, ddfnode);
                }
            }

            tValue = LumosTools.GetAttributeIgnoreCase(ddfnode, MAX_FINE_DMX_ATTRIBUTE);
            if (!string.IsNullOrEmpty(tValue))
            {
                try
                {
                    MaxFineDMXValue = Convert.ToByte(tValue);
                    FineLimited |= !(MaxFineDMXValue == byte.MaxValue);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute(MAX_FINE_DMX_ATTRIBUTE, tValue, ddfnode);
                }
            }

            tValue = LumosTools.GetAttributeIgnoreCase(ddfnode, MIN_ULTRA_DMX_ATTRIBUTE);
            if (!string.IsNullOrEmpty(tValue))
            {
                try
                {
                    MinUltraDMXValue = Convert.ToByte(tValue);
                    UltraLimited |= (MinUltraDMXValue > 0);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute(MIN_ULTRA_DMX_ATTRIBUTE, tValue, ddfnode);
                }
            }

            tValue = LumosTools.GetAttributeIgnoreCase(ddfnode, MAX_ULTRA_DMX_ATTRIBUTE);
            if (!string.IsNullOrEmpty(tValue))
            {
                try
                {
                    MaxUltraDMXValue = Convert.ToByte(tValue);
                    UltraLimited |= !(MaxUltraDMXValue == byte.MaxValue);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute(MAX_ULTRA_DMX_ATTRIBUTE, tValue, ddfnode);
                }
            }

            tValue = LumosTools.GetAttributeIgnoreCase(ddfnode, MIN_ULTRA_FINE_DMX_ATTRIBUTE);
            if (!string.IsNullOrEmpty(tValue))
            {
                try
                {
                    MinUltraFineDMXValue = Convert.ToByte(tValue);
                    UltraFineLimited |= (MinUltraFineDMXValue > 0);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute(MIN_ULTRA_FINE_DMX_ATTRIBUTE, tValue, ddfnode);
                }
            }

            tValue = LumosTools.GetAttributeIgnoreCase(ddfnode, MAX_ULTRA_FINE_DMX_ATTRIBUTE);
            if (!string.IsNullOrEmpty(tValue))
            {
                try
                {
                    MaxUltraFineDMXValue = Convert.ToByte(tValue);
                    UltraFineLimited |= !(MaxUltraFineDMXValue == byte.MaxValue);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute(MAX_ULTRA_FINE_DMX_ATTRIBUTE, tValue, ddfnode);
                }
            }

            // Each byte pair with min > max is swapped into ascending order, and the swap is
            // remembered per level. Only limited levels are checked, because an unlimited level is
            // still 0..255. The coarse pair has no flag and is always checked; a reversed coarse
            // pair becomes the overall invert.
            bool invert = false;
            bool invertFineDmxValue = false;
            bool invertUltraDmxValue = false;
            bool invertUltraFineDmxValue = false;

            // Wenn die maximalen Werte kleiner als die minimalen sind, muss der Wert invertiert werden.
            // Bisher besteht auch die Möglichkeit über das ddf-Attribut Invert=True den Wertebereich
            // umzukehren. deshalb bleibt es bei der Differenzierung zwischen invert und den Abschnitts-
            // invertierungen. Das ddf-Attribut Invert=True muss auf die dazugehörenden Abschnitte,
            // gleichmäßig als Tupel verteilt werden. Ein normales nicht Verwenden von invert ist schwer,
            // da es einen oder keinen Wert für Fine/Ultra/UltraFine gibt. Bisher geht man davon aus,
            // dass die Benutzung von invert auch nur mit einem Wertepaar vorgenommen wird.
            if (UltraFineLimited && (MinUltraFineDMXValue > MaxUltraFineDMXValue))
            {
                byte tmp = MinUltraFineDMXValue;
                MinUltraFineDMXValue = MaxUltraFineDMXValue;
                MaxUltraFineDMXValue = tmp;
                invertUltraFineDmxValue = true;
            }
            // Swaps are done from the finest level to the coarsest, but each one is independent,
            // so their order does not change the result.
            if (UltraLimited && (MinUltraDMXValue > MaxUltraDMXValue))
            {
                byte tmp = MinUltraDMXValue;
                MinUltraDMXValue = MaxUltraDMXValue;
                MaxUltraDMXValue = tmp;
                invertUltraDmxValue = true;
            }
            if (FineLimited && (MinFineDMXValue > MaxFineDMXValue))
            {
                byte tmp = MinFineDMXValue;
                MinFineDMXValue = MaxFineDMXValue;
                MaxFineDMXValue = tmp;
                invertFineDmxValue = true;
            }
            if (MinDMXValue > MaxDMXValue)
            {
                byte tmp = MinDMXValue;
                MinDMXValue = MaxDMXValue;
                MaxDMXValue = tmp;
                invert = true;
            }

            // Neighbouring levels must be inverted together, because the getDMX*Value methods
            // mirror each byte inside its own range and that only matches a mirrored combined
            // value when all levels flip. Each rule is only enforced when the finer level of the
            // pair is limited. For example mindmx=0, maxdmx=255, minfinedmx=200, maxfinedmx=10
            // throws here, since only the fine pair is reversed.
            if (UltraFineLimited && (invertUltraDmxValue^invertUltraFineDmxValue))
                throw new XmlParseException(
                    Translatable._("If \"{0}\" and \"{1}\" are inverted, \"{2}\" and \"{3}\" have to be inverted too and vice versa, Node: \"{4}\"", MAX_ULTRA_FINE_DMX_ATTRIBUTE, MIN_ULTRA_FINE_DMX_ATTRIBUTE, MAX_ULTRA_DMX_ATTRIBUTE, MIN_ULTRA_DMX_ATTRIBUTE, ddfnode.Name),
                    ddfnode);
            if (UltraLimited && (invertFineDmxValue ^ invertUltraDmxValue))
                throw new XmlParseException(
                    Translatable._("If \"{0}\" and \"{1}\" are inverted, \"{2}\" and \"{3}\" have to be inverted too and vice versa, Node: \"{4}\"", MAX_ULTRA_DMX_ATTRIBUTE, MIN_ULTRA_DMX_ATTRIBUTE, MAX_FINE_DMX_ATTRIBUTE, MIN_FINE_DMX_ATTRIBUTE, ddfnode.Name), 
                    ddfnode);
            if (FineLimited && (invert ^ invertFineDmxValue))
                throw new XmlParseException(
                    Translatable._("If \"{0}\" and \"{1}\" are inverted, \"{2}\" and \"{3}\" have to be inverted too and vice versa, Node: \"{4}\"", MAX_FINE_DMX_ATTRIBUTE, MIN_FINE_DMX_ATTRIBUTE, MAX_DMX_ATTRIBUTE, MIN_DMX_ATTRIBUTE, ddfnode.Name),
                    ddfnode);
            // A reversed explicit range is swapped the same way and also sets invert, whether or
            // not the coarse pair was already reversed; both only ever set it to true.
            if (UseRange && (MinDMXRangeValue > MaxDMXRangeValue))
            {
                long? range = MinDMXRangeValue;
                MinDMXRangeValue = MaxDMXRangeValue;
                MaxDMXRangeValue = range;
                invert = true;
            }

            // Invert is stored once here, after all swaps, so it stands for a reversed coarse pair
            // or a reversed explicit range.
            Invert = invert;

            // Must run last, because it reads the swapped minimum and maximum values and the
            // Limited flags set above.
            calculateDmxValueRange();
        }

        /// <summary>
        /// This returns the input without its unit suffix when sanitising changes nothing, and the
        /// input unchanged when sanitising gives a non-number. Only a successful conversion is
        /// logged as a warning and returned without its unit suffix.
        /// </summary>
        protected static string ConvertCommaToDotBecauseOfStupidUserEntryAndRemoveTrailingUnit(
            string stupidUserEntry, XmlNode node)
        {
            // Null and empty input are returned unchanged, before any helper sees them.
            if (string.IsNullOrEmpty(stupidUserEntry))
                return stupidUserEntry;
            // Entferne das "Einheit"-Suffix eventuell vorhandener Einheiten.
            var userEntryWithoutUnits = ShittyUserInputTools.RemoveTrailingUnits(stupidUserEntry);
            // Sanitizing runs on the unit-free text, so the equality check below compares like
            // with like; when nothing changed, the caller gets the unit-free text and no warning.
            var convertedCommaInputString = ShittyUserInputTools.SanitizeDoubleInputString(userEntryWithoutUnits);
            if (Equals(convertedCommaInputString, userEntryWithoutUnits))
                return userEntryWithoutUnits;
            // Wir erhalten nur einen Fehlschlag, wenn die Zahl ungültig ist. Unter den Annahmen, dass wir nur Zahlen
            // oder Bezeichner mit Zahlen als Ausgangsbasis erhalten, wobei die Zahlen dann mit den Einheit unser max
            // Input sind und die Vorraussetzung, dass SanitizeDoubleInputString zwar mehr normalisiert, aber die
            // Struktur einer Zahl einhaltet, verbleibt uns nur der Fall der nichtzulässigen Zahl.
            if (!LumosTools.IsNumeric(convertedCommaInputString))
                return stupidUserEntry;
            // Reaching here means sanitizing changed the text and the result is numeric; the
            // warning shows the original entry, the corrected one and the node path to locate it
            // in the DDF.
            log.Warn("Values in DDFs should be with a '.', not with a ','. Wrong: {0}. Right: {1}. Location: {2}",
                stupidUserEntry,
                convertedCommaInputString,
                LumosTools.GetSelfAndParentsString(node)
            );
            // The corrected string is returned without the unit suffix, like the unchanged case
            // above.
            return convertedCommaInputString;
        }

        /// <summary>
        /// Order matters: the base constructor runs first, then defaults, then parsing, since
        /// parseXmlNode only overwrites values whose attributes are present. The range type stays
        /// DMX until DMXRangeType is set, which then recomputes the combined range.
        /// </summary>
        protected GenericDMXRange(XmlNode ddfnode, EUserDefinedValueType type) : base(ddfnode, type)
        {
            setDefaultValues();
            parseXmlNode(ddfnode);
        }

        /// <summary>
        /// Same as the typed constructor with EUserDefinedValueType.NONE.
        /// </summary>
        protected GenericDMXRange(XmlNode ddfnode) : this(ddfnode, EUserDefinedValueType.NONE)
        {

        }

        /// <summary>
        /// Builds a range with no XML: all bytes are 0..255, nothing is limited or inverted, and
        /// the combined range is computed right away for the given byte count. With FINE, for
        /// example, that gives 0..65535.
        /// </summary>
        protected GenericDMXRange(EDMXRangeType type)
        {
            setDefaultValues();
            _dmxRangeType = type;
            calculateDmxValueRange();
        }

        /// <summary>
        /// Starts as DMX (one byte); the XML constructors leave it there.
        /// </summary>
        private EDMXRangeType _dmxRangeType = EDMXRangeType.DMX;

        /// <summary>
        /// The coarse byte has no Limited flag; its bounds always take part in the combined range.
        /// </summary>
        public byte MinDMXValue { get; private set; }

        public byte MaxDMXValue { get; private set; }

        public byte MinFineDMXValue { get; private set; }

        public byte MaxFineDMXValue { get; private set; }

        public byte MinUltraDMXValue { get; private set; }

        public byte MaxUltraDMXValue { get; private set; }

        public byte MinUltraFineDMXValue { get; private set; }

        public byte MaxUltraFineDMXValue { get; private set; }

        /// <summary>
        /// The explicit range is kept as a combined value, not per byte, and replaces the byte
        /// bounds in calculateDmxValueRange when both ends are set.
        /// </summary>
        public long? MinDMXRangeValue { get; private set; }

        public long? MaxDMXRangeValue { get; private set; }

        /// <summary>
        /// Only a complete pair counts; if just one range attribute is given, both are ignored and
        /// the byte bounds are used.
        /// </summary>
        public bool UseRange => (MinDMXRangeValue != null && MaxDMXRangeValue != null);

        /// <summary>
        /// True when the fine byte uses less than 0..255; the range and split code then use its
        /// real span instead of a shift by 8.
        /// </summary>
        public bool FineLimited { get; private set; }

        public bool UltraLimited { get; private set; }

        public bool UltraFineLimited { get; private set; }

        /// <summary>
        /// True when the coarse pair or the explicit range was given reversed; the getDMX*Value
        /// methods XOR it with the caller's INVERT option.
        /// </summary>
        public bool Invert { get; private set; }

        /// <summary>
        /// The setter recomputes only on a real change, so setting the same type again does
        /// nothing.
        /// </summary>
        public EDMXRangeType DMXRangeType
        {
            get { return _dmxRangeType; }
            set
            {
                if (_dmxRangeType == value) return;
                _dmxRangeType = value;
                calculateDmxValueRange();
            }
        }

        /// <summary>
        /// The width of the combined range, maximum minus minimum; scaling a value from 0 to 1 by
        /// it and adding DMXMinValue gives a combined DMX value.
        /// </summary>
        public long DMXValueRange { get; private set; }

        public long DMXMinValue { get; private set; }

        public long DMXMaxValue { get; private set; }

        /// <summary>
        /// Errechnet den Wertebereich, der für einen Kanalvalue möglich wird. Das variiert je nachdem was
        /// für ein direkter Output auf dem Kanal sein wird.
        /// </summary>
        private void calculateDmxValueRange()
        {
            // With an explicit range the byte bounds are ignored; the span is simply max - min,
            // e.g. 100..4000 gives DMXValueRange 3900.
            if (UseRange)
            {
                DMXMinValue = MinDMXRangeValue.Value;
                DMXMaxValue = MaxDMXRangeValue.Value;
                DMXValueRange = (MaxDMXRangeValue - MinDMXRangeValue).Value;
            }
            else
            {
                // The combined value is built as a mixed-radix number: every extra byte multiplies
                // the running minimum and maximum by that byte's span and then adds the byte's own
                // minimum or maximum.
                long minValue = MinDMXValue;
                long maxValue = MaxDMXValue;

                // The count of coarse values, not max - min; one is subtracted at the end to turn
                // the final count into a span.
                long valueRangeCalculation = MaxDMXValue - MinDMXValue + 1;

                // The >= tests make the levels cumulative, so ULTRAFINE also passes through the
                // FINE and ULTRA blocks; this relies on the enum's declared order.
                if (DMXRangeType >= EDMXRangeType.FINE)
                {
                    if (FineLimited)
                    {
                        // Example: coarse 10..20 and fine 0..99 give a fine span of 100. The
                        // minimum becomes 10*100+0 = 1000, the maximum 20*100+99 = 2099, and the
                        // count 11*100 = 1100.
                        int fineValueRange = MaxFineDMXValue - MinFineDMXValue + 1;

                        minValue *= fineValueRange;
                        maxValue *= fineValueRange;

                        minValue += MinFineDMXValue;
                        maxValue += MaxFineDMXValue;

                        valueRangeCalculation *= fineValueRange;
                    }
                    else
                    {
                        // An unlimited byte is 0..255, so shifting by 8 and adding 255 to the
                        // maximum is the same as the limited formula with span 256. With coarse
                        // 0..255 and FINE this gives 0..65535.
                        minValue <<= 8;
                        maxValue <<= 8;

                        maxValue += byte.MaxValue;

                        // Uses 1L so the count is multiplied as a long.
                        valueRangeCalculation *= byte.MaxValue + 1L;
                    }
                }

                if (DMXRangeType >= EDMXRangeType.ULTRA)
                {
                    if (UltraLimited)
                    {
                        int ultraValueRange = MaxUltraDMXValue - MinUltraDMXValue + 1;

                        minValue *= ultraValueRange;
                        maxValue *= ultraValueRange;

                        minValue += MinUltraDMXValue;
                        maxValue += MaxUltraDMXValue;

                        valueRangeCalculation *= ultraValueRange;
                    }
                    else
                    {
                        minValue <<= 8;
                        maxValue <<= 8;

                        maxValue += byte.MaxValue;

                        valueRangeCalculation *= byte.MaxValue + 1L;
                    }
                }

                if (DMXRangeType >= EDMXRangeType.ULTRAFINE)
                {
                    if (UltraFineLimited)
                    {
                        int ultraFineValueRange = MaxUltraFineDMXValue - MinUltraFineDMXValue + 1;

                        minValue *= ultraFineValueRange;
                        maxValue *= ultraFineValueRange;

                        minValue += MinUltraFineDMXValue;
                        maxValue += MaxUltraFineDMXValue;

                        valueRangeCalculation *= ultraFineValueRange;
                    }
                    else
                    {
                        minValue <<= 8;
                        maxValue <<= 8;

                        maxValue += byte.MaxValue;

                        valueRangeCalculation *= byte.MaxValue + 1L;
                    }
                }

                DMXMinValue = minValue;
                DMXMaxValue = maxValue;
                // Count minus one equals max - min; in the fine example above it is 1100 - 1 =
                // 1099 = 2099 - 1000.
                DMXValueRange = valueRangeCalculation - 1;
            }
        }

        /// <summary>
        /// Liefert den DMX Rückgabewert für den eingegebenen Lumoswert im angegebenen Format.
        /// </summary>
        /// <param name="valueInPercent">Der rational zw. 0 und 1 skalierte Wert, für den der DMX Wert benötigt wird.</param>
        /// <param name="options">Option(en) für die Berechnung.</param>
        /// <returns>Liefert den DMX Rückgabewert als DMX-Wert-Paar mit maximaler DMX-Auflösung.</returns>
        protected DMXValueBag getDMXValue(double valueInPercent, EValueOptions options)
        {
            // The caller's INVERT option is XORed with Invert in each helper, so inverting an
            // already reversed range cancels out.
            bool invert = (options & EValueOptions.INVERT) == EValueOptions.INVERT;
            switch (DMXRangeType)
            {
                case EDMXRangeType.FINE:
                    return getDMXFineValue(valueInPercent, invert);
                case EDMXRangeType.ULTRA:
                    return getDMXUltraValue(valueInPercent, invert);
                case EDMXRangeType.ULTRAFINE:
                    return getDMXUltraFineValue(valueInPercent, invert);
                default:
                    // DMX and any other type fall back to the single-byte version.
                    return getDMXValue(valueInPercent, invert);
            }
        }
        
        /// <summary>
        /// Single-byte output; the three other bytes of the bag are always 0.
        /// </summary>
        private DMXValueBag getDMXValue(double valueInPercent, bool invert)
        {
            byte dmxValue;
            // Only the byte bounds are clamped: 1 or more gives MaxDMXValue and 0 or less gives
            // MinDMXValue. With an explicit range every input goes through the formula.
            if (valueInPercent >= 1d && !UseRange)
                dmxValue = MaxDMXValue;
            else if (valueInPercent <= 0d && !UseRange)
                dmxValue = MinDMXValue;
            else
                dmxValue = (byte)Math.Round(Math.Abs(valueInPercent) * DMXValueRange + DMXMinValue, 0);

            // Mirrors the byte inside its bounds, e.g. bounds 10..20 and input 0.3 give 0.3*10+10
            // = 13, and inverted 20-13+10 = 17.
            if (invert ^ Invert)
            {
                if(!UseRange)
                    dmxValue = (byte)(MaxDMXValue - dmxValue + MinDMXValue);
                else
                    dmxValue = (byte)(MaxDMXRangeValue - dmxValue + MinDMXRangeValue).Value;
            }

            return new DMXValueBag(dmxValue, 0, 0, 0);
        }

        /// <summary>
        /// Two-byte output: coarse and fine.
        /// </summary>
        private DMXValueBag getDMXFineValue(double valueInPercent, bool invert)
        {
            byte dmxValue;
            byte fineDmxValue;

            if (valueInPercent >= 1d && !UseRange)
            {
                dmxValue = MaxDMXValue;
                fineDmxValue = MaxFineDMXValue;
            }
            else if (valueInPercent <= 0d && !UseRange)
            {
                dmxValue = MinDMXValue;
                fineDmxValue = MinFineDMXValue;
            }
            else
            {
                // Math.Abs mirrors negative inputs onto positive ones, and Math.Round with 0
                // digits rounds halves to even. With the byte example above (range 1099, minimum
                // 1000), 0.25 gives 274.75+1000 = 1274.75, rounded to 1275.
                long value = (long)Math.Round(Math.Abs(valueInPercent) * DMXValueRange + DMXMinValue, 0);

                // An explicit range has no per-byte bounds, so inversion is done on the combined
                // value before splitting it into bytes.
                if ((invert ^ Invert) && UseRange)
                    value = (MaxDMXRangeValue - value + MinDMXRangeValue).Value;

                // 0x100 (256) is the span of an unlimited fine byte.
                uint fineValueRange = 0x100;
                if (FineLimited)
                    fineValueRange = (uint)MaxFineDMXValue - (uint)MinFineDMXValue + 1;

                if (fineValueRange != 0x100)
                {
                    // Mixed-radix split: removing DMXMinValue leaves offsets from each byte's
                    // minimum. Continuing the example, 1275-1000 = 275, so the coarse offset is
                    // 275/100 = 2 and the fine offset is 75, giving coarse 12 and fine 75.
                    value = (value - DMXMinValue);
                    dmxValue = (byte)(value / fineValueRange);
                    value = value - (ushort)(dmxValue * fineValueRange);
                    dmxValue += MinDMXValue;
                    fineDmxValue = (byte)(value + MinFineDMXValue);
                }
                else
                {
                    // With an unlimited fine byte, the combined value already has the coarse byte
                    // in its high 8 bits, so no offset has to be removed; e.g. 0.5 on 0..65535
                    // gives 32768, which is coarse 128 and fine 0.
                    dmxValue = (byte)(value >> 8);
                    fineDmxValue = (byte)value;
                }
            }

            // Without an explicit range each byte is mirrored inside its own bounds, which equals
            // mirroring the combined value. Coarse 12 and fine 75 become 18 and 24, i.e. 1824,
            // which is 2099-1275+1000.
            if ((invert ^ Invert) && !UseRange)
            {
                dmxValue = (byte)(MaxDMXValue - dmxValue + MinDMXValue);
                fineDmxValue = (byte)(MaxFineDMXValue - fineDmxValue + MinFineDMXValue);
            }

            return new DMXValueBag(dmxValue, fineDmxValue, 0, 0);
        }

        /// <summary>
        /// Three-byte output: coarse, fine and ultra.
        /// </summary>
        private DMXValueBag getDMXUltraValue(double valueInPercent, bool invert)
        {
            byte dmxValue;
            byte fineDmxValue;
            byte ultraDmxValue;

            if (valueInPercent >= 1d && !UseRange)
            {
                dmxValue = MaxDMXValue;
                fineDmxValue = MaxFineDMXValue;
                ultraDmxValue = MaxUltraDMXValue;
            }
            else if (valueInPercent <= 0d && !UseRange)
            {
                dmxValue = MinDMXValue;
                fineDmxValue = MinFineDMXValue;
                ultraDmxValue = MinUltraDMXValue;
            }
            else
            {
                // Same scaling and range-mode inversion as the two-byte version, onto the
                // three-byte combined range.
                long value = (long)Math.Round(Math.Abs(valueInPercent) * DMXValueRange + DMXMinValue, 0);

                if ((invert ^ Invert) && UseRange)
                    value = (MaxDMXRangeValue - value + MinDMXRangeValue).Value;

                // Each level defaults to span 256, so in the mixed branch an unlimited level still
                // counts with its full width.
                uint fineValueRange = 0x100;
                uint ultraValueRange = 0x100;
                if (UltraLimited)
                    ultraValueRange = (uint)MaxUltraDMXValue - (uint)MinUltraDMXValue + 1;
                if (FineLimited)
                    fineValueRange = (uint)MaxFineDMXValue - (uint)MinFineDMXValue + 1;

                // The mixed split is used as soon as either lower byte is limited, since a plain
                // shift would then put digits in the wrong positions.
                if (ultraValueRange != 0x100 || fineValueRange != 0x100)
                {
                    // fineValueRange now holds the weight of one coarse step (fine span times
                    // ultra span), and ultraValueRange the weight of one fine step.
                    fineValueRange *= ultraValueRange;
                    value = (value - DMXMinValue);
                    // Each division takes one byte's offset, and the remainder goes on to the next
                    // smaller weight; each byte's minimum is added back afterwards.
                    dmxValue = (byte)(value / fineValueRange);
                    value -= dmxValue * fineValueRange;

                    dmxValue += MinDMXValue;
                    fineDmxValue = (byte)(value / ultraValueRange);
                    value -= fineDmxValue * ultraValueRange;

                    fineDmxValue += MinFineDMXValue;
                    ultraDmxValue = (byte)(value + MinUltraDMXValue);
                }
                else
                {
                    // With no lower byte limited, the bytes are just the 8-bit groups of the
                    // 24-bit combined value.
                    dmxValue = (byte)(value >> 16);
                    fineDmxValue = (byte)(value >> 8);
                    ultraDmxValue = (byte)value;
                }
            }

            // Mirrors each of the three bytes inside its own bounds, as in the two-byte version.
            if ((invert ^ Invert) && !UseRange)
            {
                dmxValue = (byte)(MaxDMXValue - dmxValue + MinDMXValue);
                fineDmxValue = (byte)(MaxFineDMXValue - fineDmxValue + MinFineDMXValue);
                ultraDmxValue = (byte)(MaxUltraDMXValue - ultraDmxValue + MinUltraDMXValue);
            }

            return new DMXValueBag(dmxValue, fineDmxValue, ultraDmxValue, 0);
        }

        /// <summary>
        /// Four-byte output: coarse, fine, ultra and ultra fine.
        /// </summary>
        private DMXValueBag getDMXUltraFineValue(double valueInPercent, bool invert)
        {
            byte dmxValue;
            byte fineDmxValue;
            byte ultraDmxValue;
            byte ultraFineDmxValue;

            if (valueInPercent >= 1d && !UseRange)
            {
                dmxValue = MaxDMXValue;
                fineDmxValue = MaxFineDMXValue;
                ultraDmxValue = MaxUltraDMXValue;
                ultraFineDmxValue = MaxUltraFineDMXValue;
            }
            else if (valueInPercent <= 0d && !UseRange)
            {
                dmxValue = MinDMXValue;
                fineDmxValue = MinFineDMXValue;
                ultraDmxValue = MinUltraDMXValue;
                ultraFineDmxValue = MinUltraFineDMXValue;
            }
            else
            {
                // Same scaling and range-mode inversion as the other helpers, onto the four-byte
                // combined range.
                long value = (long)Math.Round(Math.Abs(valueInPercent) * DMXValueRange + DMXMinValue, 0);

                if ((invert ^ Invert) && UseRange)
                    value = (MaxDMXRangeValue - value + MinDMXRangeValue).Value;

                // Each level defaults to span 256, so in the mixed branch an unlimited level still
                // counts with its full width.
                uint fineValueRange = 0x100;
                uint ultraValueRange = 0x100;
                uint ultraFineValueRange = 0x100;
                if (UltraFineLimited)
                    ultraFineValueRange = (uint)MaxUltraFineDMXValue - (uint)MinUltraFineDMXValue + 1;
                if (UltraLimited)
                    ultraValueRange = (uint)MaxUltraDMXValue - (uint)MinUltraDMXValue + 1;
                if (FineLimited)
                    fineValueRange = (uint)MaxFineDMXValue - (uint)MinFineDMXValue + 1;

                // Any limited lower byte forces the mixed split.
                if (ultraFineValueRange != 0x100 || ultraValueRange != 0x100 || fineValueRange != 0x100)
                {
                    // Weights of one step: coarse = fine*ultra*ultrafine spans, fine =
                    // ultra*ultrafine spans, ultra = ultrafine span. The order of these two lines
                    // matters, because the first one still needs the unscaled ultra span.
                    fineValueRange *= ultraValueRange * ultraFineValueRange;
                    ultraValueRange *= ultraFineValueRange;

                    // Offsets are taken from the largest weight down; each remainder feeds the
                    // next division, and each byte's minimum is added back afterwards.
                    value = (value - DMXMinValue);
                    dmxValue = (byte)(value / fineValueRange);
                    value -= dmxValue * fineValueRange;

                    dmxValue += MinDMXValue;
                    fineDmxValue = (byte)(value / ultraValueRange);
                    value -= fineDmxValue * ultraValueRange;

                    fineDmxValue += MinFineDMXValue;
                    ultraDmxValue = (byte)(value / ultraFineValueRange);
                    value -= ultraDmxValue * ultraFineValueRange;

                    ultraDmxValue += MinUltraDMXValue;
                    ultraFineDmxValue = (byte)(value + MinUltraFineDMXValue);
                }
                else
                {
                    // With no lower byte limited, the bytes are the 8-bit groups of the 32-bit
                    // combined value.
                    dmxValue = (byte)(value >> 24);
                    fineDmxValue = (byte)(value >> 16);
                    ultraDmxValue = (byte)(value >> 8);
                    ultraFineDmxValue = (byte)value;
                }
            }

            // Mirrors each of the four bytes inside its own bounds, as in the two-byte version.
            if ((invert ^ Invert) && !UseRange)
            {
                dmxValue = (byte)(MaxDMXValue - dmxValue + MinDMXValue);
                fineDmxValue = (byte)(MaxFineDMXValue - fineDmxValue + MinFineDMXValue);
                ultraDmxValue = (byte)(MaxUltraDMXValue - ultraDmxValue + MinUltraDMXValue);
                ultraFineDmxValue = (byte)(MaxUltraFineDMXValue - ultraFineDmxValue + MinUltraFineDMXValue);
            }

            return new DMXValueBag(dmxValue, fineDmxValue, ultraDmxValue, ultraFineDmxValue);
        }

    }
}
