namespace org.symefen.lumos.Kernel.Executor
{
   /// <summary>
   /// Executor page values that come from its configuration.
   /// </summary>
   public interface IExecutorPageDefaultableParameter
   {
      string Name { get; set; }

      int ColumnCount { get; set; }
   }
}
