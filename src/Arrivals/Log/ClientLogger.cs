/*
 * Appends log messages sent by the web display to a text file in a Logs folder near the terminal's
 * configs, falling back to the plugin log when the file cannot be written. Info and Error both go
 * through TryAppend, which first flattens the payload into lines with CollectLines. A JSON array
 * is rendered by FormatMessage and FormatToken, and anything else by ToString. One static lock
 * serialises file writes across all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.Arrivals.Log
{
    public sealed class ClientLogger
    {
        /// <summary>
        /// Static because every instance writes to the same path, so lines from concurrent requests
        /// do not interleave.
        /// </summary>
        private static object lock_obj = new object();

        public string logPath { get; set; }

        public ClientLogger()
        {
            try
            {
                // The Logs folder is two levels above the configs directory; if this lookup
                // throws, logPath stays null and a warning goes to the plugin log.
                var logsDirectory = Path.Combine(
                    new DirectoryInfo(PluginContext.Integration.GetConfigsDirectoryPath())?.Parent?.Parent?.FullName,
                    "Logs");
                logPath = Path.Combine(logsDirectory, "arrivalsClient.log");
            }
            catch (Exception exc)
            {
                PluginContext.Log.Warn($"Unable to find logs directory: {exc.Message}");
            }
        }

        public void Info(object data, DateTime? time) =>
            TryAppend("INFO", data, time);

        public void Error(object data, DateTime? time) =>
            TryAppend("ERROR", data, time);

        private void TryAppend(string level, object data, DateTime? time)
        {
            var lines = new List<string>();
            CollectLines(data, lines);

            // A payload that yields nothing, such as null or an array whose entries all format to
            // blank, writes no line.
            if (lines.Count == 0)
            {
                return;
            }

            // The server clock stamps the entries, so all lines from one call share one timestamp.
            var timestamp = DateTime.Now;

            try
            {
                lock (lock_obj)
                {
                    foreach (var line in lines)
                    {
                        File.AppendAllText(logPath, $"[{timestamp:dd.MM.yyyy HH:mm:ss.fff}] {level} - {line}{Environment.NewLine}");
                    }
                }
            }
            catch (Exception)
            {
                // If any write fails, the whole batch goes to the plugin log as a single entry,
                // joined by newlines.
                PluginContext.Log.Info($"arrivalsClient: {string.Join(Environment.NewLine, lines)}");
            }
        }

        private static void CollectLines(object data, List<string> lines)
        {
            if (data is JArray jsonArray)
            {
                // An array of arrays, e.g. [["a",1],["b"]], is treated as several messages with
                // one line each; a flat array such as ["a",1] is one message. An empty array takes
                // the flat branch and formats to nothing.
                if (jsonArray.Count > 0 && jsonArray.All(token => token is JArray))
                {
                    foreach (var item in jsonArray.Children<JArray>())
                    {
                        var formatted = FormatMessage(item);
                        if (!string.IsNullOrWhiteSpace(formatted))
                        {
                            lines.Add(formatted);
                        }
                    }
                }
                else
                {
                    var formatted = FormatMessage(jsonArray);
                    if (!string.IsNullOrWhiteSpace(formatted))
                    {
                        lines.Add(formatted);
                    }
                }

                return;
            }

            if (data != null)
            {
                lines.Add(data.ToString());
            }
        }

        private static string FormatMessage(JArray args)
        {
            var parts = new List<string>();

            foreach (var item in args)
            {
                // A lone {"time": ...} object is skipped, so ["start", {"time": 5}] logs just
                // "start".
                if (IsTimeMarker(item))
                {
                    continue;
                }

                var formatted = FormatToken(item);
                if (!string.IsNullOrWhiteSpace(formatted))
                {
                    parts.Add(formatted);
                }
            }

            // Parts are joined with " - ", so ["load", 3, {"k":1}] becomes load - 3 - {"k":1}.
            return string.Join(" - ", parts);
        }

        private static bool IsTimeMarker(JToken token)
        {
            return token is JObject obj
                && obj.Count == 1
                && obj["time"] != null;
        }

        private static string FormatToken(JToken token)
        {
            if (token == null)
            {
                return string.Empty;
            }

            switch (token.Type)
            {
                case JTokenType.String:
                    return (string)token;

                case JTokenType.Array:
                    // Nested arrays render recursively in brackets; [1,null] gives "[1, ]" because
                    // null maps to empty text.
                    return "[" + string.Join(", ", ((JArray)token).Select(FormatToken)) + "]";

                case JTokenType.Object:
                    return token.ToString(Newtonsoft.Json.Formatting.None);

                case JTokenType.Null:
                case JTokenType.Undefined:
                    return string.Empty;

                default:
                    return token.ToString();
            }
        }
    }
}
