// Stand-in for the maker's shared library (LumosLIB): marks a plug-in's GUI window; the kernel hands such assemblies on to the GUI.
namespace LumosLIB.GUI.Windows
{
    public interface IPluginWindow
    {
    }
}
