/*
 * Plain event argument types that carry the device, executor, executor page, scene list or scene
 * list group an event concerns, each through one read-only field set by its constructor.
 */
using System;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Executor;
using org.symefen.lumos.Kernel.SceneList;

namespace org.symefen.lumos.Kernel.Project
{
	public class DeviceEventArgs : EventArgs
	{
		public readonly IDevice Device;
		public DeviceEventArgs(IDevice device){
			Device = device;
		}
	}

	public class ExecutorEventArgs : EventArgs
	{
		public readonly IExecutor Executor;

		public ExecutorEventArgs (IExecutor executor)
		{
			this.Executor = executor;
		}
	}

	public class ExecutorPageEventArgs : EventArgs
	{
		public readonly IExecutorPage ExecutorPage;

		public ExecutorPageEventArgs(IExecutorPage executorPage){
			ExecutorPage = executorPage;
		}
	}

	public class SelectedExecutorPageEventArgs : ExecutorPageEventArgs
	{
		/// <summary>
		/// Adds the session name to the page a selection event concerns.
		/// </summary>
		public readonly string SessionName;

		public SelectedExecutorPageEventArgs(IExecutorPage page, string sessionName) : base(page) {
			SessionName = sessionName;
		}
	}

	public class SceneListEventArgs : EventArgs
	{
		public readonly ISceneList SceneList;

		public SceneListEventArgs(ISceneList sl){
			this.SceneList = sl;
		}
	}

	public class SceneListGroupEventArgs : EventArgs
	{
		public readonly ISceneListGroup SceneListGroup;

		public SceneListGroupEventArgs(ISceneListGroup slg){
			SceneListGroup = slg;
		}
	}
}
