/*
 * HTTP endpoint that takes screenshots posted by screens. It rejects a missing body or missing
 * screenshot data with 400, and otherwise passes the request to ScreenshotService. The log lines
 * carry only the id, resolution and display code, never the image data. Any exception from the
 * service is logged with its details and returned as a 500 response with its message.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Arrivals;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Services.Contracts;
using Brarovo.Front.Api.Arrivals.Services.Interfaces;
using Brarovo.Front.Api.Arrivals.Services;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public class ScreenshotController : ControllerBase
    {
        private readonly Brarovo.Front.Api.Arrivals.Services.ScreenshotService screenshotService;
        private readonly Brarovo.Front.Api.Arrivals.Log.PluginLogger log;

        public ScreenshotController(Brarovo.Front.Api.Arrivals.Services.ScreenshotService screenshotService, PluginLogger log)
        {
            this.screenshotService = screenshotService ?? throw new ArgumentNullException(nameof(screenshotService));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Passes a screenshot from the screen to the screenshot service.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Save([FromBody] SaveScreenshotRequest request)
        {
            if (request == null)
                return StatusCode(400, "Request body is required.");

            // An empty string is rejected the same way as a null one.
            if (string.IsNullOrEmpty(request.Screenshot))
                return StatusCode(400, "Screenshot data is required.");

            try
            {
                log.Info($"ScreenshotController.Save: screenshotId={request.ScreenshotId}, " +
                         $"resolution={request.Resolution}, displayCode={request.DisplayCode}");

                await screenshotService.ProcessScreenshotAsync(request);

                // A 200 response is sent only after ProcessScreenshotAsync has completed without
                // an exception.
                return StatusCode(200);
            }
            catch (Exception e)
            {
                log.Error($"ScreenshotController.Save failed: {e.Message}", e);
                return StatusCode(500, e.Message);
            }
        }
    }
}
