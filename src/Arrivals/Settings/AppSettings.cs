/*
 * Holds every plugin setting as a plain object, with defaults set in the parameterless
 * constructor. The settings provider copies values between this object and the config file, fills
 * nulls from a fresh instance, and populates it from the legacy JSON through the AppSettingsRoot
 * wrapper. The nested ExternalApiService, TestExternalData and PickupCells objects group related
 * values and are stored as dotted keys. TerminalId and TerminalName are marked JsonIgnore and have
 * no entry in the provider's key table, so they are never read from or written to either settings
 * file.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Arrivals.Settings
{
    /// <summary>
    /// Настройки работы плагина, читаются из файла 'app.config' (секция appSettings).
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Настройки локации по ячейкам.
        /// </summary>
        public PickupCellsSettings PickupCells { get; set; } = new PickupCellsSettings();

        /// <summary>
        /// Every reference-typed setting gets a non-null default here, because NormalizeSettings
        /// creates a fresh instance and copies these values into any that are null. DisplayNumber,
        /// TerminalId and TerminalName are left null, and LogDebug is left false.
        /// </summary>
        public AppSettings()
        {
            // The two service addresses differ only in port, 9114 and 9116, and are stored as
            // plain text that the provider writes unchanged.
            this.ServiceAddress = "http://*:9114";
            this.LegacyServiceAddress = "http://*:9116";
            // Empty means the image host that ArrivalsImagesClient names.
            this.ImagesServiceAddress = "";
            this.ShowCustomerScreenWindow = false;
            this.AllowSingleDisplayForCustomerScreen = false;
            // Thirty seconds, which the provider writes in constant format as "00:00:30".
            this.DefaultCallTimeout = TimeSpan.FromSeconds(30);
            // One hour, which the provider writes as "01:00:00".
            this.UpdateFrequencyInSeconds = TimeSpan.FromMinutes(60);
            this.LogPerformance = false;
            // BaseUrl is an empty string rather than null, so the config entry is written with an
            // empty value and NormalizeSettings leaves it as it is.
            this.ExternalApiService = new ExternalApiServiceSettings()
            {
                IsActive = false,
                BaseUrl = ""
            };
            this.ScreenRotation = 0;
            this.WorkWithoutKitchen = false;
            this.HideExternalNumbers = false;
            this.TestExternalData = new TestExternalData()
            {
                IsActive = false,
                Key = "key",
                Value = "value"
            };
            // This assignment replaces the instance created by the property initializer, so the
            // constructor's values are the ones that count.
            this.PickupCells = new PickupCellsSettings()
            {
                IsActive = false,
                ExternalDataKey = PickupCellsSettings.DefaultExternalDataKey
            };
        }

        public string ServiceAddress { get; set; }
        
        public string LegacyServiceAddress { get; set; }

        /// <summary>
        /// Адрес сервиса изображений для скриншотов.
        /// </summary>
        public string ImagesServiceAddress { get; set; }

        public bool ShowCustomerScreenWindow { get; set; }
        
        public bool AllowSingleDisplayForCustomerScreen { get; set; }

        /// <summary>
        /// Null means no display number is set; the provider writes it as an empty value and reads
        /// an empty or blank value back as null.
        /// </summary>
        public int? DisplayNumber { get; set; }

        public TimeSpan DefaultCallTimeout { get; set; }

        public TimeSpan UpdateFrequencyInSeconds { get; set; }

        public bool LogPerformance { get; set; }
        
        /// <summary>
        /// Настройки использования внешнего источника заказов.
        /// </summary>
        public ExternalApiServiceSettings ExternalApiService { get; set; }
        
        /// <summary>
        /// Идентификатор терминала.
        /// </summary>
        [JsonIgnore]
        public Guid? TerminalId { get; set; }
        
        /// <summary>
        /// Наименование терминала.
        /// </summary>
        [JsonIgnore]
        public string TerminalName { get; set; }

        /// <summary>
        /// Поворот экрана.
        /// </summary>
        public int ScreenRotation { get; set; }

        /// <summary>
        /// Работа без кухни.
        /// </summary>
        public bool WorkWithoutKitchen { get; set; }
        
        /// <summary>
        /// Скрывать внешние номера.
        /// </summary>
        public bool HideExternalNumbers { get; set; }

        /// <summary>
        /// Подробное логирование.
        /// </summary>
        public bool LogDebug { get; set; }

        /// <summary>
        /// Также показывать заказы кухни вне группы терминала.
        /// </summary>
        public bool ShowKitchenOrderFromAllGroup { get; set; }

        /// <summary>
        /// Тестовые данные внешнего источника заказов.
        /// </summary>
        public TestExternalData TestExternalData { get; set; }
    }
    
    /// <summary>
    /// Stored in the config file under the keys "ExternalApiService.IsActive" and
    /// "ExternalApiService.BaseUrl".
    /// </summary>
    public class ExternalApiServiceSettings
    {
        /// <summary>
        /// Использовать внешний источник данных.
        /// </summary>
        public bool IsActive { get; set; }
        
        /// <summary>
        /// Адрес внешнего источника данных.
        /// </summary>
        public string BaseUrl { get; set; }
    }
    
    /// <summary>
    /// Stored under "TestExternalData.IsActive", ".Key" and ".Value"; the defaults are inactive
    /// with the key "key" and the value "value".
    /// </summary>
    public class TestExternalData
    {
        /// <summary>
        /// Генерировать тестовые данные.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Тестовый ключ с данными.
        /// </summary>
        public string Key { get; set; }
        
        /// <summary>
        /// Тестовое значение.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// Настройки локации по ячейкам.
    /// </summary>
    public class PickupCellsSettings
    {
        /// <summary>
        /// Ключ по умолчанию для получения данных о доступных ячейках из внешнего источника.
        /// </summary>
        public const string DefaultExternalDataKey = "braleria.lanlafen.pickup.cells";

        /// <summary>
        /// Использование функционала локации по ячейкам.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Ключ для получения данных о доступных ячейках из внешнего источника.
        /// </summary>
        public string ExternalDataKey { get; set; } = DefaultExternalDataKey;
    }

    /// <summary>
    /// Корневой объект устаревшего файла настроек 'appsettings.json'.
    /// </summary>
    public class AppSettingsRoot
    {
        /// <summary>
        /// The provider finds this top-level property in the legacy JSON by a case-insensitive name
        /// match and populates AppSettings from its object only.
        /// </summary>
        public AppSettings AppSettings { get; set; }
    }
}
