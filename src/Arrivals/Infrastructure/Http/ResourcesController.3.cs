/*
 * HTTP endpoints that serve cached arrivals resources, report failed loads, return counters and
 * return UI texts. GetResourceById asks IResourcesService for an open file stream and streams it
 * with a content type taken from the id's extension. ResourceError checks that the resource
 * exists, records its id in ResourceDataStorage and then awaits
 * SettingsService.UpdateSettingsInternal. The counter endpoints hand straight off to the service,
 * and GetUiTexts reads localized strings with English fallbacks.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Arrivals.Properties;
using Brarovo.Front.Api.Arrivals.Services.Contracts;
using Brarovo.Front.Api.Arrivals.Services.Interfaces;
using Brarovo.Front.Api.Arrivals.Storage;
using Brarovo.Front.Api.Arrivals.Services;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public class ResourcesController : ControllerBase
    {
        private readonly IResourcesService resourcesService;
        private readonly SettingsService settingsService;

        public ResourcesController(IResourcesService resourcesService, SettingsService settingsService)
        {
            this.resourcesService = resourcesService ?? throw new ArgumentNullException(nameof(resourcesService));
            this.settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        [HttpGet]
        public async Task<IActionResult> GetResourceById([FromQuery] string resourceId)
        {
            // A request with no resourceId fails here instead of returning 404.
            if (resourceId == null) throw new ArgumentNullException(nameof(resourceId));

            // This exact id is answered with the random counter instead of a file, so a client
            // that sends that path as the resource id still gets a counter.
            if (resourceId == "api/resources/getRandomCounter")
                return Ok(resourcesService.GetRandomCounter());

            var request = new GetResourceByIdRequest(resourceId);
            var resource = await resourcesService.GetArrivalsResourceById(request);

            // A null stream from the service means the resource was not found.
            if (resource == null)
                return StatusCode(404, "Unable to find resource by specified id.");

            // The type comes from the requested id and not from the file, so an id without a known
            // extension is served as application/octet-stream.
            var contentType = ResolveContentType(resourceId);
            return File(resource, contentType);
        }

        /// <summary>
        /// Maps the id's extension to a MIME type after lowercasing the id. For example, "Logo.PNG"
        /// becomes "logo.png" and returns image/png. Unknown or missing extensions fall through to
        /// application/octet-stream.
        /// </summary>
        private static string ResolveContentType(string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId)) return "application/octet-stream";
            var id = resourceId.ToLowerInvariant();
            if (id.EndsWith(".woff2")) return "font/woff2";
            if (id.EndsWith(".woff"))  return "font/woff";
            if (id.EndsWith(".ttf"))   return "font/ttf";
            if (id.EndsWith(".otf"))   return "font/otf";
            if (id.EndsWith(".eot"))   return "application/vnd.ms-fontobject";
            if (id.EndsWith(".jpg") || id.EndsWith(".jpeg") || id.EndsWith(".jfif")) return "image/jpeg";
            if (id.EndsWith(".png"))   return "image/png";
            if (id.EndsWith(".gif"))   return "image/gif";
            if (id.EndsWith(".svg"))   return "image/svg+xml";
            if (id.EndsWith(".webp"))  return "image/webp";
            if (id.EndsWith(".mp4"))   return "video/mp4";
            if (id.EndsWith(".webm"))  return "video/webm";
            if (id.EndsWith(".mov"))   return "video/quicktime";
            if (id.EndsWith(".mp3"))   return "audio/mpeg";
            return "application/octet-stream";
        }
        
        [HttpGet]
        public async Task<IActionResult> ResourceError([FromQuery] string resourceId)
        {
            // Expects the full failing URL in resourceId, e.g. "x?resourceId=a.png" gives "a.png".
            // Without the marker, the whole value is the id.
            resourceId = resourceId?.Split(new[] { "?resourceId=" }, StringSplitOptions.RemoveEmptyEntries)[^1];
            
            // A null resourceId stays null after the split above and ends here.
            if (resourceId == null) throw new ArgumentNullException(nameof(resourceId));

            var request = new GetResourceByIdRequest(resourceId);
            var resource = await resourcesService.GetArrivalsResourceById(request);

            if (resource == null)
                return StatusCode(404, "Unable to find resource by specified id.");
            // The stream is opened only to confirm the resource exists. It is disposed right away
            // so the file handle is released.
            resource.Dispose();
            
            PluginContext.Log.Warn($"ResourceError for resourceId {resourceId}");
            
            // An id already in ResourceDataStorage is not added again, so repeated errors for one
            // resource keep a single entry.
            if (ResourceDataStorage.GetData(resourceId) == null)
            {
                ResourceDataStorage.AddData(resourceId);
            }
            // This runs after the id is recorded, and the 200 response waits until it finishes.
            await settingsService.UpdateSettingsInternal(true);

            return StatusCode(200);
        }

        [HttpGet]
        public string GetRandomCounter()
        {
            return resourcesService.GetRandomCounter();
        }

        [HttpGet]
        public IActionResult GetUiTexts()
        {
            // Each text comes from the resource file for the current Resources.Culture. It falls
            // back to the English literal when no value is found.
            var texts = new
            {
                connectionLost = GetResourceString("UiConnectionLost", "connection is lost"),
                resolutionTitle = GetResourceString("UiChooserResolutionTitle", "Screen resolution of this device"),
                selectScreenPrompt = GetResourceString("UiChooserSelectScreenPrompt", "Select a screen to connect:"),
                selectScreenAriaLabelPrefix = GetResourceString("UiChooserSelectScreenAriaLabelPrefix", "Select screen")
            };

            return Ok(texts);
        }

        private static string GetResourceString(string key, string fallback)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (fallback == null) throw new ArgumentNullException(nameof(fallback));

            var resourceValue = Resources.ResourceManager.GetString(key, Resources.Culture);
            // A blank or whitespace value is treated like a missing one. For example, a key set to
            // " " returns the fallback.
            return !string.IsNullOrWhiteSpace(resourceValue) ? resourceValue : fallback;
        }
        
        [HttpPost]
        public IActionResult GetCounter([FromBody] CounterRequestDto dto, System.Threading.CancellationToken cancellationToken)
        {
            
            // Any exception from the service is logged in full. The client gets a 500 response
            // with only the message.
            try
            {
                PluginContext.Log.Info("Counter request");
                var counter = resourcesService.GetCounter(dto, cancellationToken);
                
                return Content(counter, "text/plain; charset=utf-8");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return StatusCode(500, e.Message);
            }
        }
    }
}
