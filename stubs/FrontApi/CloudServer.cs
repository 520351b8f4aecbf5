// Stand-in for the cloud servers the plug-in reaches, run on this machine (HttpListener): the cloud
// web API that CloudApiClient posts to (CLOUD_API_ADDRESS) and the image host of screenshots
// (ImagesServiceAddress in app.config).
//   POST api/arrivals/theme-ouc  {terminalId, revision}: the settings kept for that terminal, or null
//                                (not modified) when there are none or the caller has their revision.
//                                The licence state they carry is never active.
//   POST <other route>           the JSON body is kept under the route (Posted).
//   PUT upload/<path>            the bytes are kept; GET files/<path> gives them back, else 404.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.StandIn
{
    public sealed class CloudServer : IDisposable
    {
        private const string TerminalSettingsRoute = "api/arrivals/theme-ouc";

        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, byte[]> files = new ConcurrentDictionary<string, byte[]>();
        private readonly ConcurrentDictionary<Guid, JObject> terminalSettings = new ConcurrentDictionary<Guid, JObject>();

        public CloudServer(string address)
        {
            Address = address.TrimEnd('/') + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            Task.Run(Serve);
        }

        public string Address { get; }

        public ConcurrentQueue<(string Route, string Body)> Posted { get; } = new ConcurrentQueue<(string Route, string Body)>();

        /// <summary>Keeps {"revision": n, "data": {...}, "files": [uri...]} as the terminal's settings.</summary>
        public void PutTerminalSettings(Guid terminalId, JObject settings) => terminalSettings[terminalId] = settings;

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                using (var response = context.Response)
                {
                    var route = context.Request.Url.AbsolutePath.Trim('/');
                    byte[] body;
                    using (var buffer = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(buffer);
                        body = buffer.ToArray();
                    }

                    var answer = Answer(context.Request.HttpMethod, route, body, out var status);
                    response.StatusCode = status;
                    if (answer != null)
                        response.OutputStream.Write(answer, 0, answer.Length);
                }
            }
        }

        private byte[] Answer(string method, string route, byte[] body, out int status)
        {
            status = 200;
            if (method == "PUT" && route.StartsWith("upload/", StringComparison.Ordinal))
            {
                files[route.Substring("upload/".Length)] = body;
                return null;
            }

            if (method == "GET" && route.StartsWith("files/", StringComparison.Ordinal) &&
                files.TryGetValue(route.Substring("files/".Length), out var file))
                return file;

            if (method != "POST")
            {
                status = 404;
                return null;
            }

            var json = Encoding.UTF8.GetString(body);
            if (route != TerminalSettingsRoute)
            {
                Posted.Enqueue((route, json));
                return null;
            }

            var request = JObject.Parse(json);
            if (!terminalSettings.TryGetValue((Guid)request["terminalId"], out var settings) ||
                (long?)settings["revision"] == (long?)request["revision"])
                return Encoding.UTF8.GetBytes("null");

            settings = (JObject)settings.DeepClone();
            if (settings["data"] is JObject data)
                data["license"] = new JObject { ["state"] = "NotActivated" };
            return Encoding.UTF8.GetBytes(settings.ToString(Formatting.None));
        }

        public void Dispose() => listener.Close();
    }
}
