/*
 * Tests the rules for cooking a poll's recipe, using GroupManager and ScanDetailManager without
 * any device. Cook builds the keys for variable "a" and scan detail "x", then adds any extra keys
 * the test passes. It sends lines that start with "Group" to the GroupManager and all other lines
 * to the ScanDetailManager. It then gives "a" a previous value and a current value and processes
 * group "1". The tests cover variable prefixes, RPN arithmetic, mappings, regex matches, percent
 * capping and the key grammar.
 */
using System;
using System.Linq;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.snmp;
using dradaria.agent.module.snmp.parser;
using Xunit;

/// <summary>The rules that a poll's cooking rests on, through the parsed grammar without a device.</summary>
public class RecipeRulesTests
{
	/// <summary>
	/// Parses one variable "a" (a COUNTER32 unless the keys say otherwise) and one scan detail "x"
	/// as GenericSnmp routes the keys, gives "a" its values as a poll would, and cooks x: the
	/// cooked value, or the error message.
	/// </summary>
	private static string Cook(string recipe, string type, string current, string previous = null, params string[] keys)
	{
		GroupManager groups = new GroupManager();
		ScanDetailManager scanDetails = new ScanDetailManager();
		// Extra keys come after the defaults, so a later "Group.1.Var.0.VarType=OCTETS" takes
		// effect over COUNTER32, as the delta error below shows.
		foreach (string line in new[] { "Group.1.Var.0.OID=1.2.3", "Group.1.Var.0.VarName=a", "Group.1.Var.0.VarType=COUNTER32",
			"Scandetail.1.ScandetailName=x", "Scandetail.1.Recipe=" + recipe, "Scandetail.1.Type=" + type }.Concat(keys))
		{
			// The line is split at the first '=', so only the key side has to be free of '='.
			string key = line.Substring(0, line.IndexOf('='));
			string value = line.Substring(line.IndexOf('=') + 1);
			if (key.StartsWith("Group"))
			{
				groups.add(key, value);
			}
			else
			{
				scanDetails.add(key, value);
			}
		}
		SnmpVariable a = groups.getSnmpVariable("a");
		// The previous value is set as current and then moved into the previous slot. Without a
		// previous argument "a" has none, which is why "_a" and "^a" fail.
		if (previous != null)
		{
			a.setCurrentValue(previous);
			a.updatePreviousValue();
		}
		a.setCurrentValue(current);
		// Processing group "1" must yield exactly one T_Data, or Single throws.
		T_Data data = scanDetails.processRecipe(groups, "1").GetData().Single();
		// An error message takes priority over the cooked value. When a Map misses, the cooked
		// data comes back null.
		return data.ErrorMessage ?? data.Cooked.Single().CookedData;
	}

	[Fact]
	public void RecipeVariables_TakeCurrentPreviousDeltaOrHigher()
	{
		// "$a" gives the current value 7, "_a" the previous 5, and "^a" the delta 7 - 5 = 2. "#a"
		// gives the higher of the two, so 7, and 5 when current is 3.
		Assert.Equal("7", Cook("$a", "NUMBER", "7", "5"));
		Assert.Equal("5", Cook("_a", "NUMBER", "7", "5"));
		Assert.Equal("2", Cook("^a", "NUMBER", "7", "5"));
		Assert.Equal("7", Cook("#a", "NUMBER", "7", "5"));
		Assert.Equal("5", Cook("#a", "NUMBER", "3", "5"));
		Assert.Equal("202 AG_ERR_DEF_005", Cook("_a", "NUMBER", "7"));
		Assert.Equal("202 AG_ERR_DEF_005", Cook("^a", "NUMBER", "7"));
		// A delta over an OCTETS variable is refused with an error naming "a".
		Assert.Equal("102 AG_ERR_SNMP_016 a", Cook("^a", "NUMBER", "7", "5", "Group.1.Var.0.VarType=OCTETS"));
		// An unknown variable name throws instead of producing an error message.
		Assert.Throws<InvalidParameterException>(() => Cook("$b", "NUMBER", "7"));
	}

	[Fact]
	public void Rpn_EvaluatesArithmeticAndGivesZeroOnDivisionByZero()
	{
		// Postfix evaluation: 7 8 * gives 56, and 7 6 - 1 + gives 2.
		Assert.Equal("56", Cook("$a 8 *", "NUMBER", "7"));
		Assert.Equal("2", Cook("$a _a - 1 +", "NUMBER", "7", "6"));
		Assert.Equal("-5", Cook("-5", "NUMBER", "7"));
		Assert.Equal("4", Cook("$a 2 /", "NUMBER", "7")); // 3.5 rounds to even
		// Division by zero cooks to "0" rather than failing.
		Assert.Equal("0", Cook("$a 0 /", "NUMBER", "7"));
		// a variable whose name begins another's
		Assert.Equal("10", Cook("$a $ab +", "NUMBER", "7", null, "Group.1.Var.1.OID=1.2.4", "Group.1.Var.1.VarName=ab", "Group.1.Var.1.Value=3"));
		// A STRING scan detail gets its variables substituted but the expression is not evaluated.
		Assert.Equal("7 8 *", Cook("$a 8 *", "STRING", "7"));
		// These three throw: an unknown token, an operator with too few operands, and operands
		// left over.
		Assert.Throws<InvalidParameterException>(() => Cook("$a x +", "NUMBER", "7"));
		Assert.Throws<InvalidParameterException>(() => Cook("$a *", "NUMBER", "7"));
		Assert.Throws<InvalidParameterException>(() => Cook("$a 8 9 *", "NUMBER", "7"));
	}

	[Fact]
	public void Mapping_MatchesListedValuesAndInclusiveRanges()
	{
		// Map.1 lists 1, 2 and the inclusive range 4-5, all labelled "low". Map.2 holds 10 but has
		// no MapValue.
		string[] map = { "Scandetail.1.MapValue.1=low", "Scandetail.1.Map.1=1,2,4-5", "Scandetail.1.Map.2=10" };
		Assert.Equal("low", Cook("$a", "STRING", "2", null, map));
		Assert.Equal("low", Cook("$a", "STRING", "4", null, map));
		Assert.Equal("low", Cook("$a 2 /", "NUMBER", "9", null, map)); // 4.5 rounds to 4
		Assert.Equal("low", Cook("$a", "STRING", "5", null, map));
		Assert.Equal("2", Cook("$a", "STRING", "10", null, map)); // no MapValue: the Map's number
		// A value in no Map cooks to null.
		Assert.Null(Cook("$a", "STRING", "7", null, map));
		// With Maps present, a non-numeric value throws FormatException.
		Assert.Throws<FormatException>(() => Cook("$a", "STRING", "high", null, map));
	}

	[Fact]
	public void Regex_GivesOneOnAMatchIgnoringCase()
	{
		// "^run" matches "Running" despite the case difference, so the result is 1.
		Assert.Equal("1", Cook("$a", "STRING", "Running", null, "Scandetail.1.Regex.1=^run"));
		Assert.Equal("0", Cook("$a", "STRING", "Stopped", null, "Scandetail.1.Regex.1=^run"));
		// an invalid pattern is searched for as plain text
		Assert.Equal("1", Cook("$a", "STRING", "x(Y", null, "Scandetail.1.Regex.1=(y"));
		// a value that no Mapping holds matches nothing
		Assert.Equal("0", Cook("$a", "STRING", "7", null, "Scandetail.1.Map.1=1", "Scandetail.1.MapValue.1=low", "Scandetail.1.Regex.1=low"));
	}

	[Fact]
	public void Percent_IsCappedAt100AndMustBeNumeric()
	{
		// 150 is capped to 100.
		Assert.Equal("100", Cook("$a", "PERCENT", "150"));
		Assert.Equal("80", Cook("$a", "PERCENT", "80"));
		// A non-numeric percent gives error 201, naming scan detail "x".
		Assert.Equal("201 Non numeric value returned by SNMP for x", Cook("$a", "PERCENT", "busy"));
	}

	[Fact]
	public void GroupGrammar_RejectsBadKeysAndLowerGroupsReadingHigherOnes()
	{
		GroupManager groups = new GroupManager();
		// Interval is refused as a group key, Unit is refused as a variable key, and a group
		// number that is not an integer throws FormatException.
		Assert.Throws<InvalidParameterException>(() => groups.add("Group.1.Interval", "5"));
		Assert.Throws<InvalidParameterException>(() => groups.add("Group.1.Var.0.Unit", "5"));
		Assert.Throws<FormatException>(() => groups.add("Group.one.TargetIndex", "5"));
		groups.add("Group.2.Var.0.VarName", "b");
		groups.add("Group.2.Var.0.Value", "42");
		// The group 2 variable can be read from group 3 or group 2 but not from group 1. An
		// unknown name throws.
		Assert.Equal("42", groups.getValueOfTargetVariable("b", 3));
		Assert.Equal("42", groups.getValueOfTargetVariable("b", 2));
		Assert.Throws<InvalidParameterException>(() => groups.getValueOfTargetVariable("b", 1));
		Assert.Throws<InvalidParameterException>(() => groups.getValueOfTargetVariable("c", 3));
	}
}
