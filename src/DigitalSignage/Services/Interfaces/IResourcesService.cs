/*
 * Contract for caching and serving arrivals resources and for producing counter strings; callers
 * of GetArrivalsResourceById treat a null stream as an unknown resource.
 */
using System.IO;
using System.Threading.Tasks;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;
using System.Threading;

namespace Brarovo.Front.Api.DigitalSignage.Services.Interfaces
{
    public interface IResourcesService
    {
        Task CacheResources(string[] resourceUris, bool? isInitStart = false);

        Task<FileStream> GetArrivalsResourceById(GetResourceByIdRequest request);
        string GetCounter(CounterRequestDto dto, CancellationToken cancellationToken);
        string GetRandomCounter();
    }
}
