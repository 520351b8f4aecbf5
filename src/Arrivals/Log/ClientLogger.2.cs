/*
 * Appends client log entries to a file named arrivalsClient.log under a Logs folder two levels
 * above the configs directory. Each entry is serialized to JSON, falls back to ToString, and is
 * written with a timestamp and level. If the path lookup or the write fails, the text goes to the
 * plugin log instead.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Brarovo.Front.Api.Arrivals.Log
{
    public sealed class ClientLogger
    {
        /// <summary>
        /// The lock is static because a new instance is created for each request. An instance lock
        /// would not keep concurrent appends to the same file apart.
        /// </summary>
        private static object lock_obj = new object();
        public string logPath {  get; set; }

        public ClientLogger()
        {
            try
            {
                var configsDir = PluginContext.Integration.GetConfigsDirectoryPath();
                // Goes up two levels. For example, configs at C:\a\b\c give C:\a, and the log path
                // becomes C:\a\Logs\arrivalsClient.log.
                var resFolder = new DirectoryInfo(configsDir)?.Parent?.Parent?.FullName;
                var logsDir = Path.Combine(resFolder, "Logs");
                logPath = Path.Combine(logsDir, "arrivalsClient.log");
            }
            catch (Exception ex)
            {
                // After this warning logPath stays null. Each later append then fails and goes to
                // the plugin log instead.
                PluginContext.Log.Warn("Unable to find logs directory: " + ex.Message);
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
            string serialized;
            try
            {
                serialized = JsonConvert.SerializeObject(data);
            }
            catch
            {
                // If serialization throws, the object's ToString is used instead. A null object
                // gives a null string.
                serialized = data?.ToString();
            }

            try
            {
            
                if (time == null)
                {
                    // Entries sent without a time are stamped with the server's local time.
                    time = DateTime.Now;
                }

                lock (lock_obj)
                {
                    // An entry looks like "[05.03.2024 14:07:09.123] INFO - {...}" followed by a
                    // newline.
                    File.AppendAllText(logPath, $"[{time:dd.MM.yyyy HH:mm:ss.fff}] {level} - {serialized} {Environment.NewLine}");
                }
            }
            catch (Exception)
            {
                // fallback to plugin log
                PluginContext.Log.Info("arrivalsClient: " + serialized);
            }
        }
    }
}
