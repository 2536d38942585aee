/*
 * Stand-in for the agent framework's data persistence settings and the platform layer's file
 * ordering: the agent's cache folder (from the AGENT_CACHE_LOCATION environment variable, or a
 * folder under the temp folder) and a comparer of files by last write time.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace dradaria.agent.framework.constant
{
	public class DataPersistenceConfig
	{
		public const string CACHE_LOCATION_SETTING = "AGENT_CACHE_LOCATION";
		public static DataPersistenceConfig Instance { get; } = new DataPersistenceConfig();

		/// <summary>The cache folder; it exists once this has been read.</summary>
		public string CacheLocation
		{
			get
			{
				string location = Environment.GetEnvironmentVariable(CACHE_LOCATION_SETTING);
				if (string.IsNullOrEmpty(location))
				{
					location = Path.Combine(Path.GetTempPath(), "agent-cache");
				}
				Directory.CreateDirectory(location);
				return location;
			}
		}
	}
}

namespace dradaria.agent.pal
{
	/// <summary>Orders files by last write time, oldest first when asked.</summary>
	public class FileInfoComparator : IComparer<FileInfo>
	{
		private readonly bool oldestFirst;

		public FileInfoComparator(bool oldestFirst)
		{
			this.oldestFirst = oldestFirst;
		}

		public int Compare(FileInfo x, FileInfo y)
		{
			int order = x.LastWriteTimeUtc.CompareTo(y.LastWriteTimeUtc);
			return oldestFirst ? order : -order;
		}
	}
}
