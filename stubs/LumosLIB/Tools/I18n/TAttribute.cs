// Stand-in for the maker's shared library (LumosLIB): display text of an enum value.
using System;

namespace LumosLIB.Tools.I18n
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = false)]
    public sealed class TAttribute : Attribute
    {
        public TAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}
