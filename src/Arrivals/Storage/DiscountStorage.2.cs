/*
 * Process-wide in-memory list of discount records, loaded once from DiscountData.json in the
 * plugin data storage directory. AddData and Remove change only the list in memory; Save and
 * RemoveAllData write the list back to the file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.Arrivals.Storage
{
	public static class DiscountStorage
	{
		private static List<DiscountData> data { get; set; }
		private static object lock_obj = new object();

		/// <summary>
		/// Runs on first use of the class; a missing file, or JSON that deserializes to null, gives
		/// an empty list.
		/// </summary>
		static DiscountStorage()
		{
			var FilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "DiscountData.json");
			if (!System.IO.File.Exists(FilePath))
			{
				data = new List<DiscountData>();
				return;
			}
			else
			{
				data = JsonConvert.DeserializeObject<List<DiscountData>>(System.IO.File.ReadAllText(FilePath));
				if (data == null)
				{
					data = new List<DiscountData>();
				}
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
				var FilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "DiscountData.json");
				File.WriteAllText(FilePath, JsonConvert.SerializeObject(data));
			}
		}

		public static DiscountData GetData(Guid orderId, Guid id)
		{
			// Returns the most recently added record that matches both the order and the payment
			// type, or null when none matches.
			return data.LastOrDefault(a => a.OrderId == orderId && a.PaymentTypeId == id);
		}

		/// <summary>
		/// Replaces the list and saves at once, so the file then holds an empty JSON array.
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
		public Decimal ResultSum { get; set; }
		public Decimal ResultSumAfterDiscount { get; set; }
		public Guid PaymentTypeId { get; set; }
		public Boolean Ignore { get; set; }
	}
}
