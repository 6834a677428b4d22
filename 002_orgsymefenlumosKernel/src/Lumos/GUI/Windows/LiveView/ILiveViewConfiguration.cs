namespace Lumos.GUI.Windows.LiveView
{
	/// <summary>
	/// Stand-in for the GUI's interface of the stage view settings (see GuiLiveViewConfiguration).
	/// </summary>
	public interface ILiveViewConfiguration
	{
	}
}
