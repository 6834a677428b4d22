namespace org.symefen.lumos.Kernel.Executor
{
   /// <summary>
   /// The part of an executor page the GUI uses.
   /// </summary>
   public interface IGUIExecutorPage
   {
      string ID { get; }
   }
}
