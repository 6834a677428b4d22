// Stand-in for the maker's shared library (LumosLIB): the kernel as the GUI sees it (no members are called here).
namespace LumosLIB
{
    public interface ILumosKernel
    {
    }
}
