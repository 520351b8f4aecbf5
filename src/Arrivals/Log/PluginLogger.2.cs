/*
 * Instance wrapper that forwards each call to PluginContext.Log, so classes such as
 * ScreenshotController can take logging as a constructor dependency.
 */
using System;

namespace Brarovo.Front.Api.Arrivals.Log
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
