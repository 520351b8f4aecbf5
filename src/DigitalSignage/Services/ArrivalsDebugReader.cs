/*
 * Loads debugging data from JSON text files: ReadOrders gives an arrivals screen and ReadSettings
 * gives terminal settings. Both reject a blank path with ArgumentException and a missing file with
 * FileNotFoundException before reading the whole file. They then deserialize it with
 * Newtonsoft.Json.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Brarovo.Front.Api.DigitalSignage.Models;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public static class ArrivalsDebugReader
    {
        public static ArrivalsScreen ReadOrders(string path = @"C:/test/orders.txt")
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Path is null or empty.", nameof(path));
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"File not found: {path}", path);
            }

            string content = File.ReadAllText(path);

            // Content of just "null" deserializes to null, and that null is returned to the
            // caller.
            var data = JsonConvert.DeserializeObject<ArrivalsScreen>(content);

            return data;
        }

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

            string content = File.ReadAllText(path);

            var data = JsonConvert.DeserializeObject<TerminalSettings>(content);

            return data;
        }
    }
}
