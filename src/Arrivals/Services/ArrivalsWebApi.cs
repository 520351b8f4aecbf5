namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Registered in Startup for the hosts' services; nothing resolves it yet.
    /// </summary>
    public class ArrivalsWebApi
    {
    }
}
