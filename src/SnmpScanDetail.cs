/*
 * Turns a recipe into the value reported for one scan detail, in up to three stages. Numeric unit
 * types get arithmetic evaluation by RPNCalculation, the result is then translated through an
 * optional MappingTable, and an optional regular expression reduces it to "1" or "0".
 * Configuration fills the properties and calls addMapping and addRegex before processRecipe is
 * used.
 */
using System;
using System.Text.RegularExpressions;
namespace dradaria.agent.module.snmp
{
	using MappingTable = dradaria.agent.module.snmp.parser.MappingTable;
	using AgentLog = dradaria.agent.framework.AgentLog;
	using InvalidParameterException = dradaria.agent.framework.exception.InvalidParameterException;
	using NLocalMsg = dradaria.agent.framework.util.NLocalMsg;
	using RPNCalculation = dradaria.agent.framework.util.RPNCalculation;
	using Utility = dradaria.agent.framework.util.Utility;
	using LogManager = log4net.LogManager;

	/// <summary>
	/// ScanDetail operation is a mapping question which provides 
	/// discrete values. Also recipe is the key which will do the
	/// operation on the snmp variable retrieved from the device
	/// </summary>
	public class SnmpScanDetail
	{

		private string id;
		private string groupName;
		private string scanDetailName; private string recipe;
		private string unitType;
		private string calculatedValue; //updateable
		/// <summary>
		/// Created by the first addMapping call. While it stays null, processRecipe skips the
		/// mapping stage.
		/// </summary>
		private MappingTable mappingTable;

		//Needed for Apps, determine if a value is on or off, not determined by parse
		private string regex;
		



		/// <summary>
		/// @return the id
		/// </summary>
		public virtual string Id
		{
			get
			{
				return id;
			}
			set
			{
				this.id = value;
			}
		}



		/// <summary>
		/// @return the group
		/// </summary>
		public virtual string GroupName
		{
			get
			{
				return groupName;
			}
			set
			{
				this.groupName = value;
			}
		}



		/// <summary>
		/// @return the name
		/// </summary>
		public virtual string ScanDetailName
		{
			get
			{
				return scanDetailName;
			}
			set
			{
				this.scanDetailName = value;
			}
		}



		/// <summary>
		/// @return the recipe
		/// </summary>
		public virtual string Recipe
		{
			get
			{
				return recipe;
			}
			set
			{
				this.recipe = value;
			}
		}



		/// <summary>
		/// @return the type
		/// </summary>
		public virtual string UnitType
		{
			get
			{
				return unitType;
			}
			set
			{
				this.unitType = value;
			}
		}




		/// <summary>
		/// @return the calculatedValue
		/// </summary>
		public virtual string CalculatedValue
		{
			get
			{
				return calculatedValue;
			}
			set
			{
				this.calculatedValue = value;
			}
		}

		public virtual void addMapping(string mappingKey, string mappingValue)
		{
			if (mappingTable == null)
			{
				mappingTable = new MappingTable();
			}
			mappingTable.addMapping(mappingKey, mappingValue);
		}

		/// <summary>
		/// The key is ignored, and a later call replaces the pattern.
		/// </summary>
		public virtual void addRegex(string key, string value)
		{
			regex = value;
		}

		private bool isNumeric()
		{
			bool retVal = true;
			// Only the exact spellings "string" and "STRING" make a detail non-numeric, so
			// "String" still counts as numeric. UnitType must be set first, or this throws.
			if (unitType.Contains("string") || unitType.Contains("STRING"))
			{
				retVal = false;
			}
			return retVal;
		}

		public virtual string processRecipe(string recipeSentnece)
		{
			string retVal = recipeSentnece;
			if (isNumeric())
			{
				//Use RPN for arithmetic recipes
				if (recipeSentnece.Contains("+") || recipeSentnece.Contains("-") || recipeSentnece.Contains("/") || recipeSentnece.Contains("*") || recipeSentnece.Contains("#"))
				{
					// The '-' test also catches a recipe holding a lone negative number, so such a
					// value is still passed through the calculator.
					RPNCalculation rpn = new RPNCalculation();
					double result = 0;
					int resultCode = rpn.Calculate(recipeSentnece, ref result);
					if (resultCode == 0)
					{
						// Math.Round to zero digits rounds halves to even, so 2.5 gives "2" and
						// 3.5 gives "4".
						result = System.Math.Round(result, 0);
						retVal = result.ToString();
					}
					else if (resultCode == -1)
					{
						// Code -1 is handled as division by zero and reported as "0" instead of
						// failing the scan. Any other non-zero code aborts with
						// InvalidParameterException.
						result = 0;
						retVal = result.ToString();
						if (Logger.IsDebugEnabled)
						{
							Logger.Debug("Divide by Zero occured: Returning zero as result");
						}
					}
					else
					{
						if (Logger.IsErrorEnabled)
						{
							Logger.Error(" Invalid Recipe : " + recipeSentnece);
						}
						throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_037", 2) + ":" + recipeSentnece);
					}
				}
			}
			if (mappingTable != null)
			{
				// When no Mapping contains the value, the value becomes null.
				retVal = mappingTable.getMappedValue(retVal);
			}
			if (regex != null)
			{
				bool result;
				// Matching ignores case, so with value "Running" and pattern "run" the result is
				// "1". If the pattern is invalid, Regex raises ArgumentException, and the pattern
				// text is then searched for as a plain substring, ignoring case under the current
				// culture. A null value, one that no Mapping holds, gives "0".
				try
				{
					// Original regex search
					result = retVal != null && System.Text.RegularExpressions.Regex.IsMatch(retVal, regex, RegexOptions.IgnoreCase);
				}
				catch (System.ArgumentException)
				{
					// This is a fallback, in some cases escape sequences ex. \t can confuse Regex
					result = (retVal.IndexOf(regex, 0, StringComparison.CurrentCultureIgnoreCase) >= 0);
				}
				retVal = result ? "1" : "0";
			}


			return retVal;
		}

		public virtual void print()
		{

			if (mappingTable != null)
			{
				mappingTable.print();
			}

			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("REGEXP= " + regex);
			}
		}
		private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(SnmpScanDetail)));


	}
}
