/*
 * Body of a client log post. IsError trims and lowercases Level, so " Error " counts as an error
 * and a null Level does not.
 */
using System;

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
