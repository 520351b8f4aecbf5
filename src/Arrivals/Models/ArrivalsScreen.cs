using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Arrivals.Models
{
    public class ArrivalsScreen
    {
        /// <summary>
        /// The one screen of the process, shared by both web hosts.
        /// </summary>
        public static ArrivalsScreen Instance { get; } = new ArrivalsScreen();

        public List<Order> Orders { get; set; }
        public int ScreenRotation { get; set; }

        /// <summary>
        /// Drops null orders and sorts ascending by Number. Ties keep their order because OrderBy
        /// is stable. A null list is left null.
        /// </summary>
        public void SortOrdersByNumber()
        {
            if (Orders == null)
            {
                return;
            }

            Orders = Orders.Where(x => x != null).OrderBy(x => x.Number).ToList();
        }
    }
}
