/*
 * Collects, for one order in one display, the areas and popups it goes to and the single rejection
 * that counts, which is the one from the rule with the highest index.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
    /// <summary>
    /// What the rules decided about one order in one display's context, with the reason it was
    /// rejected for.
    /// </summary>
    public sealed class OrderDecision
    {
        public List<string> Areas { get; } = new List<string>();

        public List<string> Popups { get; } = new List<string>();

        public OrderRejection Rejection { get; private set; }

        /// <summary>
        /// An order counts as shown when it has at least one area or popup, whatever rejection is
        /// also stored.
        /// </summary>
        public bool IsShown => Areas.Count > 0 || Popups.Count > 0;

        internal void AddRejection(OrderRejection rejection)
        {
            // Keeps the rejection with the highest RuleIndex; on a tie the first one stays.
            if (Rejection == null || rejection.RuleIndex > Rejection.RuleIndex)
            {
                Rejection = rejection;
            }
        }
    }
}
