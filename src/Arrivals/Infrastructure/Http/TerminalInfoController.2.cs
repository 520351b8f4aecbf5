/*
 * Reports the host terminal's id and name with a fixed product tag, and answers 200 even when the
 * terminal cannot be found.
 */
using Microsoft.AspNetCore.Mvc;
using System;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http {
    /// <summary>
    /// Возвращает идентификатор и имя хост-терминала, полученного через <c>PluginContext.Operations.GetHostTerminal()</c>.
    ///
    /// Контракт ответа:
    /// <code>{ "id": "&lt;Guid&gt;|null", "name": "&lt;string&gt;|null", "product": "arrivals" }</code>
    /// </summary>
    public class TerminalInfoController : ControllerBase {
        private const string Product = "arrivals";

        [HttpGet]
        public IActionResult Get() {
            PluginContext.Log.Info("[terminalInfo] Get request received.");
            Guid? terminalId = null;
            string terminalName = null;
            // A null terminal or a throwing lookup both leave id and name null, so the caller sees
            // nulls instead of an error status.
            try {
                var terminal = PluginContext.Operations.GetHostTerminal();
                terminalId = terminal?.Id;
                terminalName = terminal?.Name;
            }
            catch (Exception ex) {
                PluginContext.Log.Warn("[terminalInfo] Unable to resolve host terminal: " + ex.Message);
            }
            return Ok(new {
                id = terminalId,
                name = terminalName,
                product = Product
            });
        }
    }
}
