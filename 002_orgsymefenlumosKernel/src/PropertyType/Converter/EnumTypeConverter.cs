/*
 * Declares an empty internal class with no members.
 */
using System;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    class EnumTypeConverter
    {
    }
}
