/*
 * xUnit tests that run GenericSnmp against an agent set up through Snmpd. They check its cooked
 * scan details, its dump, its handling of a falling counter, the order of its groups and its error
 * codes. Each test builds the task table with snmpd.Task, wraps it in one DTORequest and calls
 * Execute on it. Tests that call snmpd.Start between scans reuse the same module and request,
 * because later scans are compared against values kept from earlier ones.
 */
using System.Collections;
using System.Linq;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.snmp;
using Xunit;

public class GenericSnmpTests
{
	/// <summary>
	/// These are net-snmp snmpd.conf override lines. Counter takes its value appended, so Counter +
	/// 1000 pins the counter at 1000, and Uptime pins sysUpTime.0 at 5000 ticks.
	/// </summary>
	private const string Counter = "override 1.3.6.1.4.1.8072.9999.1.0 counter ";
	private const string Uptime = "override 1.3.6.1.2.1.1.3.0 timeticks 5000";

	/// <summary>
	/// Group 1 picks the table row whose value is lo, and group 2 reads index 0 of the counter,
	/// sysUpTime and sysLocation. The scan details use each recipe prefix ($ ^ _ #), a numeric map
	/// and a regex.
	/// </summary>
	private static readonly string[] PollTask =
	{
		"Group.1.TargetValue=lo",
		"Group.1.Var.0.OID=1.3.6.1.2.1.2.2.1.2", "Group.1.Var.0.VarName=ifName",
		"Group.2.TargetIndex=0",
		"Group.2.Var.0.OID=1.3.6.1.4.1.8072.9999.1", "Group.2.Var.0.VarName=c",
		"Group.2.Var.1.OID=1.3.6.1.2.1.1.3", "Group.2.Var.1.VarName=uptime",
		"Group.2.Var.2.OID=1.3.6.1.2.1.1.6", "Group.2.Var.2.VarName=location",
		"Scandetail.1.ScandetailName=Current", "Scandetail.1.Recipe=$c", "Scandetail.1.Type=NUMBER",
		"Scandetail.2.ScandetailName=Bits", "Scandetail.2.Recipe=$c 8 *", "Scandetail.2.Type=NUMBER",
		"Scandetail.3.ScandetailName=Delta", "Scandetail.3.Recipe=^c", "Scandetail.3.Type=NUMBER",
		"Scandetail.4.ScandetailName=Previous", "Scandetail.4.Recipe=_c", "Scandetail.4.Type=NUMBER",
		"Scandetail.5.ScandetailName=Higher", "Scandetail.5.Recipe=#c", "Scandetail.5.Type=NUMBER",
		"Scandetail.6.ScandetailName=Load", "Scandetail.6.Recipe=$c", "Scandetail.6.Type=PERCENT",
		"Scandetail.7.ScandetailName=State", "Scandetail.7.Recipe=$uptime", "Scandetail.7.Type=STRING",
		"Scandetail.7.Map.1=0-6000", "Scandetail.7.MapValue.1=starting", "Scandetail.7.Map.2=6001-4294967295", "Scandetail.7.MapValue.2=up",
		"Scandetail.8.ScandetailName=InLab", "Scandetail.8.Recipe=$location", "Scandetail.8.Type=STRING", "Scandetail.8.Regex.1=LAB",
		"Scandetail.9.ScandetailName=Interface", "Scandetail.9.Recipe=$ifName", "Scandetail.9.Type=STRING",
	};

	/// <summary>
	/// Reduces a response to space-joined name=value pairs, kept in scan-detail order. It first
	/// asserts exactly one data item, no error, and TaskID 7, the id the table from snmpd.Task is
	/// expected to carry.
	/// </summary>
	private static string Cooked(DTOResponse response)
	{
		T_Data data = response.GetData().Single();
		Assert.Null(data.ErrorMessage);
		Assert.Equal(7, data.TaskID);
		return string.Join(" ", data.Cooked.Select(c => c.ScanDetail + "=" + c.CookedData));
	}

	[Fact]
	public void Execute_PollsTheTaskAndCooksEachScanDetail()
	{
		using Snmpd snmpd = new Snmpd(Counter + 1000, Uptime, "syslocation Server room, lab 2");
		// In the first expected line, Bits is 1000 8 * = 8000, 5000 ticks falls in 0-6000 so State
		// is starting, and InLab is 1 although the location has lab in lower case.
		GenericSnmp module = new GenericSnmp();
		DTORequest request = new DTORequest(snmpd.Task(PollTask));

		// the first scan has no previous values: the module answers with a second scan
		Assert.Equal("Current=1000 Bits=8000 Delta=0 Previous=1000 Higher=1000 Load=100 State=starting InLab=1 Interface=lo",
			Cooked(module.Execute(request)));

		snmpd.Start(Counter + 1500, "override 1.3.6.1.2.1.1.3.0 timeticks 7000", "syslocation Office");
		// Traced for the second scan: counter 1500 gives Bits 12000, Delta 1500 - 1000 = 500,
		// Previous 1000 and Higher 1500. Next, 7000 ticks falls in 6001-4294967295, so State is
		// up. Last, "Office" holds no LAB, so InLab is 0.
		Assert.Equal("Current=1500 Bits=12000 Delta=500 Previous=1000 Higher=1500 Load=100 State=up InLab=0 Interface=lo",
			Cooked(module.Execute(request)));
	}

	[Fact]
	public void DumpTaskParameter_ListsEachRecipeVariableWithOidAndValues()
	{
		using Snmpd snmpd = new Snmpd(Counter + 1000, Uptime);
		GenericSnmp module = new GenericSnmp();
		DTORequest request = new DTORequest(snmpd.Task(PollTask));
		module.Execute(request);

		ArrayList lines = module.DumpTaskParameter(request);
		// Each line gives the variable's key, its OID and its previous and current values, which
		// are equal here after the first Execute.
		Assert.Contains("Group.2.Var.0  Oid=1.3.6.1.4.1.8072.9999.1-Prev.Val: 1000-Cur.Val: 1000", lines.Cast<string>());
		Assert.Contains("Group.2.Var.1  Oid=1.3.6.1.2.1.1.3-Prev.Val: 5000-Cur.Val: 5000", lines.Cast<string>());
		Assert.Contains("Group.1.Var.0  Oid=1.3.6.1.2.1.2.2.1.2-Prev.Val: lo-Cur.Val: lo", lines.Cast<string>());
		Assert.Equal(9, lines.Count); // one line per recipe variable, $c in three recipes
	}

	[Fact]
	public void Execute_TakesAFallingCounterAsAWrapOnceThenAsAReboot()
	{
		using Snmpd snmpd = new Snmpd(Counter + 4000000000, Uptime);
		GenericSnmp module = new GenericSnmp();
		DTORequest request = new DTORequest(snmpd.Task("Group.1.TargetIndex=0", "Group.1.Var.0.OID=1.3.6.1.4.1.8072.9999.1",
			"Group.1.Var.0.VarName=c", "Scandetail.1.ScandetailName=Delta", "Scandetail.1.Recipe=^c", "Scandetail.1.Type=NUMBER"));
		Assert.Equal("Delta=0", Cooked(module.Execute(request)));

		// the counter falls while sysUpTime is above the last reboot check (none yet): a wrap
		snmpd.Start(Counter + 1000, Uptime);
		// The expected delta is 4294967296 - 4000000000 + 1000 = 294968296: the count runs past
		// 2^32 and on up to 1000.
		Assert.Equal("Delta=" + (4294967296 - 4000000000 + 1000), Cooked(module.Execute(request)));

		// it falls again and sysUpTime has not grown since that check: a reboot, no data
		snmpd.Start(Counter + 500, Uptime);
		// A null response, not an error item, is what the test expects when the fall is taken as a
		// reboot.
		Assert.Null(module.Execute(request));
	}

	[Fact]
	public void Execute_UpdatesGroupTwoBeforeGroupTenThatReadsIt()
	{
		using Snmpd snmpd = new Snmpd();
		DTORequest request = new DTORequest(snmpd.Task("Group.2.TargetIndex=1", "Group.2.Var.0.OID=1.3.6.1.2.1.2.2.1.2", "Group.2.Var.0.VarName=ifName",
			"Group.10.TargetValue=$ifName", "Group.10.Var.0.OID=1.3.6.1.2.1.2.2.1.2", "Group.10.Var.0.VarName=again",
			"Scandetail.1.ScandetailName=Interface", "Scandetail.1.Recipe=$again", "Scandetail.1.Type=STRING"));
		// Group.10 reads $ifName, which group 2 fills, so the groups must run in numeric order.
		// Ordered as text, "10" would come before "2" and find no value yet.
		Assert.Equal("Interface=lo", Cooked(new GenericSnmp().Execute(request)));
	}

	[Fact]
	public void Execute_ReportsConfigurationErrorsWithTheirCodes()
	{
		using Snmpd snmpd = new Snmpd(Counter + 1000, Uptime);
		Hashtable noPort = snmpd.Task(PollTask);
		noPort.Remove("Port");
		// The stub message catalogue returns the code itself, so the expected text is the error
		// code, a space and the message code.
		Assert.Equal("102 AG_ERR_MIS_005", new GenericSnmp().Execute(new DTORequest(noPort)).GetData()[0].ErrorMessage);

		Hashtable unknown = snmpd.Task(PollTask.Append("Scandetail.1.Recipe=$nothere").ToArray());
		Assert.Equal("102 AG_ERR_SNMP_010", new GenericSnmp().Execute(new DTORequest(unknown)).GetData()[0].ErrorMessage);

		Hashtable noTaskId = snmpd.Task(PollTask);
		noTaskId.Remove("TaskID");
		T_Data data = new GenericSnmp().Execute(new DTORequest(noTaskId)).GetData().Single();
		Assert.Null(data.TaskID);
		// Without a TaskID the response still comes back, with a null TaskID, and only the 205
		// prefix is checked.
		Assert.StartsWith("205 ", data.ErrorMessage);
	}

	[Fact]
	public void Execute_MovesTheErrorStateBetween102And100And205()
	{
		using Snmpd snmpd = new Snmpd(Counter + 1000, Uptime);
		GenericSnmp module = new GenericSnmp();
		Hashtable task = snmpd.Task(PollTask);
		task.Remove("Port");
		DTORequest request = new DTORequest(task);

		Assert.Equal("102 AG_ERR_MIS_005", module.Execute(request).GetData()[0].ErrorMessage);
		Assert.Equal("102", request.getTaskParameter()["LastErrorCode"]);

		// the grammar is parsed again on the next scan, since the first one failed
		task["Port"] = snmpd.Port.ToString();
		Cooked(module.Execute(request));
		Assert.Equal("100", request.getTaskParameter()["LastErrorCode"]);

		// after a good scan, a failure of any code is reported as 205
		snmpd.Stop();
		// Unlike the 102 case, the expected text has no space after 205. LastErrorCode stays 100
		// after this failure.
		Assert.Equal("205AG_ERR_DEF_008 - AG_ERR_DEF_009", module.Execute(request).GetData()[0].ErrorMessage);
		Assert.Equal("100", request.getTaskParameter()["LastErrorCode"]);
	}
}
