// Stand-in for the maker's shared library (LumosLIB): the kernel's logging interface.
namespace LumosLIB.Kernel.Log
{
    /// <summary>
    /// Logging methods take a format string and its arguments; an Exception among the arguments is
    /// logged as the exception and the other arguments format the text.
    /// </summary>
    public interface ILog
    {
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
        void Fatal(string format, params object[] args);
    }

    public interface ILumosLog : ILog
    {
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }

        /// <summary>
        /// Logs the text as an error; the exception's details only go to the debug level.
        /// </summary>
        void ErrorOrDebug(string format, params object[] args);

        /// <summary>
        /// Logs at the given level.
        /// </summary>
        void Log(ELogLevel level, string format, params object[] args);
    }

    public enum ELogLevel
    {
        DEBUG,
        INFO,
        WARN,
        ERROR,
        FATAL
    }
}
