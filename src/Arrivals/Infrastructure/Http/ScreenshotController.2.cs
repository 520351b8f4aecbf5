/*
 * Accepts a screenshot posted by a display and hands it to the screenshot service. A missing body
 * or an empty Screenshot string gets 400 before anything is logged. Otherwise the request's id,
 * resolution and display code are logged and processing is awaited. Success gives 200, while any
 * exception is logged with its details and returned as 500 with its message.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Services;
using Brarovo.Front.Api.Arrivals.Services.Contracts;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public class ScreenshotController : ControllerBase
    {
        private readonly ScreenshotService screenshotService;
        private readonly PluginLogger log;

        public ScreenshotController(ScreenshotService screenshotService, PluginLogger log)
        {
            this.screenshotService = screenshotService ?? throw new ArgumentNullException(nameof(screenshotService));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        [HttpPost]
        public async Task<IActionResult> Save([FromBody] SaveScreenshotRequest request)
        {
            if (request == null)
                return StatusCode(400, "Request body is required.");
            if (string.IsNullOrEmpty(request.Screenshot))
                return StatusCode(400, "Screenshot data is required.");

            try
            {
                log.Info($"ScreenshotController.Save: screenshotId={request.ScreenshotId}, resolution={request.Resolution}, displayCode={request.DisplayCode}");
                // The 200 is sent only after processing completes, so the client waits for the
                // whole save.
                await screenshotService.ProcessScreenshotAsync(request);
                return StatusCode(StatusCodes.Status200OK);
            }
            catch (Exception ex)
            {
                log.Error($"ScreenshotController.Save failed: {ex.Message}", ex);
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }
    }
}
