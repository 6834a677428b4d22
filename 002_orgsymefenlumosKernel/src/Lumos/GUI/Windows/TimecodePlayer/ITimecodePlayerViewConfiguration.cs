namespace Lumos.GUI.Windows.TimecodePlayer
{
	/// <summary>
	/// Stand-in for the GUI's interface of the timecode player view settings (see GuiTimecodePlayerViewConfiguration).
	/// </summary>
	public interface ITimecodePlayerViewConfiguration
	{
	}
}
