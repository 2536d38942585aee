// Test fixture: Debian's snmpd on a free 127.0.0.1 port, with a config written to a temp folder
// (rocommunity public, plus the lines a test gives, such as net-snmp's override lines).
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using dradaria.agent.framework.util;
using dradaria.agent.module.snmp;

public class Snmpd : IDisposable
{
	private readonly string folder = Directory.CreateTempSubdirectory("snmpd").FullName;
	private Process process;

	public Snmpd() : this(new string[0])
	{
	}

	public Snmpd(params string[] configLines)
	{
		Port = FreePort();
		Start(configLines);
	}

	public static int FreePort()
	{
		using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
		{
			return ((IPEndPoint) probe.Client.LocalEndPoint).Port;
		}
	}

	public int Port { get; }

	/// <summary>(Re)starts snmpd on the same port with these config lines and waits until it answers.</summary>
	public void Start(params string[] configLines)
	{
		Stop();
		string conf = Path.Combine(folder, "snmpd.conf");
		File.WriteAllLines(conf, new[] { "rocommunity public 127.0.0.1" }.Concat(configLines));
		ProcessStartInfo start = new ProcessStartInfo(File.Exists("/usr/sbin/snmpd") ? "/usr/sbin/snmpd" : "snmpd",
			"-f -Lo -C -c " + conf + " udp:127.0.0.1:" + Port);
		start.RedirectStandardOutput = true;
		start.RedirectStandardError = true;
		start.Environment["SNMP_PERSISTENT_DIR"] = folder;
		process = Process.Start(start);
		process.OutputDataReceived += delegate { };
		process.ErrorDataReceived += delegate { };
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		SnmpConfig quick = Config("2");
		quick.DefaultTimeout = 200;
		for (int i = 0; ; i++)
		{
			try
			{
				new SnmpClient(quick).snmpGet("1.3.6.1.2.1.1.3.0");
				return;
			}
			catch (Exception) when (i < 50)
			{
				Thread.Sleep(100);
			}
		}
	}

	public void Stop()
	{
		if (process != null && !process.HasExited)
		{
			process.Kill();
			process.WaitForExit();
		}
	}

	/// <summary>An SnmpConfig for this snmpd, filled from task keys as GenericSnmp fills it.</summary>
	public SnmpConfig Config(string version)
	{
		SnmpConfig config = new SnmpConfig();
		foreach (DictionaryEntry entry in Task())
		{
			config.add((string) entry.Key, (string) entry.Value);
		}
		config.add(Keys.SNMP_VERSION, version);
		return config;
	}

	/// <summary>A task's parameters for this snmpd, as the example reads them from a task file.</summary>
	public Hashtable Task(params string[] lines)
	{
		Hashtable task = new Hashtable();
		foreach (string line in new[] { "TaskID=7", "TargetUri=localhost", "Port=" + Port, "SnmpVersion=2", "SnmpCommunity=public", "SnmpRetry=1", "SnmpTimeout=1000" }.Concat(lines))
		{
			int equals = line.IndexOf('=');
			task[line.Substring(0, equals)] = line.Substring(equals + 1);
		}
		return task;
	}

	public void Dispose()
	{
		Stop();
		Directory.Delete(folder, true);
	}
}
