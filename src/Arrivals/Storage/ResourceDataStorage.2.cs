/*
 * Process-wide list of resource strings stored in ResourceData.json in the plugin data storage
 * directory and loaded once, when the class is first used. FileDataContext.GetSettings reads a
 * snapshot of this list to decide whether to rewrite video MIME types.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Arrivals.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.Arrivals.Storage
{
	public class ResourceDataStorage
	{
		private static List<String> data { get; set; }
		private static object lock_obj = new object(); 

		static ResourceDataStorage()
		{
			var FilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ResourceData.json");
			if (!File.Exists(FilePath))
			{
				data = new List<string>();
				return;
			}
			else
			{
				data = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(FilePath));
				if (data == null)
				{
					data = new List<string>();
				}
			}
		}

		/// <summary>
		/// Adding saves the file straight away, unlike Remove, which changes only memory until the
		/// next Save.
		/// </summary>
		public static void AddData(String item) 
		{
			lock (lock_obj) data.Add(item);
			Save();
		}

		public static String GetData(string item)
		{
			// Returns the item itself if it is stored, otherwise null.
			return data.LastOrDefault(x => x == item);
		}

		public static void Save()
		{
			lock (lock_obj) 
			{
				var FilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ResourceData.json");
				File.WriteAllText(FilePath, JsonConvert.SerializeObject(data));
			}
		}

		public static void RemoveAllData() 
		{
			data = new List<string>();
			Save();
		}

		public static void Remove(string Data) 
		{
			lock (lock_obj) data.Remove(Data);
		}

		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it while other threads
		/// change the list.
		/// </summary>
		internal static List<string> GetData()
		{
			lock (lock_obj) return data.ToList();
		}
	}
}
