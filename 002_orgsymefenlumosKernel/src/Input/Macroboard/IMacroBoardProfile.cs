using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    /// <summary>
    /// Editable profile: adds image and background setters to the GUI profile view.
    /// </summary>
    public interface IMacroBoardProfile : IGUIMacroBoardProfile
    {

        /// <summary>
        /// sets a image to a button
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="image"></param>
        void SetButtonImage(uint x, uint y, SerializableBitmap image);

        /// <summary>
        /// sets a background image
        /// </summary>
        /// <param name="image"></param>
        void SetBackgroundImage(SerializableBitmap image);

        /// <summary>
        /// Replaces the foreground with a 1x1 image rather than removing it.
        /// </summary>
        void ClearButton(uint x, uint y);

    }
}
