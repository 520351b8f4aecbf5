// Stand-in for the cloud API client (Brarovo.Front.Api.CloudApi.Client): only the members this
// plug-in calls. CallWeb posts JSON over HTTP to the address in the CLOUD_API_ADDRESS environment
// variable (a server on this machine); without it the cloud counts as unreachable.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.CloudApi.Client
{
    public interface ICloudApiClientLog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface ICloudApiExternalOperations
    {
        TResponse CallExternalOperation<TRequest, TResponse>(int pluginModuleId, string serviceName, string operationName,
            TRequest request, SerializationBinder binder = null);

        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<TRequest, TResponse> handler);
    }

    public interface ICloudServiceFactory
    {
        T CreateService<T>();
    }

    public enum ExternalOperationCallingExceptionReason { NotFound, TimedOut, Other }

    public class ExternalOperationCallingException : Exception
    {
        public ExternalOperationCallingException(ExternalOperationCallingExceptionReason reason, string message, Exception innerException)
            : base(message, innerException)
        {
            Reason = reason;
        }

        public ExternalOperationCallingExceptionReason Reason { get; }
    }

    /// <summary>
    /// Holds the one service factory of the process; a second registration is refused.
    /// </summary>
    public class CloudContext : IDisposable
    {
        private static readonly object Sync = new object();
        private static ICloudServiceFactory registered;

        public static ICloudServiceFactory Factory => registered;

        public void Register(ICloudServiceFactory factory)
        {
            lock (Sync)
            {
                if (registered != null)
                    throw new ArgumentException("The cloud service factory has already been registered.", nameof(factory));
                registered = factory ?? throw new ArgumentNullException(nameof(factory));
            }
        }

        public void Dispose()
        {
            lock (Sync)
                registered = null;
        }
    }

    public class CloudApiClient
    {
        private readonly ICloudApiClientLog log;

        public CloudApiClient()
        {
        }

        public CloudApiClient(ICloudApiClientLog log, ICloudApiExternalOperations externalOperations)
        {
            this.log = log;
        }

        public TResponse CallWeb<TRequest, TResponse>(string route, TRequest request)
        {
            return JsonConvert.DeserializeObject<TResponse>(Post(route, request));
        }

        public void CallWeb<TRequest>(string route, TRequest request, IDictionary<string, string> headers)
        {
            Post(route, request, headers);
        }

        private string Post(string route, object request, IDictionary<string, string> headers = null)
        {
            var address = Environment.GetEnvironmentVariable("CLOUD_API_ADDRESS");
            if (string.IsNullOrWhiteSpace(address))
                throw new HttpRequestException("Cloud API is not reachable: CLOUD_API_ADDRESS is not set.");
            using (var client = new HttpClient { BaseAddress = new Uri(address.TrimEnd('/') + "/") })
            using (var message = new HttpRequestMessage(HttpMethod.Post, route))
            {
                message.Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                foreach (var header in headers ?? new Dictionary<string, string>())
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                log?.Info($"CloudApiClient POST {route}");
                var response = client.SendAsync(message).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}
