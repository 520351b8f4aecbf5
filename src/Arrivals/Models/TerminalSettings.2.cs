/*
 * Shared terminal settings: a revision, settings data, resource files and a flag for hiding
 * external numbers. Each of these guards its own get and set with one lock. GetFiles turns the
 * Files value into a plain list of file names, whether it holds a System.Text.Json element, a
 * Newtonsoft token or a single string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Brarovo.Front.Api.Arrivals.Models
{
    public class TerminalSettings
    {
        /// <summary>
        /// Each accessor locks separately, so reading two properties one after the other can see
        /// values from different updates.
        /// </summary>
        private readonly object syncRoot = new object();
        private long revision;
        private object data;
        private object files;
        private bool hideExternalNumbers;
        
        /// <summary>
        /// Идентификатор терминальной группы, с которой подключается этот экран.
        /// </summary>
        public Guid? CurrentTerminalGroupId { get; set; }

        public long Revision
        {
            get { lock (syncRoot) return revision; }
            set { lock (syncRoot) revision = value; }
        }

        public object Data
        {
            get { lock (syncRoot) return data; }
            set { lock (syncRoot) data = value; }
        }

        public object Files
        {
            get { lock (syncRoot) return files; }
            set { lock (syncRoot) files = value; }
        }
        public bool HideExternalNumbers
        {
            get { lock (syncRoot) return hideExternalNumbers; }
            set { lock (syncRoot) hideExternalNumbers = value; }
        }

        /// <summary>
        /// Возвращает список файлов ресурсов.
        /// Файлы хранятся как массив строк (новый формат) или как словарь (старый формат).
        /// Этот метод нормализирует оба формата.
        /// </summary>
        public string[] GetFiles()
        {
            // Files may be JsonElement (System.Text.Json) or JToken (Newtonsoft).
            switch (Files)
            {
                case JsonElement jsonElement:
                {
                    if (jsonElement.ValueKind == JsonValueKind.Array)
                    {
                        return JsonSerializer.Deserialize<string[]>(jsonElement) ?? Array.Empty<string>();
                    }

                    if (jsonElement.ValueKind == JsonValueKind.Object)
                    {
                        var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(jsonElement);
                        return dict?.Values.ToArray() ?? Array.Empty<string>();
                    }

                    break;
                }
                // Fallback for Newtonsoft.Json (e.g. when DeserializeObject is used)
                case JToken jToken:
                {
                    if (jToken.Type == JTokenType.Array)
                    {
                        return jToken.ToObject<string[]>() ?? Array.Empty<string>();
                    }

                    if (jToken.Type == JTokenType.Object)
                    {
                        var dict = jToken.ToObject<Dictionary<string, string>>();
                        return dict?.Values.ToArray() ?? Array.Empty<string>();
                    }

                    break;
                }
                case string singleFile:
                    return new[] { singleFile };
            }

            return Array.Empty<string>();
        }
    }
}
