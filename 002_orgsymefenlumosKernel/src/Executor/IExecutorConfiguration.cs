using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Executor
{
   /// <summary>
   /// The default configuration of an executor (see ExecutorConfiguration).
   /// </summary>
   public interface IExecutorConfiguration : IDefaultParameterable, ILumosSaveable
   {
   }
}
