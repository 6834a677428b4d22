using System;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    /// <summary>
    /// A button of a profile was pressed (Pressed true) or released.
    /// </summary>
    public class ProfileButtonPressedEventArgs : EventArgs
    {
        public readonly IMacroBoardProfile Profile;
        public readonly uint X;
        public readonly uint Y;
        public readonly bool Pressed;

        public ProfileButtonPressedEventArgs(IMacroBoardProfile profile, uint x, uint y, bool pressed)
        {
            Profile = profile;
            X = x;
            Y = y;
            Pressed = pressed;
        }
    }
}
