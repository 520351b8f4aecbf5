using System.Runtime.Serialization;

namespace Brarovo.Front.Api.Arrivals.Services.Contracts
{
    /// <summary>
    /// DTO для отправки информации о скриншоте на iikoWeb.
    /// </summary>
    [DataContract]
    public class PluginScreenshotDto
    {
        /// <summary>
        /// Идентификатор скриншота.
        /// </summary>
        [DataMember(Name = "id", IsRequired = true)]
        public string Id { get; set; }

        /// <summary>
        /// URL загруженного скриншота в ImagesProcess.
        /// </summary>
        [DataMember(Name = "screenshotUrl", IsRequired = true)]
        public string ScreenshotUrl { get; set; }

        /// <summary>
        /// Время получения скриншота (yyyy-MM-dd HH:mm:ss).
        /// </summary>
        [DataMember(Name = "screenshotAt", IsRequired = true)]
        public string ScreenshotAt { get; set; }

        /// <summary>
        /// Разрешение экрана терминала (WxH).
        /// </summary>
        [DataMember(Name = "resolution")]
        public string Resolution { get; set; }

        /// <summary>
        /// Код отображения.
        /// </summary>
        [DataMember(Name = "displayCode")]
        public string DisplayCode { get; set; }
    }
}
