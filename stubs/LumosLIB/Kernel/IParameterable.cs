// Stand-in for the maker's shared library (LumosLIB): objects with named, typed parameters.
using System.Collections.Generic;

namespace LumosLIB.Kernel
{
    public interface IParameterable<T> where T : ParameterBase
    {
        List<T> Parameters { get; }

        object getParameter(T parameter);

        bool setParameter(T parameter, object value);

        /// <summary>
        /// True if value may be set for the parameter.
        /// </summary>
        bool testParameter(T parameter, object value);
    }
}
