/*
 * Downloads remote resources into a local data folder, serves them back as read-only file streams,
 * and sends configurable HTTP counter requests. CacheResources maps each URI to a flattened file
 * name under the data folder and downloads missing files through a temporary file. Unless it is an
 * initial start, it then deletes every other file in the folder except the protected data files.
 * GetArrivalsResourceById looks a requested id up in the same folder using the same name mapping.
 * GetCounter builds one authenticated HTTP request from a CounterRequestDto and returns the raw
 * response body, throwing on a non-success status.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Arrivals.Services.Contracts;
using Brarovo.Front.Api.Arrivals.Services.Interfaces;

namespace Brarovo.Front.Api.Arrivals.Services
{
	public class ResourcesService : IResourcesService
	{
		/// <summary>
		/// File names under the data folder that DeleteOldResources never removes. They are matched
		/// as full paths built with Path.Combine(dataFolder, name).
		/// </summary>
		private static readonly string[] ProtectedDataFiles =
		{
			"data.json", "externalData.json", "ResourceData.json",
			"DiscountData.json", "orderStatusChangeStorage.json", "orderAppearanceStorage.json"
		};

		private readonly string dataFolder;
		private readonly PluginLogger log;

		public ResourcesService(string dataFolder, PluginLogger log)
		{
			this.dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
			this.log = log ?? throw new ArgumentNullException(nameof(log));
		}

		/// <summary>
		/// A failed resource does not stop the loop. Failures are counted and reported as one
		/// exception after old files are cleaned up. For example, 5 URIs with 2 failed downloads
		/// log "3 / 5" and then throw with "2 / 5".
		/// </summary>
		public async Task CacheResources(string[] resourceUris, bool? isInitStart = false)
		{
			if (resourceUris == null)
				return;

			var total = resourceUris.Length;
			var errorCount = 0;
			var index = 0;

			log.Info($"Start loading {total} resources.");
			// Names are resolved once up front because the same list drives both the downloads and
			// the keep-list passed to DeleteOldResources.
			var resources = resourceUris.Select(uri => new { ResourceUri = uri, FileName = ResolveUriToFileName(uri) }).ToArray();
			foreach (var resource in resources)
			{
				var uri = resource.ResourceUri;
				var fileName = resource.FileName;

				try
				{
					await AddResource(uri, fileName);
				}
				catch (Exception)
				{
					// The detailed cause was already logged inside AddResource, so only the
					// position in the batch is logged here.
					log.Error($"UpdateSettings: process resource {index + 1} / {total} completed with error. See previous log message for details.");
					errorCount++;
				}

				index++;
			}
			// The lifted negation makes null count as not an initial start: true skips the
			// cleanup, while false or null run it.
			if (!isInitStart ?? true)
			{
				DeleteOldResources(resources.Select(s => s.FileName).ToArray());
			}

			log.Info($"UpdateSettings: resources processed {total - errorCount} / {total}.");

			if (errorCount > 0)
			{
				throw new Exception($"There were errors during resources download: {errorCount} / {total}. See previous log messages for details.");
			}
		}

		/// <summary>
		/// Lookup order is the flattened storage name, then the bare last segment of the id, then,
		/// in debug mode, the C:/test folder. The returned stream is opened with FileShare.Read,
		/// and the caller owns it and must dispose it. A missing file yields a completed task
		/// holding null rather than an exception.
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

				var storageFileName = FormatResourceName(request.ResourceId);
				var filePath = Path.Combine(dataFolder, storageFileName);
				if (!File.Exists(filePath))
				{
					var directFileName = Path.GetFileName(request.ResourceId);
					var directPath = Path.Combine(dataFolder, directFileName);
					if (File.Exists(directPath))
					{
						filePath = directPath;
					}
				}
				// Only when the DEBUG_PLUGIN environment variable is exactly "true" are the bare
				// name and then the storage name tried under C:/test.
				if (!File.Exists(filePath) && Environment.GetEnvironmentVariable("DEBUG_PLUGIN") == "true")
				{
					var trimmedFileName = Path.GetFileName(request.ResourceId);
					var trimmedFilePath = Path.Combine("C:/test", trimmedFileName);
					if (File.Exists(trimmedFilePath))
					{
						filePath = trimmedFilePath;
					}
					else
					{
						trimmedFilePath = Path.Combine("C:/test", storageFileName);
						if (File.Exists(trimmedFilePath))
						{
							filePath = trimmedFilePath;
						}
					}
				}

				// If no fallback matched, filePath still holds the storage-name path, so that is
				// the path logged.
				if (!File.Exists(filePath))
				{
					log.Info($"GetResourceById. {filePath} is not exists");
					return Task.FromResult<FileStream>(null);
				}

				return Task.FromResult(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read));
			}
			catch (Exception e)
			{
				log.Error("GetResourceById error: " + e.Message + ".", e);
				throw;
			}
		}

        /// <summary>
        /// fileName is the full path from ResolveUriToFileName. A file that already exists is never
        /// downloaded again, so the cache is keyed purely by name and a changed resource behind the
        /// same URI path is not refetched.
        /// </summary>
        private async Task AddResource(string uri, string fileName)
        {
            if (File.Exists(fileName))
            {
                log.Info($"UpdateSettings: resource {Path.GetFileName(fileName)} already exists. Skip download.");
                return;
            }

			var files = Directory.GetFiles(dataFolder);
			log.Info($"UpdateSettings: file {fileName} dosent exists. Files in folder:\n                            {Environment.NewLine}\n                            {string.Join(Environment.NewLine, files)}");

			// The temporary file sits next to the target so that the final Replace or Move stays
			// in one directory.
			string tempFileName = fileName + ".tmp";

            WebResponse resp;
            Stream respResponseStream;

            try
            {
                // Кэш нужен для того, чтобы можно было использовать ресурсы на оффлайн-системе
                // Некоторые ресурсы пришлось загружать вручную - так как из-за кривой работы iis файлы грузились не полностью
                resp = await WebRequest.CreateHttp(uri).GetResponseAsync();
                if (resp == null)
                    throw new InvalidOperationException($"Response for uri {uri} is null!");

                respResponseStream = resp.GetResponseStream();
                if (respResponseStream == null)
                    throw new InvalidOperationException($"ResponseStream for uri {uri} is null!");
            }
            catch (Exception e)
            {
                log.Error($"Unable to get resource by uri {uri}: {e.Message}", e);
                throw;
            }

            try
            {
                // Creates the target's parent folder if it is missing, before the temporary file
                // is written.
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));

                // The response and its stream are disposed as soon as the copy finishes, before
                // the rename, so no network handle stays open during the file move.
                using (resp)
                using (respResponseStream)
                {
                    // Файл сразу не перезаписываем, чтоб не взять его в залочку при проблеме (бывают источники, которые отдают пустые ответы)
                    using (var tempStream = new FileStream(tempFileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        await respResponseStream.CopyToAsync(tempStream);
                    }
                }

                try
                {
                    // The target may have appeared since the check at the start of the method. In
                    // that case File.Replace swaps it in without a backup copy; otherwise the
                    // temporary file is simply renamed.
                    if (File.Exists(fileName))
                    {
                        // Использование Replace гарантирует нам атомарность операции
                        File.Replace(tempFileName, fileName, null);
                    }
                    else
                    {
                        File.Move(tempFileName, fileName);
                    }
                }
                catch (IOException ex)
                {
                    // An IOException here is logged, the temporary file is removed and the
                    // exception is rethrown, so the outer handler also logs it and tries the
                    // deletion again.
                    log.Error($"Unable to move/replace the file {fileName}: {ex.Message}", ex);

                    try
                    {
                        // Очищаемся после себя
                        if (File.Exists(tempFileName))
                        {
                            File.Delete(tempFileName);
                        }
                    }
                    catch (Exception ex2)
                    {
                        log.Error($"Unable to delete temp file {tempFileName}: {ex2.Message}", ex2);
                    }

                    throw;
                }
            }
            catch (Exception ex)
            {
                log.Error($"Unable to write the file {fileName}: {ex.Message}", ex);
                log.Error("Trying to delete temp file...");

                // If deleting the temporary file fails here, that deletion error propagates
                // instead of the original write error.
                try
                {
                    if(File.Exists(tempFileName))
                    {
                        File.Delete(tempFileName);
                    }
                }
                catch (Exception ex2)
                {
                    log.Error($"Unable to delete temp file {tempFileName}: {ex2.Message}", ex2);
                    throw;
                }

                throw;
            }
        }

		/// <summary>
		/// Deletes every top-level file in the data folder whose full path is neither in
		/// actualFiles nor among the protected files, including leftover .tmp files. Paths are
		/// compared as exact strings, so entries must be built the same way Directory.GetFiles
		/// reports them. A file that cannot be deleted is logged and skipped.
		/// </summary>
		private void DeleteOldResources(string[] actualFiles)
		{
			log.Info("Deleting old resource files...");
			var files = Directory.GetFiles(dataFolder);
			var protectedFiles = ProtectedDataFiles.Select(fileName => Path.Combine(dataFolder, fileName));

			var availableFiles = actualFiles.Union(protectedFiles);

			var deletingFiles = files.Except(availableFiles);

			foreach (var deletingFile in deletingFiles)
			{
				try
				{
					log.Info($"Deleting old resource {deletingFile}...");
					File.Delete(deletingFile);
					log.Info($"Deleting old resource {deletingFile} completed.");
				}
				catch (Exception exception)
				{
					log.Error("Cannot delete old resource: " + deletingFile, exception);
				}
			}
			log.Info("Deleting old resource files completed.");
		}

		private string ResolveUriToFileName(string uri)
		{
			// A relative or malformed uri gives no file name; its download then fails on its own.
			if (!Uri.TryCreate(uri, UriKind.Absolute, out var result)) return null;
			// The URI's path is URL-decoded before flattening, so "/media/a%20b.png" becomes the
			// file "media_a b.png". Host and query string are not part of the name.
			var fileName = FormatResourceName(WebUtility.UrlDecode(result.AbsolutePath));
			return Path.Combine(dataFolder, fileName);
		}

		private static string FormatResourceName(string resourceName)
		{
			// Keeps the last 50 characters, replaces "/", "\" and ":" with "_" and trims underscores
			// at both ends, so the name stays inside the data folder. For example,
			// "/media/promo/a.png" becomes "media_promo_a.png". Longer paths with the same
			// 50-character tail map to the same file.
			var fileNameLength = Math.Min(50, resourceName.Length);
			return resourceName.Substring(resourceName.Length - fileNameLength, fileNameLength).Replace("/", "_").Replace("\\", "_").Replace(":", "_").Trim('_');
		}


		/// <summary>
		/// dto must be non-null with a non-blank Url. The call blocks on the asynchronous
		/// HttpClient methods and returns the response body as text. Cancellation or timeout
		/// surfaces as an exception from SendAsync.
		/// </summary>
		public string GetCounter(
			CounterRequestDto dto, 
			CancellationToken cancellationToken)
		{
			if (string.IsNullOrWhiteSpace(dto.Url))
				throw new ArgumentException("URL is empty", nameof(dto));

			using var httpClient = new System.Net.Http.HttpClient();
			// The timeout is at least one second, so a TimeoutSec of 0 or -5 becomes 1 second and
			// the default 5 stays 5.
			httpClient.Timeout = TimeSpan.FromSeconds(Math.Max(1, dto.TimeoutSec));

			// Базовый HTTP-метод
			var method = new System.Net.Http.HttpMethod((dto.Method?.ToUpperInvariant() ?? "GET"));

			// URL (+ возможная auth в query)
			string finalUrl = dto.Url;
			if (string.Equals(dto.AuthType, "Query API key", StringComparison.OrdinalIgnoreCase) &&
				!string.IsNullOrWhiteSpace(dto.ApiKey))
			{
				var sep = finalUrl.Contains("?") ? "&" : "?";
				finalUrl = $"{finalUrl}{sep}apiKey={Uri.EscapeDataString(dto.ApiKey)}";
			}

			// At most one auth header is set, chosen in this order: Bearer token, Basic from
			// username and password, Basic from BasicDirect, then the X-API-Key header. An
			// AuthType of "None" or any other value adds none.
			using var req = new System.Net.Http.HttpRequestMessage(method, finalUrl);

			// Авторизация
			if (string.Equals(dto.AuthType, "Bearer Token", StringComparison.OrdinalIgnoreCase) &&
				!string.IsNullOrWhiteSpace(dto.BearerToken))
			{
				req.Headers.Authorization =
					new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", dto.BearerToken);
			}
			else if (string.Equals(dto.AuthType, "Basic", StringComparison.OrdinalIgnoreCase) &&
				(!string.IsNullOrWhiteSpace(dto.Username) || !string.IsNullOrWhiteSpace(dto.Password)))
			{
				// Either username or password alone is enough, and the missing part becomes empty.
				// For example, user "u" with no password encodes "u:" as "dTo=".
				string raw = $"{dto.Username}:{dto.Password}";
				string b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(raw));
				req.Headers.Authorization =
					new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", b64);
			}
			else if (string.Equals(dto.AuthType, "Basic", StringComparison.OrdinalIgnoreCase) &&
				!string.IsNullOrWhiteSpace(dto.BasicDirect))
			{
				// BasicDirect is used only when neither username nor password is given. It is sent
				// as-is, so it must already be base64 encoded.
				req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", dto.BasicDirect);
			}
			else if (string.Equals(dto.AuthType, "Header API key", StringComparison.OrdinalIgnoreCase) &&
				!string.IsNullOrWhiteSpace(dto.ApiKey))
			{
				req.Headers.Add("X-API-Key", dto.ApiKey);
			}

			// Тело для POST/PUT/PATCH
			if (method == System.Net.Http.HttpMethod.Post || method == System.Net.Http.HttpMethod.Put || method.Method == "PATCH")
			{
				// Only POST, PUT and PATCH carry a body, and a null Body is sent as empty JSON
				// content.
				var bodyText = dto.Body ?? string.Empty;
				// за Content-Type возьмёт на себя StringContent: application/json; charset=utf-8
				req.Content = new System.Net.Http.StringContent(bodyText, System.Text.Encoding.UTF8, "application/json");
			}

			// Отправка и разбор ответа
			using var response = httpClient.SendAsync(req, cancellationToken).GetAwaiter().GetResult();
			var rawResponseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
			
			// The full body is logged through PluginContext.Log before the status is checked, so
			// failed responses are logged too.
			PluginContext.Log.Info($"Counter response: Status={response.StatusCode}, Body={rawResponseBody}");

			if (!response.IsSuccessStatusCode)
			{
				throw new System.Net.Http.HttpRequestException(
					$"HTTP {(int)response.StatusCode}: {rawResponseBody}");
			}
			
			return rawResponseBody;
		}

        public string GetRandomCounter()
        {
            var random = new Random();
        
            // The result is a decimal string from 100 to 100000 inclusive.
            var randomNumber = random.Next(100, 100001); // 100001 is exclusive
        
            return randomNumber.ToString();
        }
	}

	/// <summary>
	/// Request settings for GetCounter. With the defaults, a request is a GET with a 5-second
	/// timeout and no authentication, since "None" matches no auth branch.
	/// </summary>
	public class CounterRequestDto
	{
		public string Url { get; set; } = string.Empty;
		public string Method { get; set; } = "GET";
		public int TimeoutSec { get; set; } = 5;

		// Настройки аутентификации (по умолчанию — отсутствует)
		public string AuthType { get; set; } = "None";
		public string BearerToken { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string BasicDirect { get; set; }
		public string ApiKey { get; set; }
		public string Body { get; set; }
	}
	
}
