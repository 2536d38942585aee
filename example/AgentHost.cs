// The start: does the agent core's part for one task. It reads a task file (key=value lines,
// # comments) into the task parameters, creates the named module from the SNMPModule assembly
// and runs its scans on the same request, a second apart, printing each response and, last, the
// module's dump of the task.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;

public static class AgentHost
{
	public static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: AgentHost MODULE TASKFILE [SCANS]   (MODULE: GenericSnmp or TestDiscovery)");
			return 2;
		}
		Hierarchy repository = (Hierarchy) LogManager.GetRepository(Assembly.GetEntryAssembly());
		BasicConfigurator.Configure(repository);
		repository.Root.Level = Level.Info;

		Hashtable parameters = new Hashtable();
		foreach (string line in File.ReadAllLines(args[1]))
		{
			int equals = line.IndexOf('=');
			if (!line.TrimStart().StartsWith("#") && equals > 0)
			{
				parameters[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
			}
		}
		Type moduleType = Assembly.Load("SNMPModule").GetType("dradaria.agent.module.snmp." + args[0], true);
		NBaseModule module = (NBaseModule) Activator.CreateInstance(moduleType);
		DTORequest request = new DTORequest(parameters);

		int scans = args.Length > 2 ? int.Parse(args[2]) : 1;
		for (int scan = 1; scan <= scans; scan++)
		{
			if (scan > 1)
			{
				Thread.Sleep(1000);
			}
			DTOResponse response = module.Execute(request);
			Console.WriteLine("Scan " + scan + ":");
			if (response == null)
			{
				Console.WriteLine("  no data came back");
				continue;
			}
			foreach (T_Data data in response.GetData())
			{
				Console.WriteLine("  TaskID=" + data.TaskID + " LocalScanTime=" + data.LocalScanTime + " ErrorMessage=" + data.ErrorMessage);
				foreach (T_Cooked cooked in data.Cooked ?? new T_Cooked[0])
				{
					Console.WriteLine("  " + cooked.ScanDetail + "=" + cooked.CookedData);
				}
			}
		}
		Console.WriteLine("Dump:");
		try
		{
			foreach (object line in module.DumpTaskParameter(request))
			{
				Console.WriteLine("  " + line);
			}
		}
		catch (Exception e)
		{
			Console.WriteLine("  no dump: " + e.Message);
		}
		return 0;
	}
}
