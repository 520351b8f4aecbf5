/*
 * Keeps a process-wide list of strings loaded once from ResourceData.json in the plugin data
 * folder. FileDataContext.GetSettings checks stored settings text against a copy of this list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Arrivals.Storage
{
    public class ResourceDataStorage
    {
        private static object lock_obj = new();
        static private List<string> data { get; set; }
        /// <summary>
        /// Runs on the first use of the class; a missing file, or a file whose JSON deserializes to
        /// null, starts an empty list.
        /// </summary>
        static ResourceDataStorage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ResourceData.json");
            if (!File.Exists(path))
            {
                data = new List<string>();
            }
            else
            {
                data = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(path));

                if (data == null) data = new List<string>();
            }
        }

        /// <summary>
        /// Unlike Remove, AddData saves at once, so every added item rewrites the whole file.
        /// </summary>
        public static void AddData(string item)
        {
            lock (lock_obj) data.Add(item);
            Save();
        }

        public static string GetData(string item)
        {
            // Returns the matching string when it is present and null otherwise; duplicates are
            // allowed and all give the same string.
            return data.LastOrDefault(x => x == item);
        }
        public static void Save()
        {
            lock (lock_obj)
            {
                var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ResourceData.json");
                File.WriteAllText(path, JsonConvert.SerializeObject(data));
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
        /// Returns a copy, so callers can enumerate it while another thread adds an item.
        /// </summary>
        internal static List<string> GetData()
        {
            lock (lock_obj) return data.ToList();
        }
    }
}
