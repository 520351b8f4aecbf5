/*
 * Builds cloud client services by asking the supplied IServiceProvider for the requested type.
 */
using System;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.Arrivals.Services
{
    public class CloudServiceFactory : ICloudServiceFactory
    {
        private readonly IServiceProvider serviceProvider;

        public CloudServiceFactory(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public T CreateService<T>()
        {
            // If the provider returns an object of the wrong type, the cast throws.
            return (T)serviceProvider.GetService(typeof(T));
        }
    }
}
