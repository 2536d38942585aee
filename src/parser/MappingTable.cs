/*
 * Collects Mapping entries under "Map.N" keys and translates a computed value into the output of
 * the first entry whose list contains it.
 */
namespace dradaria.agent.module.snmp.parser
{
	using InvalidParameterException = dradaria.agent.framework.exception.InvalidParameterException;
	using NLocalMsg = dradaria.agent.framework.util.NLocalMsg;
	public class MappingTable
	{

		private System.Collections.Hashtable mapTable = new System.Collections.Hashtable();

		public virtual void addMapping(string configKey, string configValue)
		{
			if (configKey == null)
			{
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_014", 2));
			}
			string[] tokens = configKey.Split('.');
			// Both Map.7 and MapValue.7 land on the entry "Map.7". A key without a dot throws
			// IndexOutOfRangeException.
			string mapperKey = "Map." + tokens[1]; //Map.#, Maps all values that end in a 0, 200, 234
			Mapping map = (Mapping) mapTable[mapperKey];
			if (map == null)
			{
				map = new Mapping();
				mapTable.Add(mapperKey, map);
			}

			if (tokens[0].Equals("Map"))
			{
				map.SetKeyId(configKey, configValue);
			}
			else if (tokens[0].Equals("MapValue"))
			{
				map.SetMappedValue(mapperKey, configKey, configValue);
			}
			else
			{
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_015", 2) + ":" + configKey);
			}

		}

		public virtual string getMappedValue(string computedValue)
		{
			string retVal = null;
			// Returns null when no entry matches. With overlapping lists, the winner depends on
			// Hashtable order, which is not defined.
			foreach (Mapping m in mapTable.Values)
			{
				if (m.isInRange(computedValue))
				{
					retVal = m.GetValue();
					break;
				}
			}

			return retVal;
		}

		public virtual void print()
		{
			foreach (Mapping m in mapTable.Values)
			{
				m.print();
			}
		}

	}
}
