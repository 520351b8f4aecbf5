/*
 * Forwards each message to the plugin's static log at the matching level, as an instance that can
 * be passed in through a constructor.
 */
using System;

namespace Brarovo.Front.Api.Arrivals.Log
{
    public sealed class PluginLogger
    {
        public void Info(string message) =>
            PluginContext.Log.Info(message);

        public void Warn(string message) =>
            PluginContext.Log.Warn(message);

        public void Error(string message) =>
            PluginContext.Log.Error(message);

        public void Error(string message, Exception exc) =>
            PluginContext.Log.Error(message, exc);
    }
}
