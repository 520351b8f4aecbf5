// Stand-in for the transport JSON utilities (iikoTransport.Utils): only the members this plug-in
// calls, done with Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace iikoTransport.Utils
{
    public static class JsonExtensions
    {
        public static void Initialize(this JsonSerializerSettings settings)
        {
            settings.NullValueHandling = NullValueHandling.Include;
            settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            settings.Converters.Add(new StringEnumConverter());
        }

        public static string ToJson(this object value)
        {
            var settings = new JsonSerializerSettings();
            settings.Initialize();
            return JsonConvert.SerializeObject(value, settings);
        }

        public static T FromJson<T>(this string json)
        {
            var settings = new JsonSerializerSettings();
            settings.Initialize();
            return JsonConvert.DeserializeObject<T>(json, settings);
        }
    }
}
