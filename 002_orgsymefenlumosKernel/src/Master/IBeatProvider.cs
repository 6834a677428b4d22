using System;

namespace org.symefen.lumos.Kernel.Master
{
    /// <summary>
    /// Something that beats (a speed master, the manual beat): Beat is raised on every beat.
    /// </summary>
    public interface IBeatProvider
    {
        event EventHandler Beat;
    }
}
