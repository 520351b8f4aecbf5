namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Buttons of the plug-in on the front screens. The plug-in adds none; InitButtons runs once per
    /// process from Startup.Configure.
    /// </summary>
    public class ButtonService
    {
        public void InitButtons()
        {
            PluginContext.Log.Info("ButtonService: no buttons to add.");
        }
    }
}
