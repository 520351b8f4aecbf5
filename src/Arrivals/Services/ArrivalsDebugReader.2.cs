/*
 * Loads arrivals-screen data and terminal settings from local JSON files, and defines a timer
 * helper and a kitchen-order data shape. ReadOrders and ReadSettings run the same path check, file
 * read and Newtonsoft.Json deserialization. ReadOrders turns every failure into a logged warning
 * and a null result, while ReadSettings lets its exceptions reach the caller.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Brarovo.Front.Api.Arrivals.Models;
using Newtonsoft.Json;
using System.Timers;

namespace Brarovo.Front.Api.Arrivals.Services {
    /// <summary>
    /// Calls action on each Elapsed event once started. With the default autoReset of false it
    /// fires a single time, delay milliseconds after Start.
    /// </summary>
    internal class Timeout : Timer {
        public Timeout(Action action, double delay, bool autoReset = false) {
            AutoReset = autoReset;
            Interval = delay;
            Elapsed += (sender, args) => action();
        }
    }

    public static class ArrivalsDebugReader {
        /// <summary>
        /// A bad path, missing file or malformed JSON is logged and gives null, and so does a file
        /// holding the JSON literal null, so callers must check the result.
        /// </summary>
        public static ArrivalsScreen ReadOrders(string path = "C:/test/orders.txt") {
            try {
                if (string.IsNullOrWhiteSpace(path)) {
                    throw new ArgumentException("Path is null or empty.", nameof(path));
                }

                if (!File.Exists(path)) {
                    throw new FileNotFoundException("File not found: " + path, path);
                }

                var json = File.ReadAllText(path);
                return JsonConvert.DeserializeObject<ArrivalsScreen>(json);
            }
            catch (Exception e) {
                PluginContext.Log.Warn("ReadOrders debug file unavailable: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The same checks as ReadOrders, but with no catch: ArgumentException,
        /// FileNotFoundException and JSON errors propagate.
        /// </summary>
        public static TerminalSettings ReadSettings(string path = "C:/test/data.txt") {
            if (string.IsNullOrWhiteSpace(path)) {
                throw new ArgumentException("Path is null or empty.", nameof(path));
            }

            if (!File.Exists(path)) {
                throw new FileNotFoundException("File not found: " + path, path);
            }

            var json = File.ReadAllText(path);
            return JsonConvert.DeserializeObject<TerminalSettings>(json);
        }
    }


    /// <summary>
    /// Queues and Queue are independent settable properties; nothing here keeps them in step.
    /// </summary>
    class KitchenOrderData {
        public Guid KitchenOrderId { get; set; }
		public int State { get; set; }
        public bool Deleted { get; set; }
        public bool Clear { get; set; }
        public DateTime? LastUpdated { get; set; }
        public Guid? BaseOrderId { get; set; }
        public List<KitchenOrderQueueData> Queues { get; set; }
        public KitchenOrderQueueData Queue { get; set; }
    }
}
