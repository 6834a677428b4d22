using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Executor;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// Creator and manager for executors.
    /// </summary>
    public interface IExecutorManager : ILumosProjectManager
    {
        /// <summary>
        /// Dispatched when an executor has been added.
        /// </summary>
        event EventHandler<ExecutorEventArgs> ExecutorAdded;

        /// <summary>
        /// Dispatched when an executor has been removed.
        /// </summary>
        event EventHandler<ExecutorEventArgs> ExecutorRemoved;

        /// <summary>
        /// Dispatched when an executor page has been added.
        /// </summary>
        event EventHandler<ExecutorPageEventArgs> ExecutorPageAdded;

        /// <summary>
        /// Dispatched when an executor page has been removed.
        /// </summary>
        event EventHandler<ExecutorPageEventArgs> ExecutorPageRemoved;

        /// <summary>
        /// Dispatched when an executor page has been selected.
        /// </summary>
        event EventHandler<SelectedExecutorPageEventArgs> ExecutorPageSelected;

        /// <summary>
        /// All Executors.
        /// </summary>
        IEnumerable<IExecutor> Executors { get; }

        /// <summary>
        /// All ExecutorPages.
        /// </summary>
        IEnumerable<IExecutorPage> ExecutorPages { get; }

        /// <summary>
        /// Get the selected exececutor page for a session.
        /// </summary>
        IExecutorPage getSelectedExecutorPage(string sessionName);

        /// <summary>
        /// Set the selected exececutor page for a session.
        /// </summary>
        void setSelectedExecutorPage(string sessionName, IExecutorPage page, bool setFirst = true);

        /// <summary>
        /// Set the selected exececutor page for a session to the one previous in the list.
        /// </summary>
        void setSelectedExecutorPageUp(string sessionName);

        /// <summary>
        /// Set the selected exececutor page for a session to the one next in the list.
        /// </summary>
        void setSelectedExecutorPageDown(string sessionName);

        /// <summary>
        /// Set the selected exececutor page for a session to the first page.
        /// </summary>
        void setSelectedExecutorPageFirst(string sessionName);

        /// <summary>
        /// Set the selected exececutor page for a session to the last page.
        /// </summary>
        void setSelectedExecutorPageLast(string sessionName);

        /// <summary>
        /// Get an executor with specified id from one of the pages.
        /// </summary>
        IExecutor GetExecutorByID(string executorId);

        /// <summary>
        /// Get an executor page with specified id.
        /// </summary>
        IExecutorPage GetExecutorPageByID(string executorPageId);

        /// <summary>
        /// Remove an executor from this manager.
        /// </summary>
        bool removeExecutor(IExecutor executor);

        /// <summary>
        /// Create a new executor.
        /// </summary>
        IExecutor createNewExecutor();

        /// <summary>
        /// Remove an executor page from this manager.
        /// </summary>
        bool removeExecutorPage(IExecutorPage executorPage);

        /// <summary>
        /// Create a new executor page.
        /// </summary>
        IExecutorPage createNewExecutorPage();

        /// <summary>
        /// Create a new executor page.
        /// </summary>
        IExecutorPage createNewExecutorPage(bool createInitialExecutorSet);

        /// <summary>
        /// Create a new executor page set.
        /// </summary>
        void createNewExecutorPageSet(IExecutorPage executorPage);

        /// <summary>
        /// Checks whether an executor number is unique.
        /// </summary>
        bool IsExecutorNumberUnique(uint number);

        /// <summary>
        /// Get all used executor numbers.
        /// </summary>
        HashSet<uint> UsedExecutorNumbers();

        /// <summary>
        /// Get the executor by executor number.
        /// </summary>
        IExecutor GetExecutorByNumber(uint number);

        /// <summary>
        /// Checks whether an executor page number is unique.
        /// </summary>
        bool IsExecutorPageNumberUnique(uint number);

        /// <summary>
        /// Get all used executor page numbers.
        /// </summary>
        HashSet<uint> UsedExecutorPageNumbers();

        /// <summary>
        /// Get the executor page by number.
        /// </summary>
        IExecutorPage GetExecutorPageByNumber(uint number);
    }
}
