// Stand-in for the maker's shared library (LumosLIB): ILumosLog instances that hand on to log4net.
using System;
using System.Linq;
using log4net;
using log4net.Core;

namespace LumosLIB.Kernel.Log
{
    public static class LumosLogger
    {
        public static ILumosLog getInstance(string name)
        {
            return new Log4NetLumosLog(LogManager.GetLogger(typeof(LumosLogger).Assembly, name));
        }

        public static ILumosLog getInstance(Type type)
        {
            return new Log4NetLumosLog(LogManager.GetLogger(type));
        }

        /// <summary>
        /// A sub logger of type, named "type.name".
        /// </summary>
        public static ILumosLog getInstance(Type type, string name)
        {
            return getInstance(type.FullName + "." + name);
        }

        /// <summary>
        /// A logger whose lines also go to the console and/or the system trace.
        /// </summary>
        public static ILumosLog getInstance(Type type, bool toConsole, bool toTrace)
        {
            ILumosLog log = getInstance(type);
            return toConsole || toTrace ? new EchoLogDecorator(log, type.Name, toConsole, toTrace) : log;
        }

        public static ILumosLog getInstance<T>()
        {
            return getInstance(typeof(T));
        }

        /// <summary>
        /// Splits the arguments into the exception (the first Exception among them) and the text.
        /// </summary>
        internal static string Render(string format, object[] args, out Exception exception)
        {
            exception = null;
            if (args == null || args.Length == 0)
                return format ?? string.Empty;
            Exception ex = args.OfType<Exception>().FirstOrDefault();
            exception = ex;
            object[] rest = ex == null ? args : args.Where(a => !ReferenceEquals(a, ex)).ToArray();
            if (string.IsNullOrEmpty(format))
                return exception != null && rest.Length == 0 ? exception.Message : string.Join(" ", rest.Select(a => a?.ToString()));
            try
            {
                return string.Format(format, rest);
            }
            catch (FormatException)
            {
                try
                {
                    return string.Format(format, args);
                }
                catch (FormatException)
                {
                    return format + " " + string.Join(", ", args.Select(a => a?.ToString()));
                }
            }
        }

        internal static Level ToLevel(ELogLevel level)
        {
            switch (level)
            {
                case ELogLevel.DEBUG: return Level.Debug;
                case ELogLevel.INFO: return Level.Info;
                case ELogLevel.WARN: return Level.Warn;
                case ELogLevel.ERROR: return Level.Error;
                default: return Level.Fatal;
            }
        }

        private sealed class EchoLogDecorator : AbstractLogDecorator
        {
            private readonly string name;
            private readonly bool toConsole;
            private readonly bool toTrace;

            public EchoLogDecorator(ILumosLog decorated, string name, bool toConsole, bool toTrace) : base(decorated)
            {
                this.name = name;
                this.toConsole = toConsole;
                this.toTrace = toTrace;
            }

            public override void Log(ELogLevel level, string format, params object[] args)
            {
                base.Log(level, format, args);
                if (level == ELogLevel.DEBUG && !IsDebugEnabled) return;
                Exception e;
                string line = string.Format("{0:HH:mm:ss} {1} {2}: {3}", DateTime.Now, level, name, Render(format, args, out e));
                if (e != null) line += " - " + e.Message;
                if (toConsole) Console.WriteLine(line);
                if (toTrace) System.Diagnostics.Trace.WriteLine(line);
            }
        }

        private sealed class Log4NetLumosLog : ILumosLog
        {
            private static readonly Type declaringType = typeof(Log4NetLumosLog);
            private readonly ILogger logger;

            public Log4NetLumosLog(log4net.ILog log)
            {
                logger = log.Logger;
            }

            public bool IsDebugEnabled => logger.IsEnabledFor(Level.Debug);
            public bool IsInfoEnabled => logger.IsEnabledFor(Level.Info);
            public bool IsWarnEnabled => logger.IsEnabledFor(Level.Warn);
            public bool IsErrorEnabled => logger.IsEnabledFor(Level.Error);
            public bool IsFatalEnabled => logger.IsEnabledFor(Level.Fatal);

            public void Debug(string format, params object[] args) { Log(ELogLevel.DEBUG, format, args); }
            public void Info(string format, params object[] args) { Log(ELogLevel.INFO, format, args); }
            public void Warn(string format, params object[] args) { Log(ELogLevel.WARN, format, args); }
            public void Error(string format, params object[] args) { Log(ELogLevel.ERROR, format, args); }
            public void Fatal(string format, params object[] args) { Log(ELogLevel.FATAL, format, args); }

            public void ErrorOrDebug(string format, params object[] args)
            {
                Exception e;
                string text = Render(format, args, out e);
                if (!logger.IsEnabledFor(Level.Error)) return;
                logger.Log(declaringType, Level.Error, e == null ? text : text + ": " + e.Message, null);
                if (e != null && logger.IsEnabledFor(Level.Debug))
                    logger.Log(declaringType, Level.Debug, text, e);
            }

            public void Log(ELogLevel level, string format, params object[] args)
            {
                Level l = ToLevel(level);
                if (!logger.IsEnabledFor(l)) return;
                Exception e;
                string text = Render(format, args, out e);
                logger.Log(declaringType, l, text, e);
            }
        }
    }
}
