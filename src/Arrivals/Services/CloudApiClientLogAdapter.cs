/*
 * Adapts the plugin's PluginLogger to the cloud client's logging interface, passing each Info,
 * Warn and Error call on unchanged, with the exception when one is given.
 */
using System;
using Brarovo.Front.Api.Arrivals.Log;
using ICloudApiClientLog = Brarovo.Front.Api.CloudApi.Client.ICloudApiClientLog;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Bridges <see cref="PluginLogger"/> into the <see cref="Brarovo.Front.Api.CloudApi.Client"/>
    /// logging abstraction, so the hosted client's diagnostics land in the plugin's own log.
    /// </summary>
    public sealed class CloudApiClientLogAdapter : ICloudApiClientLog
    {
        private readonly PluginLogger log;

        public CloudApiClientLogAdapter(PluginLogger log)
        {
            // A null logger is rejected here, so the forwarding methods need no null check.
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <inheritdoc />
        public void Info(string message) => log.Info(message);

        /// <inheritdoc />
        public void Warn(string message) => log.Warn(message);

        /// <inheritdoc />
        public void Error(string message) => log.Error(message);

        /// <inheritdoc />
        public void Error(string message, Exception exception) => log.Error(message, exception);
    }
}
