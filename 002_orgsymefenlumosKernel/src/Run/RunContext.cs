using System;

namespace org.symefen.lumos.Kernel.Run
{
    /// <summary>
    /// Describes how an action may run: whether it may block, whether it owns its thread, and its
    /// parallelism limits.
    /// </summary>
    public class RunContext
    {
        /// <summary>
        /// Specifies if this action is allowed to block
        /// </summary>
        public RunContext(bool block, bool own) : this(block, own, EParallelizeMode.ALLOWED, Environment.ProcessorCount) { }
        /// <summary>
        /// Specifies if this action is allowed to block
        /// </summary>
        public RunContext(bool block, bool own, EParallelizeMode parallelize) : this(block, own, parallelize, Environment.ProcessorCount) { }

        public RunContext(bool block, bool own, EParallelizeMode parallelize, int degree)
        {
            this.BlockAllowed = block;
            this.IsOwnThread = own;
            this.ParallelizeMode = parallelize;
            this.DegreeOfParallelism = degree;
        }

        /// <summary>
        /// Milliseconds which have passed by since the last call.
        /// </summary>
        public long MsSinceLastCall
        {
            get;
            set;
        }

        public bool BlockAllowed { get; protected set; }
        public bool IsOwnThread { get; protected set; }
        public EParallelizeMode ParallelizeMode { get; protected set; }
        public int DegreeOfParallelism { get; protected set; }
    }

    /// <summary>
    /// A run context whose options can be changed after creation; the new properties hide the
    /// protected setters of the base class.
    /// </summary>
    public class DynamicRunContext : RunContext
    {
        /// <summary>
        /// Specifies if this action is allowed to block
        /// </summary>
        public DynamicRunContext(bool block, bool own) : base(block, own) { }
        /// <summary>
        /// Specifies if this action is allowed to block
        /// </summary>
        public DynamicRunContext(bool block, bool own, EParallelizeMode parallelize) : base(block, own, parallelize) { }

        public DynamicRunContext(bool block, bool own, EParallelizeMode parallelize, int degree) : base(block, own, parallelize, degree) { }

        /// <summary>
        /// Code that holds this object through a RunContext reference sees the same values but
        /// cannot set them.
        /// </summary>
        public new bool BlockAllowed { get { return base.BlockAllowed; } set { base.BlockAllowed = value; } }
        public new bool IsOwnThread { get { return base.IsOwnThread; } set { base.IsOwnThread = value; } }
        public new EParallelizeMode ParallelizeMode { get { return base.ParallelizeMode; } set { base.ParallelizeMode = value; } }
        public new int DegreeOfParallelism { get { return base.DegreeOfParallelism; } set { base.DegreeOfParallelism = value; } }
    }
}
