using System;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.Arrivals.Services
{
	/// <summary>
	/// Service factory
	/// </summary>
	public class CloudServiceFactory : ICloudServiceFactory
	{
		/// <summary>
		/// DI service provider
		/// </summary>
		private readonly IServiceProvider serviceProvider;

		/// <summary>
		/// .ctor
		/// </summary>
		/// <param name="serviceProvider">DI service provider</param>
		public CloudServiceFactory(IServiceProvider serviceProvider)
		{
			// Fails at construction instead of on the first CreateService call.
			this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
		}

		/// <summary>
		/// Create service
		/// </summary>
		public T CreateService<T>()
		{
			// GetService yields null for an unregistered type, so a reference-type T comes back
			// null rather than throwing.
			return (T)this.serviceProvider.GetService(typeof(T));
		}
	}
}
