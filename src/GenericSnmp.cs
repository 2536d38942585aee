// GenericSnmp class is the entry class that would be called by the agent
// core, when dynamically configured via tasks
using System;
using System.Text;
namespace dradaria.agent.module.snmp
{
	using ScanDetailManager = dradaria.agent.module.snmp.parser.ScanDetailManager;
	using GroupManager = dradaria.agent.module.snmp.parser.GroupManager;
	using InvalidParameterException = dradaria.agent.framework.exception.InvalidParameterException;
	using GenericException = dradaria.agent.framework.exception.GenericException;
	using MissingParameterException = dradaria.agent.framework.exception.MissingParameterException;
	using NBaseModule = dradaria.agent.framework.NBaseModule;
	using DTORequest = dradaria.agent.framework.DTORequest;
	using DTOResponse = dradaria.agent.framework.DTOResponse;
	using T_Data = dradaria.agent.framework.serverproxy.T_Data;
	using Keys = dradaria.agent.framework.util.Keys;
	using NLocalMsg = dradaria.agent.framework.util.NLocalMsg;
	using Utility = dradaria.agent.framework.util.Utility;
	using LogManager = log4net.LogManager;




	/// <summary>
	/// Entry class to the Snmp Module which configures the the Snmp
	/// Delta Monitor based upon the taskParameters and performs a device poll on the configured 
	/// oids and populates the values.
	/// Configure called once, upon instantiation, with task parameters. The task parameters
	/// represent the Snmp grammar configured in the NSAgentConfig.xml.
	/// </summary>
	public class GenericSnmp : NBaseModule
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="GenericSnmp"/> class.
		/// </summary>
		public GenericSnmp()
		{
			this.moduleName = "SNMPModule.dll";
		}

		/// <summary>
		/// Executes the specified task parmeter.
		/// </summary>
		/// <param name="taskParmeter">The task parameter.</param>
		/// <returns>Returns the task response</returns>
		public override DTOResponse Execute(DTORequest taskParmeter)
		{
			DTOResponse scanResult = null;
			string process_error_code = "";
			string last_error = "";
			try
			{
				// ExecuteSNMPTask turns its own failures into a response, so the error message of
				// the first data item decides the follow-up here.
				scanResult = ExecuteSNMPTask(taskParmeter);
				T_Data[] returnValue = scanResult.GetData();
				string errorMessge = returnValue[0].ErrorMessage;
				if (!string.IsNullOrEmpty(errorMessge))
				{
					//For the first message execute second iteration
					if(errorMessge.Contains("AG_ERR_DEF_005"))
					{
		   				if (Logger.IsDebugEnabled)
						{
							Logger.DebugFormat("TaskID : {0}, Error message is: {1} , Executing second scan for the delta values", taskParmeter.TaskID, errorMessge);
						}
						// A message containing AG_ERR_DEF_005 triggers one more full run, and that
						// second response replaces the first.
						scanResult = ExecuteSNMPTask(taskParmeter);
					}
					
					// A message containing AG_ERR_DEF_006 makes Execute return null, so no data is
					// submitted for this poll; the warning logs it as a device reboot.
					if(errorMessge.Contains("AG_ERR_DEF_006"))
					{
						if (Logger.IsWarnEnabled)
						{
							Logger.WarnFormat("TaskID : {0}, Device reboot detected skip the data submit to Central server.", taskParmeter.TaskID);
						}
		   				return null;
					}
				}
			}
			catch (System.Exception ex)
			{
				// Failures here are reported as code 201 with an empty task identifier, because
				// last_error is not filled anywhere in this method.
				process_error_code = "201 " + ex.Message;
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(ex);
				}
				scanResult = new DTOResponse(last_error, Utility.GetCurrentTimeString(), process_error_code);
			}
			return scanResult;
		}

		/// <summary>
		/// Processes the grammar.
		/// </summary>
		/// <param name="taskParameter">The task parameter.</param>
		private void processGrammar( DTORequest taskParameter )
		{
			System.Collections.Hashtable parameters = taskParameter.getTaskParameter();
			System.Collections.Hashtable newParameters = new System.Collections.Hashtable();
			GroupManager groupManager = new GroupManager();
			ScanDetailManager scanDetailManager = new ScanDetailManager();

			SnmpConfig snmpConfig = new SnmpConfig();

			// Every key is routed by its prefix. Group keys go to GroupManager, Scandetail keys to
			// ScanDetailManager, and the rest are offered to SnmpConfig. Keys that SnmpConfig
			// declines are kept in newParameters.
			foreach (string key in parameters.Keys)
			{
				string value = parameters[key].ToString();
				//Parse this key and add it to
				if (key.StartsWith("Group"))
				{
					groupManager.add(key, value);
				}
				else if (key.StartsWith("Scandetail"))
				{
					scanDetailManager.add(key, value);
				}
				else
				{
					// save the tasks for SnmpConfig processing
					if (!snmpConfig.add(key, value))
					{
						// add the tasks which SnmpConfig doesn't understand
						newParameters.Add(key, value);
					}
				}
			}

			// This execution was independent of order.

			//We need to dump what we got from the central server for debugging purposes
			groupManager.printVar();
			// printVar above also copies each group's target index and value into its variables
			// and throws when no Group keys were given, so it must run before any poll.
			scanDetailManager.printValues();

			// validation SnmpConfig class
			string validationError = snmpConfig.getValidationError();
			// Configuration errors surface only after both managers have parsed, so a bad Group or
			// Scandetail key is reported ahead of a bad SnmpConfig key.
			if (validationError != null)
			{
				throw new InvalidParameterException(validationError);
			}

			// move SnmpConfig data structure to GroupManager
			//extract the snmpAgent,snmpPort ... etc from the map and pass it to the Client
			//So the client can manage its own parameters without the need for a separate structure.
			groupManager.setSnmpConfig(snmpConfig);

			// put the ScanDetailManager in the new hashmap and save it on the taskParameter
			newParameters.Add(Keys.SNMP_SCAN_DETAIL_MGR, scanDetailManager);
			newParameters.Add(Keys.SNMP_GROUP_MGR, groupManager);
			// From here on, the task parameters are newParameters. Later reads of Keys.TASK_ID and
			// LastErrorCode go to this table, and the raw Group and Scandetail keys are no longer
			// present.
			taskParameter.SetTaskParameters(newParameters);

		}


		/// <summary>
		/// Processes the scan detail recipe.
		/// </summary>
		/// <param name="taskParameter">The task parameter.</param>
		/// <returns>whose error code is 100 for good running status 102 for invalid parameter exception may occur due to bad configuration
		/// and 101 for missing parameter exception may occur when the mandatory input parameters are passed
		/// If any other exception is raised then it carries the error code 201 and its corresponding message
		/// </returns>
		private DTOResponse processScanDetailRecipe(DTORequest taskParameter)
		{
			System.Collections.Hashtable parameters = taskParameter.getTaskParameter();

			//After everything is done, call the delta module and request
			ScanDetailManager scanDetailManager = (ScanDetailManager) parameters[Keys.SNMP_SCAN_DETAIL_MGR];
			GroupManager groupMgr = (GroupManager) parameters[Keys.SNMP_GROUP_MGR];

			// Variables are updated before the recipes are computed, so the recipes see this
			// poll's values.
			groupMgr.updateVariables();

			//ReLaunch: Fixed so we can send TaskID in the T_Data field itself(TaskID)
			// Here after successful of GenericSnmp task, TaskID has to be sent(should not be null)
			// so that main app will send to portlet and show in Task history
			string currentTaskID = parameters[Keys.TASK_ID] as string;

			return scanDetailManager.processRecipe(groupMgr, currentTaskID);
		}


		/// <summary>
		/// Dumps the task parameter.
		/// </summary>
		/// <param name="taskParameter">The task parameter.</param>
		/// <returns>Collection of task parameters</returns>
		public override System.Collections.ArrayList DumpTaskParameter( DTORequest taskParameter )
		{
			System.Collections.Hashtable parameters = taskParameter.getTaskParameter();
			System.Collections.ArrayList retVal = new System.Collections.ArrayList();
			GroupManager groupMgr = (GroupManager) parameters[Keys.SNMP_GROUP_MGR];
			ScanDetailManager scanDetailManager = (ScanDetailManager) parameters[Keys.SNMP_SCAN_DETAIL_MGR];
			System.Collections.Hashtable scans = scanDetailManager.getScanDetailHash();

			//ReLaunch: Fixed so we can send TaskID in the T_Data field itself(TaskID)
			string currentTaskID = parameters[Keys.TASK_ID] as string;

			T_Data statusRet = new T_Data();
			// int.Parse throws if the task table has no numeric TASK_ID.
			statusRet.TaskID = int.Parse(currentTaskID);
			statusRet.LocalScanTime = Utility.GetCurrentTimeString();

			//Generate the string that the webmaster is expecting. First create
			// the stringsbuffer where we will dump the data.
			//every sd has a mapping object
			foreach (SnmpScanDetail sd in scans.Values)
			{
				string name = sd.ScanDetailName;
				string recipe = sd.Recipe;
				// Recipes are split on single spaces. Each word longer than one character that
				// starts with $, _, ^ or # names a variable. For "$ifIn 8 *" only "$ifIn"
				// qualifies, and ifIn is looked up; an unknown name throws
				// InvalidParameterException.
				string[] words = recipe.Split(' ');
				foreach (string word in words)
				{
					if (word.Length > 1)
					{
						if (word.StartsWith("$") || word.StartsWith("_") || word.StartsWith("^") || word.StartsWith("#"))
						{
							string varName = word.Substring(1);
							SnmpVariable var = groupMgr.getSnmpVariable(varName);
							StringBuilder varDesc = new StringBuilder(var.getGroupKey() + "." + var.getVariableKey() + "  Oid=");
							varDesc.Append(var.getGroup() + var.getOid() + "-Prev.Val: " + var.getPreviousValue() + "-Cur.Val: " + var.getCurrentValue());
							retVal.Add(varDesc.ToString());
						}
					}
				}
			}

			return retVal;

		}


		/// <summary>
		/// Gets the custom error.
		/// </summary>
		/// <param name="errString">The err string.</param>
		/// <param name="t">The hash table.</param>
		/// <param name="LastError">The last error.</param>
		/// <returns>Returns the custom error</returns>
		private string GetCustomError(string errString, System.Collections.Hashtable t, ref string LastError)
		{
			string pError;
			//If LastError parameter doesn't exist, then just add it
			if (t.Contains("LastErrorCode"))
			{
				// LastError takes the stored LastErrorCode. When the key is absent, the else
				// branch adds it empty, so the table always holds it afterwards.
				foreach (string key in t.Keys)
				{
					string val = t[key].ToString();
					if (key.StartsWith("LastErrorCode"))
					{
						LastError = val;
						break;
					}
				}
			}
			else
			{
				t.Add("LastErrorCode", "");
			}
			// Get the current error
			pError = errString.Trim().Substring(0, 3);
			CustomSnmpError error = new CustomSnmpError();

			// pError starts as the first three characters of errString, the numeric code such as
			// "102", so errString must begin with one. After PREVIOUS_ERROR_NORMAL, a non-205
			// error is replaced by code 205 with a localized message, while a 205 error passes
			// through and moves the state to PREVIOUS_ERROR_FAILED. After PREVIOUS_ERROR_FAILED,
			// the error passes through unchanged. Any other previous state passes the error
			// through and sets PREVIOUS_ERROR_MISCONFIGURED.
			if (LastError == CustomSnmpError.PREVIOUS_ERROR_NORMAL)
			{
				if (pError != "205")
				{
					pError = "205" + NLocalMsg.Get_Exception_String(new string[] { "AG_ERR_DEF_008", "-", "AG_ERR_DEF_009" });
				}
				else
				{
					pError = errString;
					LastError = CustomSnmpError.PREVIOUS_ERROR_FAILED;
				}
			}
			else if (LastError == CustomSnmpError.PREVIOUS_ERROR_FAILED)
			{
				pError = errString;
			}
			else
			{
				pError = errString;
				LastError = CustomSnmpError.PREVIOUS_ERROR_MISCONFIGURED;
			}
			return pError;
		}

		/// <summary>
		/// Executes the SNMP task.
		/// </summary>
		/// <param name="taskParmeter">The taskParmeter.</param>
		/// <returns>Returns the DTO response</returns>
		private DTOResponse ExecuteSNMPTask(DTORequest taskParmeter)
		{
			DTOResponse scanResult = null;
			string last_error = "";
			string process_error_code = "";
			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("Preparing to execute GenericSnmp Service");
			}
			System.Collections.Hashtable taskParameterHash = null;
			string currentTaskID = null;
			try
			{
				//This module executes the GenericSnmp task;
				taskParameterHash = taskParmeter.getTaskParameter();
				currentTaskID = taskParameterHash[Keys.TASK_ID].ToString();

				if (Logger.IsDebugEnabled)
				{
					Logger.Debug(" GenericSnmp Service for TASK ID = " + currentTaskID);
				}

				// The grammar is parsed only on the first scan; later runs reuse the managers
				// stored in the task parameters.
				if (taskParmeter.isFirstScan())
				{
					//processGrammar sets taskParameter to newParameters
					processGrammar(taskParmeter);

					// re-acqquire the taskParmeter which is changed in processGrammar method
					taskParameterHash = taskParmeter.getTaskParameter();
					// The flag is cleared only after parsing succeeds, so a grammar error makes
					// the next run parse again.
					taskParmeter.setFirstScan(false);
				}

				//After the Grammar construction, processes the scan detail of the Snmp
				scanResult = processScanDetailRecipe(taskParmeter);

			}
			catch (InvalidParameterException e1)
			{
				//This is a bad configuration from the webmaster
				process_error_code = "102 " + e1.Message;
				// Each catch prefixes the message with its code: 102 here, then 101, 201 and 205
				// below. GetCustomError adjusts the text from the stored LastErrorCode, and
				// last_error receives the state it chooses.
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(e1);
				}
				//Handling the new timeout mechanism
				scanResult = new DTOResponse(currentTaskID, Utility.GetCurrentTimeString(), GetCustomError(process_error_code, taskParameterHash, ref last_error));
			}
			catch (MissingParameterException e2)
			{
				//This gets caught if there is no task parameter on the server
				//Nothing was configured for this task
				process_error_code = "101 " + e2.Message;
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(e2);
				}
				//Handling the new timeout mechanism
				scanResult = new DTOResponse(currentTaskID, Utility.GetCurrentTimeString(), GetCustomError(process_error_code, taskParameterHash, ref last_error));
			}
			catch (GenericException e3)
			{
				process_error_code = "201 " + e3.Message;
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(e3);
				}
				//Handling the new timeout mechanism
				scanResult = new DTOResponse(currentTaskID, Utility.GetCurrentTimeString(), GetCustomError(process_error_code, taskParameterHash, ref last_error));
			}
			catch (System.Exception ex)
			{
				//Hopefully we will never get here, but catch everything anyway
				process_error_code = "205 " + ex.Message;
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(ex);
				}
				//Handling the new timeout mechanism
				scanResult = new DTOResponse(currentTaskID, Utility.GetCurrentTimeString(), GetCustomError(process_error_code, taskParameterHash, ref last_error));
			}
			// On success last_error is still empty and becomes "100". After a failure it holds the
			// state chosen by GetCustomError.
			try
			{
				//For app counter monitors, race condition could occur here, 
				//an exception in the extraction causes the value to zero
				if (string.IsNullOrEmpty(last_error))
				{
					//returnCode = 100 if no error
					last_error = CustomSnmpError.PREVIOUS_ERROR_NORMAL;
				}
				T_Data[] scanResultContent = scanResult.GetData();
				string errorMessage = scanResultContent[0].ErrorMessage;

				if (!string.IsNullOrEmpty(errorMessage))
				{
					//Gen the last4 bytes: "|||||" to accurately caculate the number of from the description returned
					//by executing the monitor Counter.
					string[] words = errorMessage.Split(new string[]{"|||||" }, StringSplitOptions.RemoveEmptyEntries);
					if (words.Length > 0 && string.Compare(words[0].Trim(),"202")==0)
					{
						last_error = "202";
					}
				}
				if (Logger.IsDebugEnabled)
				{
					Logger.DebugFormat("TaskID : {0} Currentprocess_error_code: {1}", currentTaskID, last_error);
				}
				//commit the Process_Error_Code to taskParameterHash
				if (taskParameterHash.Contains("LastErrorCode"))
				{	//override it with last_error
					// The code is written back, so the next run's GetCustomError reads it as the
					// previous state.
					taskParameterHash["LastErrorCode"] = last_error;
				}
				else
				{
					taskParameterHash.Add("LastErrorCode", last_error);
				}
			}
			catch (System.Exception ex)
			{
				//Hopefully we will never get here, but catch everything anyway
				process_error_code = "201 " + ex.Message;
				if (Logger.IsErrorEnabled)
				{
					Logger.Error("Exception caught while processing the error code " + ex);
				}
				// If this bookkeeping fails, the response is rebuilt with code 201, and the stored
				// LastErrorCode is not updated.
				scanResult = new DTOResponse(currentTaskID, Utility.GetCurrentTimeString(), process_error_code);
			}

			// The table, possibly replaced during parsing, is set back on the request and carries
			// the updated LastErrorCode to the next run.
			taskParmeter.SetTaskParameters(taskParameterHash);
			return scanResult;
		}
	}
}
