/*
 * Loads and saves AppSettings as "add" key/value entries inside the appSettings section of an XML
 * app.config in the plugin config directory. Load follows one of three paths: it reads an existing
 * file and merges its values onto defaults, migrates a legacy appsettings.json when no config file
 * exists, or otherwise writes a new file with defaults. A static Descriptors table pairs each key
 * with a text getter and a parsing setter, and drives reading, writing and the key list. Load
 * stores the file path in shared static state that SaveAppSettings reuses, both run under one
 * lock, and every write goes through a temporary file while keeping unrelated entries in the
 * document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Brarovo.Front.Api.Arrivals.Properties;
using System.Xml.Linq;

namespace Brarovo.Front.Api.Arrivals.Settings
{
    /// <summary>
    /// Провайдер настроек работы плагина, хранит настройки между сеансами работы
    /// в файле 'app.config' в каталоге конфигурационных файлов.
    /// Настройки из устаревшего 'appsettings.json' при первом запуске переносятся автоматически.
    /// </summary>
    public class AppSettingsProvider
    {
        /// <summary>
        /// Имя файла с настройками.
        /// </summary>
        public const string SettingsFileName = "app.config";

        /// <summary>
        /// Устаревшее имя файла с настройками.
        /// </summary>
        public const string LegacySettingsFileName = "appsettings.json";

        /// <summary>
        /// Суффикс файла с устаревшими настройками после их переноса в 'app.config'.
        /// </summary>
        private const string LegacySettingsBackupSuffix = ".migrated";

        /// <summary>
        /// Суффикс файла с повреждёнными настройками, пересозданными с настройками по умолчанию.
        /// </summary>
        private const string BrokenSettingsBackupSuffix = ".bak";

        /// <summary>
        /// These names follow the standard .NET app.config layout: a configuration root, an
        /// appSettings section, and add elements with key and value attributes.
        /// </summary>
        private const string ConfigurationElementName = "configuration";
        private const string AppSettingsElementName = "appSettings";
        private const string AddElementName = "add";
        private const string KeyAttributeName = "key";
        private const string ValueAttributeName = "value";

        /// <summary>
        /// Serializes Load and SaveAppSettings within the process, so settingsPath and the file are
        /// never changed by two threads at once.
        /// </summary>
        private static readonly object SyncRoot = new object();
        
        /// <summary>
        /// Путь к файлу с настройками — задаётся при загрузке, используется при сохранении.
        /// </summary>
        private static string settingsPath;

        /// <summary>
        /// Ключи настроек в том виде, как они записаны в файл 'app.config'.
        /// </summary>
        public static IReadOnlyList<string> SettingKeys
        {
            // Builds a new array on each call, in Descriptors order. Keys are property names, and
            // nested ones are joined with a dot, for example "PickupCells.ExternalDataKey";
            // missing keys are appended to the file in this same order.
            get { return Descriptors.Select(d => d.Key).ToArray(); }
        }

        /// <summary>
        /// Загрузка настроек из каталога конфигурационных файлов плагинов ('<paramref name="configsDirectory"/>/app.config').
        /// Если файла с настройками нет — создаётся с настройками по умолчанию.
        /// При ошибке чтения/записи возвращает настройки по умолчанию.
        /// </summary>
        public static AppSettings Load(string configsDirectory)
        {
            if (configsDirectory == null)
            {
                throw new ArgumentNullException(nameof(configsDirectory));
            }

            lock (SyncRoot)
            {
                // Set before any branch, so a later SaveAppSettings targets this directory even
                // when Load falls back to defaults.
                settingsPath = Path.Combine(configsDirectory, SettingsFileName);
                var legacySettingsPath = Path.Combine(configsDirectory, LegacySettingsFileName);

                // An existing app.config always wins; in that case a legacy file is only reported,
                // never migrated.
                if (File.Exists(settingsPath))
                {
                    return LoadSavedSettings(settingsPath, legacySettingsPath);
                }

                if (!File.Exists(legacySettingsPath))
                {
                    var defaultSettings = new AppSettings();
                    // The file does not exist on this path, so WriteSettings builds a new
                    // document. The defaults are returned even if the write fails; the failure is
                    // only logged.
                    if (WriteSettings(settingsPath, defaultSettings, overwriteExisting: false))
                    {
                        PluginContext.Log.Info($"AppSettingsProvider: '{settingsPath}' created with default values.");
                    }
                    return defaultSettings;
                }

                // Настройки из устаревшего 'appsettings.json' переносятся в 'app.config'.
                var legacySettings = ReadLegacySettings(legacySettingsPath);
                // Null means the legacy file could not be read at all. No app.config is created,
                // so the next start retries the migration from the untouched JSON.
                if (legacySettings == null)
                {
                    PluginContext.Log.Warn("AppSettingsProvider: settings migration postponed, default values will be used until next start.");
                    return new AppSettings();
                }

                // The legacy file is archived only after a successful write, so a failed write
                // leaves it in place for the next start. Malformed JSON produces defaults rather
                // than null, so in that case defaults are migrated and the JSON is archived.
                if (WriteSettings(settingsPath, legacySettings, overwriteExisting: false))
                {
                    PluginContext.Log.Info($"AppSettingsProvider: settings imported from '{legacySettingsPath}' into '{settingsPath}'.");
                    ArchiveLegacySettings(legacySettingsPath);
                }
                return legacySettings;
            }
        }

        /// <summary>
        /// Сохранение настроек в файл 'app.config' — по тому же пути, по которому выполнялась загрузка.
        /// </summary>
        public static bool SaveAppSettings(AppSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            lock (SyncRoot)
            {
                // settingsPath is still null if Load never ran; the integration's config directory
                // is used instead.
                var path = settingsPath ?? Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), SettingsFileName);
                PluginContext.Log.Info($"AppSettingsProvider: saving settings to '{path}'...");
                // NormalizeSettings fills nulls in the caller's own object and returns it. With
                // overwrite on, changed values replace the file's values, and an unchanged file is
                // not rewritten.
                var result = WriteSettings(path, NormalizeSettings(settings), overwriteExisting: true);
                if (result)
                {
                    PluginContext.Log.Info($"AppSettingsProvider: saving settings to '{path}'... done");
                }

                return result;
            }
        }

        #region Чтение и запись 'app.config'

        /// <summary>
        /// Настройки уже есть — применяем только те, которые в файле присутствуют и читаются корректно.
        /// Существующие значения в файле не перезаписываются, некорректные значения выводятся в лог.
        /// Ключи, отсутствующие в файле, дописываются в конец секции appSettings.
        /// </summary>
        private static AppSettings LoadSavedSettings(string path, string legacySettingsPath)
        {
            Dictionary<string, string> values;
            try
            {
                // Throws on malformed XML or on a root other than configuration; both cases are
                // treated as a broken file.
                values = ReadValues(path);
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error(
                    $"AppSettingsProvider: '{path}' is broken, it will be renamed and recreated with default values. Error: {exc.Message}", exc);
                var defaultSettings = new AppSettings();
                // The defaults are written only if the broken file was renamed, so it is never
                // overwritten. If the rename fails, defaults are returned and the file stays as it
                // is.
                if (BackupBrokenSettings(path))
                {
                    WriteSettings(path, defaultSettings, overwriteExisting: false);
                }

                return defaultSettings;
            }

            // Starting from defaults means keys that are absent or invalid keep their default
            // values.
            var settings = new AppSettings();
            foreach (var descriptor in Descriptors)
            {
                // Lookup ignores case. For example, "ScreenRotation" = "90" sets 90, while
                // "LogDebug" = "yes" fails bool.TryParse, logs a warning and stays false.
                if (values.TryGetValue(descriptor.Key, out var value) && !descriptor.TrySet(settings, value))
                {
                    PluginContext.Log.Warn(
                        $"AppSettingsProvider: invalid value '{value}' for setting '{descriptor.Key}' in '{path}', default value will be used.");
                }
            }

            // Values read from the file are never null, so here this mainly replaces an empty
            // PickupCells.ExternalDataKey with the default key.
            settings = NormalizeSettings(settings);
            if (Descriptors.Any(d => !values.ContainsKey(d.Key)))
            {
                // Writing without overwrite appends only the missing keys with their current
                // values. Entries already in the file, even invalid ones, stay exactly as written.
                WriteSettings(path, settings, overwriteExisting: false);
            }

            if (File.Exists(legacySettingsPath))
            {
                PluginContext.Log.Warn($"AppSettingsProvider: '{legacySettingsPath}' is ignored, settings are taken from '{path}'.");
            }

            PluginContext.Log.Info($"AppSettingsProvider: settings loaded from '{path}'.");
            return settings;
        }

        private static Dictionary<string, string> ReadValues(string path)
        {
            var document = XDocument.Load(path);
            // Comparing LocalName ignores any XML namespace on the root. A missing root gives
            // null, which also throws.
            if (document.Root?.Name.LocalName != ConfigurationElementName)
            {
                throw new InvalidDataException($"Root element '{ConfigurationElementName}' not found.");
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var appSettingsSection = GetAppSettingsSection(document);
            if (appSettingsSection == null)
            {
                // With no section, every setting keeps its default, and every key is later
                // appended as missing.
                return values;
            }

            // Only direct add children are read; any other element in the section is ignored.
            foreach (var element in appSettingsSection.Elements(AddElementName))
            {
                var key = (string)element.Attribute(KeyAttributeName);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    // Duplicate keys, including ones that differ only in case, resolve to the last
                    // entry. A missing value attribute becomes empty: Bool and Int reject it, Text
                    // stores it as empty, and NullableInt reads it as null.
                    values[key] = (string)element.Attribute(ValueAttributeName) ?? string.Empty;
                }
            }

            return values;
        }

        /// <returns>
        /// <c>true</c> если настройки записаны или запись не потребовалась, <c>false</c> при ошибке.
        /// </returns>
        private static bool WriteSettings(string path, AppSettings settings, bool overwriteExisting)
        {
            try
            {
                // An existing document is loaded and edited in place, so unknown entries and
                // comments in it survive the write.
                var exists = File.Exists(path);
                var document = exists
                    ? XDocument.Load(path)
                    : CreateDocument();
                if (document.Root?.Name.LocalName != ConfigurationElementName)
                {
                    // Thrown inside the try, so a wrong root ends up in the catch and returns
                    // false without touching the file.
                    throw new InvalidDataException($"Root element '{ConfigurationElementName}' not found.");
                }

                var appSettingsSection = GetAppSettingsSection(document);
                if (appSettingsSection == null)
                {
                    appSettingsSection = new XElement(AppSettingsElementName);
                    document.Root.Add(appSettingsSection);
                }

                var addedKeys = false;
                foreach (var descriptor in Descriptors)
                {
                    var value = descriptor.Get(settings);
                    // Updates the last matching entry, the same one ReadValues lets win, so the
                    // entry that is written is the one that is later read.
                    var element = appSettingsSection.Elements(AddElementName)
                        .LastOrDefault(e => string.Equals((string)e.Attribute(KeyAttributeName), descriptor.Key, StringComparison.OrdinalIgnoreCase));
                    if (element == null)
                    {
                        // New entries go to the end of the section, in Descriptors order.
                        appSettingsSection.Add(new XElement(AddElementName,
                            new XAttribute(KeyAttributeName, descriptor.Key),
                            new XAttribute(ValueAttributeName, value)));
                        addedKeys = true;
                    }
                    else if (overwriteExisting && (string)element.Attribute(ValueAttributeName) != value)
                    {
                        // The comparison is ordinal text. An existing "true" differs from the
                        // written "True", so saving rewrites it.
                        element.SetAttributeValue(ValueAttributeName, value);
                        addedKeys = true;
                    }
                }

                // An existing file with nothing added or changed is left untouched. A new document
                // is always saved, because all its keys were just added.
                if (exists && !addedKeys)
                {
                    return true;
                }

                SaveDocument(document, path);
                return true;
            }
            catch (Exception exc)
            {
                // Any failure, from loading through saving, is logged and reported as false rather
                // than thrown.
                PluginContext.Log.Error($"AppSettingsProvider: unable to write settings to '{path}'. Error: {exc.Message}", exc);
                return false;
            }
        }

        private static XDocument CreateDocument()
        {
            // The spaces around the comment text keep it from touching '<!--' and '-->', since an
            // XML comment may not end with '-'. The empty appSettings section is filled by
            // WriteSettings.
            return new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement(ConfigurationElementName,
                    // Пробелы отделяют текст комментария от '<!--' и '-->'.
                    new XComment($" {GetConfigComment()} "),
                    new XElement(AppSettingsElementName)));
        }

        /// <summary>
        /// Текст комментария файла настроек (<see cref="Resources.AppConfigComment"/>) с заменой '--' на '-':
        /// внутри комментария такая последовательность запрещена спецификацией XML.
        /// </summary>
        internal static string GetConfigComment(string text = null)
        {
            // The text parameter lets callers supply their own text instead of the resource; a
            // null resource gives an empty comment.
            var comment = text ?? Resources.AppConfigComment ?? string.Empty;
            // A single Replace is not enough: "---" becomes "--", and only the next pass reduces
            // it to "-".
            while (comment.Contains("--"))
            {
                comment = comment.Replace("--", "-");
            }

            return comment;
        }

        private static XElement GetAppSettingsSection(XDocument document)
        {
            return document.Root?.Element(AppSettingsElementName);
        }

        private static void SaveDocument(XDocument document, string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                // Creates a missing config directory, so the first write into a new directory
                // succeeds.
                Directory.CreateDirectory(directory);
            }

            // The document is written to a sibling file first, so a failed save never leaves a
            // half-written app.config; any leftover temp file from earlier is overwritten.
            var tempPath = path + ".tmp";
            try
            {
                document.Save(tempPath);
                if (File.Exists(path))
                {
                    // Swaps the temp file in for the existing file in one step and keeps no backup
                    // copy.
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            finally
            {
                // Removes the temp file if the replace or move failed. Exceptions still propagate
                // to the catch in WriteSettings.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        #endregion
        
        #region Устаревшие настройки ('appsettings.json')

        /// <summary>
        /// Настройки из устаревшего 'appsettings.json'.
        /// При ошибке чтения файла возвращается null — миграция отложится до следующего запуска.
        /// Некорректные значения пропускаются с записью в лог (остальные настройки пользователя сохраняются).
        /// </summary>
        private static AppSettings ReadLegacySettings(string legacySettingsPath)
        {
            string json;
            try
            {
                json = File.ReadAllText(legacySettingsPath);
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error($"AppSettingsProvider: unable to read legacy settings '{legacySettingsPath}'. Error: {exc.Message}", exc);
                // Null tells Load to postpone migration, unlike a parse error, which returns
                // defaults.
                return null;
            }

            var settings = new AppSettings();
            JObject appSettingsToken;
            try
            {
                // If the matching property is not a JSON object, the cast yields null and the
                // missing-section warning below is logged.
                appSettingsToken = JObject.Parse(json).Properties()
                        .FirstOrDefault(p => string.Equals(p.Name, nameof(AppSettingsRoot.AppSettings), StringComparison.OrdinalIgnoreCase))
                        ?.Value
                    as JObject;
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error(
                    $"AppSettingsProvider: legacy settings '{legacySettingsPath}' are broken, default values will be used. Error: {exc.Message}", exc);
                // Malformed JSON yields defaults (not null), so Load still writes app.config and
                // archives the legacy file.
                return settings;
            }

            if (appSettingsToken == null)
            {
                PluginContext.Log.Warn($"AppSettingsProvider: legacy '{LegacySettingsFileName}' has no '{nameof(AppSettingsRoot.AppSettings)}' section, default values will be used.");
                return settings;
            }

            // JSON nulls are skipped, so the constructor's defaults remain for them.
            var serializer = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };
            serializer.Error += (sender, args) =>
            {
                PluginContext.Log.Warn(
                    $"AppSettingsProvider: unable to read legacy setting '{args.ErrorContext.Path}', default value will be used. Error: {args.ErrorContext.Error.Message}");
                // Marking the error handled skips only the bad value. For example,
                // "ScreenRotation": "abc" is logged while the other properties still populate.
                args.ErrorContext.Handled = true;
            };
            using (var reader = appSettingsToken.CreateReader())
            {
                // Populate fills the existing instance, so properties absent from the JSON keep
                // their constructor defaults.
                serializer.Populate(reader, settings);
            }

            PluginContext.Log.Info($"AppSettingsProvider: settings read from '{legacySettingsPath}'.");
            return NormalizeSettings(settings);
        }

        #endregion

        #region Общее

        /// <summary>
        /// Дополняет недостающие значения настроек значениями по умолчанию (на случай устаревшего файла).
        /// </summary>
        private static AppSettings NormalizeSettings(AppSettings settings)
        {
            // A fresh instance supplies the defaults, so any nested object copied from it is new
            // rather than shared with another settings object.
            var defaults = new AppSettings();
            if (settings.ServiceAddress == null)
            {
                settings.ServiceAddress = defaults.ServiceAddress;
            }
            if (settings.LegacyServiceAddress == null)
            {
                settings.LegacyServiceAddress = defaults.LegacyServiceAddress;
            }
            if (settings.ExternalApiService == null)
            {
                settings.ExternalApiService = defaults.ExternalApiService;
            }
            else if (settings.ExternalApiService.BaseUrl == null)
            {
                // Only null is replaced, so an empty BaseUrl stays empty.
                settings.ExternalApiService.BaseUrl = defaults.ExternalApiService.BaseUrl;
            }
            if (settings.TestExternalData == null)
            {
                settings.TestExternalData = defaults.TestExternalData;
            }
            else
            {
                if (settings.TestExternalData.Key == null)
                {
                    settings.TestExternalData.Key = defaults.TestExternalData.Key;
                }
                if (settings.TestExternalData.Value == null)
                {
                    settings.TestExternalData.Value = defaults.TestExternalData.Value;
                }
            }
            if (settings.PickupCells == null)
            {
                settings.PickupCells = defaults.PickupCells;
            }
            else if (string.IsNullOrEmpty(settings.PickupCells.ExternalDataKey))
            {
                settings.PickupCells.ExternalDataKey = defaults.PickupCells.ExternalDataKey;
            }

            return settings;
        }

        /// <summary>
        /// Переименование устаревшего файла настроек после переноса в 'app.config'.
        /// Если переименованная копия уже существует — она удаляется.
        /// </summary>
        private static void ArchiveLegacySettings(string legacySettingsPath)
        {
            try
            {
                // For example, "appsettings.json" becomes "appsettings.json.migrated".
                var migratedPath = legacySettingsPath + LegacySettingsBackupSuffix;
                if (File.Exists(migratedPath))
                {
                    // An earlier archive is deleted first, because File.Move throws when the
                    // destination exists.
                    File.Delete(migratedPath);
                }

                File.Move(legacySettingsPath, migratedPath);
                PluginContext.Log.Info($"AppSettingsProvider: legacy settings file renamed to '{migratedPath}'.");
            }
            catch (Exception exc)
            {
                // A failed rename is only a warning. app.config already exists, so the next Load
                // reads it and merely warns about the legacy file.
                PluginContext.Log.Warn(
                    $"AppSettingsProvider: unable to rename legacy settings file '{legacySettingsPath}'. Error: {exc.Message}");
            }
        }

        private static bool BackupBrokenSettings(string path)
        {
            try
            {
                // An earlier ".bak" copy is replaced, so only the most recent broken file is kept.
                var backupPath = path + BrokenSettingsBackupSuffix;
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }

                File.Move(path, backupPath);
                PluginContext.Log.Info($"AppSettingsProvider: broken settings file renamed to '{backupPath}'.");
                return true;
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error(
                    $"AppSettingsProvider: unable to rename broken settings file '{path}'. Error: {exc.Message}", exc);
                // False stops LoadSavedSettings from writing defaults over the unrenamed file.
                return false;
            }
        }

        /// <summary>
        /// Описание настройки 'app.config': ключ (как он записан в файл) и доступ к значению.
        /// </summary>
        private sealed class SettingDescriptor
        {
            /// <summary>
            /// Converts one setting to and from text. The getter must never return null, because
            /// its result becomes an XAttribute value.
            /// </summary>
            public SettingDescriptor(string key, Func<AppSettings, string> get, Func<AppSettings, string, bool> trySet)
            {
                Key = key;
                Get = get;
                TrySet = trySet;
            }

            public string Key { get; }

            /// <summary>
            /// Значение настройки в текстовом виде (то, что записывается в файл).
            /// </summary>
            public Func<AppSettings, string> Get { get; }

            /// <summary>
            /// Устанавливает значение, возвращает false если оно некорректно.
            /// </summary>
            public Func<AppSettings, string, bool> TrySet { get; }
        }

        /// <summary>
        /// Maps null to empty because XAttribute rejects a null value. The setter always succeeds,
        /// so any text, including empty, is accepted.
        /// </summary>
        private static SettingDescriptor Text(string key, Func<AppSettings, string> get, Action<AppSettings, string> set)
        {
            return new SettingDescriptor(
                key,
                s => get(s) ?? string.Empty,
                (s, v) =>
                {
                    set(s, v);
                    return true;
                });
        }

        /// <summary>
        /// Writes "True" or "False". Reading accepts either case after trimming, and any other word
        /// fails.
        /// </summary>
        private static SettingDescriptor Bool(string key, Func<AppSettings, bool> get, Action<AppSettings, bool> set)
        {
            return new SettingDescriptor(
                key,
                s => get(s).ToString(CultureInfo.InvariantCulture),
                (s, v) =>
                {
                    if (!bool.TryParse(v.Trim(), out var value))
                    {
                        return false;
                    }

                    set(s, value);
                    return true;
                });
        }

        /// <summary>
        /// Uses the invariant culture with NumberStyles.Integer, so "-90" parses, while "90.0" and
        /// "1,000" are rejected.
        /// </summary>
        private static SettingDescriptor Int(string key, Func<AppSettings, int> get, Action<AppSettings, int> set)
        {
            return new SettingDescriptor(
                key,
                s => get(s).ToString(CultureInfo.InvariantCulture),
                (s, v) =>
                {
                    if (!int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                    {
                        return false;
                    }

                    set(s, value);
                    return true;
                });
        }

        /// <summary>
        /// An empty or blank value means null, and null is written as an empty value, so the round
        /// trip is stable.
        /// </summary>
        private static SettingDescriptor NullableInt(string key, Func<AppSettings, int?> get, Action<AppSettings, int?> set)
        {
            return new SettingDescriptor(
                key,
                s => get(s)?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                (s, v) =>
                {
                    if (string.IsNullOrWhiteSpace(v))
                    {
                        set(s, null);
                        return true;
                    }

                    if (!int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                    {
                        return false;
                    }

                    set(s, value);
                    return true;
                });
        }

        /// <summary>
        /// The "c" format gives, for example, "00:00:30" for thirty seconds and "1.02:00:00" for
        /// one day and two hours. On reading, a bare number such as "30" parses as thirty days.
        /// </summary>
        private static SettingDescriptor Time(string key, Func<AppSettings, TimeSpan> get, Action<AppSettings, TimeSpan> set)
        {
            return new SettingDescriptor(
                key,
                s => get(s).ToString("c", CultureInfo.InvariantCulture),
                (s, v) =>
                {
                    if (!TimeSpan.TryParse(v.Trim(), CultureInfo.InvariantCulture, out var value))
                    {
                        return false;
                    }

                    set(s, value);
                    return true;
                });
        }

        #endregion

        /// <summary>
        /// Настройки 'app.config'.
        /// </summary>
        private static readonly SettingDescriptor[] Descriptors =
        {
            Text(nameof(AppSettings.ServiceAddress), s => s.ServiceAddress, (s, v) => s.ServiceAddress = v),
            Text(nameof(AppSettings.LegacyServiceAddress), s => s.LegacyServiceAddress, (s, v) => s.LegacyServiceAddress = v),
            Text(nameof(AppSettings.ImagesServiceAddress), s => s.ImagesServiceAddress, (s, v) => s.ImagesServiceAddress = v),
            Bool(nameof(AppSettings.ShowCustomerScreenWindow), s => s.ShowCustomerScreenWindow, (s, v) => s.ShowCustomerScreenWindow = v),
            Bool(nameof(AppSettings.AllowSingleDisplayForCustomerScreen), s => s.AllowSingleDisplayForCustomerScreen, (s, v) => s.AllowSingleDisplayForCustomerScreen = v),
            NullableInt(nameof(AppSettings.DisplayNumber), s => s.DisplayNumber, (s, v) => s.DisplayNumber = v),
            Time(nameof(AppSettings.DefaultCallTimeout), s => s.DefaultCallTimeout, (s, v) => s.DefaultCallTimeout = v),
            Time(nameof(AppSettings.UpdateFrequencyInSeconds), s => s.UpdateFrequencyInSeconds, (s, v) => s.UpdateFrequencyInSeconds = v),
            Bool(nameof(AppSettings.LogPerformance), s => s.LogPerformance, (s, v) => s.LogPerformance = v),
            Bool($"{nameof(AppSettings.ExternalApiService)}.{nameof(ExternalApiServiceSettings.IsActive)}", s => s.ExternalApiService.IsActive, (s, v) => s.ExternalApiService.IsActive = v),
            Text($"{nameof(AppSettings.ExternalApiService)}.{nameof(ExternalApiServiceSettings.BaseUrl)}", s => s.ExternalApiService.BaseUrl, (s, v) => s.ExternalApiService.BaseUrl = v),
            Int(nameof(AppSettings.ScreenRotation), s => s.ScreenRotation, (s, v) => s.ScreenRotation = v),
            Bool(nameof(AppSettings.WorkWithoutKitchen), s => s.WorkWithoutKitchen, (s, v) => s.WorkWithoutKitchen = v),
            Bool(nameof(AppSettings.HideExternalNumbers), s => s.HideExternalNumbers, (s, v) => s.HideExternalNumbers = v),
            Bool(nameof(AppSettings.LogDebug), s => s.LogDebug, (s, v) => s.LogDebug = v),
            Bool(nameof(AppSettings.ShowKitchenOrderFromAllGroup), s => s.ShowKitchenOrderFromAllGroup, (s, v) => s.ShowKitchenOrderFromAllGroup = v),
            Bool($"{nameof(AppSettings.TestExternalData)}.{nameof(TestExternalData.IsActive)}", s => s.TestExternalData.IsActive, (s, v) => s.TestExternalData.IsActive = v),
            Text($"{nameof(AppSettings.TestExternalData)}.{nameof(TestExternalData.Key)}", s => s.TestExternalData.Key, (s, v) => s.TestExternalData.Key = v),
            Text($"{nameof(AppSettings.TestExternalData)}.{nameof(TestExternalData.Value)}", s => s.TestExternalData.Value, (s, v) => s.TestExternalData.Value = v),
            Bool($"{nameof(AppSettings.PickupCells)}.{nameof(PickupCellsSettings.IsActive)}", s => s.PickupCells.IsActive, (s, v) => s.PickupCells.IsActive = v),
            Text($"{nameof(AppSettings.PickupCells)}.{nameof(PickupCellsSettings.ExternalDataKey)}", s => s.PickupCells.ExternalDataKey, (s, v) => s.PickupCells.ExternalDataKey = v),
        };
    }
}
