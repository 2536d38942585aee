/*
 * Holds the SNMP variables of one group and resolves their values against a device. addVar is
 * called once per key-array entry and fills a sorted map of variables, plus lookups from variable
 * name and from OID to the variable key. setTargetIndex or setTargetValue then selects the row.
 * updateVariables replaces $-variables in the target value with values from other groups through
 * GroupManager. It then asks SnmpClient for the matching index and has the client fill the
 * variables for it. Callers read the results by name through getVariabeValue or through
 * getVariables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.module.snmp.parser
{
    public class Group
    {

        private String groupKey;
        private SortedList snmpVarList = new SortedList();
        private Hashtable varNameToKeyHash = new Hashtable();
        private Hashtable oidToKeyHash = new Hashtable();
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(Group)));
        /// <summary>
        /// -1000 stays the order for groups built with the parameterless constructor. The order is
        /// passed to GroupManager when $-variables are resolved.
        /// </summary>
        private int groupOrder = -1000;

        private String targetIndex;
        private bool targetIndexShouldExist;
        private String targetValue;
        private bool targetValueShouldExist;
        public String rootOid;
        /// <summary>
        /// Holds the $-variable tokens found in targetValue; it stays null when the value has no $.
        /// </summary>
        private ArrayList tokenizedTargetValueList;

        public Group()
        {
        }

        public Group(String pGroupKey, int pGroupOrder)
        {
            this.groupKey = pGroupKey;
            this.groupOrder = pGroupOrder;
        }

        public void setTargetIndex(String pIndex)
        {
            if (pIndex != null && pIndex.Length > 0)
            { // no validation done for index if it is not passed. index is 1-based. so any string is considered valid index
                this.targetIndex = pIndex;
                this.targetIndexShouldExist = true;
            }
        }

        public void setTargetValue(String pTargetValue)
        {
            if (pTargetValue != null && pTargetValue.Length > 0)
            {
                this.targetValue = pTargetValue;
                // Tokenizing here is what lets computeTargetValue resolve $-variables later. That
                // method throws if a value containing $ was never tokenized.
                tokenizeTargetValue();
                this.targetValueShouldExist = true;
            }
        }

        public String getTargetIndex()
        {
            return this.targetIndex;
        }

        public String getTargetValue()
        {
            return this.targetValue;
        }

        public String getKey()
        {
            return groupKey;
        }

        public int getGroupOrder()
        {
            return groupOrder;
        }


        /// <summary>
        /// Elements 2 and 3 of keyArray form the variable key and element 4 names the attribute
        /// being set, so several calls with the same key fill one SnmpVariable. For example,
        /// "G","1" followed by "OID" and then by "VarName" both update variable "G.1". An array
        /// shorter than five elements throws. New variables receive the groupKey argument, not the
        /// field.
        /// </summary>
        public void addVar(String groupKey, String[] keyArray, String val)
        {
            StringBuilder varBuilder = new StringBuilder(keyArray[2]);
            varBuilder.Append(".").Append(keyArray[3]);
            String varKey = varBuilder.ToString();
            
            SnmpVariable snmpVar = (SnmpVariable)snmpVarList[varKey];
            if (snmpVar == null)
            {
                snmpVar = new SnmpVariable(groupKey, varKey);
                snmpVarList.Add(varKey, snmpVar);
            }
            String gramSubKey = keyArray[4];
            if ("OID".Equals(gramSubKey))
            {
                // A variable whose second key part is "0" supplies the root OID that
                // updateVariables uses to look up the target index.
                if ("0".Equals(keyArray[3]))
                {
                    this.rootOid = val;
                }
                // Hashtable.Add throws on a repeated OID or variable name, so each must be unique
                // within the group.
                oidToKeyHash.Add(val, varKey);
                snmpVar.setOid(val);
            }
            else if ("VarName".Equals(gramSubKey))
            {
                varNameToKeyHash.Add(val, snmpVar.getVariableKey());
                snmpVar.setName(val);
            }
            else if ("VarType".Equals(gramSubKey))
            {
                snmpVar.setType(val);
            }
            else if ("Value".Equals(gramSubKey))
            {
                snmpVar.setCurrentValue(val);
            }
            else
            {
                if (Logger.IsErrorEnabled) Logger.Error(" Failed to interpret varaiable information, expected one of OID, VarName or VarType at position 4; instead found: " + gramSubKey);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_001", 2) + gramSubKey);
            }
        }

        /// <summary>
        /// Needs either a target value or a target index; otherwise it throws
        /// MissingParameterException. With a target value, the index comes from
        /// SnmpClient.updateTargetIndex. If that gives null and the group has exactly one variable,
        /// a value made of dot-separated integers, such as "2.5", is used as the index itself; any
        /// other value throws InvalidParameterException. Variables are fetched only when at least
        /// one OID was added.
        /// </summary>
        public void updateVariables(SnmpConfig config, GroupManager groupManager)
        {
            if (Logger.IsDebugEnabled) Logger.Debug("---------");
            if (Logger.IsDebugEnabled) Logger.Debug("Updating variables for group: " + groupKey);
            if (Logger.IsDebugEnabled) Logger.Debug("Target Index= " + this.targetIndex + " and TargetValue= " + this.targetValue);
            if (this.targetValue == null || this.targetValue.Length == 0)
            {
                if (this.targetIndex == null || this.targetIndex.Length == 0)
                {
                    if (Logger.IsErrorEnabled) Logger.Error(" Invalid target value/index");
                    throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_038"));
                }
            }
            SnmpClient client = new SnmpClient(config);
            String computedTargetValue= null;
            if (this.targetValue != null && this.targetValue.Length > 0)
            {

                computedTargetValue = computeTargetValue(groupManager); // a call to tokenizeTargetValue would have already been made when setting the target value.
                // When the target value had $-variables, computeTargetValue has already set
                // targetIndex to null, so any earlier index is not passed here.
                this.targetIndex = client.updateTargetIndex(this.rootOid, this.targetIndex, computedTargetValue);
                if (this.targetIndex == null && this.snmpVarList.Count == 1)
                {
                    if (checkTargetValueIsNumeric(computedTargetValue))
                    {
                        this.targetIndex = computedTargetValue; // we bet on this! :)
                        
                        if(Logger.IsWarnEnabled) Logger.Warn("102 Could not infer target index, setting idx=value= " + this.targetIndex);

                    }
                    else
                    {
                        if (Logger.IsErrorEnabled) Logger.Error("SNMP: Group : UpdateVariables : TargetValue/TargetIndex is invalid");
                        throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_038"));
                    }
                }
            }
            if (oidToKeyHash.Count > 0)
            {
                client.updateVariables(snmpVarList, oidToKeyHash, this.targetIndex);
            }
        }

        /// <summary>
        /// Scans from the first $ and collects each $ followed by letters or digits as one token. A
        /// token closes at the next $ or at any other character. For "a $x-$y.z" the list becomes
        /// "$x","$y", and for "$a$b" it becomes "$a","$b".
        /// </summary>
        private void tokenizeTargetValue()
        {
            String allowedVarChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            if (this.targetValue != null &&
               this.targetValue.Contains("$"))
            {
                int index = this.targetValue.IndexOf('$', 0);
                StringBuilder varName = null;
                this.tokenizedTargetValueList = new ArrayList();
                for (int j = index; j < this.targetValue.Length; j++)
                {
                    char ch = this.targetValue[j];
                    if (ch == '$')
                    {
                        if (varName == null)
                        {
                            varName = new StringBuilder("$");
                        }
                        else
                        {
                            this.tokenizedTargetValueList.Add(varName.ToString());
                            varName = new StringBuilder("$");
                        }
                    }
                    else if (allowedVarChars.Contains(ch.ToString()))
                    {
                        if (null != varName)
                        {
                            varName.Append(ch);
                        }
                    }
                    else if (varName != null)
                    {
                        this.tokenizedTargetValueList.Add(varName.ToString());
                        varName = null;
                    }

                }
                if (null != varName)
                {
                    this.tokenizedTargetValueList.Add(varName.ToString());
                }

            }
        }

        /// <summary>
        /// Each token is replaced by the value that GroupManager returns for its name without the
        /// leading $, given this group's order.
        /// </summary>
        private String computeTargetValue(GroupManager groupManager)
        {
            String computedTargetValue = targetValue;
            if (targetValue.Contains("$") && tokenizedTargetValueList == null)
            {
                if (Logger.IsErrorEnabled) Logger.Error(" Target Value contains variables -$- but has not been tokenized.");
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_002"));
            }
            if (tokenizedTargetValueList != null)
            {
                targetIndex = null;
                foreach (String targetVarName in tokenizedTargetValueList)
                {
                    String varName = targetVarName.Substring(1);
                    String targetValue = groupManager.getValueOfTargetVariable(varName, groupOrder);
                    // The lookahead keeps "$x" from matching the start of "$xy". The evaluator
                    // inserts the value literally, so a $ inside it is not read as a group
                    // reference.
                    computedTargetValue = Regex.Replace(computedTargetValue, Regex.Escape(targetVarName) + "(?![a-zA-Z0-9])", m => targetValue);
                }
            }
            return computedTargetValue;
        }

        /// <summary>
        /// Unknown names throw MissingParameterException from getSnmpVariable before this null
        /// check is reached.
        /// </summary>
        public String getVariabeValue(String variableName)
        {
            SnmpVariable snmpVariable = getSnmpVariable(variableName);
            if (snmpVariable == null)
            {
                if (Logger.IsErrorEnabled) Logger.Error(" Unable to find variable by name: " + variableName);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_003", 2) + variableName);
            }
            return snmpVariable.getCurrentValue();
        }

        public SnmpVariable getSnmpVariable(String variableName)
        {
            String varKey = (String)varNameToKeyHash[variableName];
            if (varKey == null)
            {
                if (Logger.IsErrorEnabled) Logger.Error(" Grammar Key does not exist for variable: " + variableName);
                throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_004")+ variableName);
            }
            SnmpVariable snmpVariable = (SnmpVariable)snmpVarList[varKey];
            return snmpVariable;
        }

        /// <summary>
        /// Values come back in SortedList key order, which compares the keys as strings, so "G.10"
        /// comes before "G.2".
        /// </summary>
        public ICollection getVariables()
        {
            return snmpVarList.Values;
        }

        
        /// <summary>
        /// True only when every dot-separated part parses as an Int32. "1.3.6" and "-4" give true;
        /// "1..2", "1.a" and an empty string give false.
        /// </summary>
        public bool checkTargetValueIsNumeric(String sValue){
            bool isNumeric = false;
            
            String[] vals = sValue.Split('.');

            if(!String.IsNullOrEmpty(sValue)){
              foreach (String val in vals) {
                int num;
                isNumeric = Int32.TryParse(val, out num);
                if (!isNumeric) { break; }
              }
            }
              
            
            return isNumeric;
        }
    }
}
