/*
 * Serves display assets and texts over HTTP. GetResourceById streams files from IResourcesService
 * with an explicit MIME type and a revalidate Cache-Control header; when the file can be inspected
 * on disk, it also adds Last-Modified and ETag values from ClientCachePolicy. ResourceError
 * records a failed resource and triggers a settings resend. The controller also returns localized
 * UI texts and counters, and looks up dish prices through the terminal API; each lookup helper
 * catches its own errors and returns null, so the endpoint can fall back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Arrivals.Infrastructure.Http;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services;
using Brarovo.Front.Api.Arrivals.Services.Contracts;
using Brarovo.Front.Api.Arrivals.Services.Interfaces;
using Brarovo.Front.Api.Arrivals.Storage;
using Brarovo.Front.Api.Arrivals.Properties;
using Brarovo.Front.Api.Data.Common;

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
            // This exact id is answered with the random counter instead of a file, the same value
            // that GetRandomCounter returns.
            if (resourceId == "api/resources/getRandomCounter")
            {
                return Ok(resourcesService.GetRandomCounter());
            }

            // A blank id never reaches the service and ends in the 404 below.
            FileStream stream = string.IsNullOrWhiteSpace(resourceId)
                ? null
                : await resourcesService.GetArrivalsResourceById(new GetResourceByIdRequest(resourceId));

            if (stream == null)
            {
                return StatusCode(404, "Unable to find resource by specified id.");
            }

            var contentType = ResolveContentType(resourceId);
            // Set before either File result, so both paths carry no-cache: the browser may store
            // the file but must check back.
            Response.Headers["Cache-Control"] = ClientCachePolicy.Revalidate;

            // With validators, ASP.NET Core can answer a matching If-None-Match or
            // If-Modified-Since with 304; without them the file is sent in full. Range processing
            // lets clients fetch video and audio in pieces.
            if (ClientCachePolicy.TryGetFileValidators(stream, out var lastModified, out var entityTag))
            {
                return File(
                    stream,
                    contentType,
                    lastModified: lastModified,
                    entityTag: ClientCachePolicy.ToHeader(entityTag),
                    enableRangeProcessing: true);
            }

            return File(stream, contentType, enableRangeProcessing: true);
        }

        /// <summary>
        /// Explicit MIME type for binary assets streamed via FileStream.
        /// </summary>
        private static string ResolveContentType(string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId))
            {
                return "application/octet-stream";
            }

            // Matching is by suffix and ignores case, so "Promo.MP4" gives video/mp4, and an id
            // ending in anything not listed gets application/octet-stream.
            var lower = resourceId.ToLowerInvariant();

            if (lower.EndsWith(".woff2")) return "font/woff2";
            if (lower.EndsWith(".woff")) return "font/woff";
            if (lower.EndsWith(".ttf")) return "font/ttf";
            if (lower.EndsWith(".otf")) return "font/otf";
            if (lower.EndsWith(".eot")) return "application/vnd.ms-fontobject";

            if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg") || lower.EndsWith(".jfif")) return "image/jpeg";
            if (lower.EndsWith(".png")) return "image/png";
            if (lower.EndsWith(".gif")) return "image/gif";
            if (lower.EndsWith(".svg")) return "image/svg+xml";
            if (lower.EndsWith(".webp")) return "image/webp";

            if (lower.EndsWith(".mp4")) return "video/mp4";
            if (lower.EndsWith(".webm")) return "video/webm";
            if (lower.EndsWith(".mov")) return "video/quicktime";

            if (lower.EndsWith(".mp3")) return "audio/mpeg";

            return "application/octet-stream";
        }

        [HttpGet]
        public async Task<IActionResult> ResourceError([FromQuery] string resourceId)
        {
            // The incoming value holds a second "?resourceId=" marker, and the part after it is
            // taken as the id, so "x?resourceId=img.png" gives "img.png"; a value without the
            // marker is the id itself. A null value throws ArgumentNullException.
            resourceId = resourceId?.Split(new string[] { $"?{nameof(resourceId)}=" }, StringSplitOptions.RemoveEmptyEntries)[^1] ?? throw new ArgumentNullException(nameof(resourceId));
            var getResourceByIdRequest = new GetResourceByIdRequest(resourceId);
            var stream = await resourcesService.GetArrivalsResourceById(getResourceByIdRequest);
            // The opened stream only decides between a 404 and going on; it is not returned to the
            // caller, so it is closed here.
            if (stream is null)
            {
                return StatusCode(404, "Unable to find resource by specified id.");
            }
            stream.Dispose();

            PluginContext.Log.Warn($"ResourceError for resourceId {resourceId}");
            // The id is stored once; a repeat report finds the existing entry and adds nothing.
            var resourceData = ResourceDataStorage.GetData(resourceId);
            if (resourceData is null)
            {
                ResourceDataStorage.AddData(resourceId);
            }
            // Settings are resent with force set on every reported error, whether or not the id
            // was new.
            await settingsService.UpdateSettingsInternal(force: true);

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
            // Each text comes from the plugin's resources in the resource culture, and the
            // fallback shown is used when the entry is missing or blank.
            return Ok(new
            {
                connectionLost = GetResourceString("UiConnectionLost", "connection is lost"),
                chooserResolutionTitle = GetResourceString("UiChooserResolutionTitle", "Screen resolution of this device"),
                chooserSelectScreenPrompt = GetResourceString("UiChooserSelectScreenPrompt", "Select a screen to connect:"),
                chooserSelectScreenAriaLabelPrefix = GetResourceString("UiChooserSelectScreenAriaLabelPrefix", "Select screen"),
                pricePending = GetResourceString("UiPricePending", "Price to be confirmed")
            });
        }

        private static string GetResourceString(string key, string fallback)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (fallback == null) throw new ArgumentNullException(nameof(fallback));

            var value = Resources.ResourceManager.GetString(key, Resources.Culture);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        [HttpPost]
        public IActionResult GetCounter([FromBody] CounterRequestDto dto, CancellationToken cancellationToken)
        {
            try
            {
                PluginContext.Log.Info("Counter request");
                var result = resourcesService.GetCounter(dto, cancellationToken);
                // The counter goes back as plain UTF-8 text; any failure is logged in full and
                // returned as a 500 carrying only the message.
                return Content(result, "text/plain; charset=utf-8");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return StatusCode(500, e.Message);
            }
        }

        [HttpGet]
        public IActionResult GetDishPrice([FromQuery] string itemId, [FromQuery] string parentId = null)
        {
            try
            {
                // Every failure path in this method, including bad input, missing products and
                // exceptions, answers with empty text, so the display gets either a price string
                // or nothing.
                if (string.IsNullOrWhiteSpace(itemId))
                {
                    return Content("", "text/plain; charset=utf-8");
                }

                PluginContext.Log.Info($"GetDishPrice: itemId={itemId}, parentId={parentId ?? "(none)"}");

                Guid itemGuid;
                if (!Guid.TryParse(itemId, out itemGuid))
                {
                    PluginContext.Log.Error($"GetDishPrice: invalid itemId format: {itemId}");
                    return Content("", "text/plain; charset=utf-8");
                }

                Guid parentGuid;
                // A parentId that is blank or not a Guid is ignored, and itemId is then looked up
                // as a plain product below.
                if (!string.IsNullOrWhiteSpace(parentId) && Guid.TryParse(parentId, out parentGuid))
                {
                    var size = TryGetSize(itemGuid);
                    var parent = TryGetProduct(parentGuid);

                    // With a parent, itemId is treated as a size. If both exist and the terminal
                    // prices that pair, that price wins; otherwise the parent's base price is
                    // used. If the size lookup fails but the parent costs 4.5, the result is
                    // "4.5".
                    if (parent != null && size != null)
                    {
                        var sizedPrice = TryGetSizedPrice(parentGuid, itemGuid);
                        if (sizedPrice != null)
                        {
                            // "0.##" with the invariant culture drops trailing zeros and uses a
                            // dot, so 12.50 gives "12.5", 12.00 gives "12" and 3.456 gives "3.46".
                            var formattedSized = sizedPrice.Value.ToString("0.##", CultureInfo.InvariantCulture);
                            PluginContext.Log.Info($"GetDishPrice: parent={parent.Name}, size={size.Name}, price={sizedPrice.Value}, formatted={formattedSized}");
                            return Content(formattedSized, "text/plain; charset=utf-8");
                        }
                    }

                    if (parent != null)
                    {
                        var formatted = parent.Price.ToString("0.##", CultureInfo.InvariantCulture);
                        PluginContext.Log.Info($"GetDishPrice: parent={parent.Name}, price={parent.Price}, formatted={formatted}");
                        return Content(formatted, "text/plain; charset=utf-8");
                    }

                    PluginContext.Log.Info($"GetDishPrice: product/size not found for itemId={itemId}, parentId={parentId}");
                    return Content("", "text/plain; charset=utf-8");
                }

                // Without a usable parentId, itemId must be a product, and its base price is
                // formatted the same way.
                var item = TryGetProduct(itemGuid);
                if (item != null)
                {
                    var formattedPrice = item.Price.ToString("0.##", CultureInfo.InvariantCulture);
                    PluginContext.Log.Info($"GetDishPrice: product={item.Name}, price={item.Price}, formatted={formattedPrice}");
                    return Content(formattedPrice, "text/plain; charset=utf-8");
                }

                PluginContext.Log.Info($"GetDishPrice: product not found for itemId={itemId}");
                return Content("", "text/plain; charset=utf-8");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"GetDishPrice error: {e}");
                return Content("", "text/plain; charset=utf-8");
            }
        }

        /// <summary>
        /// Maps a product to its name, base price and id; a missing product or a failed call gives
        /// null, with the error logged at info level.
        /// </summary>
        private DishPriceResult TryGetProduct(Guid id)
        {
            try
            {
                var product = PluginContext.Operations.TryGetProductById(id);
                if (product == null) return null;
                return new DishPriceResult
                {
                    Name = product.Name,
                    Price = product.Price,
                    Id = product.Id.ToString()
                };
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info($"TryGetProduct failed for {id}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Only identifies the size and leaves Price unset; the price for a size comes from
        /// TryGetSizedPrice.
        /// </summary>
        private DishPriceResult TryGetSize(Guid id)
        {
            try
            {
                var size = PluginContext.Operations.TryGetProductSizeById(id);
                if (size == null) return null;
                return new DishPriceResult
                {
                    Name = size.Name,
                    Id = size.Id.ToString(),
                    IsSize = true
                };
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info($"TryGetSize failed for {id}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Looks both ids up again and asks the terminal for the price of that product in that size
        /// at the current local time. It returns null if either id is unknown or the call throws.
        /// </summary>
        private decimal? TryGetSizedPrice(Guid productId, Guid sizeId)
        {
            try
            {
                var product = PluginContext.Operations.TryGetProductById(productId);
                var size = PluginContext.Operations.TryGetProductSizeById(sizeId);
                if (product == null || size == null)
                {
                    return null;
                }

                var price = PluginContext.Operations.GetPrice(product, size, null, DateTime.Now);
                return price;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info($"TryGetSizedPrice failed for product={productId}, size={sizeId}: {ex.Message}");
                return null;
            }
        }
    }
}
