using System;
using org.symefen.lumos.Kernel.Log;

namespace org.symefen.lumos.Kernel.Scene.Fanning {
    /// <summary>
    /// A value expressed as a formula that spreads over several devices; instances can be ordered.
    /// </summary>
    public interface IFannedValue : IComparable {
        /// <summary>
        /// Applies the internal formula for the given number of iterations and returns an array
        /// of equal length with the calculated values.
        /// </summary>
        /// <param name="count">The number of iterations to calculate</param>
        /// <returns></returns>
        object[] getFannedValues(int count);

        /// <summary>
        /// Returns a list of value strings and operators as they are used by this fan value
        /// </summary>
        object[] ToObjectArray();


        /// <summary>
        /// The operators used in the formula.
        /// </summary>
        string[] Operators { get; }
        /// <summary>
        /// The number of values used in the formula.
        /// </summary>
        int ValuesCount { get; }
    }
}
