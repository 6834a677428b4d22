// Stand-in for the maker's shared library (LumosLIB): marks interfaces whose implementations the assembly scan collects.
using System;

namespace LumosLIB.Attributes
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class AssemblyScanInterfaceAttribute : Attribute
    {
    }
}
