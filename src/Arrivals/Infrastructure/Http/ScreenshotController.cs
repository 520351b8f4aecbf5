/*
 * Accepts a screenshot posted by the display and hands it to ScreenshotService. A missing body or
 * an empty Screenshot field is refused with 400 before anything is logged. Otherwise the id,
 * resolution and display code are logged and the service processes the request. Any exception it
 * throws is logged together with the exception object and returned as a 500 with its message.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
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
            {
                return StatusCode(400, "Request body is required.");
            }

            if (string.IsNullOrEmpty(request.Screenshot))
            {
                return StatusCode(400, "Screenshot data is required.");
            }

            try
            {
                log.Info($"ScreenshotController.Save: screenshotId={request.ScreenshotId}, resolution={request.Resolution}, displayCode={request.DisplayCode}");
                // Awaited so that a failure surfaces here and becomes the 500 below.
                await screenshotService.ProcessScreenshotAsync(request);
                return StatusCode(200);
            }
            catch (Exception exc)
            {
                log.Error($"ScreenshotController.Save failed: {exc.Message}", exc);
                return StatusCode(500, exc.Message);
            }
        }
    }
}
