/*
 * Collects the SNMP module's shared error texts and status strings as static read-only fields. The
 * localized messages are looked up through NLocalMsg.Get_Exception_String when the class is first
 * used, so later reads return the same strings. The status strings below them are fixed literals.
 */
using System;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.module.snmp
{
    class CustomSnmpError
    {
        public static readonly String MISSING_PARAM = NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", 3);
        public static readonly String INVALID_PARAM = NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 3);

        public static readonly String VALUE_NOT_FOUND = NLocalMsg.Get_Exception_String("AG_ERR_SNMP_021", 3);
        public static readonly String GENERIC_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_DEF_004", 3);
        public static readonly String DEVICE_IP_NOT_REACHABLE = NLocalMsg.Get_Exception_String("AG_ERR_DEF_010", 3);
        public static readonly String DIVIDE_BY_ZERO_ERROR = NLocalMsg.Get_Exception_String("AG_ERR_DEF_011", 3);


        /// <summary>
        /// These codes are plain literals, not localized lookups, so they stay the same under every
        /// locale.
        /// </summary>
        public static readonly String PREVIOUS_ERROR_NORMAL = "100";
        public static readonly String PREVIOUS_ERROR_MISCONFIGURED = "102";
        public static readonly String PREVIOUS_ERROR_FAILED = "205";

        public static readonly String PREVIOUS_ERROR_TASK_FIRST_TIME_MSG = "202 This task takes two scan intervals to gather data; please wait for the next scan interval for the task to change from a No Data state. ";
    }
}
