/*
 * Carries a log entry; IsError matches "error" in any case, ignoring surrounding spaces, e.g. "
 * Error ".
 */
using System;
using Brarovo.Front.Api.Arrivals.Log;

namespace Brarovo.Front.Api.Arrivals.Hubs
{
    public class LogRequest
    {
        public string Level { get; set; }
        public object Data { get; set; }
        public DateTime? Time { get; set; }

        public bool IsError() => Level?.Trim().ToLower() == "error";
    }
}
