/*
 * Holds one stored terminal settings record: an id, a revision number and untyped data.
 */
using System;

namespace Brarovo.Front.Api.Arrivals.Storage.Contracts.Entities
{
    public sealed class TerminalSetting
    {
        public Guid Id { get; set; }
        public long Revision { get; set; }
        public object Data { get; set; }
    }
}
