/*
 * HTTP endpoint that writes log entries sent by screens to the client log file, through
 * ClientLogger.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Arrivals.Hubs;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Services.Contracts;
using Brarovo.Front.Api.Arrivals.Services.Interfaces;
using Brarovo.Front.Api.Arrivals.Services;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public class ClientLoggerController : ControllerBase
    {
        private readonly ClientLogger clientLogger;

        public ClientLoggerController()
        {
            // ASP.NET Core creates a controller for each request, so each request also gets a new
            // ClientLogger.
            clientLogger = new ClientLogger();
        }

        [HttpPost]
        public void Log([FromBody] LogRequest request)
        {
            // Only the level "error" goes to Error. Every other level, including a missing one, is
            // written as INFO.
            if (request.IsError())
            {
                clientLogger.Error(request.Data, request.Time);
            }
            else
            {
                clientLogger.Info(request.Data, request.Time);
            }
        }
    }
}
