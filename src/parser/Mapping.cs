/*
 * Holds one value-mapping rule: a comma-separated list of exact values and inclusive numeric
 * ranges, plus the output to report when a computed value falls in that list. MappingTable creates
 * one per Map.N number and fills it through SetKeyId and SetMappedValue, in whatever order those
 * keys arrive. It then calls isInRange and GetValue to translate a value.
 */
using System;
namespace dradaria.agent.module.snmp.parser
{
	using AgentLog = dradaria.agent.framework.AgentLog;
	using InvalidParameterException = dradaria.agent.framework.exception.InvalidParameterException;
	using NLocalMsg = dradaria.agent.framework.util.NLocalMsg;
	using LogManager = log4net.LogManager;
	public class Mapping
	{

		private string keyId;
		/// <summary>
		/// Raw list as configured, for example "1,2,4-5". StringContains splits it on every call,
		/// so SetKeyId must have run before any lookup, or the split fails on null.
		/// </summary>
		private string rangeValueStr;

		/// <summary>
		/// Built only when the list contains a '-'. For lists of plain values it stays null, and
		/// isInRange then skips the numeric pass.
		/// </summary>
		private string[] rangeList;
		private string mappedValue;

		public Mapping()
		{
		}

		public virtual void SetKeyId(string configKey, string rangeOfValues)
		{
			if (configKey == null || rangeOfValues == null)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error("SetKeyId: Invalid config parameter. Expected input format Map.# and 1,2,4-5,6,9-1");
				}
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_020", 2));
			}
			string[] tokens = configKey.Split('.');
			if (tokens.Length != 2)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error("SetKeyId: Unabled to decipher mapping key, expected format is Map.#; instead received " + configKey);
				}
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_020", 2));
			}
			if (tokens[0].Equals("Map"))
			{
				this.keyId = configKey;
				this.rangeValueStr = rangeOfValues;
				if (rangeValueStr.Contains("-"))
				{
					rangeList = rangeValueStr.Split(',');
				}
				// The number part of the key is only a default. If the MapValue entry was applied
				// first, its output is kept, so either key may come first. For Map.3 with no
				// MapValue, the output is "3".
				if (this.mappedValue == null)
				{
					this.mappedValue = tokens[1];
				}
			}
			else
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error("SetKeyId: Invalid config key, expected Map.#; instead received " + configKey);
				}
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_020", 2));
			}
		}

		public virtual string GetKeyId()
		{
			return this.keyId;
		}

		public virtual void SetMappedValue(string pKeyId, string configKey, string pMappedValue)
		{
			string[] tokens = pKeyId.Split('.');
			if (!tokens[0].Equals("Map"))
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error("SetMappedValue: Invalid mapping key syntax. Expected Map.#; instead recevied " + pKeyId);
				}
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_013", 2));
			}
			// The keys are matched by their ending, so with pKeyId "Map.3" a configKey of
			// "MapValue.3" passes.
			if (!configKey.EndsWith(tokens[1]))
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error("SetMappedValue: Keys mismatch. The number portion of the two keys must match: " + pKeyId + " " + configKey);
				}
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_012", 2));
			}
			this.keyId = pKeyId;
			this.mappedValue = pMappedValue;

		}

		public virtual string GetValue()
		{
			return mappedValue;
		}

		public virtual bool isInRange(string val)
		{
			// Exact matches are tried first over the whole list. The range pass parses val as a
			// double, so a non-numeric value that misses the exact pass throws FormatException
			// when the list holds a range.
			bool retVal = StringContains(val);
			if (!retVal && rangeList != null)
			{
				double computedValue;
				string[] range;
				double low;
				double high;
				foreach (string r in rangeList)
				{
					if (r.Contains("-"))
					{
						computedValue = double.Parse(val);
						range = r.Split('-');
						// Bounds are inclusive and come from splitting the item at '-'. With list
						// "1,2,4-5" and val "4.5", the exact pass fails, then "4-5" gives low 4
						// and high 5, so the result is true.
						low = double.Parse(range[0]);
						high = double.Parse(range[1]);
						if (computedValue >= low && computedValue <= high)
						{
      retVal = true;
      break;
						}
					}
				}
			}
			return retVal;
		}

		public virtual void print()
		{
			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("Mapping ---------");
				Logger.Debug("ID= " + keyId);
				Logger.Debug("Range or Value=" + rangeValueStr);
				Logger.Debug("Mapped Value= " + mappedValue);
				Logger.Debug("END MAPPING-----------");
			}
		}

		/// <summary>
		/// Determine if comma separated values contain a certain string
		/// </summary>
		/// <param name="val">The value to determine if it is there</param>
		/// <returns>true if that value is one of the comma separated values</returns>
		public virtual bool StringContains(string val)
		{
			string[] values = this.rangeValueStr.Split(',');
			foreach (string v in values)
			{
				// The comparison is exact and case-sensitive with no trimming, so in the list "1,
				// 2" the item " 2" does not match "2".
				if (v == val)
				{
					return true;
				}
			}
			return false;
		}

		private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(Mapping)));
	}
}
