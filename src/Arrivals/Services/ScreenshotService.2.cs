/*
 * Takes a base64 screenshot from a client and decodes it to bytes. It uploads the bytes through
 * the images client, then posts the returned URL to the web route together with the capture time,
 * resolution and display code. ProcessScreenshotAsync runs these steps in order: the upload is
 * awaited, while the web call runs synchronously on the same flow. Any failure is logged and
 * rethrown to the caller.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Services.Contracts;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Сервис для обработки скриншотов от клиентов Arrivals.
    /// </summary>
    public class ScreenshotService
    {
        /// <summary>
        /// Route on the web side that receives the PluginScreenshotDto.
        /// </summary>
        private const string SaveScreenshotRoute = "/api/internal/arrivals/terminal/screenshot";

        private readonly PluginLogger log;
        /// <summary>
        /// Created by the service itself rather than injected, one per service instance.
        /// </summary>
        private readonly CloudApiClient cloudApiClient;
        private readonly ArrivalsImagesClient arrivalsImagesClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScreenshotService"/> class.
        /// </summary>
        /// <param name="log">Экземпляр лога.</param>
        /// <param name="arrivalsImagesClient">Клиент для загрузки изображений Arrivals.</param>
        public ScreenshotService(PluginLogger log, ArrivalsImagesClient arrivalsImagesClient)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            this.arrivalsImagesClient =
                arrivalsImagesClient ?? throw new ArgumentNullException(nameof(arrivalsImagesClient));
            this.cloudApiClient = new CloudApiClient();
        }

        /// <summary>
        /// Обрабатывает входящий скриншот: загружает в ImagesProcess и отправляет ссылку на вебку.
        /// </summary>
        /// <param name="request">Запрос с данными скриншота.</param>
        public async Task ProcessScreenshotAsync(SaveScreenshotRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Taken in local time before decoding and upload, so it marks when the request
            // arrived, not when the upload finished.
            var screenshotAt = DateTime.Now;

            log.Info(
                $"ScreenshotService.ProcessScreenshotAsync: screenshotId={request.ScreenshotId}, resolution={request.Resolution}, displayCode={request.DisplayCode}");

            try
            {
                // Base64 → byte[]
                var imageBytes = DecodeBase64Image(request.Screenshot);

                // Загружаем в ImagesProcess.
                var imageUrl = await arrivalsImagesClient.UploadImageAsync(imageBytes, request.ScreenshotId);

                log.Info($"ScreenshotService: image uploaded, url={imageUrl}");

                // Отправляем результат на iikoWeb
                SendResultToWeb(request.ScreenshotId, imageUrl, screenshotAt, request.Resolution, request.DisplayCode);

                log.Info("ScreenshotService: result sent to iikoWeb");
            }
            catch (Exception ex)
            {
                log.Error($"ScreenshotService.ProcessScreenshotAsync failed: {ex.Message}", ex);
                // The bare throw keeps the original stack trace, so callers see the real failure
                // after it has been logged.
                throw;
            }
        }

        private byte[] DecodeBase64Image(string base64)
        {
            // Убираем возможный data-URI префикс
            var commaIndex = base64.IndexOf(',');
            // Everything up to and including the first comma is dropped. For example,
            // "data:image/png;base64,AAAA" becomes "AAAA". A string with no comma is decoded as
            // is.
            if (commaIndex >= 0)
            {
                base64 = base64.Substring(commaIndex + 1);
            }

            // Text that is not valid base64 throws FormatException, which ProcessScreenshotAsync
            // logs and rethrows.
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Отправляет URL скриншота на iikoWeb.
        /// </summary>
        private void SendResultToWeb(string screenshotId, string screenshotUrl, DateTime screenshotAt,
            string resolution, string displayCode)
        {
            // The time is sent as text in the yyyy-MM-dd HH:mm:ss pattern.
            var dto = new PluginScreenshotDto
            {
                Id = screenshotId,
                ScreenshotUrl = screenshotUrl,
                ScreenshotAt = screenshotAt.ToString("yyyy-MM-dd HH:mm:ss"),
                Resolution = resolution,
                DisplayCode = displayCode,
            };

            // The value returned by CallWeb is not used; only sending the DTO matters here.
            cloudApiClient.CallWeb<PluginScreenshotDto>(SaveScreenshotRoute, dto, null);
        }
    }
}
