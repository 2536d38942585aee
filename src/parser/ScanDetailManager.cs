/*
 * Builds SNMP scan-detail definitions from dotted key/value pairs and then evaluates each
 * definition's recipe into a cooked value for a task. All add calls should come before
 * processRecipe, because both work on the same scanDetailHash, which groups settings by the first
 * two key segments. processRecipe takes the details in sorted key order and replaces each prefixed
 * variable token with a value from evaluateRecipeVariable, which calls calculateDelta for '^'
 * tokens. It then passes the rewritten recipe to SnmpScanDetail.processRecipe. The first error
 * stops the run, and one T_Data is returned inside a DTOResponse.
 */
using System;

using System.Text;
using System.Collections;
using System.Text.RegularExpressions;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.exception;
namespace dradaria.agent.module.snmp.parser
{
    public class ScanDetailManager
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ScanDetailManager)));
        /// <summary>
        /// Maps a key such as "Scandetail.3" to its SnmpScanDetail. add fills it, processRecipe
        /// reads it, and getScanDetailHash exposes this same table.
        /// </summary>
        private Hashtable scanDetailHash = new Hashtable();


        /// <summary>
        /// Keys need at least three dot-separated segments, and Map, MapValue and Regex keys need
        /// four, since those segments are read by index. A null key is ignored and nothing is
        /// thrown.
        /// </summary>
        public void add(String pKey, String pValue)
        {
            if (pKey != null)
            {
                if (pKey.StartsWith("Scandetail"))
                {
                    String key;
                    String[] tokenArr = pKey.Split(new char[] { '.' });

                    // Groups on the first two segments, so "Scandetail.3.Recipe" and
                    // "Scandetail.3.Type" update the same detail under key "Scandetail.3".
                    StringBuilder builder = new StringBuilder(tokenArr[0]);
                    builder.Append(".").Append(tokenArr[1]);
                    key = builder.ToString();

                    // The Hashtable indexer yields null for an unknown key, so the first setting
                    // seen for an id creates the detail. Later settings can then arrive in any
                    // order.
                    SnmpScanDetail scanDetail = (SnmpScanDetail)scanDetailHash[key];
                    if (scanDetail == null)
                    {
                        scanDetail = new SnmpScanDetail();
                        scanDetailHash.Add(key, scanDetail);
                    }
                    // A third segment that matches none of the names below is silently ignored.
                    String token = tokenArr[2];
                    if ("Recipe".Equals(token))
                    {
                        scanDetail.Recipe = pValue;
                    }
                    else if ("ScandetailName".Equals(token))
                    {
                        scanDetail.ScanDetailName = pValue;
                    }
                    else if ("Type".Equals(token))
                    {
                        scanDetail.UnitType = pValue;
                    }
                    else if ("Map".Equals(token) || "MapValue".Equals(token))
                    {
                        // The stored name is the third and fourth segments, so
                        // "Scandetail.3.Map.1" registers "Map.1". Any segments after the fourth
                        // are dropped.
                        scanDetail.addMapping(tokenArr[2] + "." + tokenArr[3], pValue);
                    }
                    else if ("Regex".Equals(token))
                    {
                        scanDetail.addRegex(tokenArr[2] + "." + tokenArr[3], pValue);
                    }
                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error(" Failed to decipher grammar, \"Scandetail\" expected instead of " + pKey);
                    }
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_006" , 2));
                }
            }
        }

        /// <summary>
        /// Returns the scan details in ARRAYLIST
        /// </summary>
        /// <returns></returns>
        public ArrayList getScanDetailList()
        {
            // The list is a copy of the values, so its order follows the Hashtable and is not the
            // sorted order used by processRecipe.
            ArrayList scanDetailList = new ArrayList(scanDetailHash.Values);
            return scanDetailList;

        }

        /// <summary>
        /// Returns scan results in DTOResponse.
        /// </summary>
        /// <returns></returns>
        public DTOResponse processRecipe(GroupManager groupManager, String taskId)
        {
            DTOResponse response = null;
            String error = null;

            T_Data taskData = new T_Data();
            // taskId must be a decimal integer string, or int.Parse throws before any detail is
            // evaluated.
            taskData.TaskID = int.Parse(taskId);
            taskData.LocalScanTime = Utility.GetCurrentTimeString();
            // Sized to hold one entry per detail. It is attached to the result only when no error
            // occurred, and then every slot has been filled.
            T_Cooked[] cookedArr = new T_Cooked[scanDetailHash.Count];
            int counter = 0;

            ArrayList orderedScanDetails = new ArrayList(scanDetailHash.Keys);

            // Sorting makes the evaluation order repeatable, but it is a string sort, so
            // "Scandetail.10" is processed before "Scandetail.2".
            orderedScanDetails.Sort();

            foreach (String hashKey in orderedScanDetails)
            {
                SnmpScanDetail scanDetail = (SnmpScanDetail)scanDetailHash[hashKey];

                String scanDetailName = scanDetail.ScanDetailName;
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Processing scan detail: " + scanDetailName + " for task: " + taskId);
                }

                String recipe = scanDetail.Recipe;
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Preparing to parse recipe: " + recipe + " for task: " + taskId);
                }

                // Tokens are split on single spaces. A token that starts with $, _ or ^, or that
                // is '#' followed by at least one character, is a variable reference. Other
                // tokens, including a lone "#", stay in the recipe unchanged.
                String[] recipeVarArr = recipe.Split(' ');
                for (int i = 0; i < recipeVarArr.Length; i++)
                {
                    String recipeVariable = recipeVarArr[i];
                    if (recipeVariable.StartsWith("$") || recipeVariable.StartsWith("_") || recipeVariable.StartsWith("^") || (recipeVariable.Length > 1 && recipeVariable.StartsWith("#")))
                    {
                        // The prefix is dropped to look up the variable, while the full token is
                        // passed on so the prefix can choose how it is evaluated.
                        String varName = recipeVariable.Substring(1);
                        SnmpVariable var = groupManager.getSnmpVariable(varName);
                        Hashtable evaluationResults = evaluateRecipeVariable(groupManager, var, recipeVariable);

                        error = (String)evaluationResults["errorMsg"];
                        if (error != null)
                        {
                            // This break leaves only the token loop. The error check below then
                            // stops the loop over details.
                            break;
                        }

                        String replacementValue = (String)evaluationResults["replacementValue"];
                        // The lookarounds match the token only where it stands alone between
                        // spaces or the string ends, so "$in" is not replaced inside "$inOctets".
                        // The lambda inserts the value literally, so a '$' in it is not read as a
                        // substitution group. For example, "$ifIn - _ifIn" with current 500 and
                        // previous 200 becomes "500 - 200".
                        recipe = Regex.Replace(recipe, "(?<![^ ])" + Regex.Escape(recipeVariable) + "(?![^ ])", m => replacementValue);
                    }
                }

                String cooked = null;
                if (String.IsNullOrEmpty(error))
                {
                    cooked = scanDetail.processRecipe(recipe);
                    // A PERCENT detail must yield a whole number. Values above 100 are capped at
                    // 100, negative values are kept, and empty or non-integer results such as
                    // "42.5" become error 201.
                    if (scanDetail.UnitType == "PERCENT")
                    {
                        long iCooked = 0;
                         
                        if (!String.IsNullOrEmpty(cooked) && long.TryParse(cooked, out iCooked))
                        {
                            if (iCooked > 100)
                            {
                                cooked = "100";
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("Task: " + taskId + " RecipeSentence: " + recipe + " Return value is: " + cooked);
                                    Logger.Debug("Task: " + taskId + " Recipe for percentage calculation returned a value greater than 100, resetting the value to 100 ");
                                }
                            }
                        }
                        else
                        {
                            error = "201 Non numeric value returned by SNMP for " + scanDetailName; 
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.ErrorFormat("Non numeric value returned by SNMP for {0} ,Value={1}",scanDetailName,cooked);
                            }
                            
                        }
                    }

                }

                // On success the detail's cooked value goes into the next free slot. On any error
                // the loop stops, and later details are not evaluated.
                if (String.IsNullOrEmpty(error))
                {
                    T_Cooked taskCooked = new T_Cooked();
                    taskCooked.ScanDetail = scanDetailName;
                    taskCooked.CookedData = cooked;
                    cookedArr[counter++] = taskCooked;
                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Error occured while evaluating scandetail: " + scanDetailName);
                    }
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error(error);
                    }
                    break;
                }
            }
            // ErrorMessage stays null on success. Cooked is attached only when error is null, so a
            // failed run returns a T_Data with an error and no cooked entries.
            taskData.ErrorMessage = error;
            if (error == null)
            {
                taskData.Cooked = cookedArr;
            }

            T_Data[] tDataResultArr = { taskData };

            response = new DTOResponse(tDataResultArr);
            return response;
        }

        /// <summary>
        /// Returns a table holding either "replacementValue" or "errorMsg". A '$' token takes the
        /// current value and '_' takes the previous one. A '^' token takes the difference from
        /// calculateDelta, and a '#' token takes the larger of current and previous. A missing
        /// current value gives error 201, and a missing previous value gives error 202, as on a
        /// task's first run.
        /// </summary>
        private Hashtable evaluateRecipeVariable(GroupManager groupManager, SnmpVariable snmpVar, String varName)
        {
            Hashtable result = new Hashtable(2);
            String oldValue = snmpVar.getCurrentValue();
            String prevValue = snmpVar.getPreviousValue();
            if (varName.StartsWith("$"))
            {
                if (oldValue == null)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("201 Internal error, snmp variable not updated");
                    }
                    result.Add("errorMsg", "201 " + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_017"));
                }
                else
                {
                    result.Add("replacementValue", oldValue);
                }
            }
            else if (varName.StartsWith("_"))
            {
                if (prevValue == null)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("202  Run-time warning. Task executed for first time ");
                    }
                    result.Add("errorMsg", "202 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_005"));

                }
                else
                {
                    result.Add("replacementValue", prevValue);
                }
            }
            else if (varName.StartsWith("^"))
            {
                if (oldValue == null)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("201 Internal error, snmp variable not updated");
                    }
                    result.Add("errorMsg", "201 " + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_017"));
                }
                else if (prevValue == null)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("202  Run-time warning. Task executed for first time ");
                    }
                    result.Add("errorMsg", "202 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_005"));

                }
                else
                {
                    // The table from calculateDelta replaces the local one, so its single entry
                    // becomes the result.
                    result = calculateDelta(snmpVar, groupManager);
                }
            }
            else if (varName.StartsWith("#"))
            {
                // A lone "#" leaves the table empty, but processRecipe never passes that token.
                if (varName.Length > 1)
                {
                    if (prevValue == null)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("202  Run-time warning. Task executed for first time ");
                        }
                        result.Add("errorMsg", "202 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_005"));
                    }
                    else
                    {
                        // Both values are parsed as integer-style decimals and compared by number.
                        // For example, current "90" and previous "120" yield "120", and equal
                        // values yield the previous one.
                        Decimal uCurrentValue = Decimal.Parse(oldValue, System.Globalization.NumberStyles.Integer);
                        Decimal uPreviousValue = Decimal.Parse(prevValue, System.Globalization.NumberStyles.Integer);
                        String value = null;
                        if (uCurrentValue > uPreviousValue)
                        {
                            value = oldValue;
                        }
                        else
                        {
                            value = prevValue;
                        }
                        result.Add("replacementValue", value);
                    }
                }
            }
            else
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("evaluateRecipeVariable: Recipe variable must start with one of: '$', '_', '^', '#':" + varName);
                }
                // Any other prefix throws instead of returning an error entry.
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_037",2));
                
            }
            return result;
        }

        /// <summary>
        /// This method Calculates the difference between snmp variable value for two different polls.
        /// Takes into account the counter wrap around and device reboot.
        /// Returns the result in hashtable, if everything is successfull a hash entry with key "replacementValue" denotes the result. 
        /// if something is wrong, hash with key "errorMsg" denotes the cause of failure.
        /// </summary>
        private Hashtable calculateDelta(SnmpVariable var, GroupManager manager)
        {
            // Only integer-like SNMP types allow a delta. Values are parsed as Int64, and a value
            // that does not parse makes Int64.Parse throw.
            Hashtable result = new Hashtable(2);
            String type = var.getType();
            if (type.StartsWith("UINT") || type.StartsWith("INT") || type.StartsWith("COUNTER32") || type.StartsWith("TIMETICKS"))
            {
                Int64 uCurrentValue = Int64.Parse(var.getCurrentValue());
                Int64 uPreviousValue = Int64.Parse(var.getPreviousValue());
                // In the normal case the counter has grown, so the result is a plain difference,
                // for example 1500 - 1000 = 500.
                if (uCurrentValue >= uPreviousValue)
                {
                    Int64 uresult = uCurrentValue - uPreviousValue;
                    result.Add("replacementValue", uresult.ToString());
                }
                else
                {
                    // A drop in value is first checked against the group's reboot state, because
                    // after a reboot the counter restarted and no meaningful delta exists, which
                    // gives error 203.
                    bool isRestarted = manager.hasRebooted();
                    if (isRestarted)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("203 Device has been rebooted.");
                        }
                        result.Add("errorMsg", "203 " + NLocalMsg.Get_Exception_String("AG_ERR_DEF_006"));
                    }
                    else
                    {
                        // With no reboot, the drop is treated as a counter wrap, so the delta is
                        // the distance to the unit's maximum plus the new value. For example, with
                        // maximum 4294967295, previous 4294967000 and current 100, the delta is
                        // 295 + 100 = 395.
                        ulong uresult = var.getUnitMaxSize() - (ulong)uPreviousValue + (ulong)uCurrentValue;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SNMP CounterWrap: uCurrentValue: " + uCurrentValue + " uPreviousValue:" + uPreviousValue + " Result:" + uresult);
                        }
                        result.Add("replacementValue", uresult.ToString());
                    }
                }
            }
            else
            {
                // Types such as strings give error 102, naming the variable.
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("102 Cannot apply delta value recipe on non integer type for variable named: " + var.getName());
                }
                result.Add("errorMsg", "102 " + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_016", var.getName()));

            }
            return result;
        }
        /// <summary>
        /// Writes each detail's summary at debug level and then calls its print method, which runs
        /// whatever the log level is.
        /// </summary>
        public void printValues()
        {
            foreach (SnmpScanDetail element in scanDetailHash.Values)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug(element.ScanDetailName + ": " + element.Recipe + ",  " + element.UnitType);
                }
                element.print();
            }
        }

        /// <summary>
        /// Returns the live table and not a copy, so changes made by a caller are seen by later add
        /// and processRecipe calls.
        /// </summary>
        public Hashtable getScanDetailHash()
        {
            return scanDetailHash;
        }
    }
}
