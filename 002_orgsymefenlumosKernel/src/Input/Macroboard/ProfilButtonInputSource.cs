/*
 * Boolean input source that mirrors the pressed state of one button on a profile. It subscribes to
 * the profile's PressedChanged event and copies Pressed into CurrentValue only when the event's
 * coordinates match its own X and Y.
 */
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Input.v2;
using System;
using I18n = LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    public class ProfilButtonInputSource : AbstractInputSource
    {
        public readonly IMacroBoardProfile Profile;
        public readonly uint X;
        public readonly uint Y;

        public ProfilButtonInputSource(ParameterCategory category, IMacroBoardProfile profile, uint x, uint y) : base(getID(profile, x, y), getName(x, y), category)
        {
            if (profile == null)
                throw new NullReferenceException($"The Parameter {nameof(Profile)} can't be null");
            this.Profile = profile;
            this.X = x;
            this.Y = y;
            (this.Profile as IGUIMacroBoardProfile).PressedChanged += PressedChanged;
        }


        private static string getName(uint x, uint y)
        {
            return $"{I18n.DummyT.@_("Button")} {y + 1}.{x + 1}";
        }

        private static string getID(IMacroBoardProfile profile, uint x, uint y)
        {
            // IDs are 1-based, row first: x = 0, y = 1 on profile P gives 2.1-source-profile[P].
            return $"{y + 1}.{x + 1}-source-profile[{profile.ID}]";
        }
        private void PressedChanged(object sender, ProfileButtonPressedEventArgs e)
        {
            // Every button's event reaches each source, so events for other coordinates are
            // ignored here.
            if (X == e.X && Y == e.Y)
                CurrentValue = e.Pressed;
        }

        public override EWellKnownInputType AutoGraphIOType => EWellKnownInputType.BOOL;

        /// <summary>
        /// The range is false to true, matching the BOOL graph type.
        /// </summary>
        public override object Min => false;

        public override object Max => true;
    }
}
