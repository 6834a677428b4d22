namespace org.symefen.lumos.Kernel.Executor
{
    /// <summary>
    /// Kind of an executor; a SERIAL one also goes to the next scene when it starts its list.
    /// </summary>
    public enum EExecutorType
    {
        NONE = 0,
        SERIAL,
        QuickCue
    }
}
