/*
 * Receives log posts from the display and writes them to the client log file, at error level when
 * the request says so and at info level otherwise.
 */
using Brarovo.Front.Api.Arrivals.Hubs;
using Brarovo.Front.Api.Arrivals.Log;
using Microsoft.AspNetCore.Mvc;


namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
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
