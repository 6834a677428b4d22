/*
 * Turns a requested colour temperature into one weight per emitter from a list of emitter Kelvin
 * ratings sorted ascending. Two or more emitters are blended in pairs: a target between two
 * neighbours splits its weight across those two, and a target beyond either end sets that end
 * emitter to 1. A single emitter is faded out across a window of SingleValueRange Kelvin centred
 * on its own rating. The out parameter reports the temperature the returned weights stand for.
 */
namespace org.symefen.lumos.Kernel.HAL.Handler.Beam
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using LumosLIB.Tools;
    using org.symefen.lumos.Kernel.PropertyType;

    public class ColortempLogic
    {
        /// <summary>
        /// Full width of the fade window around a single emitter; the default of 1000 fades over
        /// 500 K on each side, and negative widths are rejected.
        /// </summary>
        public double SingleValueRange
        {
            get
            {
                return _singleValueRange;
            }
            set
            {
                if (value < 0) throw new ArgumentException();
                _singleValueRange = value;
            }
        }

        private double _singleValueRange = 1000;

        /// <summary>
        /// The input must be sorted ascending, because the ends are read as the extremes and the
        /// bracketing pair is found by position.
        /// </summary>
        public IEnumerable<double> calculate(IEnumerable<Kelvin> possibleKelvinsSorted, Kelvin target, out Kelvin used)
        {
            var possible = possibleKelvinsSorted.ToListIfRequired();

            if (possible.Count == 0)
            {
                used = Kelvin.Null;
                return Enumerable.Empty<double>();
            }
            if (possible.Count == 1)
            {
                // With one emitter the requested target is reported as used, even when it lies far
                // enough off that the weight drops to zero.
                used = target;
                return Math.Max(0d, calculateSingle(possible[0], target)).ToEnumerable();
            }

            // Targets at or beyond either end are clamped: with 2700, 4000 and 6500 K and a target
            // of 7000 K, the weights are 0, 0, 1 and used is 6500 K.
            if (possible[0] >= target)
            {
                used = possible[0];
                return Enumerable.Repeat(0d, possible.Count - 1).Prepend(1);
            }
            if (possible[possible.Count - 1] <= target)
            {
                used = possible[possible.Count - 1];
                return Enumerable.Repeat(0d, possible.Count - 1).Append(1);
            }

            // Both ends were ruled out above, so some entry lies at or below the target and the
            // next one lies above it, which keeps both indexes in range.
            int belowIdx = possible.LastIndexOf(c => c <= target);
            int aboveIdx = belowIdx + 1;


            double below = possible[belowIdx].ToDouble();
            double above = possible[aboveIdx].ToDouble();
            double kelv = target.ToDouble();

            var result = LumosTools.RuleOfThree(kelv, above, below, 1, 0);

            var lst = Enumerable.Repeat(0, possible.Count).Select(Convert.ToDouble).ToList();
            // The two weights always sum to 1, and every other emitter stays at 0.
            lst[belowIdx] = 1 - result;
            lst[aboveIdx] = result;
            
            used = target;
            return lst;
        }

        private double calculateSingle(Kelvin possible, Kelvin target)
        {
            double possibleD = possible.ToDouble();
            double targetD = target.ToDouble();

            // Below the rating the weight falls toward 0 at half a window below it; any negative
            // result is clamped to 0 in calculate.
            if (target < possible)
            {
                double newMin = possibleD - SingleValueRange / 2;
                double result = LumosTools.RuleOfThree(targetD, possibleD, newMin, 1, 0);
                return result;
            }
            else if (target > possible)
            {
                // Above the rating the weight falls the same way toward half a window above it.
                double newMax = possibleD + SingleValueRange / 2;
                double result = LumosTools.RuleOfThree(targetD, newMax, possibleD, 0, 1);
                return result;
            }
            return 1;
        }
    }
}
