/*
 * Stand-in for the agent framework's module contract (the host program that loads modules is not
 * here): the logger wrapper, the module base class and the request/response objects that the
 * agent core hands to a module on each scan. Only the members that the SNMP module calls.
 */
using System.Collections;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using log4net;
using log4net.Core;

namespace dradaria.agent.framework
{
	/// <summary>The agent's logger: log4net's own implementation over the given logger.</summary>
	public class AgentLog : LogImpl
	{
		public AgentLog(ILog log) : base(log.Logger)
		{
		}
	}

	/// <summary>Base of every module that the agent core loads.</summary>
	public abstract class NBaseModule
	{
		protected string moduleName;
		protected readonly AgentLog Logger;

		protected NBaseModule()
		{
			Logger = new AgentLog(LogManager.GetLogger(GetType()));
		}

		public abstract DTOResponse Execute(DTORequest taskParameter);

		public virtual ArrayList DumpTaskParameter(DTORequest taskParameter)
		{
			return new ArrayList();
		}
	}

	/// <summary>A task's parameters as the agent core hands them to a module on each scan.</summary>
	public class DTORequest
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(DTORequest));
		private Hashtable taskParameters;
		private bool firstScan = true;

		public DTORequest(Hashtable taskParameters)
		{
			this.taskParameters = taskParameters;
		}

		public string TaskID
		{
			get { return taskParameters[Keys.TASK_ID] as string; }
		}

		public Hashtable getTaskParameter()
		{
			return taskParameters;
		}

		public void SetTaskParameters(Hashtable parameters)
		{
			taskParameters = parameters;
		}

		public bool isFirstScan()
		{
			return firstScan;
		}

		public void setFirstScan(bool value)
		{
			firstScan = value;
		}

		public void scanCompleted()
		{
			Logger.InfoFormat("scanCompleted: the scan of task {0} completed", TaskID);
		}
	}

	/// <summary>What a module returns from a scan: the data items to submit.</summary>
	public class DTOResponse
	{
		private readonly T_Data[] data;

		public DTOResponse(T_Data[] data)
		{
			this.data = data;
		}

		public DTOResponse(string taskId, string localScanTime, string errorMessage)
		{
			int id;
			T_Data item = new T_Data();
			item.TaskID = int.TryParse(taskId, out id) ? id : (int?) null;
			item.LocalScanTime = localScanTime;
			item.ErrorMessage = errorMessage;
			data = new T_Data[] { item };
		}

		public T_Data[] GetData()
		{
			return data;
		}
	}
}
