namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Kind of value a source, sink or input class element carries; the adaptor graph factories
    /// pick their converter nodes by it. The mixed-case names are aliases of the upper-case ones.
    /// </summary>
    public enum EWellKnownInputType
    {
        NONE,
        UNKNOWN,
        BOOL,
        TRIGGER,
        SINGLE,
        DOUBLE,
        STRING,
        COLOR,
        IO_OTHER,

        Unknown = UNKNOWN,
        ON_OFF = BOOL,
        YesNo = BOOL,
        TEXT = STRING
    }
}
