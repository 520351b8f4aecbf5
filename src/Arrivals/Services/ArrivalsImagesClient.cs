/*
 * Uploads PNG bytes to a fixed image host, or to AppSettings.ImagesServiceAddress when that is
 * set, with an HTTP PUT and returns the public link. The link is built locally from the same
 * relative path, with "files" in place of "upload". Each upload gets a new GUID file name,
 * optionally inside a folder named after the screenshot id.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Settings;

namespace Brarovo.Front.Api.Arrivals.Services
{
    public class ArrivalsImagesClient
    {
        private const string CsImagesBaseUrl = "https://csimages.iiko.services";

        private readonly IHttpClientFactory httpClientFactory;
        private readonly PluginLogger log;
        private readonly string imagesBaseUrl;

        public ArrivalsImagesClient(IHttpClientFactory httpClientFactory, PluginLogger log, AppSettings appSettings)
        {
            imagesBaseUrl = string.IsNullOrEmpty(appSettings.ImagesServiceAddress) ? CsImagesBaseUrl : appSettings.ImagesServiceAddress.TrimEnd('/');
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <returns>
        /// Ссылка на загруженное изображение:
        /// <c>https://csimages.iiko.services/files/plugin/{screenshotId}/{uuid}.png</c>
        /// при непустом <paramref name="screenshotId"/>, иначе <c>https://csimages.iiko.services/files/plugin/{uuid}.png</c>.
        /// </returns>
        public async Task<string> UploadImageAsync(byte[] imageBytes, string screenshotId)
        {
            // A new GUID on every call means two uploads never share a file name.
            var fileNameOnServer = Guid.NewGuid().ToString();
            // A null or empty screenshotId puts the file directly under "plugin"; any other id is
            // inserted into the path as it is.
            var imagePath = !string.IsNullOrEmpty(screenshotId)
                ? $"plugin/{screenshotId}/{fileNameOnServer}.png"
                : $"plugin/{fileNameOnServer}.png";
            var putUri = $"{imagesBaseUrl}/upload/{imagePath}";
            log.Info($"ArrivalsImagesClient: uploading to {putUri}");

            var content = new ByteArrayContent(imageBytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/png");

            using (var httpClient = httpClientFactory.CreateClient())
            {
                var putResponse = await httpClient.PutAsync(putUri, content);
                // A non-success status throws HttpRequestException, so no link is returned for a
                // failed upload.
                putResponse.EnsureSuccessStatusCode();
            }

            // The link is built from the request path, not read from the response.
            return $"{imagesBaseUrl}/files/{imagePath}";
        }
    }
}
