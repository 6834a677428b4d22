using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Executor
{
   /// <summary>
   /// The default configuration of an executor page (see ExecutorPageConfiguration).
   /// </summary>
   public interface IExecutorPageConfiguration : IDefaultParameterable, ILumosSaveable
   {
      string Name { get; set; }

      int ColumnCount { get; set; }
   }
}
