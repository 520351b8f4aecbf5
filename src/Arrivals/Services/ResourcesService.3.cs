/*
 * Downloads remote resources into a local data folder, serves cached files by resource id, and
 * sends configurable HTTP requests to read counter values. CacheResources maps each URI to a
 * data-folder file name through ResolveUriToFileName and FormatResourceName. It downloads missing
 * files through AddResource and can then delete files no longer listed. GetArrivalsResourceById
 * reuses FormatResourceName so that a request id finds the same file. IsInsideFolder checks each
 * path before a download is written or a cached file is opened. GetCounter builds an HTTP request
 * from a CounterRequestDto, applies the authentication chosen by AuthType, and returns the
 * response body.
 */
namespace Brarovo.Front.Api.Arrivals.Services
{

	using Microsoft.AspNetCore.Http;
	using Brarovo.Front.Api.Arrivals.Log;
	using Brarovo.Front.Api.Arrivals.Services.Contracts;
	using Brarovo.Front.Api.Arrivals.Services.Interfaces;
	using System;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Threading.Tasks;
	using System.Net.Http;
	using System.Text;
	using System.Threading;
	using Newtonsoft.Json;
    using Brarovo.Front.Api.Arrivals.Models;

	public class ResourcesService : IResourcesService
    {
        readonly PluginLogger log;
        readonly string dataFolder;

        public ResourcesService(string dataFolder, PluginLogger log)
		{
			this.dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// URIs are processed one at a time, in order. A failure is counted and the loop moves on;
        /// only after every URI has been tried, and old files possibly deleted, does a single
        /// exception report the error count. A null array returns without logging.
        /// </summary>
        public async Task CacheResources(string[] resourceUris, bool? isInitStart = false)
        {
            if (resourceUris == null)
            {
                return;
            }

            var total = resourceUris.Length;
            var errorCount = 0;
            var index = 0;

            log.Info($"Start loading {total} resources.");

            // File names are resolved up front so the same list feeds both the downloads and the
            // keep-list for DeleteOldResources. An unparsable URI gives a null name, which makes
            // IsInsideFolder return false in AddResource, so that URI counts as an error.
            var resourcesToProcess = resourceUris.Select(uri => new
            {
                ResourceUri = uri,
                FileName = ResolveUriToFileName(uri)
            }).ToArray();

            foreach (var resource in resourcesToProcess)
            {
                var resourceUri = resource.ResourceUri;
                var fileName = resource.FileName;
                log.Info($"UpdateSettings: process resource {++index} / {total}: {resourceUri}");
                try
                {
                    log.Info($"Resource uri {resourceUri} resolved to file: {fileName}");
                    await AddResource(resourceUri, fileName);
                    log.Info($"UpdateSettings: process resource {index} / {total} completed.");
                }
                catch (Exception)
                {
                    log.Error($"UpdateSettings: process resource {index} / {total} completed with error. See previous log message for details.");
                    ++errorCount;
                }
            }

            // Only true skips cleanup. For null, !isInitStart is null and "?? true" gives true;
            // for false it is true.
            if(!isInitStart ?? true)
            {
            // Cleanup runs before the error check, so stale files are removed even when some
            // downloads failed.
            DeleteOldResources(resourcesToProcess.Select(s => s.FileName).ToArray());
            }

            if (errorCount > 0)
            {
                throw new Exception($"There were errors during resources download: {errorCount} / {total}. See previous log messages for details.");
            }
        }

        /// <summary>
        /// Lookup order: the id formatted as a cached name, then the id's bare file name in the
        /// data folder, then, when DEBUG_PLUGIN is "true", those two names in C:/test. Returns a
        /// completed task holding null when none exists. The caller is responsible for disposing
        /// the returned stream. A null ResourceId fails in FormatResourceName and is logged and
        /// rethrown.
        /// </summary>
        public Task<FileStream> GetArrivalsResourceById(GetResourceByIdRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            try
            {
                log.Info("GetResourceById: " + request.ResourceId);
                var resourceName = FormatResourceName(request.ResourceId);
                var fileName = Path.Combine(dataFolder, resourceName);
                log.Info($"GetResourceById. Resource id {request.ResourceId} resolved to file: {resourceName}");
                var found = FileExistsInFolder(dataFolder, fileName);
                if (!found)
                {
                    // Example: id "img/logo.png" formats to "img_logo.png"; if that file is
                    // missing, "logo.png" is tried.
                    var alternativeFileName = Path.Combine(dataFolder, Path.GetFileName(request.ResourceId));
                    if (FileExistsInFolder(dataFolder, alternativeFileName))
                    {
                        fileName = alternativeFileName;
                        found = true;
                    }
                }

                // Debug fallback: /frontModules/arrivals-plugin?data_url=... may requests file name onlyr, while plugin caches
                // full URL names using FormatResourceName(). Support local /test folder as additional source.
                if (!found && Environment.GetEnvironmentVariable("DEBUG_PLUGIN") == "true")
                {
                    var testFolderFileName = Path.Combine("C:/test", Path.GetFileName(request.ResourceId));
                    if (FileExistsInFolder("C:/test", testFolderFileName))
                    {
                        fileName = testFolderFileName;
                        found = true;
                    }
                    else
                    {
                        testFolderFileName = Path.Combine("C:/test", resourceName);
                        if (FileExistsInFolder("C:/test", testFolderFileName))
                        {
                            fileName = testFolderFileName;
                            found = true;
                        }
                    }
                }

                if (!found)
                {
                    log.Info($"GetResourceById. {fileName} is not exists");
                    return Task.FromResult<FileStream>(null);
                }

                // FileShare.Read lets other readers open the same file while this stream is open.
                return Task.FromResult(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            catch (Exception e)
            {
                log.Error($"GetResourceById error: {e.Message}.", e);
                throw;
            }
        }

        /// <summary>
        /// Runs synchronously by blocking on the async HTTP calls. A null Method becomes GET, and
        /// the method is upper-cased, so "post" is sent as POST. A non-success status throws
        /// HttpRequestException carrying the code and body; a success returns the body text.
        /// </summary>
        public string GetCounter(CounterRequestDto dto, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(dto.Url)) throw new ArgumentException("URL is empty", nameof(dto));

            // Example: a TimeoutSec of 0 or less gives a one-second timeout; the default of 5
            // gives five seconds.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(1, dto.TimeoutSec)) };
            var method = new HttpMethod(dto.Method?.ToUpperInvariant() ?? "GET");

            // Добавление apiKey в query параметры, если выбран "Query API key"
            string requestUrl = dto.Url;
            // AuthType is compared case-insensitively. Values other than the four named schemes,
            // such as the default "None", add no credentials.
            if (string.Equals(dto.AuthType, "Query API key", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(dto.ApiKey))
            {
                var separator = requestUrl.Contains("?") ? "&" : "?";
                requestUrl = requestUrl + separator + "apiKey=" + Uri.EscapeDataString(dto.ApiKey);
            }

            using var req = new HttpRequestMessage(method, requestUrl);

            // Порядок проверки:
            // 1. Проверяем Bearer Token (прямой токен без преобразования)
            if (string.Equals(dto.AuthType, "Bearer Token", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(dto.BearerToken))
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", dto.BearerToken);
            }
            // 2. Проверяем Basic (username:password или прямой токен)
            else if (string.Equals(dto.AuthType, "Basic", StringComparison.OrdinalIgnoreCase))
            {
                // Если есть username и password - кодируем их
                if (!string.IsNullOrWhiteSpace(dto.Username) || !string.IsNullOrWhiteSpace(dto.Password))
                {
                    // Either field alone is enough. A null part becomes empty in the
                    // concatenation, so a username alone gives "user:" before UTF-8 and Base64
                    // encoding.
                    var basicValue = dto.Username + ":" + dto.Password;
                    var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(basicValue));
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", base64);
                }
                // Иначе используем прямой токен
                else if (!string.IsNullOrWhiteSpace(dto.BasicDirect))
                {
                    // BasicDirect is sent unchanged after "Basic"; no encoding is applied.
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", dto.BasicDirect);
                }
            }
            // 3. Проверяем Header API key (всегда идет после Bearer и Basic)
            else if (string.Equals(dto.AuthType, "Header API key", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(dto.ApiKey))
            {
                req.Headers.Add("X-API-Key", dto.ApiKey);
            }
            // 4. Query API key уже обработан выше при формировании requestUrl

            // Тело запроса для методов, где оно нужно
            if (method == HttpMethod.Post || method == HttpMethod.Put || method.Method == "PATCH")
            {
                var body = dto.Body ?? string.Empty;
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            // GetAwaiter().GetResult() throws the original exception rather than an
            // AggregateException. A timeout or cancellation surfaces here.
            using var response = client.SendAsync(req, cancellationToken).GetAwaiter().GetResult();
            var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            PluginContext.Log.Info($"Counter response: Status={response.StatusCode}, Body={content}");

            if (!response.IsSuccessStatusCode)
            {
                // Используем агностический вывод ошибки
                throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {content}");
            }

            return content;
        }

        /// <summary>
        /// Skips the download when the target file already exists, so a changed remote resource
        /// under the same name is not fetched again. Otherwise it streams the response into
        /// fileName plus ".tmp" and then moves or replaces it, so the final name appears only after
        /// the copy has finished. A failure deletes the temp file and rethrows.
        /// </summary>
        async Task AddResource(string uri, string fileName)
        {
            if (!IsInsideFolder(dataFolder, fileName))
            {
                log.Error($"UpdateSettings: resource {uri} resolves outside of the data folder: {fileName}");
                throw new InvalidOperationException($"Resource {uri} resolves outside of the data folder.");
            }

            var fileExists = File.Exists(fileName);

            log.Info($"UpdateSettings: file {fileName} exists: {fileExists}");
            if (fileExists)
            {
                log.Info($"UpdateSettings: resource {uri} already exists. Skip download.");
                return;
            }

            // The folder listing is used only for the log message below.
            var files = Directory.GetFiles(dataFolder);

            log.Info($"UpdateSettings: file {fileName} dosent exists. Files in folder:\n                            {Environment.NewLine}\n                            {string.Join(Environment.NewLine, files)}");

            var tempFileName = $"{fileName}.tmp";

            WebResponse response;
            Stream stream;

            try
            {
                var request = WebRequest.CreateHttp(uri);
                // For an HTTP error status, GetResponseAsync throws a WebException, which is
                // logged and rethrown to CacheResources.
                response = await request.GetResponseAsync();

                if (response == null)
                {
                    throw new InvalidOperationException($"Response for uri {uri} is null!");
                }

                stream = response.GetResponseStream();

                if (stream == null)
                {
                    throw new InvalidOperationException($"ResponseStream for uri {uri} is null!");
                }
            }
            catch (Exception e)
            {
                log.Error($"Unable to get resource by uri {uri}: {e.Message}", e);
                throw;
            }

            try
            {
                var folderName = Path.GetDirectoryName(fileName);
                Directory.CreateDirectory(folderName);

                // The using blocks close the response, the source stream and the temp file before
                // the temp file is moved or replaced.
                using (response)
                using (stream)
                using (var fs = new FileStream(tempFileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    await stream.CopyToAsync(fs);
                }

                try
                {
                    // File.Replace covers a target that appeared during the download; the null
                    // argument means no backup copy is kept.
                    if (File.Exists(fileName))
                    {
                        File.Replace(tempFileName, fileName, null);
                    }
                    else
                    {
                        File.Move(tempFileName, fileName);
                    }
                }
                catch (IOException moveEx)
                {
                    log.Error($"Unable to move/replace the file {fileName}: {moveEx.Message}", moveEx);
                    // Try to cleanup the temp file
                    try
                    {
                        if (File.Exists(tempFileName))
                        {
                            File.Delete(tempFileName);
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        log.Error($"Unable to delete temp file {tempFileName}: {cleanupEx.Message}", cleanupEx);
                    }

                    // The outer catch receives this rethrown IOException, logs it again and
                    // retries the temp-file cleanup.
                    throw;
                }
            }
            catch (Exception e)
            {
                log.Error($"Unable to write the file {fileName}: {e.Message}", e);
                log.Error($"Trying to delete temp file...");
                try
                {
                    if (File.Exists(tempFileName))
                    {
                        File.Delete(tempFileName);
                    }
                }
                catch (Exception ex)
                {
                    log.Error($"Unable to delete temp file {tempFileName}: {ex.Message}", ex);
                    // If cleanup fails, the caller sees the cleanup exception instead of the write
                    // error.
                    throw;
                }

                throw;
            }
        }

        /// <summary>
        /// Deletes each file directly in the data folder that is neither in actualFiles nor
        /// data.json; subfolders are not touched. Names are compared as exact strings. A failed
        /// delete is logged and the loop continues.
        /// </summary>
        void DeleteOldResources(string[] actualFiles)
        {
            log.Info("Deleting old resource files...");
            var files = Directory.GetFiles(dataFolder);

            var dataFile = Path.Combine(dataFolder, "data.json");

            var toDelete = files.Except(actualFiles.Union(new[] { dataFile }));

            foreach (var fileName in toDelete)
            {
                try
                {
                    log.Info($"Deleting old resource {fileName}...");
                    File.Delete(fileName);
                    log.Info($"Deleting old resource {fileName} completed.");
                }
                catch (Exception e)
                {
                    log.Error($"Cannot delete old resource: {fileName}", e);
                }
            }

            log.Info("Deleting old resource files completed.");
        }

        string ResolveUriToFileName(string uri)
        {
            // A relative or malformed uri gives no file name; its download then fails on its own.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var httpUri)) return null;

            var fileName = FormatResourceName(WebUtility.UrlDecode(httpUri.AbsolutePath));
            return Path.Combine(this.dataFolder, fileName);
        }

        static bool FileExistsInFolder(string folder, string path)
        {
            return IsInsideFolder(folder, path) && File.Exists(path);
        }

        /// <summary>
        /// Both paths are resolved to full form, and the folder gets a trailing separator before
        /// the prefix test, so "C:/data" does not match "C:/data2/x". The comparison ignores case.
        /// Any exception from GetFullPath, as for a null path, gives false.
        /// </summary>
        static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps only the last 50 characters, turns "/" into "_", then trims "_" from both ends.
        /// Example: "/a/b.png" becomes "a_b.png". Two long names with the same final 50 characters
        /// map to the same file.
        /// </summary>
        static string FormatResourceName(string resourceName)
        {
            var take = Math.Min(50, resourceName.Length);
            var trimming = resourceName.Substring(resourceName.Length - take, take);
            return trimming.Replace("/", "_").Trim('_');
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so the result is a whole number from 100 to 100000
        /// as text.
        /// </summary>
        public string GetRandomCounter()
        {
            var random = new Random();
            var randomNumber = random.Next(100, 100001);
            return randomNumber.ToString();
        }
    }

    /// <summary>
    /// AuthType decides which credential fields GetCounter reads. It uses BearerToken for "Bearer
    /// Token", Username and Password or BasicDirect for "Basic", and ApiKey for "Header API key"
    /// and "Query API key".
    /// </summary>
    public class CounterRequestDto
    {
        public string Url { get; set; } = string.Empty; // ✅ Инициализация
        public string Method { get; set; } = "GET";     // ✅ Инициализация
    
        public string BearerToken { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string BasicDirect { get; set; }
        public string ApiKey { get; set; }
        public string Body { get; set; }
    
        public int TimeoutSec { get; set; } = 5;        // ✅ Инициализация
        public string AuthType { get; set; } = "None";  // ✅ Инициализация
    }
}
