using System;
using LumosLIB.GUI.Windows.PropertyGrid;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    /// <summary>
    /// The image a button of a profile shows (foreground merged on background) changed.
    /// </summary>
    public class ProfileButtonImageEventArgs : EventArgs
    {
        public readonly IMacroBoardProfile Profile;
        public readonly uint X;
        public readonly uint Y;
        public readonly SerializableBitmap Image;

        public ProfileButtonImageEventArgs(IMacroBoardProfile profile, uint x, uint y, SerializableBitmap image)
        {
            Profile = profile;
            X = x;
            Y = y;
            Image = image;
        }
    }
}
