/*
 * Connects one key panel to one profile in both directions. Key presses become button presses on
 * the profile, and the profile's image changes are drawn on the keys. Assigning Profile moves the
 * image subscription from the old profile to the new one and repaints every key. Assigning null
 * shows the device logo instead.
 */
using System;
using System.Drawing;
using OpenMacroBoard.SDK;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    /// <summary>
    /// A connected key panel showing one profile: key presses go to the profile's buttons and the
    /// profile's button images go to the keys. Key index = y * Width + x.
    /// </summary>
    internal class MacroBoard : IGUIMacroBoard, IDisposable
    {
        private readonly IMacroBoard _device;
        private MacroBoardProfile _profile;

        public MacroBoard(IMacroBoard device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            _device = device;
            // The board's ID is the device serial number, and GetBoard looks boards up by it.
            ID = device.GetSerialNumber();
            Width = (uint)device.Keys.CountX;
            Height = (uint)device.Keys.CountY;
            _device.KeyStateChanged += Device_KeyStateChanged;
            _device.ShowLogo();
        }

        public string ID { get; }

        public uint Width { get; }

        public uint Height { get; }

        public IMacroBoard Device => _device;

        public MacroBoardProfile Profile
        {
            get { return _profile; }
            set
            {
                // Detaching from the old profile stops its image changes from reaching this board.
                if (_profile != null) _profile.ImageChanged -= Profile_ImageChanged;
                _profile = value;
                if (_profile == null)
                {
                    _device.ShowLogo();
                    return;
                }
                _profile.ImageChanged += Profile_ImageChanged;
                // Show what the profile holds now; buttons outside the profile's grid stay dark.
                for (uint y = 0; y < Height; y++)
                    for (uint x = 0; x < Width; x++)
                        SetKey(x, y, x < _profile.Width && y < _profile.Height ? _profile.GetButtonImage(x, y)?.Bitmap : null);
            }
        }

        private void Device_KeyStateChanged(object sender, KeyEventArgs e)
        {
            // Turns the key index back into a column and a row. On a board 5 keys wide, key 7
            // gives x 2 and y 1.
            uint x = (uint)e.Key % Width;
            uint y = (uint)e.Key / Width;
            // _profile is read once, so the check and the call use the same profile even if
            // Profile is assigned in the meantime.
            MacroBoardProfile profile = _profile;
            if (profile != null && x < profile.Width && y < profile.Height)
                profile.SetButtonPressed(x, y, e.IsDown);
        }

        private void Profile_ImageChanged(object sender, ProfileButtonImageEventArgs e)
        {
            if (e.X < Width && e.Y < Height) SetKey(e.X, e.Y, e.Image?.Bitmap);
        }

        private void SetKey(uint x, uint y, Bitmap image)
        {
            // A null image turns the key black.
            _device.SetKeyBitmap((int)(y * Width + x), image == null ? KeyBitmap.Black : KeyBitmap.Create.FromBitmap(image));
        }

        public void Dispose()
        {
            // Assigning null detaches the profile's image handler and shows the logo before the
            // key handler is removed.
            Profile = null;
            _device.KeyStateChanged -= Device_KeyStateChanged;
        }

        public override string ToString()
        {
            return "MacroBoard: " + ID;
        }
    }
}
