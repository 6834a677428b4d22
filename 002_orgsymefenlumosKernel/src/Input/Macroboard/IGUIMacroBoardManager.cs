using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    /// <summary>
    /// The connected key panels and the profiles they can show.
    /// </summary>
    public interface IGUIMacroBoardManager
    {
        IEnumerable<IGUIMacroBoard> Boards { get; }

        IEnumerable<IGUIMacroBoardProfile> Profiles { get; }

        /// <summary>
        /// Lets the board show the profile; a null profile ID leaves the board blank.
        /// </summary>
        void SelectProfile(string boardId, string profileId, bool force);
    }
}
