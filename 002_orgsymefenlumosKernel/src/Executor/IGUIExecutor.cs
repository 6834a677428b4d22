namespace org.symefen.lumos.Kernel.Executor
{
   /// <summary>
   /// The part of an executor the GUI and the input graph use.
   /// </summary>
   public interface IGUIExecutor
   {
      string ID { get; }

      double FaderValue { get; set; }

      bool SwopActive { get; }

      EExecutorType ExecutorType { get; }
   }
}
