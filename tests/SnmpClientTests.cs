/*
 * Runs SnmpClient against a real snmpd that the Agent fixture starts. xUnit shares one Agent
 * across every test in the class. Agent overrides the sysUpTime instance to a fixed 5000
 * timeticks, so uptime asserts are exact. Each test builds fresh clients for SNMP version 1 or 2.
 * The tests cover target index lookups, typed variable reads that keep the previous value, bulk
 * reads by table index, octet formatting, the version 1 error path, timeouts with no agent, and
 * refusal of version 3.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using dradaria.agent.framework.exception;
using dradaria.agent.module.snmp;
using Xunit;

public class SnmpClientTests : IClassFixture<SnmpClientTests.Agent>
{
	private const string IfDescr = "1.3.6.1.2.1.2.2.1.2";
	private const string IfInOctets = "1.3.6.1.2.1.2.2.1.10";
	private const string SysUpTime = "1.3.6.1.2.1.1.3";
	private const string HrSystemDate = "1.3.6.1.2.1.25.1.2.0";

	public class Agent : Snmpd
	{
		/// <summary>
		/// Pins sysUpTime.0 to 5000, which UpdateVariables and GetSystemUptime assert.
		/// </summary>
		public Agent() : base("override 1.3.6.1.2.1.1.3.0 timeticks 5000")
		{
		}
	}

	private readonly Snmpd snmpd;

	public SnmpClientTests(Agent snmpd)
	{
		this.snmpd = snmpd;
	}

	private SnmpClient Client(string version = "2")
	{
		// Each call makes a new client from a new config, so tests share only the snmpd process.
		return new SnmpClient(snmpd.Config(version));
	}

	[Fact]
	public void LookupTargetValue_FindsTheIndexOfLoOnIfDescr()
	{
		// Walks IfDescr and returns the index whose value is "lo", or null when no row matches.
		Assert.Equal("1", Client().lookupTargetValue(IfDescr, "lo"));
		Assert.Null(Client().lookupTargetValue(IfDescr, "no-such-interface"));
	}

	[Fact]
	public void UpdateTargetIndex_KeepsAValidIndexAndLooksUpAStaleOne()
	{
		// A valid index is returned unchanged. Below, the stale index 999 is looked up again by
		// value under both versions.
		Assert.Equal("1", Client().updateTargetIndex(IfDescr, "1", "lo"));
		// v2c answers a missing instance with noSuchInstance, v1 with the noSuchName error
		Assert.Equal("1", Client("2").updateTargetIndex(IfDescr, "999", "lo"));
		Assert.Equal("1", Client("1").updateTargetIndex(IfDescr, "999", "lo"));
	}

	[Fact]
	public void GetIndex_ListsTheIndexesUnderIfDescr()
	{
		ArrayList indexes;
		// Fills the list with the index suffixes found under IfDescr, each an integer string.
		Client().getIndex(IfDescr, out indexes);
		Assert.Contains("1", indexes.Cast<string>());
		Assert.All(indexes.Cast<string>(), index => Assert.True(int.TryParse(index, out _), index));
	}

	[Fact]
	public void UpdateVariables_ReadsValuesAndTypesAndKeepsThePreviousValue()
	{
		// Variables are keyed "Var.N", and the oids table maps each full OID to such a key, so
		// results land in the matching SnmpVariable.
		SortedList variables = new SortedList { { "Var.0", new SnmpVariable("Group.1", "Var.0") }, { "Var.1", new SnmpVariable("Group.1", "Var.1") } };
		((SnmpVariable) variables["Var.0"]).setName("ifIn");
		((SnmpVariable) variables["Var.1"]).setName("uptime");
		Hashtable oids = new Hashtable { { IfInOctets + ".1", "Var.0" }, { SysUpTime + ".0", "Var.1" } };
		SnmpClient client = Client();

		client.updateVariables(variables, oids, null);
		SnmpVariable ifIn = (SnmpVariable) variables["Var.0"];
		SnmpVariable uptime = (SnmpVariable) variables["Var.1"];
		// Types come from the response: a counter reads as COUNTER32 and uptime as TIMETICKS.
		Assert.Equal("COUNTER32", ifIn.getType());
		Assert.Equal("TIMETICKS", uptime.getType());
		Assert.Equal("5000", uptime.getCurrentValue());
		string first = ifIn.getCurrentValue();
		Assert.True(uint.TryParse(first, out _), first);

		// A second read moves the first value into the previous slot.
		client.get(variables, oids, null);
		Assert.Equal(first, ifIn.getPreviousValue());
		Assert.NotNull(ifIn.getCurrentValue());
	}

	[Fact]
	public void GetBulk_ReadsATableEntryWhoseIndexHasOneOrSeveralParts()
	{
		SortedList variables = new SortedList { { "Var.0", new SnmpVariable("Group.1", "Var.0") } };
		Client().getBulk(variables, new Hashtable { { "1.3.6.1.2.1.4.20.1.2", "Var.0" } }, "127.0.0.1");
		SnmpVariable ifIndex = (SnmpVariable) variables["Var.0"];
		Assert.Equal("1", ifIndex.getCurrentValue());
		Assert.Equal("INT32", ifIndex.getType());

		Client().getBulk(variables, new Hashtable { { IfDescr, "Var.0" } }, "1");
		Assert.Equal("lo", ifIndex.getCurrentValue());
	}

	[Fact]
	public void SnmpGet_GivesBinaryOctetsAsHexUnlessAskedForText()
	{
		string hex = Client().snmpGet(HrSystemDate);
		Assert.Matches("^([0-9A-F]{2} )+[0-9A-F]{2}$", hex);
		// Binary octets come back as uppercase hex pairs. The first two bytes form the year, high
		// byte times 256 plus low byte.
		Assert.Equal(Convert.ToByte(hex.Substring(0, 2), 16) * 256 + Convert.ToByte(hex.Substring(3, 2), 16), DateTime.Now.Year);
		string text = Client().snmpGet(HrSystemDate, true);
		Assert.NotEqual(hex, text);
		// The text form holds only printable ASCII.
		Assert.All(text, c => Assert.InRange(c, ' ', '~'));
	}

	[Fact]
	public void GetSystemUptime_ReadsSysUpTime()
	{
		Assert.Equal(5000u, Client().getSystemUptime());
	}

	[Fact]
	public void Get_MissingOidUnderVersion1_ThrowsInvalidParameter()
	{
		SortedList variables = new SortedList { { "Var.0", new SnmpVariable("Group.1", "Var.0") } };
		((SnmpVariable) variables["Var.0"]).setName("missing");
		InvalidParameterException e = Assert.Throws<InvalidParameterException>(
			() => Client("1").get(variables, new Hashtable { { "1.3.6.1.4.1.8072.9999.2", "Var.0" } }, "0"));
		Assert.Contains("missing", e.Message);
	}

	[Fact]
	public void EveryCall_FailsAfterItsTriesWhenNoAgentListens()
	{
		// A free port with nothing listening, one try and a 300 ms timeout.
		SnmpConfig config = snmpd.Config("2");
		config.Port = Snmpd.FreePort();
		config.DefaultTries = 1;
		config.DefaultTimeout = 300;
		SnmpClient client = new SnmpClient(config);
		SortedList variables = new SortedList { { "Var.0", new SnmpVariable("Group.1", "Var.0") } };
		Hashtable oids = new Hashtable { { IfInOctets, "Var.0" } };
		ArrayList indexes;
		Action[] calls =
		{
			() => client.lookupTargetValue(IfDescr, "lo"),
			() => client.updateTargetIndex(IfDescr, "1", "lo"),
			() => client.getIndex(IfDescr, out indexes),
			() => client.updateVariables(variables, oids, "1"),
			() => client.getBulk(variables, oids, "1"),
			() => client.snmpGet(HrSystemDate),
			() => client.getSystemUptime(),
		};
		foreach (Action call in calls)
		{
			Stopwatch watch = Stopwatch.StartNew();
			Assert.ThrowsAny<Exception>(call);
			// The window checks that each call waits out its timeout instead of failing at once,
			// and that it gives up within 5 s.
			Assert.InRange(watch.ElapsedMilliseconds, 550, 5000);
		}
	}

	[Fact]
	public void UnsupportedVersion_IsRefused()
	{
		// Version 3 is refused when the client is built, with AG_ERR_SNMP_020 in the message.
		Exception e = Assert.ThrowsAny<Exception>(() => Client("3"));
		Assert.Contains("AG_ERR_SNMP_020", e.Message);
	}
}
