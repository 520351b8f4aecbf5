/*
 * Reports the host terminal's id and name with the fixed product value "arrivals". If the lookup
 * throws, a warning is logged; a throw or a null host leaves both fields null in an ordinary 200
 * response.
 */
using System;
using Microsoft.AspNetCore.Mvc;
namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public class TerminalInfoController : ControllerBase
    {
        private const string Product = "arrivals";

        [HttpGet]
        public IActionResult Get()
        {
            PluginContext.Log.Info("[terminalInfo] Get request received.");
            Guid? terminalId = null;
            string terminalName = null;

            try
            {
                var host = PluginContext.Operations.GetHostTerminal();
                terminalId = host?.Id;
                terminalName = host?.Name;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"[terminalInfo] Unable to resolve host terminal: {ex.Message}");
            }

            return Ok(new { terminalId, terminalDisplayName = terminalName, product = Product });
        }
    }
}
