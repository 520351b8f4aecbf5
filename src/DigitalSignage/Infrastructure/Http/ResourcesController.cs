/*
 * Exposes HTTP endpoints for arrivals screen resources and counters and delegates the lookups to
 * IResourcesService. GetResourceById streams a found resource or answers 404. ResourceError checks
 * that a reported resource exists, records its id in ResourceDataStorage once and triggers a
 * settings update through SettingsService. The counter endpoints return plain strings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Services;
using Brarovo.Front.Api.DigitalSignage.Infrastructure.Log;
using Brarovo.Front.Api.DigitalSignage.Storage;

namespace Brarovo.Front.Api.DigitalSignage.Infrastructure.Http
{
    public class ResourcesController : ControllerBase
    {
        private readonly IResourcesService resourcesService;
        private readonly SettingsService settingsService;

        public ResourcesController(
	        IResourcesService resourcesService, 
	        SettingsService settingsService)
        {
            this.resourcesService = resourcesService ?? throw new ArgumentNullException(nameof(resourcesService));
            this.settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }
        
        [HttpGet]
        public async Task<IActionResult> GetResourceById([FromQuery] string resourceId)
        {
            if (resourceId is null) throw new ArgumentNullException(nameof(resourceId));

            // This exact id is answered with a random counter string instead of a resource lookup.
            if (resourceId == "api/resources/getRandomCounter")
            {
                return Ok(resourcesService.GetRandomCounter());
            }

            var request = new GetResourceByIdRequest(resourceId);
            var stream = await resourcesService.GetArrivalsResourceById(request);
            
            // A null stream means the service found nothing; otherwise the file result takes
            // ownership of the stream and disposes it after the response is sent.
            return stream is null
                ? StatusCode(404, "Unable to find resource by specified id.")
                : File(stream, "application/octet-stream");
        }

				[HttpGet]
				public async Task<IActionResult> ResourceError([FromQuery] string resourceId)
				{
						// Expects the query value to contain an embedded "?resourceId=" and keeps
						// the part after it. For example, "x?resourceId=abc" gives "abc". A value
						// without the marker is the id itself.
						resourceId = resourceId?.Split(new[] { "?resourceId=" }, StringSplitOptions.RemoveEmptyEntries)[^1];
						if (resourceId is null) throw new ArgumentNullException(nameof(resourceId));

						var request = new GetResourceByIdRequest(resourceId);
						var stream = await resourcesService.GetArrivalsResourceById(request);

						// The stream is opened only to confirm that the resource exists and is
						// disposed at once; unknown ids return 404 before anything is recorded.
						if (stream is null) return StatusCode(404, "Unable to find resource by specified id.");
						stream.Dispose();
						PluginContext.Log.Warn($"ResourceError for resourceId {resourceId}");
						// Adds the id only when storage has no entry for it, so repeated reports
						// for the same id keep a single record.
						if (ResourceDataStorage.GetData(resourceId) == null)
						{
							ResourceDataStorage.AddData(resourceId);
						}
						// Runs on every successful report, repeats included, after the id is
						// recorded.
						await settingsService.UpdateSettingsInternal(true);
						return StatusCode(200);
				}

        [HttpGet]
        public string GetRandomCounter()
        {
            return resourcesService.GetRandomCounter();
        }

        [HttpPost]
        public IActionResult GetCounter([FromBody] CounterRequestDto dto, CancellationToken cancellationToken)
        {
            try
			{
							PluginContext.Log.Info($"Counter request");
							var result = resourcesService.GetCounter(dto, cancellationToken);
							return Content(result, "text/plain; charset=utf-8");
			}
            catch (Exception e)
			{
							// Any failure is logged with its full stack trace, and the caller gets
							// 500 with only the exception message.
							PluginContext.Log.Error(e.ToString());
							return StatusCode(500, e.Message);
			}
        }
    }
}
