/*
 * Holds a status, a mode and a table list that starts empty rather than null.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Arrivals.Models {
    public class StatusTableFilter {
        public string Status { get; set; }
        public string Mode { get; set; }
        public List< string > Tables { get; set; } = new List< string >();
    }
}
