/*
 * Accepts log entries posted by clients and writes them through ClientLogger. Entries whose level
 * is error go to Error, and every other level, including a missing one, goes to Info. A new
 * ClientLogger is built for each controller instance.
 */
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.DigitalSignage.Hubs;
using Brarovo.Front.Api.DigitalSignage.Log;

namespace Brarovo.Front.Api.DigitalSignage.Infrastructure.Http
{
    public class ClientLoggerController : ControllerBase
    {
        private readonly ClientLogger clientLogger;
        public ClientLoggerController()
        {
            clientLogger = new ClientLogger();
        }

        [HttpPost]
        public void Log([FromBody] LogRequest request)
        {
            if (request.IsError())
            {
                clientLogger.Error(request.Data, request.Time);
                return;
            }

            clientLogger.Info(request.Data, request.Time);
        }
    }
}
