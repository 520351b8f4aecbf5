using Microsoft.AspNetCore.Mvc;
namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    /// <summary>
    /// Answers a bare "/api": which service this is and its version.
    /// </summary>
    public class MexController : ControllerBase
    {
        [HttpGet]
        public IActionResult Get() =>
            Ok(new { service = ThisAssembly.AssemblyName, version = ThisAssembly.AssemblyInformationalVersion });
    }
}
