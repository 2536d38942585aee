/*
 * Holds one polled SNMP value together with its configuration metadata (OID, name, type, target
 * index and value, group) and its two most recent readings. SnmpClient sets the type and rotates
 * the values on each poll, and getUnitMaxSize derives a range size from the upper-cased type.
 */
using System;

namespace dradaria.agent.module.snmp
{
    /** 
     * Represents a SNMP variable including metadata used for task check
     */
	public class SnmpVariable {
    	        //Metadata
    	        private String groupKey;
	        private String variableKey;
	        private String oid;
	        private String type;
	        private String name;
	        private String targetIdx;
	        private String targetValue;
	        private String group;
	
                //Runtime
	        private String currentValue;
	        private String previousValue;
			
	public SnmpVariable() {
	}
	
	public SnmpVariable(String pGroupKey, String pVariableKey) {
		groupKey = pGroupKey;
		variableKey = pVariableKey;
	}

	public void setOid(String pOid) { oid = pOid; }
	public void setName(String pName) { name = pName; }
	/// <summary>
	/// Upper-cases the type so the comparisons in getUnitMaxSize match whatever case was given. A
	/// null argument throws.
	/// </summary>
	public void setType(String pType) { type = pType.ToUpper(); }
	public void setTargetIdx(String pIdx) { targetIdx = pIdx; }
	public void setTargetValue(String pTargetValue) { targetValue = pTargetValue; }
	public void setGroup(String pGroup) { group = pGroup; }
	public void setCurrentValue(String pValue) { currentValue = pValue; }
	/// <summary>
	/// Call this before setCurrentValue. It shifts current into previous and clears current, so a
	/// poll that never stores a new value leaves current null.
	/// </summary>
	public void updatePreviousValue() { previousValue = currentValue; currentValue = null; }
	
	public String getOid() { return oid; }
	public String getName() { return name; }
	public String getType() { return type; }
	public String getTargetIdx() { return targetIdx; }
	public String getTargetValue() { return targetValue; }
	public String getGroup() { return group; }
	public String getCurrentValue() { return currentValue;}
	public String getPreviousValue() { return previousValue; }
	public String getVariableKey() { return variableKey; }
	public String getGroupKey() { return groupKey; }
	
	/// <summary>
	/// Returns 2 to the power of the bit width for unsigned types (UINT16 gives 65536) and half of
	/// that for signed ones (INT8 gives 128). UINT64 returns UInt64.MaxValue because 2^64 does not
	/// fit. Unrecognised types return 0, and a null type throws.
	/// </summary>
	public UInt64 getUnitMaxSize() {
		UInt64 maxVal = 0;
		
		if(type.Equals("INT8")) { maxVal = 128; } 
		else if(type.Equals("INT16")) { maxVal = 32768; } 
		else if(type.Equals("INT32")) { maxVal = 2147483648; } 
		else if(type.Equals("UINT8")) { maxVal = 256; } 
		else if(type.Equals("UINT16")) { maxVal = 65536; } 
		else if(type.Equals("UINT32") || type.Equals("COUNTER32") || type.Equals("TIMETICKS")) { maxVal = 4294967296; } 
		else if(type.Equals("UINT64")) { maxVal = UInt64.MaxValue; }
		
		return maxVal;
	}
	
}
}
