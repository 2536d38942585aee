/*
 * Builds and owns the polled variable groups from Group.* task keys and updates them in group-number
 * order. add is called once per key while parsing. The owning module then sets the SnmpConfig, and
 * each poll calls updateVariables. During that call each Group receives this manager, so it can
 * call getValueOfTargetVariable for variables of other groups. A name-to-group index sends lookups
 * straight to the owning group, and lastSysUptime carries the previous uptime between hasRebooted
 * calls.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
namespace dradaria.agent.module.snmp.parser
{
	using AgentLog = dradaria.agent.framework.AgentLog;
	using InvalidParameterException = dradaria.agent.framework.exception.InvalidParameterException;
	using NLocalMsg = dradaria.agent.framework.util.NLocalMsg;

	using LogManager = log4net.LogManager;


	/// <summary>
	/// This object parses the grammar and create the group(s) and their variable(s) for
	/// retrieval. The managers will also update the variables and retrieve information
	/// as needed by other processes.
	/// </summary>
	public class GroupManager
	{
		/// <summary>
		/// Keyed by "Group.N" strings and kept sorted by comparing those strings; the values are
		/// Group objects.
		/// </summary>
		private SortedList groupList = new SortedList();

		private SnmpConfig snmpConfig;
		/// <summary>
		/// Maps each VarName value to the key of the first group that declared it. A later group
		/// reusing the name is not registered here.
		/// </summary>
		private Hashtable varNameToGroupHash = new Hashtable();

		/// <summary>
		/// Uptime read by the previous hasRebooted call; zero before the first call.
		/// </summary>
		private uint lastSysUptime;


		public virtual void setSnmpConfig(SnmpConfig pConfig)
		{
			snmpConfig = pConfig;
		}

		public virtual SnmpConfig getSnmpConfig()
		{
			return snmpConfig;
		}

		/// <summary>
		/// This method will parse the grammar and populate the map with the SNMP grammar.
		/// The grammar consists of groups of Oids, the groups contain both the
		/// getNext(retrieved) and the targetValue(extradited from the value of another Snmp variable)
		/// </summary>
		/// <param name="pkey"> </param>
		/// <param name="pValue"> </param>
		public virtual void add(string pkey, string pValue)
		{
			try
			{
				if (pkey != null)
				{
					if (pkey.StartsWith("Group"))
					{
						// Keys look like Group.N.Part. For example, "Group.2.Var.3.VarName" gives
						// group key "Group.2" and order 2. A non-numeric N or a key with too few
						// parts throws, and the catch below logs and rethrows it.
						string[] tokens = pkey.Split('.');
						StringBuilder key = new StringBuilder(tokens[0]);
						key.Append(".").Append(tokens[1]);
						string groupKey = key.ToString();

						//This group is not created yet, so we need to initialized
						Group kg = (Group) groupList[groupKey];
						// Groups are created on first mention, so the keys for one group may
						// arrive in any order.
						if (kg == null)
						{
							kg = new Group(groupKey, int.Parse(tokens[1]));
							groupList.Add(groupKey, kg);
						}
						//Check the group within Kernel Group
						string token2 = tokens[2];
						if (token2.StartsWith("TargetValue") || token2.StartsWith("Interface")) // ReLaunch: The second part of the OR is for backward compatibility with old style grammars
						{
							kg.setTargetValue(pValue);
						}
						else if (token2.StartsWith("TargetIndex"))
						{
							kg.setTargetIndex(pValue);
						}
						else if (token2.StartsWith("Var"))
						{

							// Var keys need a fifth part. Only those whose fifth part is exactly
							// VarName register the value as a variable name.
							if (tokens[4].Equals("VarName") && !varNameToGroupHash.ContainsKey(pValue))
							{
								//Finding a better way to find the group
								varNameToGroupHash.Add(pValue, kg.getKey());
							}
							kg.addVar(groupKey, tokens, pValue);

						}
						else
						{
							if (Logger.IsErrorEnabled)
							{
								Logger.Error("Add: Invalid syntax used after second '.' to represent group: " + pkey);
							}
							throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_005", 2));
						}
					}
					else
					{
						if (Logger.IsErrorEnabled)
						{
							Logger.Error("Add: Failed to decipher grammar. Expected \"Group\" at beginning of " + pkey);
						}
						throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + NLocalMsg.Get_Exception_String(new string[] { "AG_ERR_SNMP_005", "AG_ERR_SNMP_006" }));
					}

				} //no key, just ignore
			}
			catch (Exception e)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(e, e);
				}
				throw e;
			}

		}

		public virtual void updateVariables()
		{
			//sort by group  number and update variables
			Group[] groups = groupList.Values.Cast<Group>().OrderBy(group => group.getGroupOrder()).ToArray();
			for (int i = 0; i < groups.Length; i++)
			{
				//Retrieve group, after being sorted, in group number order.
				Group g = groups[i];
				// Groups are taken by index in group number order. Each receives this manager so it
				// can read other groups' variables while updating.
				g.updateVariables(snmpConfig, this);
			}
		}

		/// <summary>
		/// Retrieve the computed value for a group by using the targetValue
		/// </summary>
		/// <param name="variableName"> </param>
		/// <returns> </returns>
		public virtual string getValueOfTargetVariable(string variableName, int pGroupOrder)
		{
			//This returns the group key where the var is located
			//so you dont have to clear all the groups before 
			//computing.
			string groupKey = (string) varNameToGroupHash[variableName];

			if (groupKey == null || groupKey.Length < 1)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error("Add: Invalid Targetvalue. Failed to retrieve the groupkey containing Targetvalue named: " + variableName);
				}
				throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + NLocalMsg.Get_Exception_String(new string[] { "AG_ERR_SNMP_007", variableName }));
			}

			Group group = (Group) groupList[groupKey];
			if (group == null)
			{
				throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + NLocalMsg.Get_Exception_String(new string[] { "AG_ERR_SNMP_008", variableName }));
			}

			// A group may read variables from groups with the same or a lower order number. For
			// example, group 3 may use a variable owned by group 1, but group 1 asking for one
			// owned by group 3 is rejected.
			if (pGroupOrder < group.getGroupOrder())
			{
				StringBuilder sb = new StringBuilder("Group orders requested: ");
				sb.Append(pGroupOrder).Append(", ").Append(group.getGroupOrder());
				sb.Append(" A lower order group cannont retrieve a variable from a higher order group to compute target Value: ");
				sb.Append(variableName);
				if (Logger.IsErrorEnabled)
				{
					Logger.Error("Add:" + sb.ToString());
				}
				throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_009", 2));
			}

			//Returns the value from a variable
			return group.getVariabeValue(variableName);

		}



		public virtual SnmpVariable getSnmpVariable(string variableName)
		{

			//This returns the group key where the var is located
			//so you dont have to clear all the groups before 
			//computing.
			string groupKey = (string) varNameToGroupHash[variableName];

			// Unlike getValueOfTargetVariable, this lookup applies no group-order check and
			// rejects only a missing entry, not an empty key.
			if (groupKey == null)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error("getSnmpVariable: Invalid group key for variable key '" + variableName + "'. Verfiy that the names used in recipes and scan detail match");
				}
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_010", 2));
			}

			Group group = (Group) groupList[groupKey];
			if (group == null)
			{
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_008", 2) + ":" + variableName);
			}

			//Returns the value from a variable
			return group.getSnmpVariable(variableName);
		}

		public virtual void printVar()
		{
			if (groupList == null || groupList.Count == 0)
			{
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_011", 2));
			}

			//Iterate through each group and update all variables.
			System.Collections.Hashtable vars = new System.Collections.Hashtable(groupList.Count);
			Group g;
			IEnumerator values = groupList.Values.GetEnumerator();
			while (values.MoveNext())
			{
				g = (Group) values.Current;
				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("GROUP IS: " + g.getKey());
				}
				foreach (SnmpVariable var in g.getVariables())
				{
					// Besides logging, this pushes each group's target index and value into its
					// variables, so it has effects even with debug logging off. It also throws
					// when no group was parsed.
					var.setTargetIdx(g.getTargetIndex());
					var.setTargetValue(g.getTargetValue());
					if (!vars.Contains(var.getName()))
					{
						vars.Add(var.getName(), var);
					}


					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("KEY= " + var.getVariableKey() + " " + var.getName() + "=" + var.getOid());
						Logger.Debug("TARGET VAL and IDX= " + var.getTargetValue() + " and " + var.getTargetIdx());
					}

				}
				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("    ------ ");
				}

			}
		}

		public virtual bool hasRebooted()
		{
			bool retVal = false;
			// A new client is built from snmpConfig on each call, so setSnmpConfig must have run
			// first.
			SnmpClient client = new SnmpClient(snmpConfig);
			uint cur = client.getSystemUptime();
			// An uptime that did not grow counts as a reboot. With last 5000 and current 4000 the
			// result is true, and an unchanged 5000 is also true. The reading is stored either
			// way, so the next call compares against it.
			if (cur <= lastSysUptime)
			{
				retVal = true;
			}
			lastSysUptime = cur;
			return retVal;
		}
		private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(GroupManager)));
	}
}
