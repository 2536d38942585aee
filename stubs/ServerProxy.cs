/*
 * Stand-in for the agent framework's link to its central server: the data classes that a scan
 * submits, and plain ServerProxy and DataSender stand-ins that only log what they are handed
 * (no central server is here).
 */
using log4net;

namespace dradaria.agent.framework.serverproxy
{
	/// <summary>One scan's data for a task.</summary>
	public class T_Data
	{
		public int? TaskID { get; set; }
		public int? DataDelay { get; set; }
		public string LocalScanTime { get; set; }
		public string ErrorMessage { get; set; }
		public T_Cooked[] Cooked { get; set; }
	}

	/// <summary>One scan detail's cooked value.</summary>
	public class T_Cooked
	{
		public string ScanDetail { get; set; }
		public string CookedData { get; set; }
	}

	public class T_InterfaceData
	{
	}

	public class T_RemoteExecutionTaskResult
	{
	}

	public class ServerProxy
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(ServerProxy));
		public static ServerProxy Instance { get; } = new ServerProxy();

		public void submitInterfaceTask(T_InterfaceData[] data, int taskId, bool complete)
		{
			Logger.InfoFormat("submitInterfaceTask: {0} items for task {1}", data == null ? 0 : data.Length, taskId);
		}

		public void submitRemoteExectionTask(T_RemoteExecutionTaskResult[] results, int taskId)
		{
			Logger.InfoFormat("submitRemoteExectionTask: {0} results for task {1}", results == null ? 0 : results.Length, taskId);
		}
	}
}

namespace dradaria.agent.framework.rpc
{
	public class DataSender
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(DataSender));
		private static readonly DataSender instance = new DataSender();

		public static DataSender getInstance()
		{
			return instance;
		}

		public void EnqueueForSubmit(DTOResponse response, int taskId)
		{
			Logger.InfoFormat("EnqueueForSubmit: task {0}, response {1}", taskId, response == null ? "none" : "given");
		}
	}
}
