/*
 * Hands out services by type from an IServiceProvider given at construction, which must not be
 * null; CreateService casts whatever the provider returns to T.
 */
using System;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.Arrivals.Services
{
    public class CloudServiceFactory : ICloudServiceFactory
    {
        public CloudServiceFactory(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public T CreateService<T>() => (T)serviceProvider.GetService(typeof(T));

        private readonly IServiceProvider serviceProvider;
    }
}
