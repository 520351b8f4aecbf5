using System.Runtime.Serialization;

namespace Brarovo.Front.Api.Arrivals.Services.Contracts
{
    /// <summary>
    /// Запрос на сохранение скриншота в Arrivals.
    /// </summary>
    [DataContract]
    public class SaveScreenshotRequest
    {
        /// <summary>
        /// Идентификатор скриншота, назначенный на iikoWeb.
        /// </summary>
        [DataMember(Name = "screenshotId")]
        public string ScreenshotId { get; set; }

        /// <summary>
        /// Base64 изображения скриншота (возможно с data URI префиксом).
        /// </summary>
        [DataMember(Name = "screenshot", IsRequired = true)]
        public string Screenshot { get; set; }

        /// <summary>
        /// Разрешение экрана терминала (WxH).
        /// </summary>
        [DataMember(Name = "resolution", IsRequired = true)]
        public string Resolution { get; set; }

        /// <summary>
        /// Код отображения.
        /// </summary>
        [DataMember(Name = "displayCode", IsRequired = false)]
        public string DisplayCode { get; set; }
    }
}
