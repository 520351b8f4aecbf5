/*
 * Keeps a process-wide, in-memory list of discount records keyed by order and payment type. The
 * list is loaded once from DiscountData.json in the plugin data folder. It is written back whole
 * only by Save or RemoveAllData, so AddData and Remove change memory alone and their effect is
 * lost unless Save follows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Arrivals.Storage
{
    public static class DiscountStorage
    {
        private static object lock_obj = new();
        static private List<DiscountData> data { get; set; }
        /// <summary>
        /// Runs on the first use of the class; a missing file, or a file whose JSON deserializes to
        /// null, starts an empty list.
        /// </summary>
        static DiscountStorage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "DiscountData.json");
            if (!File.Exists(path))
            {
                data = new List<DiscountData>();
            }
            else
            {
                data = JsonConvert.DeserializeObject<List<DiscountData>>(File.ReadAllText(path));

                if (data == null) data = new List<DiscountData>();
            }
        }

        public static void AddData(DiscountData item)
        {
            lock (lock_obj) data.Add(item);
        }
        public static void Save()
        {
            lock (lock_obj)
            {
                var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "DiscountData.json");
                File.WriteAllText(path, JsonConvert.SerializeObject(data));
            }
        }
        /// <summary>
        /// When several records share the same order and payment type, the one added last is
        /// returned, since the list keeps insertion order; null means no match.
        /// </summary>
        public static DiscountData GetData(Guid orderId, Guid id)
        {
            return data.LastOrDefault(a => a.OrderId == orderId && a.PaymentTypeId == id);
        }
        /// <summary>
        /// Replaces the list and immediately overwrites the file with an empty JSON array.
        /// </summary>
        public static void RemoveAllData()
        {
            data = new List<DiscountData>();
            Save();
        }
        public static void Remove(DiscountData Data)
        {
            lock (lock_obj) data.Remove(Data);
        }
    }
    public class DiscountData
    {
        public Guid OrderId { get; set; }
        public Guid DiscountTypeId { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ResultSumAfterDiscount { get; set; }
        public Guid PaymentTypeId { get; set; }
        public bool Ignore { get; set; }
    }
}
