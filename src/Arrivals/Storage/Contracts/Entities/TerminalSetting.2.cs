/*
 * Record that FileDataContext writes as the entire JSON content of the data file.
 */
using System;

namespace Brarovo.Front.Api.Arrivals.Storage.Contracts.Entities
{
    public sealed class TerminalSetting
    {
        public Guid Id { get; set; }
        public long Revision { get; set; }
        public Object Data { get; set; }        
    }
}
