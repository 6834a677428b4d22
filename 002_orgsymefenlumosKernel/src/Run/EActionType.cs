/*
 * Numbers kinds of runtime work, from scene ticking, mixing and DMX output to messaging, triggers
 * and threads, as 1 to 6.
 */
using A=org.symefen.lumos.Kernel.Resource.Datastore;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Monitoring;
using LumosLIB.Kernel;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// No member is 0, so a default value of this type matches no named kind.
    /// </summary>
    public enum EActionType {
        SCENE_TICKER =    1,
        MIXER =           2,
        DMX_OUTPUT =      3,
        MESSAGING =       4,
        TRIGGER =         5,
        THREAD =          6
    }
}
