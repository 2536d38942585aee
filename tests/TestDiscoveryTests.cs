/*
 * Points the data persistence cache at a temporary folder through an environment variable and runs
 * TestDiscovery with an empty request. It then checks that ten scan data files appear. Each file
 * is read back both through the module and with XmlSerializer, and its fields are checked against
 * its write order.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using dradaria.agent.framework;
using dradaria.agent.framework.constant;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.snmp;
using Xunit;

public class TestDiscoveryTests
{
	[Fact]
	public void Execute_WritesTenScanDataFilesThatReadBack()
	{
		string cache = Directory.CreateTempSubdirectory("cache").FullName;
		System.Environment.SetEnvironmentVariable(DataPersistenceConfig.CACHE_LOCATION_SETTING, cache);
		try
		{
			TestDiscovery module = new TestDiscovery();
			Assert.Null(module.Execute(new DTORequest(new Hashtable())));

			// Ordering by write time makes file i the i-th one written, and the assertions depend
			// on that.
			string[] files = Directory.GetFiles(cache).OrderBy(f => new FileInfo(f).LastWriteTimeUtc).ToArray();
			Assert.Equal(10, files.Length);
			for (int i = 0; i < files.Length; i++)
			{
				module.deserialize(files[i]);
				T_Data data;
				using (FileStream stream = File.OpenRead(files[i]))
				{
					data = (T_Data) new XmlSerializer(typeof(T_Data)).Deserialize(stream);
				}
				Assert.Equal(i, data.TaskID);
				Assert.Equal(4 + i, data.DataDelay);
				Assert.Equal("None " + i, data.ErrorMessage);
				Assert.False(string.IsNullOrEmpty(data.LocalScanTime));
				// For example, i = 1 expects "SD 1=Val 1" and "SD 3=Val 2".
				Assert.Equal(new[] { "SD " + i + "=Val " + i, "SD " + (i + 2) + "=Val " + (i + 1) },
					data.Cooked.Select(c => c.ScanDetail + "=" + c.CookedData));
			}
		}
		finally
		{
			// The setting is cleared and the folder deleted even when an assert fails, so later
			// tests are unaffected.
			System.Environment.SetEnvironmentVariable(DataPersistenceConfig.CACHE_LOCATION_SETTING, null);
			Directory.Delete(cache, true);
		}
	}
}
