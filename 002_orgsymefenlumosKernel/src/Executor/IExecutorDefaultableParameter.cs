namespace org.symefen.lumos.Kernel.Executor
{
   /// <summary>
   /// Executor values that come from its configuration.
   /// </summary>
   public interface IExecutorDefaultableParameter
   {
      string Button1Key { get; }

      string Button2Key { get; }

      string Button3Key { get; }

      string Button4Key { get; }
   }
}
