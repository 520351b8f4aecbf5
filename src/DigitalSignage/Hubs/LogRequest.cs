/*
 * Carries one client log entry; IsError compares Level trimmed and case-insensitively, so a null
 * Level never counts as an error.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Hubs
{
    public class LogRequest
    {
        public string Level { get; set; }
        public object Data { get; set; }
        public DateTime? Time { get; set; }

        public bool IsError()
        {
            return Level?.Trim().ToLower() == "error";
        }
    }
}
