// Stand-in for the maker's shared library (LumosLIB): marks texts that are translated later (by the GUI).
namespace LumosLIB.Tools.I18n
{
    public static class DummyT
    {
        /// <summary>
        /// Returns the text unchanged; the call only marks it for the translation catalogue.
        /// </summary>
        public static string _(string text)
        {
            return text;
        }
    }
}
