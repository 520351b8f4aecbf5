/*
 * Settings that ResourcesService.GetCounter turns into one HTTP request: the target, the verb, the
 * timeout, which credentials to attach and an optional JSON body.
 */
namespace Brarovo.Front.Api.Arrivals.Services
{
    public class CounterRequestDto
    {
        public string Url { get; set; } = string.Empty;
        public string Method { get; set; } = "GET"; // GET/POST
        public int TimeoutSec { get; set; } = 5;
        public string AuthType { get; set; } = "None"; // None / Basic / Query API key / Bearer Token / Header API key
        public string BearerToken { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Pre-encoded Basic credential, used as is only when Username and Password are both blank.
        /// </summary>
        public string BasicDirect { get; set; }
        public string ApiKey { get; set; }
        public string Body { get; set; }
    }
}
