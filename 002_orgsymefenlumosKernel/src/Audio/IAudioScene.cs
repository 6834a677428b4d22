/*
 * Contract for scenes that name an audio resource and an action on it.
 */
using org.symefen.lumos.Kernel.Scene;
using System;

namespace org.symefen.lumos.Kernel.Audio
{
    public interface IAudioScene : IScene, IGUIScene
    {
        string AudioRescourceName { get; set; }

        EAudioAction Action { get; set; }
    }
}
