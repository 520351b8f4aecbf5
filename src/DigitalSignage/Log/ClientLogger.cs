/*
 * Appends client-sent log entries to arrivalsClient.log in a Logs folder two levels above the
 * configs directory. Each entry is serialized to JSON, with ToString as a fallback, and written as
 * a timestamped line. If the path could not be resolved or a write fails, the text goes to the
 * plugin log instead.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.DigitalSignage.Log
{
    public sealed class ClientLogger
    {
        /// <summary>
        /// Static, so all instances share it, and appends from concurrent requests in this process
        /// do not interleave.
        /// </summary>
        private static object lock_obj = new object();
        public string logPath { get; set; }

        public ClientLogger()
        {
						try
						{
							var logsDir = new DirectoryInfo(PluginContext.Integration.GetConfigsDirectoryPath()).Parent?.Parent?.FullName;
							var fullPath = Path.Combine(logsDir, "Logs");
							logPath = Path.Combine(fullPath, "arrivalsClient.log");
						}
						catch (Exception ex)
						{
							PluginContext.Log.Warn($"Unable to find logs directory: {ex.Message}");
						}
        }

        public void Info(object data, DateTime? time)
        {
            TryAppend("INFO", data, time);
        }

        public void Error(object data, DateTime? time)
        {
            TryAppend("ERROR", data, time);
        }
        private void TryAppend(string level, object data, DateTime? time)
        {
            string data_exc = null;
            try
            {
                data_exc = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            }
            catch
            {
                data_exc = data?.ToString();
            }

            try
            {
                // When the client sends no time, the server's local time is used.
                if (time == null) time = DateTime.Now;
                lock (lock_obj)
                {
                    File.AppendAllText(logPath, $"[{time:dd.MM.yyyy HH:mm:ss.fff}] {level} - {data_exc} {Environment.NewLine}");
                }
            }
            catch (Exception)
            {
                PluginContext.Log.Info($"arrivalsClient: {data_exc}");
            }
        }
    }
}
