/*
 * Serves arrivals web assets and small text values over HTTP. Resource files come from the
 * resources service by id, with a content type chosen from the id's extension, no-cache headers
 * and, where the cache policy yields validators, conditional responses. A resource error report
 * checks that the resource exists, records its id and triggers a forced settings update. The
 * remaining endpoints return counters, localized UI texts with built-in fallbacks, and dish prices
 * read from the catalog, where each failed lookup gives an empty text body.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Properties;
using Brarovo.Front.Api.Arrivals.Services;
using Brarovo.Front.Api.Arrivals.Services.Contracts;
using Brarovo.Front.Api.Arrivals.Services.Interfaces;
using Brarovo.Front.Api.Arrivals.Storage;
using Microsoft.Extensions.Primitives;
using Brarovo.Front.Api.Arrivals.Settings;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public class ResourcesController : ControllerBase
    {
        private readonly IResourcesService resourcesService;
        private readonly SettingsService settingsService;

        public ResourcesController(IResourcesService resourcesService, SettingsService settingsService)
        {
            this.resourcesService =
                resourcesService ?? throw new ArgumentNullException(nameof(resourcesService));
            this.settingsService =
                settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        /// <summary>
        /// Returns controller resource by specified identifier.
        /// </summary>
        /// <param name="resourceId">Identifier of resource to get.</param>
        [HttpGet]
        public async Task<IActionResult> GetResourceById([FromQuery] string resourceId)
        {
            // A missing query value throws rather than returning 404.
            if (resourceId == null)
                throw new ArgumentNullException(nameof(resourceId));
            // This exact id is answered with a counter value instead of a file, giving the same
            // result as GetRandomCounter.
            if (resourceId == "api/resources/getRandomCounter")
                return Ok(resourcesService.GetRandomCounter());
            
            var request = new GetResourceByIdRequest(resourceId);
            var fileStream = await resourcesService.GetArrivalsResourceById(request);
            // A null stream becomes a 404 with a plain message.
            if (fileStream == null)
                return StatusCode(StatusCodes.Status404NotFound, "Unable to find resource by specified id.");

            var contentType = ResolveContentType(resourceId);
            // Do not cache static resources (JS/fonts/images): plugin can be updated, LfpLocal caches per version,
            // and we must not serve a stale build from the browser cache.
            Response.Headers["Cache-Control"] = "no-cache";
            // no-cache still lets the browser revalidate: with a last-modified time and ETag, the
            // File result answers matching conditional requests with 304, so unchanged files are
            // not resent, and range processing lets media players fetch byte ranges.
            if (ClientCachePolicy.TryGetFileValidators(fileStream, out var lastModified, out var etag))
                return File(fileStream, contentType, lastModified, ClientCachePolicy.ToHeader(etag), enableRangeProcessing: true);
            // Without validators there is no 304 path, and each request gets the file body.
            return File(fileStream, contentType, enableRangeProcessing: true);
        }
        
        /// <summary>
        /// Matches the lowercased id's ending against a fixed list, e.g. "Logo.PNG" gives
        /// image/png, and any other ending falls back to application/octet-stream.
        /// </summary>
        private static string ResolveContentType(string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId))
                return "application/octet-stream";

            var n = resourceId.ToLowerInvariant();
            // Fonts (Bootstrap Icons, etc.) — must be served as font/*, not text/plain (browser blocks otherwise)
            if (n.EndsWith(".woff2")) return "font/woff2";
            if (n.EndsWith(".woff")) return "font/woff";
            if (n.EndsWith(".ttf")) return "font/ttf";
            if (n.EndsWith(".otf")) return "font/otf";
            if (n.EndsWith(".eot")) return "application/vnd.ms-fontobject";

            if (n.EndsWith(".jpg") || n.EndsWith(".jpeg") || n.EndsWith(".jfif")) return "image/jpeg";
            if (n.EndsWith(".png")) return "image/png";
            if (n.EndsWith(".gif")) return "image/gif";
            if (n.EndsWith(".svg")) return "image/svg+xml";
            if (n.EndsWith(".webp")) return "image/webp";

            if (n.EndsWith(".mp4")) return "video/mp4";
            if (n.EndsWith(".webm")) return "video/webm";
            if (n.EndsWith(".mov")) return "video/quicktime";

            if (n.EndsWith(".mp3")) return "audio/mpeg";

            return "application/octet-stream";
        }

        /// <summary>
        /// Existence is checked with the same lookup as GetResourceById. The error is logged, the
        /// id recorded and settings updated only when that lookup succeeds, so a report for an
        /// unknown id gets 404 and changes nothing.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ResourceError([FromQuery] string resourceId) 
        {
            // The text after "?resourceId=" is used as the actual id, e.g.
            // "page?resourceId=img.png" gives "img.png"; a value without the marker is the id.
            resourceId = resourceId?.Split(new[] { "?resourceId=" }, StringSplitOptions.RemoveEmptyEntries)[^1];
            if (resourceId == null)
                throw new ArgumentNullException(nameof(resourceId));
            
            var request = new GetResourceByIdRequest(resourceId);
            var fileStream = await resourcesService.GetArrivalsResourceById(request);
            if (fileStream == null)
                return StatusCode(StatusCodes.Status404NotFound, "Unable to find resource by specified id.");
            // Only existence matters here, so the stream is released at once.
            fileStream.Dispose();
            
            PluginContext.Log.Warn($"ResourceError for resourceId {resourceId}");
            
            // A new id is added; an id already stored is not added again.
            var data = ResourceDataStorage.GetData(resourceId);
            if (data == null)
            {
                ResourceDataStorage.AddData(resourceId);
            }
            
            // The forced settings update is awaited before the 200 is returned, so an exception
            // from it propagates out of this action.
            await settingsService.UpdateSettingsInternal(true);
            
            return StatusCode(StatusCodes.Status200OK);
        }

        /// <summary>
        /// Returns random counter. Used for option of plugin display code "random".
        /// </summary>
        [HttpGet]
        public string GetRandomCounter()
        {
            return resourcesService.GetRandomCounter();
        }

        /// <summary>
        /// Texts for arrivals SPA, taken from the plugin resources.
        /// </summary>
        [HttpGet]
        public IActionResult GetUiTexts()
        {
            // Each value falls back to the English text shown when the resource is missing or
            // blank for Resources.Culture.
            return Ok(new
            {
                connectionLost = GetResourceString(nameof(Resources.UiConnectionLost), "connection is lost"),
                chooserResolutionTitle = GetResourceString(nameof(Resources.UiChooserResolutionTitle), "Screen resolution of this device"),
                chooserSelectScreenPrompt = GetResourceString(nameof(Resources.UiChooserSelectScreenPrompt), "Select a screen to connect:"),
                chooserSelectScreenAriaLabelPrefix = GetResourceString(nameof(Resources.UiChooserSelectScreenAriaLabelPrefix), "Select screen"),
                pricePending = GetResourceString(nameof(Resources.UiPricePending), "Price to be confirmed"),
            });
        }

        /// <summary>
        /// Reads the key for Resources.Culture; a null, empty or whitespace value yields the
        /// fallback, e.g. a blank UiPricePending gives "Price to be confirmed".
        /// </summary>
        private static string GetResourceString(string key, string fallback)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            if (fallback == null)
                throw new ArgumentNullException(nameof(fallback));

            var value = Resources.ResourceManager.GetString(key, Resources.Culture);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Any exception from the counter service is logged in full and answered with 500 and its
        /// message; a null result is sent as an empty plain-text body.
        /// </summary>
        [HttpPost]
        public IActionResult GetCounter([FromBody] CounterRequestDto dto, CancellationToken cancellationToken)
        {
            try
            {
                PluginContext.Log.Info("Counter request");
                var result = resourcesService.GetCounter(dto, cancellationToken);
                return Content(result ?? string.Empty, "text/plain; charset=utf-8");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Answers with a plain-text price formatted "0.##" in the invariant culture, e.g. 12.50
        /// gives "12.5", 7.00 gives "7" and 3.456 gives "3.46". The body is empty when nothing is
        /// found, when the id is blank or malformed, or when any exception occurs, so this action
        /// never returns an error status.
        /// </summary>
        [HttpGet]
        public IActionResult GetDishPrice([FromQuery] string itemId, [FromQuery] string parentId = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(itemId))
                {
                    // An empty value is not an error — just return an empty string.
                    return Content("", "text/plain; charset=utf-8");
                }

                PluginContext.Log.Info($"GetDishPrice: itemId={itemId}, parentId={parentId ?? "(none)"}");

                // A non-GUID itemId is logged as an error but still answered with an empty body.
                if (!Guid.TryParse(itemId, out var id))
                {
                    PluginContext.Log.Error($"GetDishPrice: invalid itemId format: {itemId}");
                    return Content("", "text/plain; charset=utf-8");
                }

                // A parentId that is blank or not a GUID is ignored, and itemId is then looked up
                // as a product below.
                if (!string.IsNullOrWhiteSpace(parentId) && Guid.TryParse(parentId, out var parentGuid))
                {
                    // Try to find size under parent product
                    var size = TryGetSize(id);
                    // In this branch itemId is treated only as a size and parentId as the product;
                    // itemId is never tried as a product here.
                    var parent = TryGetProduct(parentGuid);

                    if (parent != null && size != null)
                    {
                        // The sized price is requested only when both lookups succeed, and a null
                        // price falls through to the parent's own price.
                        var sizedPrice = TryGetSizedPrice(parentGuid, id);
                        if (sizedPrice.HasValue)
                        {
                            var formattedPrice = sizedPrice.Value.ToString("0.##", CultureInfo.InvariantCulture);
                            PluginContext.Log.Info($"GetDishPrice: parent={parent.Name}, size={size.Name}, price={sizedPrice.Value}, formatted={formattedPrice}");
                            return Content(formattedPrice, "text/plain; charset=utf-8");
                        }
                    }

                    // Reached when the size is missing or has no price, e.g. a parent priced 9.9
                    // with an unknown size id returns "9.9".
                    if (parent != null)
                    {
                        var formattedParentPrice = parent.Price.ToString("0.##", CultureInfo.InvariantCulture);
                        PluginContext.Log.Info($"GetDishPrice: parent={parent.Name}, price={parent.Price}, formatted={formattedParentPrice}");
                        return Content(formattedParentPrice, "text/plain; charset=utf-8");
                    }

                    // Product/Size not found in catalog — leave placeholder empty
                    PluginContext.Log.Info($"GetDishPrice: product/size not found for itemId={itemId}, parentId={parentId}");
                    // A missing parent returns an empty body even when itemId names a size.
                    return Content("", "text/plain; charset=utf-8");
                }

                // Try product first
                var product = TryGetProduct(id);
                if (product != null)
                {
                    var formattedProductPrice = product.Price.ToString("0.##", CultureInfo.InvariantCulture);
                    PluginContext.Log.Info($"GetDishPrice: product={product.Name}, price={product.Price}, formatted={formattedProductPrice}");
                    return Content(formattedProductPrice, "text/plain; charset=utf-8");
                }

                // Nothing found (valid UUID but not matching any catalog product) — leave placeholder empty
                PluginContext.Log.Info($"GetDishPrice: product not found for itemId={itemId}");
                return Content("", "text/plain; charset=utf-8");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"GetDishPrice error: {ex}");
                return Content("", "text/plain; charset=utf-8");
            }
        }

        /// <summary>
        /// Copies the name, price and id of a catalog product. A missing product and a thrown
        /// lookup both give null, and the exception is logged at info level.
        /// </summary>
        private DishPriceResult TryGetProduct(Guid id)
        {
            try
            {
                var foundProduct = PluginContext.Operations.TryGetProductById(id);
                if (foundProduct == null)
                    return null;
                
                return new DishPriceResult
                {
                    Name = foundProduct.Name,
                    Price = foundProduct.Price,
                    Id = foundProduct.Id.ToString(),
                };
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info($"TryGetProduct failed for {id}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Size results carry a name and id but no price. IsSize marks them, and GetDishPrice reads
        /// only their Name.
        /// </summary>
        private DishPriceResult TryGetSize(Guid id)
        {
            try
            {
                var size = PluginContext.Operations.TryGetProductSizeById(id);
                if (size == null)
                    return null;
                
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
        /// Looks both items up again by id and asks the catalog for the price with no price
        /// category at the local current time; a missing item or an exception gives null.
        /// </summary>
        private decimal? TryGetSizedPrice(Guid productId, Guid sizeId)
        {
            try
            {
                var product = PluginContext.Operations.TryGetProductById(productId);
                var size = PluginContext.Operations.TryGetProductSizeById(sizeId);
                if (product == null || size == null)
                    return null;

                return PluginContext.Operations.GetPrice(product, size, priceCategory: null, DateTime.Now);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info($"TryGetSizedPrice failed for product={productId}, size={sizeId}: {ex.Message}");
                return null;
            }
        }
    }
}
