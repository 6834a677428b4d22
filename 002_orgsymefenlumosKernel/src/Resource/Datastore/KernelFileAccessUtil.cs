/*
 * Extends the base file access in two ways: at construction it gives the saved GPU and CPU
 * correlation files, as RAM resource paths, the default read priority, and it lets a caller plug
 * in LoadResourceFunction to take over the managed-tree load hook.
 */
using System;
using org.symefen.lumos.Kernel.HAL.Affinity;

namespace org.symefen.lumos.Kernel.Resource.Datastore
{
	/// <summary>
	/// File Access for LuMoS.
	/// Managed tree resources can be loaded through LoadResourceFunction.
	/// </summary>
	internal class KernelFileAccessUtil : FileAccessUtil
	{
		public KernelFileAccessUtil(string profilePathFolder, Xml2ManagedTreeConverter converter, Func<string> startupPathFetcher)
			: base(profilePathFolder, converter, startupPathFetcher)
		{
			string path = FileDatasourceConstants.getRelativePath(EResourceType.RAM, CorrelationRepository.SAVED_CORRELATION_FILE_GPU.Name, false);
			this.setReadPriority(path, EReadFilePriority.DEFAULT);
            path = FileDatasourceConstants.getRelativePath(EResourceType.RAM, CorrelationRepository.SAVED_CORRELATION_FILE_CPU.Name, false);
            this.setReadPriority(path, EReadFilePriority.DEFAULT);
		}

	    public Func<string, byte[]> LoadResourceFunction
	    {
	        // The setter is public but the getter is private, so only the hook below reads the
	        // function.
	        private get; set;
	    }

		public override string getAppProfilePath()
		{
			return base.getAppProfilePath();
		}

		protected override byte[] IsManagedTreeLoadResourceHook(string relativePath)
		{
			if (LoadResourceFunction != null)
				return LoadResourceFunction(relativePath);
			else
				return base.IsManagedTreeLoadResourceHook(relativePath);
		}
	}
}
