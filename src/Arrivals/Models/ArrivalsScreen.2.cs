/*
 * Plain holder for what one arrivals screen needs: presentation images, settings, system info
 * headers and the list of orders. None of the four properties is initialized here, so each stays
 * null until set.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Arrivals.Models {
    public class ArrivalsScreen {
        public PresentationImages PresentationImages {
            get; set;
        }

        public Settings Settings {
            get; set;
        }

        public SystemInfoHeaders SystemInfo {
            get; set;
        }

        public List< Order > Orders {
            get; set;
        } 
    }

}
