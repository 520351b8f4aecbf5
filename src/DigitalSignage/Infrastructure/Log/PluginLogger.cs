/*
 * Forwards info and error messages, with an optional exception, unchanged to the shared
 * PluginContext.Log and keeps no state of its own.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Infrastructure.Log
{
    public sealed class PluginLogger
    {
        public void Info(string message)
        {
            PluginContext.Log.Info(message);
        }

        public void Error(string message)
        {
            PluginContext.Log.Error(message);
        }

        public void Error(string message, Exception exc)
        {
            PluginContext.Log.Error(message, exc);
        }
    }
}
