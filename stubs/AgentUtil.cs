/*
 * Stand-in for the agent framework's exceptions and utilities: the task parameter names, the
 * message catalogue (not here, so a message is its code), time and host helpers, and the
 * postfix (RPN) calculator that recipes are evaluated with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace dradaria.agent.framework.exception
{
	public class InvalidParameterException : Exception
	{
		public InvalidParameterException(string message) : base(message)
		{
		}
	}

	public class MissingParameterException : Exception
	{
		public MissingParameterException(string message) : base(message)
		{
		}
	}

	public class GenericException : Exception
	{
		public GenericException(string message) : base(message)
		{
		}
	}
}

namespace dradaria.agent.framework.util
{
	/// <summary>Names of the task parameters and of the module's own table entries.</summary>
	public static class Keys
	{
		public const string TASK_ID = "TaskID";
		public const string TARGET_URI = "TargetUri";
		public const string PORT = "Port";
		public const string SNMP_VERSION = "SnmpVersion";
		public const string SNMP_COMMUNITY = "SnmpCommunity";
		public const string SNMP_RETRY = "SnmpRetry";
		public const string SNMP_TIMEOUT = "SnmpTimeout";
		public const string SNMP_SCAN_DETAIL_MGR = "SnmpScanDetailManager";
		public const string SNMP_GROUP_MGR = "SnmpGroupManager";
	}

	/// <summary>
	/// The host's message catalogue is not here: a message is its code, or its parts joined by
	/// spaces.
	/// </summary>
	public static class NLocalMsg
	{
		public static string Get_Exception_String(string code)
		{
			return code;
		}

		public static string Get_Exception_String(string code, int category)
		{
			return code;
		}

		public static string Get_Exception_String(string code, string argument)
		{
			return code + " " + argument;
		}

		public static string Get_Exception_String(string[] parts)
		{
			return string.Join(" ", parts);
		}
	}

	public static class Utility
	{
		public static string GetCurrentTimeString()
		{
			return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}

		public static bool IsLocalHost(string host)
		{
			IPAddress address;
			return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
				|| (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address))
				|| string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>Evaluates a postfix recipe of space-separated numbers and + - * /.</summary>
	public class RPNCalculation
	{
		public const int DIVIDE_BY_ZERO = -1;
		public const int MALFORMED = -2;

		/// <returns>0 with the result, DIVIDE_BY_ZERO, or MALFORMED for an unknown word or a wrong
		/// number of operands.</returns>
		public int Calculate(string recipe, ref double result)
		{
			Stack<double> stack = new Stack<double>();
			foreach (string word in recipe.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
			{
				double number;
				if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				{
					stack.Push(number);
					continue;
				}
				if ("+-*/".IndexOf(word, StringComparison.Ordinal) < 0 || word.Length != 1 || stack.Count < 2)
				{
					return MALFORMED;
				}
				double right = stack.Pop();
				double left = stack.Pop();
				if (word == "/" && right == 0)
				{
					return DIVIDE_BY_ZERO;
				}
				stack.Push(word == "+" ? left + right : word == "-" ? left - right : word == "*" ? left * right : left / right);
			}
			if (stack.Count != 1)
			{
				return MALFORMED;
			}
			result = stack.Pop();
			return 0;
		}
	}
}
