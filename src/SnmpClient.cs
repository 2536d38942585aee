/*
 * Wraps SNMP v1/v2 requests to one device whose address, port, communities, retry count and
 * timeout come from an SnmpConfig and can be changed afterwards through the properties. Each
 * request method opens its own Snmp session in a using block and builds a CTarget from the current
 * field values, so no session state is kept between calls. lookupTargetValue and getIndex walk a
 * table with GETNEXT, and updateTargetIndex checks a cached index with a GET before falling back
 * to a walk. updateVariables, get and getBulk read column OIDs with an optional index suffix and
 * write the converted values into SnmpVariable objects, moving the old value into previous. Every
 * raw value passes through convertValueToString, which renders numbers as decimal text and octet
 * strings as text or hex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Org.Snmp.Snmp_pp;
using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.snmp
{
	public class SnmpClient
	{
		private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(SnmpClient)));

		private Int32 timeout;
		private Int32 numOfRetries;
		private Int32 port;
		private String snmpVersionNumber;
		/// <summary>
		/// Only the constructor sets this from the version string, so changing SnmpVersionNumber
		/// later does not change the protocol version used by requests.
		/// </summary>
		private SnmpVersion version;
		private String readCommunity;
		private String writeCommunity;
		private String targetUri;
		
		public Int32 Timeout {
			get { return timeout; }
			set { timeout = value; }
		}
		
		public Int32 Retry {
			get { return numOfRetries; }
			set { numOfRetries = value; }
		}
		
		public Int32 Port {
			get { return port; }
			set { port = value; }
		}
		
		public String SnmpVersionNumber {
			get { return snmpVersionNumber; }
			set { snmpVersionNumber = value; }
		}
		
		public String ReadCommunityString {
			get { return readCommunity; }
			set { readCommunity = value; }
		}
		
		public String WriteCommunityString {
			get { return writeCommunity; }
			set { writeCommunity = value; }
		}
		
		public String TargetUri {
			get { return targetUri; }
			set { 
				targetUri = value;
			}
		}
		
		/// <summary>
		/// Copies every setting from config and maps the version text. Only "1" and "2" are
		/// accepted, so a constructed client always holds VERSION1 or VERSION2. Any other value,
		/// including null, is logged and throws before the object is usable.
		/// </summary>
		public SnmpClient(SnmpConfig config) {
			snmpVersionNumber = config.SnmpVersion;
			numOfRetries = config.DefaultTries;
			timeout = config.DefaultTimeout;
			readCommunity = config.ReadCommunityString;
			writeCommunity = config.WriteCommunityString;
			port = config.Port;
			targetUri = config.TargetUri;

			if ("1".Equals(snmpVersionNumber)) {
		            version = SnmpVersion.VERSION1;
			} else if ("2".Equals(snmpVersionNumber)) {
				version = SnmpVersion.VERSION2;
			} else {
				if (Logger.IsErrorEnabled) { Logger.Error("Unsupported SNMP version: " + snmpVersionNumber); }
				throw new Exception(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_020", 2) + ":" + snmpVersionNumber);
			}	

		}
		
		/**
		 * Looks up the target index for an object given one of the object's known 
		 * property values by performing a sequential lookup over all first level objects
		 * the OID base.   
		 * 
		 * @param oidString - the OID of the object base to search in 
		 * @param targetValue - the known property value  
		 * @return The target index matching the target value, if no index match is found then null is returned.
		 * @throws Exception
		 */
		public String lookupTargetValue(String oidString, String targetValue) {
			// Stays null unless a walked value matches. Null is therefore the result for end of
			// subtree, the 5000-step cap and NO_SUCH_NAME.
			String targetIdx = null;
			
			try {
				// A new session and target are built on each call from the current fields, so
				// property changes take effect on the next request.
				using(Snmp snmpEngine = new Snmp(false)) {
			        	UdpAddress udpDeviceAddress = new UdpAddress(targetUri, port);
			        	CTarget snmpTarget = new CTarget(udpDeviceAddress, version, readCommunity, writeCommunity, numOfRetries, timeout);			
					
			        	Oid snmpOID = new Oid(oidString);
			        	Vb snmpOIDValueBinding = new Vb(snmpOID);
			        	Pdu pduGetNext = new Pdu(PduType.GETNEXT, snmpOIDValueBinding);					
					
					// Starts at 1 and rises once per miss. It passes 5000 only when 5000 values in
					// a row missed without leaving the subtree, which is what the warning below
					// checks.
					Int32 numOfIterations = 1;
					if (Logger.IsDebugEnabled) { Logger.Debug("lookupTargetValue: Preparing to lookup target index for value: " + targetValue); }
					while(numOfIterations <= 5000) {
						Pdu pduResponse = snmpEngine.Invoke(pduGetNext, snmpTarget);
						snmpOIDValueBinding = pduResponse.Vbs[0];
						String snmpOIDValue = convertValueToString(snmpOIDValueBinding, false);
						Oid returnedOID = snmpOIDValueBinding.Oid;
	
						//End of Search ?
						if(!returnedOID.StartsWith(snmpOID)) {
							if (Logger.IsDebugEnabled) { Logger.DebugFormat("LookupTargetValue : Could not find a target index for target value: {0}", targetValue); }
							break;
						}
			            
						// There are situations that the return value may be null
						if(String.IsNullOrEmpty(snmpOIDValue)) {
							snmpOIDValue = "";
						}
						
						// The match is exact and case-sensitive against the trimmed device value.
						if(targetValue.Equals(snmpOIDValue.Trim())) {
							String returnedOIDString = returnedOID.ToString();
							// The index is whatever follows oidString and its dot: oidString
							// 1.3.6.1.2.1.2.2.1.2 and returned OID 1.3.6.1.2.1.2.2.1.2.7 give "7".
							// This expects the returned OID text to begin with the caller's
							// oidString text.
							targetIdx = returnedOIDString.Substring(oidString.Length + 1);
							
							if (Logger.IsDebugEnabled) { Logger.DebugFormat("LookupTargetValue : discoveredIdx: {0}", targetIdx); }
							break;
						} else {
							//Seek to OID
							pduGetNext = pduGetNext.Clone(snmpOIDValueBinding);
						}
						numOfIterations++;
					}
			        
					if (numOfIterations > 5000) {
						if (Logger.IsWarnEnabled) { Logger.Warn("lookupTargetValue: Look up routine has looped 5000 times, failed to find idx for value: "+targetValue); }
					}
					if (Logger.IsDebugEnabled) { Logger.Debug("lookupTargetValue: Target index is: "+ targetIdx); }
				}
			} catch (SnmpException snmpe) {
				if (Logger.IsErrorEnabled) { Logger.Error("lookupTargetValue: " + snmpe); }
				// NO_SUCH_NAME counts as not found and returns null instead of throwing. Other
				// SNMP errors become GenericException, which the sibling catch below does not
				// catch.
				if(SnmpError.NO_SUCH_NAME == snmpe.ErrorStatus) {
					if (Logger.IsErrorEnabled) { Logger.Error("lookupTargetValue NoSuchName:" + snmpe); }
					return targetIdx;
				} else {
					if (Logger.IsErrorEnabled) { Logger.Error("lookupTargetValue:" + snmpe); }
					throw new GenericException(CustomSnmpError.GENERIC_ERROR + snmpe.Message);
				}
			} catch(Exception e) {
				// Any other failure is rethrown as a plain Exception whose message is prefixed
				// with GENERIC_ERROR.
				if (Logger.IsErrorEnabled) { Logger.Error("lookupTargetValue:" + e); }
				throw new Exception(CustomSnmpError.GENERIC_ERROR + e.Message);
			}
			
			return targetIdx;
		}
		
		/**
		 * Validates the provided target index to determine if it is still associated with the property 
		 * value provided. If not a sequential lookup is performed and a new index is discovered
		 * with the same property value. 
		 * 
		 * For instance a SNMP device performs a reset and the target object's index changed, 
		 * we need to detect this and update the target index.
		 * 
		 * @param rootOid - the OID root for the object without the target index appended
		 * @param targetIdx - the object's previously known target index
		 * @param targetValue - the known object's proeprty value
		 * @return updatedTargetIdx - the updated target index
		 * @throws Exception
		 */
		public String updateTargetIndex(String rootOid, String targetIdx, String targetValue) {
			// With a null targetValue there is nothing to compare, so targetIdx comes back
			// unchanged and the device is not contacted.
			if(targetValue != null) {
				// The instance OID root.targetIdx is used only when targetIdx is not null: root
				// 1.3.6.1.2.1.2.2.1.2 with index 3 gives 1.3.6.1.2.1.2.2.1.2.3.
				StringBuilder strBoidBuilder = new StringBuilder(rootOid);
				strBoidBuilder.Append(".").Append(targetIdx);
				
				try {
					// With no cached index, the method goes straight to a full walk.
					if(targetIdx == null) {
						targetIdx = this.lookupTargetValue(rootOid, targetValue);
					} else {
						if (Logger.IsDebugEnabled) { Logger.Debug("updateTargetIndex: Checking if target index is still valid"); }
						using(Snmp snmpEngine = new Snmp(false)) {
					        	UdpAddress udpDeviceAddress = new UdpAddress(targetUri, port);
							CTarget snmpTarget = new CTarget(udpDeviceAddress, version, readCommunity, writeCommunity, numOfRetries, timeout);
						
					        	Oid snmpOID = new Oid(strBoidBuilder.ToString());
					        	Vb snmpOIDValueBinding = new Vb(snmpOID);
					        	Pdu pduGetRequest = new Pdu(PduType.GET, snmpOIDValueBinding);
							Pdu pduResponse = snmpEngine.Invoke(pduGetRequest, snmpTarget);
							snmpOIDValueBinding = pduResponse.Vbs[0];
							String snmpOIDValue = convertValueToString(snmpOIDValueBinding, false);
													
							// A null value, or a trimmed value that differs from targetValue,
							// means the index now points at another object. The column is walked
							// again, and the new index may be null.
							if(snmpOIDValue == null || !targetValue.Equals(snmpOIDValue.Trim())) {
								if (Logger.IsDebugEnabled) { Logger.Debug("updateTargetIndex: Target Index is not Invalid - search Index"); }
								targetIdx = this.lookupTargetValue(rootOid, targetValue);
								if (Logger.IsDebugEnabled) { Logger.DebugFormat("updateTargetIndex:New Target Index is : {0}", targetIdx); }
							} else {
								if (Logger.IsDebugEnabled) { Logger.Debug("updateTargetIndex: Target Index is still valid"); }
							}
						}
					}
				} catch (SnmpException snmpe) {
					if (Logger.IsErrorEnabled) { Logger.Error("updateTargetIndex :" + snmpe); }
					// NO_SUCH_NAME on the GET means the cached instance is gone, so a walk is
					// tried. An empty targetValue raises InvalidParameterException instead.
					// Exceptions from that walk leave this handler unwrapped.
					if(SnmpError.NO_SUCH_NAME == snmpe.ErrorStatus) {
						if(!String.IsNullOrEmpty(targetValue)) {
							if (Logger.IsDebugEnabled) { Logger.Debug("updateTargetIndex : Target Index is not Invalid - search Index"); }
							targetIdx = this.lookupTargetValue(rootOid, targetValue);
							if (Logger.IsDebugEnabled) { Logger.DebugFormat("updateTargetIndex : New Target Index is : {0}", targetIdx); }
						} else {
							if (Logger.IsDebugEnabled) { Logger.Debug("updateTargetIndex : NosuchName" + snmpe); }
							throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + snmpe.Message);
						}
					} else {
						if (Logger.IsErrorEnabled) { Logger.Error("updateTargetIndex:" + snmpe); }
						throw new GenericException(CustomSnmpError.GENERIC_ERROR + snmpe.Message);
					}
				} catch(Exception e) {
						// Other failures in the try block are rethrown with the
						// DEVICE_IP_NOT_REACHABLE prefix.
						if (Logger.IsErrorEnabled) { Logger.Error("updateTargetIndex:" + e); }
						throw new Exception(CustomSnmpError.DEVICE_IP_NOT_REACHABLE + e.Message);
				}
				
			}
			
			return targetIdx;
		}
		
		/// <summary>
		/// Both protocol versions are polled with one GET per OID through get, so targetIndex and
		/// the two maps follow get's rules.
		/// </summary>
		public void updateVariables(SortedList snmpVarList, Hashtable oidToKeyHash, String targetIndex) {
			if(version == SnmpVersion.VERSION2) {
				get(snmpVarList, oidToKeyHash, targetIndex);
			} else if(version == SnmpVersion.VERSION1) {
				get(snmpVarList, oidToKeyHash, targetIndex);
			} else {
				throw new GenericException(CustomSnmpError.GENERIC_ERROR + NLocalMsg.Get_Exception_String("AG_ERR_SNMP_020", 2) + ":" + version.ToString());
			}
		}
		
		/**	
		 * This method only returns the top level index for the provided object based on MIB walk
		 * @param rootOid - root OID object from which you wish to walk the MIB 
		 */
		public void getIndex(String rootOid, out ArrayList strALIndex) {
			String targetIdx = null;
			try {
				// Assigned first, so the out parameter is set before any request can fail. If an
				// exception is thrown, the caller gets no list.
				strALIndex = new ArrayList();
				using(Snmp snmpEngine = new Snmp(false)) {
					UdpAddress udpDeviceAddress = new UdpAddress(targetUri, port);
					CTarget snmpTarget = new CTarget(udpDeviceAddress, version, readCommunity, writeCommunity, numOfRetries, timeout);
				
					Oid snmpOID = new Oid(rootOid);
					Vb snmpOIDValueBinding = new Vb(snmpOID);
					Pdu pduGetNext = new Pdu(PduType.GETNEXT, snmpOIDValueBinding);					
				
					// Starts at 0 and counts the indices collected. The loop allows up to 5001
					// steps, and the warning fires only when every one of them stayed inside the
					// subtree.
					Int32 numOfIterations = 0;
					if (Logger.IsDebugEnabled) { Logger.Debug("Preparing to retrieve the target index for rootoid: " + rootOid); }
					while(numOfIterations <= 5000) {
						Pdu pduResponse = snmpEngine.Invoke(pduGetNext, snmpTarget);
						snmpOIDValueBinding = pduResponse.Vbs[0];
						Oid returnedOID = snmpOIDValueBinding.Oid;
	
						//End of Search ?
						if(!returnedOID.StartsWith(snmpOID)) {
							if (Logger.IsDebugEnabled) { Logger.DebugFormat("end of search, totally {0} index retrieved", numOfIterations); }
							break;
						}
						
						String returnedOIDString = returnedOID.ToString();
						// Each index is the whole suffix after the root and its dot. Root
						// 1.3.6.1.2.1.2.2.1.1 with returned OID 1.3.6.1.2.1.2.2.1.1.3 stores "3",
						// and a deeper OID root.1.5 stores "1.5".
						targetIdx = returnedOIDString.Substring(snmpOID.ToString().Length + 1);
						strALIndex.Add(targetIdx);
						//Seek to OID
						pduGetNext = pduGetNext.Clone(snmpOIDValueBinding);
						numOfIterations ++;
					}
					if (numOfIterations > 5000) {
						if (Logger.IsWarnEnabled) { Logger.Warn("Look up routine has looped 5000 times, failed to find idx for rootoid: "+ rootOid); }
					}
				}
			} catch (SnmpException snmpe) {
				if (Logger.IsErrorEnabled) { Logger.Error(snmpe); }
				if(SnmpError.NO_SUCH_NAME == snmpe.ErrorStatus) {
					if (Logger.IsErrorEnabled) { Logger.Error("getIndex:" + snmpe); }
					// Unlike in lookupTargetValue, NO_SUCH_NAME here is reported as an invalid
					// parameter.
					throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + snmpe.Message);
				} else {
					if (Logger.IsErrorEnabled) { Logger.Error("getIndex:" + snmpe); }
					throw new GenericException(CustomSnmpError.GENERIC_ERROR + snmpe.Message);
				}
			} catch(Exception e) {
				if (Logger.IsErrorEnabled) { Logger.Error("getIndex:" + e); }
				// Other failures are rethrown with only their message, so the original exception
				// type is lost.
				throw new Exception(e.Message);
			}
			
		}
		
		/// <summary>
		/// Sends one GETBULK for all OIDs in oidToKeyHash. Values are copied back only from
		/// response bindings whose OID text exactly equals a requested column plus ".targetIndex".
		/// Any other returned binding is ignored, and a variable whose instance is absent from the
		/// response keeps its values untouched.
		/// </summary>
		public void getBulk(SortedList snmpVarList, Hashtable oidToKeyHash, String targetIndex) {
			
			try {
				if (Logger.IsDebugEnabled) { Logger.Debug("Preparing to query using SNMP GET BULK"); }
				using(Snmp snmpEngine = new Snmp(false)) {
					UdpAddress udpDeviceAddress = new UdpAddress(targetUri, port);
					CTarget snmpTarget = new CTarget(udpDeviceAddress, version, readCommunity, writeCommunity, numOfRetries, timeout);

					int size = oidToKeyHash.Count;
					Vb[] snmpOIDValueBindings = new Vb[size];
					int iterator = 0;
					
					Hashtable oidToVarKeyHash = new Hashtable(oidToKeyHash.Count);
					// A dotted index such as "2.5" splits into "2" and "5".
					String[] targetIdxSplits = (null != targetIndex) ? targetIndex.Split('.') : null;
					foreach (String snmpOID in oidToKeyHash.Keys) {
						Oid snmpOIDWithTargetIndex = null;
						if (null != targetIndex) {
							StringBuilder strBoidBuilder = new StringBuilder(snmpOID);
							StringBuilder strBoidBuilderTargetIdx = new StringBuilder(snmpOID);
							// For a multi-part index the request starts at column.first-part, e.g.
							// column.2 for "2.5", so the bulk walk can reach column.2.5. A
							// single-part index starts at the bare column. The matching key always
							// uses the full index.
							if(targetIdxSplits.Length > 1) {
								strBoidBuilder.Append(".").Append(targetIdxSplits[0]);
							}
							String strOidWithTargetIdx = strBoidBuilder.ToString();
							snmpOIDWithTargetIndex = new Oid(strOidWithTargetIdx);
							strBoidBuilderTargetIdx.Append(".").Append(targetIndex); 						
							strOidWithTargetIdx = strBoidBuilderTargetIdx.ToString();
							// Keys stay distinct because the source keys are distinct and all
							// receive the same suffix, so Add does not meet a duplicate.
							oidToVarKeyHash.Add(strOidWithTargetIdx, (String)(oidToKeyHash[snmpOID]));
						} else {
							snmpOIDWithTargetIndex = new Oid(snmpOID);
							oidToVarKeyHash.Add(snmpOID, (String)(oidToKeyHash[snmpOID]));
						}
						
						Vb snmpOIDValueBinding = new Vb(snmpOIDWithTargetIndex);
						snmpOIDValueBindings[iterator++] = snmpOIDValueBinding;
					}
					Pdu pduGetBulkRequest = new Pdu(PduType.GETBULK, snmpOIDValueBindings);
					Pdu pduGetBulkResponse = snmpEngine.Invoke(pduGetBulkRequest, snmpTarget);
					Vb[] snmpOIDValueBindingsInResponse = pduGetBulkResponse.Vbs;

        	        		foreach(Vb responseVarBinding in snmpOIDValueBindingsInResponse) {
						String oidStr = responseVarBinding.Oid.ToString();
						if(oidToVarKeyHash.ContainsKey(oidStr)) {
							String varKey = (String)(oidToVarKeyHash[oidStr]);

							// varKey must exist in snmpVarList; otherwise snmpVar is null and the
							// update below throws.
							SnmpVariable snmpVar = (SnmpVariable)(snmpVarList[varKey]);
							
							String snmpOIDValue = convertValueToString(responseVarBinding, false);
							// The order matters: the type is refreshed, the old current value
							// moves to previous (clearing current), and then the new value is
							// stored.
							snmpVar.setType(responseVarBinding.Value.SmiSyntax + "");
							snmpVar.updatePreviousValue();
							snmpVar.setCurrentValue(snmpOIDValue);
							
							if (Logger.IsDebugEnabled) { Logger.Debug("SNMP GET "+ snmpVar.getName() + ", " + snmpVar.getOid() + " = " + snmpOIDValue); }
						}
					}   			
				}
			} catch (SnmpException snmpe) {
				if (Logger.IsErrorEnabled) { Logger.Error(snmpe); }
				// NO_SUCH_NAME becomes InvalidParameterException and other SNMP errors become
				// GenericException. Any other failure is reported with the DEVICE_IP_NOT_REACHABLE
				// prefix.
				if(SnmpError.NO_SUCH_NAME == snmpe.ErrorStatus) {
					throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + snmpe.Message);
				} else {
					throw new GenericException(CustomSnmpError.GENERIC_ERROR + snmpe.Message);
				}
			} catch(Exception e) {
				if (Logger.IsErrorEnabled) { Logger.Error(e); }
				throw new Exception(CustomSnmpError.DEVICE_IP_NOT_REACHABLE + e.Message);
			}
		}
		
		
		/// <summary>
		/// Issues one GET per entry of oidToKeyHash within a single session. Each key is a column
		/// OID, given a ".targetIndex" suffix when targetIndex is not null. Each value is the key
		/// of the SnmpVariable in snmpVarList that receives the result. Entries are processed in
		/// Hashtable order, and a failure stops the loop, leaving earlier variables already
		/// updated.
		/// </summary>
		public void get(SortedList snmpVarList, Hashtable oidToKeyHash, String targetIndex) {
			// Holds the name of the variable being read so a NO_SUCH_NAME error can name it.
			String variableName = "";
			try {
				using(Snmp snmpEngine = new Snmp(false)) {
					UdpAddress udpDeviceAddress = new UdpAddress(targetUri, port);
        				CTarget snmpTarget = new CTarget(udpDeviceAddress, version, readCommunity, writeCommunity, numOfRetries, timeout);
				
					if (Logger.IsDebugEnabled) { Logger.Debug("Preparing to query using SNMP GET"); }
					foreach (String snmpOID in oidToKeyHash.Keys) {
						Oid snmpOIDWithTargetIndex = null;
						if (null != targetIndex) {
							StringBuilder sbdrOidWithTargetIndex = new StringBuilder(snmpOID);
							// Column 1.3.6.1.2.1.2.2.1.10 with index 4 gives
							// 1.3.6.1.2.1.2.2.1.10.4.
							sbdrOidWithTargetIndex.Append(".").Append(targetIndex);
							snmpOIDWithTargetIndex = new Oid(sbdrOidWithTargetIndex.ToString());
						} else {
				        		snmpOIDWithTargetIndex = new Oid(snmpOID);
						}
				
    		    				String varKey = (String)(oidToKeyHash[snmpOID]);
	    	    				SnmpVariable snmpVar = (SnmpVariable)(snmpVarList[varKey]);
	    	    				variableName = snmpVar.getName();
    				
    					if (Logger.IsDebugEnabled) { Logger.Debug("SNMP GET " + variableName + ", OID: " + snmpOIDWithTargetIndex); }
    		    				Pdu pduGetRequest = new Pdu(PduType.GET, snmpOIDWithTargetIndex);
				
    						Pdu pduGetResponse = snmpEngine.Invoke(pduGetRequest, snmpTarget);
    						Vb snmpOIDValueBindingInResponse = pduGetResponse.Vbs[0];
	    					String snmpOIDValue = convertValueToString(snmpOIDValueBindingInResponse, false);		        		
    
	    	    				if (Logger.IsDebugEnabled) { Logger.Debug("SNMP Returned value = " + snmpOIDValue); }
    					snmpVar.setType(snmpOIDValueBindingInResponse.Value.SmiSyntax + "");
    					// Moves current into previous before the new value is set, so previous
    					// holds the prior poll's reading.
    					snmpVar.updatePreviousValue();
    					snmpVar.setCurrentValue(snmpOIDValue);
    				}
    			}
   	    		} catch (SnmpException snmpe) {
				if (Logger.IsErrorEnabled) { Logger.Error("Get : " + snmpe); }
				if(SnmpError.NO_SUCH_NAME == snmpe.ErrorStatus) {
					if (Logger.IsDebugEnabled) { Logger.Debug("Get : NoSuchName " + variableName); }
					// The message names the variable that failed, not the SNMP error text.
					throw new InvalidParameterException(CustomSnmpError.VALUE_NOT_FOUND+ ": " + variableName);
				} else {
					if (Logger.IsDebugEnabled) { Logger.Debug("Get :" + snmpe); }
					throw new GenericException(CustomSnmpError.GENERIC_ERROR + snmpe.Message);
				}
    		} catch(Exception e) {
				if (Logger.IsErrorEnabled) { Logger.Error("Get :" + e); }
				throw new Exception(CustomSnmpError.DEVICE_IP_NOT_REACHABLE + e.Message);
			}

		}
		
		/**
		 * Performs a simple SNMP GET
		 * @param oidStr - the OID to GET
		 * @return the SNMP response as a string
		 */
		public String snmpGet(String oidStr, bool bTreatAsNormalString) {
			// Has no exception handling, so SNMP and conversion errors reach the caller as thrown.
			// Returns null when the response binding carries no value.
			String returnValue = null;
   			using(Snmp snmpEngine = new Snmp(false)) {
	        	UdpAddress udpDeviceAddress = new UdpAddress(targetUri, port);
	        	CTarget snmpTarget = new CTarget(udpDeviceAddress, version, readCommunity, writeCommunity, numOfRetries, timeout);

	        	Oid snmpOID = new Oid(oidStr);
	        	Pdu pduGetRequest = new Pdu(PduType.GET, snmpOID);

	        	Pdu pduGetResponse = snmpEngine.Invoke(pduGetRequest, snmpTarget);
	        	Vb snmpOIDValueBindingInResponse = pduGetResponse.Vbs[0];
	        	// Passing true skips binary detection, so octet strings always come back as
	        	// filtered text rather than hex.
	        	returnValue = this.convertValueToString(snmpOIDValueBindingInResponse, bTreatAsNormalString);
   			}
   			return returnValue;
		}

		/**
		 * Performs a simple SNMP GET
		 * @param oidStr - the OID to GET
		 * @return the SNMP response as a string
		 */
		public String snmpGet(String oidStr) {
			return snmpGet(oidStr, false);
		}
		
		/**
		 * Performs a simple SNMP GET for the uptime value
		 * @return the system uptime as uint
		 */
		public uint getSystemUptime() {
			//RFC1213
			uint upTime = 0;
			String oidStr = "1.3.6.1.2.1.1.3.0";
			String retValue = this.snmpGet(oidStr);
			
			// A null value means the agent sent no value for this OID, and it is reported as a
			// GenericException.
			if(retValue != null)
			{
				// The TIMETICKS conversion yields decimal digits, which uint.Parse accepts. Any
				// other text throws a FormatException unwrapped.
				upTime = uint.Parse(retValue);
			}
			else
			{
				if (Logger.IsErrorEnabled) { Logger.Error("Failed to retrieve system uptime for device: "+ targetUri); }    
				throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_019", 2) + ":" + targetUri);
			}
			
			return upTime;
		}
		/// <summary>
		/// TimeTicks and 32- or 64-bit counters become their decimal value. Octet strings become
		/// filtered printable text or space-separated hex. Every other type uses its own ToString.
		/// Returns null when the binding has no value, and any failure becomes GenericException.
		/// </summary>
		private String convertValueToString(Vb responseVar, Boolean bTreatAsNormalString) {
			String result = null;
			try {
				if(responseVar.Value != null) {
					SmiSyntax smiType = responseVar.Value.SmiSyntax;
					
					if(smiType == SmiSyntax.SMI_SYNTAX_TIMETICKS) {
						TimeTicks timeTicks = (TimeTicks)responseVar.Value;
						result = timeTicks.Value.ToString();
					} else if(smiType == SmiSyntax.SMI_SYNTAX_COUNTER32) {
						Counter32 counter32Snmp = (Counter32)responseVar.Value;
						result = counter32Snmp.Value.ToString();
					} else if(smiType == SmiSyntax.SMI_SYNTAX_COUNTER64) {
						Counter64 counter64Snmp = (Counter64)responseVar.Value;
						result = counter64Snmp.Value.ToString();
					} else if(smiType == SmiSyntax.SMI_SYNTAX_OCTETS) {
						bool isPlainTextBytes = true; //indicates whether the byte data are all ANSI code. Must initialize to true.
						OctetStr octetStrSnmp = (OctetStr)responseVar.Value;
						
						// Binary detection treats any byte other than tab, LF, CR or 32..126 as
						// binary, except a 0 in the last position. Bytes 97 98 0 stay text, while
						// 97 0 98 become hex.
						if(!bTreatAsNormalString) {
							//Detect if Byte array is ANSI or Binary (Extended ANSI - letter accent e.g. ó)
							UInt32 dataCounter = 0;
							//allowing spacebar for space character
							byte asciiCodeMin = 32;
							//allowing '~' DEL for this character
							byte asciiCodeMax = 126;
							//special characters like horizontal tab, LF, CR
							foreach(byte orgData in octetStrSnmp.Bytes) {
								dataCounter ++;
								if((orgData != 9 ) && (orgData != 10) && (orgData != 13)) {
									if (orgData < asciiCodeMin || orgData > asciiCodeMax) {
										//Make Symbian and Ubuntu both normal
										if(orgData == 0 && octetStrSnmp.Length == dataCounter){
											//do nothing
										} else {
											isPlainTextBytes = false;
											break;
										}
									}
								}
							}
						}

						if (isPlainTextBytes) {

							string tmpString = "";
							byte asciiCodeMin = 32;
							byte asciiCodeMax = 126;

							foreach (byte orgData in octetStrSnmp.Bytes) {
								// The text path keeps tab, LF, CR, 174 and 32..126 and drops every
								// other byte, including a trailing 0. When detection is skipped,
								// bytes outside this set are dropped rather than forcing hex.
								if((orgData == 9 ) || (orgData == 10) || (orgData == 13) || (orgData == 174)) {
									tmpString += (char)orgData;
								} else if (orgData >= asciiCodeMin && orgData <= asciiCodeMax) {
									tmpString += (char)orgData;
								}
							}
							// Trim also strips leading and trailing tab, LF and CR that the filter
							// kept.
							result = tmpString.Trim();							
						} else {
							string tmpString = "";
							
							foreach (byte orgData in octetStrSnmp.Bytes) {
								// Each byte becomes two uppercase hex digits and a space: bytes 10
								// and 255 give "0A FF ", and Trim removes the final space.
								tmpString += string.Format("{0:X2} ", orgData);
							}
							result = tmpString.Trim();						
						}
					} else {
						result = responseVar.Value.ToString();
					}
				}
			} catch(Exception ex) {
				throw new GenericException("convertValueToString : " + ex.Message);
			}
			return result;
		}
		
	}
}
