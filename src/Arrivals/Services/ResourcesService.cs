/*
 * Keeps a folder of downloaded resource files in step with a list of URIs and serves those files
 * back by id. CacheResources maps each URI to a file name under dataFolder and downloads only the
 * files not yet present, writing each through a .tmp file. Unless it is an initial start, it then
 * deletes the other top-level files, apart from the protected platform files.
 * GetArrivalsResourceById resolves an id through FindResourceFile, which uses the same name
 * mapping and refuses paths outside the folder or .json files. GetCounter separately sends one
 * configurable HTTP request and returns its body.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Services.Contracts;
using Brarovo.Front.Api.Arrivals.Services.Interfaces;

namespace Brarovo.Front.Api.Arrivals.Services
{
    using System.Net.Http;
    using System.Text;
    
    public class ResourcesService : IResourcesService
    {
        private readonly PluginLogger log;
        private readonly string dataFolder;

        /// <summary>Platform data files that are never part of a Cloud resource list and must not be deleted.</summary>
        private static readonly string[] ProtectedDataFiles = new[]
        {
            "data.json",
            "externalData.json",
            "ResourceData.json",
            "DiscountData.json",
            "orderStatusChangeStorage.json",
            "orderAppearanceStorage.json",
        };
        
        /// <summary>
        /// Extension that FindResourceFile refuses to serve. It covers every entry of
        /// ProtectedDataFiles and also any cached resource ending in .json.
        /// </summary>
        private const string ServiceFileExtension = ".json";

        public ResourcesService(string dataFolder, PluginLogger log)
        {
            this.dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Downloads the resources one at a time, in order; a failed download is logged and counted
        /// but does not stop the rest. After the loop the stale-file cleanup still runs, and only
        /// then does one exception report the error count.
        /// </summary>
        public async Task CacheResources(
            string[] resourceUris,
            bool? isInitStart = false)
        {
            if (resourceUris == null)
            {
                return;
            }

            var total = resourceUris.Length;
            var errorCount = 0;
            var index = 0;
            log.Info($"Start loading {total} resources.");

            // Names are resolved up front so the same list drives both the downloads and the set
            // of files to keep; a non-absolute URI yields a null name.
            var resources = resourceUris
                .Select(uri => (ResourceUri: uri, FileName: ResolveUriToFileName(uri)))
                .ToArray();

            foreach (var (resourceUri, fileName) in resources)
            {
                try
                {
                    await AddResource(resourceUri, fileName);
                }
                catch (Exception)
                {
                    // Всегда продолжаем работу если скачать ресурс не удалось
                    log.Error($"UpdateSettings: process resource {index + 1} / {total} completed with error. See previous log message for details.");
                    errorCount++;
                }

                index++;
            }

            // Cleanup runs when isInitStart is false or null and is skipped only for true, so an
            // initial start never removes files.
            if (isInitStart != true)
            {
                // Здесь нужно удалить старые файлы, информация о которых более не обновляется в конфигурации. Потенциально это любые календари и состояния входа
                DeleteOldResources(resources.Select(s => s.FileName).ToArray());
            }

            log.Info($"UpdateSettings: resources processed {total - errorCount} / {total}.");

            if (errorCount > 0)
            {
                throw new Exception($"There were errors during resources download: {errorCount} / {total}. See previous log messages for details.");
            }
        }

        /// <summary>
        /// Returns actual resource file in binary format by resource identifier.
        /// </summary>
        /// <param name="request">Request with arrivals resource identifier.</param>
        /// <returns>Resource file.</returns>
        public Task<FileStream> GetArrivalsResourceById(GetResourceByIdRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            try
            {
                // A rejected id and a missing file both come back as a null stream; isRejected
                // only changes which log line is written.
                var file = FindResourceFile(dataFolder, request.ResourceId, out var isRejected);
                if (isRejected)
                {
                    log.Warn("GetResourceById. Rejected request: resource id points outside the resources folder or to a service file");
                    return Task.FromResult((FileStream)null);
                }

                log.Info($"GetResourceById: {request.ResourceId}");

                if (file == null)
                {
                    // Существуют киоски, которые запрашивают все ресурсы каждый раз,
                    // когда появляется окно выбора шаблона. Если все ресурсы удалены
                    // из папки и каждый раз запрашиваются заново, то ошибки будут сыпаться постоянно.
                    // Поэтому пишем в лог как информацию, а не ошибку

                    log.Info($"GetResourceById. Resource {request.ResourceId} does not exist");
                    return Task.FromResult((FileStream)null);
                }

                // The caller owns the returned stream and must dispose it; FileShare.Read lets
                // other readers open the same file meanwhile.
                return Task.FromResult(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            catch (Exception e)
            {
                log.Error(
                    $"GetResourceById error: {e.Message}.",
                    e);

                throw;
            }
        }

        /// <summary>
        /// Builds and sends one request from the dto, waits synchronously until the response body
        /// is read and returns that body as text. Auth type strings are matched case-insensitively,
        /// and if the chosen type's credential is blank the request goes out without it.
        /// </summary>
        public string GetCounter(CounterRequestDto dto, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(dto.Url))
                throw new ArgumentException("URL is empty", nameof(dto));

            // Timeouts below one second, including zero or negative values, are raised to one
            // second.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(1, dto.TimeoutSec)) };
            // A null method falls back to GET; any other is upper-cased, so "post" becomes POST
            // and matches the body check below.
            var method = new HttpMethod(dto.Method?.ToUpperInvariant() ?? "GET");

            var url = dto.Url;
            if (string.Equals(dto.AuthType, "Query API key", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(dto.ApiKey))
            {
                var sep = url.Contains("?") ? "&" : "?";
                url = url + sep + "apiKey=" + Uri.EscapeDataString(dto.ApiKey);
            }

            using var req = new HttpRequestMessage(method, url);

            if (string.Equals(dto.AuthType, "Bearer Token", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(dto.BearerToken))
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", dto.BearerToken);
            }
            else if (string.Equals(dto.AuthType, "Basic", StringComparison.OrdinalIgnoreCase))
            {
                // A username or password wins over BasicDirect, and either one may be missing:
                // "user" and "pw" give user:pw, encoded as dXNlcjpwdw==, while "user" alone gives
                // user:.
                if (!string.IsNullOrWhiteSpace(dto.Username) || !string.IsNullOrWhiteSpace(dto.Password))
                {
                    var raw = (dto.Username ?? string.Empty) + ":" + (dto.Password ?? string.Empty);
                    var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", b64);
                }
                else if (!string.IsNullOrWhiteSpace(dto.BasicDirect))
                {
                    // BasicDirect goes into the header unchanged, with no encoding applied.
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", dto.BasicDirect);
                }
            }
            else if (string.Equals(dto.AuthType, "Header API key", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(dto.ApiKey))
                {
                    req.Headers.Add("X-API-Key", dto.ApiKey);
                }
            }

            // Only POST, PUT and PATCH carry a body; a null Body is sent as empty content that is
            // still labelled application/json.
            if (method == HttpMethod.Post || method == HttpMethod.Put || method.Method == "PATCH")
            {
                var body = dto.Body ?? string.Empty;
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            // A timeout or cancellation surfaces as an exception from SendAsync; a response that
            // arrives is read in full before its status is checked.
            using var resp = client.SendAsync(req, cancellationToken).GetAwaiter().GetResult();
            var responseText = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            PluginContext.Log.Info($"Counter response: Status={resp.StatusCode}, Body={responseText}");

            // A non-success status throws with the numeric code and the body, e.g. "HTTP 404:
            // ...", after the response has been logged.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"HTTP {((int)resp.StatusCode)}: {responseText}");

            return responseText;
        }

        public string GetRandomCounter()
        {
            // The upper bound of Next is exclusive, so the result lies between 100 and 100000
            // inclusive.
            return new Random().Next(100, 100001).ToString();
        }

        /// <summary>
        /// Download resource and save to file.
        /// </summary>
        /// <param name="uri">Uri of arrivals resource.</param>
        /// <param name="fileName">Name of file to store strings.</param>
        /// <returns></returns>
        private async Task AddResource(string uri, string fileName)
        {
            // An existing file is not fetched again, so new content at an already cached URI path
            // is not picked up while the file exists.
            if (File.Exists(fileName))
            {
                log.Info(
                    $"UpdateSettings: resource {Path.GetFileName(fileName)} already exists. Skip download.");

                return;
            }
            else
            {
                var dirFiles = Directory.GetFiles(dataFolder);
                log.Info($@"UpdateSettings: file {fileName} dosent exists. Files in folder:
                            {Environment.NewLine}
                            {string.Join(Environment.NewLine, dirFiles)}");    
            }

            // Data is written to the .tmp name first. A failed or partial download then never
            // leaves a truncated file under the real name, which would later be skipped as already
            // present.
            var tempFileName = fileName + ".tmp";  // Временный файл для записи

            WebResponse response;
            Stream responseStream;

            try
            {
                var request = WebRequest.CreateHttp(uri);
                // HttpWebRequest raises WebException for error status codes, so those failures
                // land in the catch below along with network errors.
                response = await request.GetResponseAsync();

                if (response == null) throw new InvalidOperationException($"Response for uri {uri} is null!");

                responseStream = response.GetResponseStream();

                if (responseStream == null) throw new InvalidOperationException($"ResponseStream for uri {uri} is null!");
            }
            catch (Exception e)
            {
                log.Error($"Unable to get resource by uri {uri}: {e.Message}", e);
                throw; // Передаем исключение выше
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));

                using (response)
                using (responseStream)
                {
                    using (var fs = new FileStream(tempFileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        await responseStream.CopyToAsync(fs);
                    }
                }

                try
                {
                    // File.Move throws when the destination exists, so a target that appeared
                    // after the first check is swapped in with File.Replace instead.
                    if (File.Exists(fileName))
                    {
                        File.Replace(tempFileName, fileName, null); // Атомарная замена или перемещение
                    }
                    else
                    {
                        File.Move(tempFileName, fileName);
                    }
                }
                catch (IOException ioEx)
                {
                    // A move failure is logged and cleaned up here, then rethrown into the outer
                    // handler, which logs it again and repeats the temp-file cleanup.
                    log.Error($"Unable to move/replace the file {fileName}: {ioEx.Message}", ioEx);

                    // Удаляем временный файл в случае ошибки замены/перемещения
                    try
                    {
                        if (File.Exists(tempFileName))
                        {
                            File.Delete(tempFileName);
                        }
                    }
                    catch (Exception deleteEx)
                    {
                        log.Error($"Unable to delete temp file {tempFileName}: {deleteEx.Message}", deleteEx);
                    }

                    throw; // Передаем исключение дальше для обработки на верхнем уровне
                }
            }
            catch (Exception e)
            {
                log.Error($"Unable to write the file {fileName}: {e.Message}", e);
                log.Error("Trying to delete temp file...");

                // Перестраховка - удалим временно созданный файл
                try
                {
                    if (File.Exists(tempFileName))
                    {
                        File.Delete(tempFileName);
                    }
                }
                catch (Exception deleteEx)
                {
                    log.Error($"Unable to delete temp file {tempFileName}: {deleteEx.Message}", deleteEx);
                    // If this cleanup fails, the delete error propagates in place of the original
                    // write error.
                    throw; // Передаем исключение выше
                }

                throw; // Передаем исключение дальше для обработки на верхнем уровне
            }
        }


        /// <summary>
        /// Keeps each file whose full path exactly matches a current resource path or a protected
        /// data file and deletes every other top-level file, including leftover .tmp files. A
        /// failed delete is logged, and the loop moves on to the next file.
        /// </summary>
        private void DeleteOldResources(string[] actualFiles)
        {
            log.Info("Deleting old resource files...");
            
            var files = Directory.GetFiles(dataFolder);
            var protectedFiles = ProtectedDataFiles.Select(fileName => Path.Combine(dataFolder, fileName));
            var resourcesToKeep = actualFiles.Union(protectedFiles);
            
            var resourcesToDelete = files.Except(resourcesToKeep);

            foreach (var resource in resourcesToDelete)
            {
                try
                {
                    log.Info($"Deleting old resource {resource}...");

                    File.Delete(resource);

                    log.Info($"Deleting old resource {resource} completed.");
                }
                catch (Exception e)
                {
                    log.Error($"Cannot delete old resource: {resource}", e);
                }
            }
            
            log.Info("Deleting old resource files completed.");
        }

        /// <summary>
        /// Build resource file name from resource uri.
        /// </summary>
        /// <param name="uri">Uri of resource.</param>
        private string ResolveUriToFileName(string uri)
        {
            // A relative or malformed uri gives no file name; its download then fails on its own.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var resourceUri)) return null;
            var resourceName = FormatResourceName(WebUtility.UrlDecode(resourceUri.AbsolutePath));
            return Path.Combine(dataFolder, resourceName);
        }

        /// <summary>
        /// Format resource name.
        /// </summary>
        /// <param name="resourceName">Name of resource.</param>
        private static string FormatResourceName(string resourceName)
        {
            // Keeps the last 50 characters, turns slashes into underscores and trims underscores
            // at both ends, so "/a/b.png" becomes "a_b.png". Two paths that share their last 50
            // characters map to one file.
            var length = Math.Min(50, resourceName.Length);
            var result = resourceName.Substring(resourceName.Length - length, length).Replace("/", "_");
            return result.Trim('_');
        }

        /// <summary>
        /// Finds a cached resource without allowing requests to escape the resources folder or service files.
        /// </summary>
        /// <param name="resourcesFolder">Plugin resources folder.</param>
        /// <param name="resourceId">Resource identifier from request.</param>
        /// <param name="isRejected">True if the request points outside allowed resource files.</param>
        /// <param name="useOriginalFileName">True for Cloud files pack requests, false for legacy resources requests.</param>
        /// <returns>Full path to the resource or null if it is not cached.</returns>
        internal static string FindResourceFile(string resourcesFolder, string resourceId, out bool isRejected, bool useOriginalFileName = false)
        {
            // isRejected starts false, so blank ids, invalid path characters and unresolvable
            // paths all return null as not found rather than refused.
            isRejected = false;

            if (string.IsNullOrWhiteSpace(resourceId))
            {
                return null;
            }

            // With useOriginalFileName only the last segment is kept, e.g. "a/b/c.png" gives
            // "c.png". Otherwise, or when the id has invalid path characters, the id gets the
            // download mapping, so "/files/logo.png" finds files_logo.png.
            var fileName = useOriginalFileName && resourceId.IndexOfAny(Path.GetInvalidPathChars()) < 0
                ? Path.GetFileName(resourceId)
                : FormatResourceName(resourceId);

            // A leading backslash or a colon makes the name rooted or drive-qualified, and
            // Path.Combine would then ignore the folder, so such names are refused outright.
            if (fileName.StartsWith("\\", StringComparison.Ordinal) || fileName.IndexOf(':') >= 0)
            {
                isRejected = true;
                return null;
            }

            if (fileName.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return null;
            }

            // Separators are trimmed and one is added back so the prefix test matches whole folder
            // names: with the root C:\data, the file C:\data2\x.png fails because it does not
            // start with C:\data\.
            var resourcesRoot = Path.GetFullPath(resourcesFolder).TrimEnd('\\', '/');
            var rootWithSeparator = resourcesRoot + Path.DirectorySeparatorChar;
            var file = GetFullPathOrNull(rootWithSeparator, fileName);
            if (file == null)
            {
                return null;
            }

            // After normalisation, a .. segment that climbs out of the folder fails the prefix
            // test, e.g. ..\x.png resolves beside the folder and is refused; a .json file inside
            // the folder is refused too.
            if (!file.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetExtension(file), ServiceFileExtension, StringComparison.OrdinalIgnoreCase))
            {
                isRejected = true;
                return null;
            }

            return File.Exists(file) ? file : null;
        }

        /// <summary>
        /// Turns path-format errors from Combine or GetFullPath into null, so FindResourceFile
        /// treats such ids as not found; other exceptions still propagate.
        /// </summary>
        private static string GetFullPathOrNull(string root, string relativePath)
        {
            try
            {
                return Path.GetFullPath(Path.Combine(root, relativePath));
            }
            catch (Exception exception) when (exception is ArgumentException || exception is NotSupportedException || exception is PathTooLongException)
            {
                return null;
            }
        }
    }
}
