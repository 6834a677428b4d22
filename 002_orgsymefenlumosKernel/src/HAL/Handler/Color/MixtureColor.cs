using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    /// <summary>
    /// Represents the Color of a Geometry derived from a mixture of Colors
    /// </summary>
    public sealed class MixtureColor : IEnumerable<EnumColor>
    {

        #region Ctors

        /// <summary>
        /// Initializes a new instance of the MixtureColor class.
        /// </summary>
        /// <param name="c">The c.</param>
        /// <param name="mixtureColors">The mixture colors.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public MixtureColor(EnumColor c, params EnumColor[] mixtureColors) : this(new[] { c }, mixtureColors) {

            // This runs only after the chained constructor has finished, so any exception that
            // constructor throws comes first.
            if (c == null) throw new ArgumentNullException(nameof(c));
        }

        private readonly List<EnumColor> _mixtureColors = new List<EnumColor>();

        /// <summary>
        /// Initializes a new instance of the MixtureColor class.
        /// </summary>
        /// <param name="colors">The colors.</param>
        /// <param name="mixtureColors">The mixture colors.</param>
        /// <exception cref="System.ArgumentNullException">colors</exception>
        /// <exception cref="System.ArgumentException">At least 1 Color has to be passed!</exception>
        public MixtureColor(EnumColor[] colors, params EnumColor[] mixtureColors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));

            this._mixtureColors.AddRange(colors.NotNull());

            if(mixtureColors != null)
                this._mixtureColors.AddRange(mixtureColors.NotNull());

            // This check comes after both lists are added, so a single colour passed only through
            // mixtureColors is enough.
            if (this._mixtureColors.Count == 0) throw new ArgumentException("At least 1 Color has to be passed!");

            // A wheel can show only one colour at a time, so each ColorwheelIndex may appear once.
            // Every duplicated index is collected so the message lists all of them together.
            var duppColorwheelIndexes =
                    (_mixtureColors.GroupBy(c => c.ColorwheelIndex).Where(c => c.MoreThen(1)).Select(c => c.Key))
                    .ToList();

            if (duppColorwheelIndexes.Count > 0)
                throw new ArgumentException("There are more then 1 Values for ColorwheelIndexes [ " +
                                            duppColorwheelIndexes.Implode(", ", false) + "]");

            // This runs after the duplicate check, so two generic colours (both -1) are reported
            // as duplicates first.
            if(_mixtureColors.Any(c => c.ColorwheelIndex < 0))
                throw new ArgumentException("No Generic Colors (ColorwheelIndex = -1) permitted!");
        }
        #endregion Ctors

        #region Properties

        /// <summary>
        /// Gets  the Mixed Colors
        /// </summary>
        public System.Drawing.Color MixedColor {
            get {
                // A single colour needs no mixing and is returned unchanged.
                if (this._mixtureColors.Count == 1)
                    return _mixtureColors[0].ColorColor;

                // The first colour is the base and the others are mixed into it subtractively. The
                // list keeps constructor order: colors first, then mixtureColors.
                var mixedColor = _mixtureColors[0].ColorColor.AddSubtractiv(_mixtureColors.Skip(1).Select(c => c.ColorColor).ToArray());

                return mixedColor;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has the exclude from mixing colors.
        /// </summary>
        /// <value><c>true</c> if this instance has exclude from mixing colors; otherwise, <c>false</c>.
        /// </value>
        public bool HasExcludeFromMixingColors => _mixtureColors.Any(c => c.ExcludeFromMixing);
        #endregion Properties

        #region Methods

        /// <summary>
        /// Gets the EnumColor for colorwheel with the given index, wheter the color is one of the colors mixed from in this instance.
        /// </summary>
        /// <param name="colorwheelIndex">Index of the colorwheel.</param>
        /// <returns></returns>
        public EnumColor GetEnumColorForColorwheel(int colorwheelIndex) {

            // Returns null when no colour in this mixture is on that wheel. Because indexes are
            // unique, at most one colour can match.
            return _mixtureColors.FirstOrDefault(c => c.ColorwheelIndex == colorwheelIndex);
        }

        /// <summary>
        /// Determines whether this instance has colors, that clash with the colors of the given MixtureColor.
        /// </summary>
        /// <param name="other">The other MixtureColor.</param>
        /// <returns>
        ///   <c>true</c> if the specified other has clash; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">other</exception>
        public bool OverlapsColorwheelIndex(MixtureColor other) {

            if (other == null) throw new ArgumentNullException(nameof(other));

            // The mixtures clash when any wheel index appears in both. For example, wheels {0, 2}
            // and {2, 3} overlap on 2.
            var ci = _mixtureColors.Select(c => c.ColorwheelIndex).Intersect(other._mixtureColors.Select(c => c.ColorwheelIndex));

            return ci.Any();
        }
        #endregion Methods

        #region Overrides

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString() {

            // The indexes are sorted so the text does not depend on the order the colours were
            // passed in.
            return "MC: " + MixedColor + ", Colorwheels [" +
                   (_mixtureColors.Select(c => c.ColorwheelIndex).OrderBy(c => c)).Implode(", ", false) +
                   "]";
        }
        #endregion Overrides

        public IEnumerator<EnumColor> GetEnumerator() {
            // Enumerates the colours in constructor order.
            return _mixtureColors.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
