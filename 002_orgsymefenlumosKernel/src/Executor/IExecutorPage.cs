/*
 * Declares a numbered page of executors with an indexer by executor ID, single and batch add and
 * remove, a membership test, moves to an index, and events raised on add and remove.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Executor
{
   public interface IExecutorPage : IGUIExecutorPage, IExecutorPageDefaultableParameter, ILookupable,
       IParameterable<ExecutorPageParameter>, ILumosSaveable
   {
      uint PageNumber { get; set; }

      event System.EventHandler ExecutorAdded;

      event System.EventHandler ExecutorRemoved;

      ReadOnlyCollection<IExecutor> Exectors { get; }

      IExecutor this[string executorID] { get; }

      bool containsExecutor(IExecutor executor);

      bool addExecutor(IExecutor executor);

      bool addExecutor(IEnumerable<IExecutor> executors);

      bool removeExecutor(IExecutor executor);

      bool removeExecutor(IEnumerable<IExecutor> executors);

      /// <summary>
      /// moveExecutor is overloaded to take either the executor itself or its ID string, both with
      /// a destination index.
      /// </summary>
      void moveExecutor(IExecutor executor, int destIndex);

      void moveExecutor(string executorId, int destIndex);

      object lookupExecutorPage(string[] parts, int pointer);
   }
}
