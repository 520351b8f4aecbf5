/*
 * Holds one terminal's display settings: its terminal group and terminal identity, a revision
 * number, an opaque data payload, a file list and two flags. Revision, Data, Files and both flags
 * read and write their fields under one shared lock, while the group, terminal id and name are
 * plain auto-properties. GetFiles turns whatever shape Files currently holds into a flat string
 * array, so callers need not know which JSON library produced it.
 */
using System;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.Arrivals.Models
{
    public class TerminalSettings
    {
        // All access goes through the properties below, which lock on syncRoot, so a writer
        // can never expose a half-updated object to a reader.
        private readonly object syncRoot = new object();

        public Guid? CurrentTerminalGroupId { get; set; }
        public Guid? TerminalId { get; set; }
        public string TerminalName { get; set; }

        private long revision;
        public long Revision
        {
            get { lock (syncRoot) { return revision; } }
            set { lock (syncRoot) { revision = value; } }
        }

        /// <summary>
        /// Typed as object so it can carry whatever deserialized JSON the caller stores; no shape
        /// is enforced here.
        /// </summary>
        private object data;
        public object Data
        {
            get { lock (syncRoot) { return data; } }
            set { lock (syncRoot) { data = value; } }
        }

        private object files;
        /// <summary>Either an array of URL strings or a dictionary of urls.</summary>
        public object Files
        {
            get { lock (syncRoot) { return files; } }
            set { lock (syncRoot) { files = value; } }
        }

        private bool hideExternalNumbers;
        public bool HideExternalNumbers
        {
            get { lock (syncRoot) { return hideExternalNumbers; } }
            set { lock (syncRoot) { hideExternalNumbers = value; } }
        }

        private bool logDebug;
        public bool LogDebug
        {
            get { lock (syncRoot) { return logDebug; } }
            set { lock (syncRoot) { logDebug = value; } }
        }

        /// <summary>
        /// Normalized list of raw file values from <see cref="Files"/>.
        /// Accepts JSON array (List&lt;string&gt;) or object dictionary (Dictionary&lt;string, string&gt;).
        /// Supports JArray, JObject and System.Text.Json.JsonElement.
        /// </summary>
        public string[] GetFiles()
        {
            // Files is read once through its locked getter, so the switch works on one snapshot
            // even if another thread replaces the value meanwhile.
            switch (Files)
            {
                // For System.Text.Json, an array like ["a.png","b.mp4"] yields both strings, an
                // object like {"bg":"a.png"} yields only its values, ["a.png"], and any other
                // kind, such as a number, gives an empty array.
                case JsonElement jsonElement:
                    if (jsonElement.ValueKind == JsonValueKind.Array)
                    {
                        return JsonSerializer.Deserialize<string[]>(jsonElement) ?? Array.Empty<string>();
                    }
                    else if (jsonElement.ValueKind == JsonValueKind.Object)
                    {
                        return JsonSerializer.Deserialize<
                            System.Collections.Generic.Dictionary<string, string>>(jsonElement)?.Values.ToArray()
                            ?? Array.Empty<string>();
                    }
                    return Array.Empty<string>();
                // Newtonsoft tokens follow the same rule, and the keys of an object are dropped.
                case JToken token:
                    if (token.Type == JTokenType.Array)
                    {
                        return token.ToObject<string[]>() ?? Array.Empty<string>();
                    }
                    else if (token.Type == JTokenType.Object)
                    {
                        return token.ToObject<
                            System.Collections.Generic.Dictionary<string, string>>()?.Values.ToArray()
                            ?? Array.Empty<string>();
                    }
                    return Array.Empty<string>();
                // A bare string counts as a one-item list; null and any other type fall to the
                // empty default.
                case string singleFile:
                    return new[] { singleFile };
                default:
                    return Array.Empty<string>();
            }
        }
    }
}
