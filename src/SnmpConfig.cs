/*
 * Holds the connection settings for one SNMP target and fills them from string key/value pairs.
 * Callers pass each parameter through add, which matches the key against the Keys constants
 * without regard to case and parses the numeric values. They then call getValidationError to learn
 * whether the required settings are present before the object is used.
 */
using System;
using System.Text;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.snmp
{
    public class SnmpConfig
    {

        private string targetUri;
        private string writeCommunityString;
        private string readCommunityString;
        private int port;
        private string snmpVersion;
        /// <summary>
        /// Defaults used when no retry or timeout key is supplied: two tries and 10000 ms.
        /// </summary>
        private int defaultTries = 2;
        private int defaultTimeout = 10*1000; // msec

        public string TargetUri
        {
            get { return targetUri; }
            set { this.targetUri = value; }
        }

        public string WriteCommunityString
        {
            get { return writeCommunityString; }
            set { this.writeCommunityString = value; }
        }
        public string ReadCommunityString
        {
            get { return readCommunityString; }
            set { this.readCommunityString = value; }
        }
        public string SnmpVersion
        {
            get { return snmpVersion; }
            set { this.snmpVersion = value; }
        }

        public int Port
        {

            get { return port; }
            set { this.port = value; }
        }

        public int DefaultTries
        {

            get { return defaultTries; }
            set { this.defaultTries = value; }
        }


        public int DefaultTimeout
        {

            get { return defaultTimeout; }
            set { this.defaultTimeout = value; }
        }

        /// <summary>
        /// Unrecognized keys and a null key are ignored, and the returned flag stays false on every
        /// path. A malformed number for the retry, timeout or port key makes Int32.Parse throw out
        /// of this method.
        /// </summary>
        public bool add(String pKey, String val)
        {
            bool error = false;
            if (pKey != null)
            {
                // Both sides are lowercased, so keys such as "PORT" and "Port" match the same
                // constant.
                String key = pKey.ToLower();
                if(Keys.SNMP_RETRY.ToLower().Equals(key)){
                    defaultTries= Int32.Parse(val);
                    
                }
                else if(Keys.TARGET_URI.ToLower().Equals(key)){
                   if(dradaria.agent.framework.util.Utility.IsLocalHost(val))
                   {
                       targetUri = "127.0.0.1";
                   }
                   else
                   {
                       targetUri = val;
                   }
                   
                }
                else if(Keys.SNMP_TIMEOUT.ToLower().Equals(key)){
                    defaultTimeout = Int32.Parse(val);
                }
                else if (Keys.SNMP_VERSION.ToLower().Equals(key))
                {
                    snmpVersion = val;
                }
                else if(Keys.PORT.ToLower().Equals(key)){
                    port = Int32.Parse(val);
                }
                else if (Keys.SNMP_COMMUNITY.ToLower().Equals(key))
                {
                    readCommunityString = val;
                    writeCommunityString = val;
                }
                
               
            }
            return error;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first gap, so at most one message is
        /// returned. With no target and port 0, only the missing-target text comes back. Returns
        /// null when every check passes; the write community string is not checked.
        /// </summary>
        public String getValidationError()
        {
            bool errorsPresent = false;
            String errorMessage = null;
            StringBuilder strBuilder = new StringBuilder();
            if (targetUri == null || targetUri.Length == 0)
            {
                errorsPresent = true;
                strBuilder.Append(NLocalMsg.Get_Exception_String("AG_ERR_MIS_003", 3));
            }
            else if (port == 0)
            {
                errorsPresent = true;
                strBuilder.Append(NLocalMsg.Get_Exception_String("AG_ERR_MIS_005", 3));
            }
            else if (snmpVersion == null || snmpVersion.Length == 0)
            {
                errorsPresent = true;
                strBuilder.Append(NLocalMsg.Get_Exception_String("AG_ERR_MIS_006", 3));
            }
            else if (readCommunityString == null || readCommunityString.Length == 0)
            {
                errorsPresent = true;
                strBuilder.Append(NLocalMsg.Get_Exception_String("AG_ERR_MIS_007", 3));
            }

            if (errorsPresent)
            {
                errorMessage = strBuilder.ToString();
            }

            return errorMessage;
        }
    }


}
