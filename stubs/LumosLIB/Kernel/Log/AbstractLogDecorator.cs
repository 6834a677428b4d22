// Stand-in for the maker's shared library (LumosLIB): base of the ILumosLog decorators.
namespace LumosLIB.Kernel.Log
{
    /// <summary>
    /// Hands every call on to the decorated log; subclasses decide in Log what is written.
    /// </summary>
    public abstract class AbstractLogDecorator : ILumosLog
    {
        protected AbstractLogDecorator(ILumosLog decorated)
        {
            Decorated = decorated ?? throw new System.ArgumentNullException(nameof(decorated));
        }

        protected ILumosLog Decorated { get; }

        public virtual bool IsDebugEnabled => Decorated.IsDebugEnabled;
        public virtual bool IsInfoEnabled => Decorated.IsInfoEnabled;
        public virtual bool IsWarnEnabled => Decorated.IsWarnEnabled;
        public virtual bool IsErrorEnabled => Decorated.IsErrorEnabled;
        public virtual bool IsFatalEnabled => Decorated.IsFatalEnabled;

        public void Debug(string format, params object[] args) { Log(ELogLevel.DEBUG, format, args); }
        public void Info(string format, params object[] args) { Log(ELogLevel.INFO, format, args); }
        public void Warn(string format, params object[] args) { Log(ELogLevel.WARN, format, args); }
        public void Error(string format, params object[] args) { Log(ELogLevel.ERROR, format, args); }
        public void Fatal(string format, params object[] args) { Log(ELogLevel.FATAL, format, args); }

        public virtual void ErrorOrDebug(string format, params object[] args)
        {
            Decorated.ErrorOrDebug(format, args);
        }

        public virtual void Log(ELogLevel level, string format, params object[] args)
        {
            Decorated.Log(level, format, args);
        }
    }
}
