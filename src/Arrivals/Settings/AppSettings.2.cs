using System;

namespace Brarovo.Front.Api.Arrivals.Settings
{
    public class AppSettings
    {
        public AppSettings()
        {
            this.ServiceAddress = "http://*:9114";
            this.LegacyServiceAddress = "http://*:9116";
            this.ShowCustomerScreenWindow = false;
            this.AllowSingleDisplayForCustomerScreen = false;
            this.DefaultCallTimeout = TimeSpan.FromSeconds(30);
            this.UpdateFrequencyInSeconds = TimeSpan.FromMinutes(60);
            this.LogPerformance = false;
            this.ExternalApiService = new ExternalApiServiceSettings { IsActive = false, BaseUrl = "" };
            this.ScreenRotation = 0;
            this.WorkWithoutKitchen = false;
            this.HideExternalNumbers = false;
            this.TestExternalData = new TestExternalData() { IsActive = false, Key = "key", Value = "value" };
        }

        /// <summary>
        /// Уникальный сетевой адрес для текущего экземпляра приложения
        /// </summary>
        public string ServiceAddress { get; set; }
        public string LegacyServiceAddress { get; set; }

        /// <summary>
        /// Флаг запуска отдельного приложения с выводом информации о статусе блюда и предоставлением скриншотов
        /// </summary>
        public bool ShowCustomerScreenWindow { get; set; }

        /// <summary>
        /// Флаг, указывающий, что даже при одном мониторе, на нем запускается окно со статусом блюда и со скриншотом, если тип виджета Screenshot
        /// </summary>
        public bool AllowSingleDisplayForCustomerScreen { get; set; }

        /// <summary>
        /// Индекс монитора для вывода окна со статусом блюда и скриншотом. Если null, выбирается второй монитор
        /// </summary>
        public int? DisplayNumber { get; set; }

        /// <summary>
        /// Таймаут вызова клиента, который не задал собственное свойство CallTimeout
        /// </summary>
        public TimeSpan DefaultCallTimeout { get; set; }

        /// <summary>
        /// Частота обновления неактивных настроек 
        /// </summary>
        public TimeSpan UpdateFrequencyInSeconds { get; set; }

        /// <summary>
        /// Ведение журнала производительных событий
        /// </summary>
        public bool LogPerformance { get; set; }

        public ExternalApiServiceSettings ExternalApiService { get; set; }

        /// <summary>
        /// Ид текущего терменала - будет задан перед OnFrontInit
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Guid? TerminalId { get; set; }

        /// <summary>
        /// Название текущего терменала - будет задан перед OnFrontInit
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string TerminalName { get; set; }

        public int ScreenRotation { get; set; }

        public bool WorkWithoutKitchen { get; set; }

        public bool HideExternalNumbers { get; set; }

        public bool LogDebug { get; set; }

        public TestExternalData TestExternalData { get; set; }
    }

    public class ExternalApiServiceSettings
    {
        public bool IsActive { get; set; }

        public string BaseUrl { get; set; }
    }

    public class TestExternalData 
    {
        public bool IsActive { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
