/*
 * Loads JSON from disk into an arrivals screen or terminal settings, with default paths pointing
 * to a fixed test folder.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services
{
	public static class ArrivalsDebugReader
	{
		public static ArrivalsScreen ReadOrders(string path = @"C:/test/orders.txt")
		{
			try
			{
				if (string.IsNullOrWhiteSpace(path))
				{
					throw new ArgumentException("Path is null or empty.", nameof(path));
				}

				if (!File.Exists(path))
				{
					throw new FileNotFoundException($"File not found: {path}", path);
				}

				string json = File.ReadAllText(path);

				return JsonConvert.DeserializeObject<ArrivalsScreen>(json);
			}
			catch (Exception ex)
			{
				// Every failure, including the argument and missing-file checks above, is only
				// logged as a warning, so callers get null instead of an exception.
				PluginContext.Log.Warn($"ReadOrders debug file unavailable: {ex.Message}");
				return null;
			}
		}

		/// <summary>
		/// Unlike ReadOrders, a bad path and read or parse errors reach the caller as exceptions.
		/// </summary>
		public static TerminalSettings ReadSettings(string path = @"C:/test/data.txt")
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				throw new ArgumentException("Path is null or empty.", nameof(path));
			}

			if (!File.Exists(path))
			{
				throw new FileNotFoundException($"File not found: {path}", path);
			}

			string json = File.ReadAllText(path);

			return JsonConvert.DeserializeObject<TerminalSettings>(json);
		}

	}

}
