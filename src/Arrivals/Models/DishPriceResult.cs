/*
 * Plain data carrier for one dish's name, price and id, plus an IsSize flag; no logic.
 */
namespace Brarovo.Front.Api.Arrivals.Models {
    public class DishPriceResult {
        public string Name {
            get; set;
        }

        public decimal Price {
            get; set;
        }

        public string Id {
            get; set;
        }

        public bool IsSize {
            get; set;
        }
    }
}
