/*
 * Pairs a screen rotation value with display ids; the list starts empty, not null.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Arrivals.Models {
    public class ScreenUpdateNotification {
        public int ScreenRotation { get; set; }
        public List< string > DisplayIds { get; set; } = new List< string >();
    }
}
