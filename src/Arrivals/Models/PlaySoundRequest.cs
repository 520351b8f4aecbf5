/*
 * Plain data carrier for a sound play request: file path, display id, code, and the order and
 * kitchen order ids.
 */
namespace Brarovo.Front.Api.Arrivals.Models {
    public class PlaySoundRequest {
        public string SoundFilePath {
            get; set;
        }

        public string DisplayId {
            get; set;
        }

        public string Code {
            get; set;
        }

        public string OrderId {
            get; set;
        }

        public string KitchenOrderId {
            get; set;
        }
    }
}
