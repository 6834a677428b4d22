// Stand-in for the maker's shared library (LumosLIB): colour spaces in which colours are compared.
using LumosLIB.Tools.I18n;

namespace LumosLIB.Tools
{
    public enum EColorModel
    {
        [T("RGB")]
        RGB,
        [T("HSV")]
        HSV,
        [T("CIE L*a*b*")]
        CIE_Lab,
        [T("CIE L*u*v*")]
        CIE_Luv
    }
}
