using System;
using System.Linq;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Mixer
{
    /// <summary>
    /// A log that writes the same exception (type and message among the arguments) once and then
    /// only every ReLogCount-th time it comes again.
    /// </summary>
    public class SingleExceptionDecorator : SingleLogDecorator
    {
        public SingleExceptionDecorator(ILumosLog decorated) : base(decorated)
        {
        }

        protected override string Key(string format, object[] args)
        {
            Exception ex = args?.OfType<Exception>().FirstOrDefault();
            return ex == null ? format : format + "|" + ex.GetType().FullName + "|" + ex.Message;
        }
    }
}
