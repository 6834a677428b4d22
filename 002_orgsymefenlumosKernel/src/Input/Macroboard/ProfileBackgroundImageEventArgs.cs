/*
 * The fields are read-only and set once in the constructor; nothing checks either argument, so
 * null can be passed for either.
 */
using System;
using LumosLIB.GUI.Windows.PropertyGrid;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    /// <summary>
    /// The background picture of a profile changed.
    /// </summary>
    public class ProfileBackgroundImageEventArgs : EventArgs
    {
        public readonly IMacroBoardProfile Profile;
        public readonly SerializableBitmap Image;

        public ProfileBackgroundImageEventArgs(IMacroBoardProfile profile, SerializableBitmap image)
        {
            Profile = profile;
            Image = image;
        }
    }
}
