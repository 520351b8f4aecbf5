/*
 * Resource operations used by ResourcesController. GetArrivalsResourceById returns an open
 * FileStream, or null when nothing is found. The caller owns the stream: it is either streamed out
 * in the response or disposed directly.
 */
using System.Threading.Tasks;
using Brarovo.Front.Api.Arrivals.Services.Contracts;
using System.IO;

namespace Brarovo.Front.Api.Arrivals.Services.Interfaces
{
    public interface IResourcesService
    {
        Task CacheResources(string[] resourceUris, bool? isInitStart = false);
        Task<FileStream> GetArrivalsResourceById(GetResourceByIdRequest request);
        string GetCounter(CounterRequestDto dto, System.Threading.CancellationToken cancellationToken);
        string GetRandomCounter();
    }
}
