/*
 * Handles a screenshot sent by a display: decodes its base64 image, uploads the bytes through
 * ArrivalsImagesClient and reports the resulting URL to the cloud route. The report also carries
 * the capture time, resolution and display code. A failure at any step is logged and rethrown, and
 * nothing is reported to the cloud if decoding or upload fails.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Services.Contracts;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.Arrivals.Services
{
    public class ScreenshotService
    {
        private readonly PluginLogger log;
        private readonly CloudApiClient cloudApiClient;
        private readonly ArrivalsImagesClient arrivalsImagesClient;

        private const string SaveScreenshotRoute = "/api/internal/arrivals/terminal/screenshot";

        public ScreenshotService(PluginLogger log, ArrivalsImagesClient arrivalsImagesClient)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            this.arrivalsImagesClient = arrivalsImagesClient ?? throw new ArgumentNullException(nameof(arrivalsImagesClient));
            // The cloud client is built here from the same logger rather than passed in.
            this.cloudApiClient = new CloudApiClient(new CloudApiClientLogAdapter(log), new CloudApiExternalOperationsAdapter());
        }

        public async Task ProcessScreenshotAsync(SaveScreenshotRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The time is taken on arrival, before the upload, and is local time, so the reported
            // moment does not include the upload delay.
            var screenshotAt = DateTime.Now;

            log.Info($"ScreenshotService.ProcessScreenshotAsync: screenshotId={request.ScreenshotId}, resolution={request.Resolution}, displayCode={request.DisplayCode}");

            try
            {
                var imageBytes = DecodeBase64Image(request.Screenshot);
                var url = await arrivalsImagesClient.UploadImageAsync(imageBytes, request.ScreenshotId);

                log.Info($"ScreenshotService: image uploaded, url={url}");

                SendResultToWeb(request.ScreenshotId, url, screenshotAt, request.Resolution, request.DisplayCode);

                log.Info("ScreenshotService: result sent to cloud");
            }
            catch (Exception ex)
            {
                log.Error($"ScreenshotService.ProcessScreenshotAsync failed: {ex.Message}", ex);
                throw;
            }
        }

        private byte[] DecodeBase64Image(string base64)
        {
            // Strips a data-URL prefix, so "data:image/png;base64,AAAA" keeps only "AAAA"; plain
            // base64 passes through unchanged, and text that is not valid base64 throws
            // FormatException.
            var commaIndex = base64.IndexOf(',');
            if (commaIndex >= 0)
            {
                base64 = base64.Substring(commaIndex + 1);
            }

            return Convert.FromBase64String(base64);
        }

        private void SendResultToWeb(string screenshotId, string screenshotUrl, DateTime screenshotAt, string resolution, string displayCode)
        {
            var dto = new PluginScreenshotDto
            {
                Id = screenshotId,
                ScreenshotUrl = screenshotUrl,
                ScreenshotAt = screenshotAt.ToString("yyyy-MM-dd HH:mm:ss"),
                Resolution = resolution,
                DisplayCode = displayCode,
            };

            cloudApiClient.CallWeb<PluginScreenshotDto>(SaveScreenshotRoute, dto, null);
        }
    }
}
