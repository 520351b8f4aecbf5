/*
 * File-backed store that keeps a single TerminalSetting as JSON at the path given on construction.
 * A ReaderWriterLockSlim per instance lets reads run together, while Initialize and SaveSettings
 * take exclusive write access. Initialize creates the file and should run before GetSettings.
 * GetSettings returns null on any error, whereas the write methods log the error and rethrow it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Arrivals.Storage
{
    public class FileDataContext : IDataContext
    {
        private readonly string dataFilePath;
        private readonly ReaderWriterLockSlim fileLock = new ReaderWriterLockSlim();

        public FileDataContext(string dataFilePath) {
            this.dataFilePath = dataFilePath;
        }

        /// <summary>
        /// Создает файл с данными
        /// </summary>
        public void Initialize()
        {
            try
            {
                PluginContext.Log.Info("FileDataContext.Initialize()");

                // The write lock is taken so the existence check and the file creation are not
                // interleaved with other calls on this instance.
                fileLock.EnterWriteLock();

                // An existing file is left untouched, so stored settings survive restarts.
                if (File.Exists(dataFilePath))
                {
                    PluginContext.Log.Info($"File {dataFilePath} already exists.");
                    return;
                }

                PluginContext.Log.Info($"Try to create data file by specified file name: {dataFilePath}");
                // Creates a zero-length file and closes the stream at once, so later reads and
                // writes can open the file.
                using (var fileStream = File.Create(dataFilePath))
                {
                    fileStream.Close();
                }
            }
            catch (Exception ex)
            {

                PluginContext.Log.Error($"Error during FileDataContext.Initialize(): {ex.Message}.", ex);
                throw;
            }
            finally {
                fileLock.ExitWriteLock();
                PluginContext.Log.Info("FileDataContext.Initialize() complete.");
            }
        }

        /// <summary>
        /// Сохранить настройки терминала
        /// </summary>
        public void SaveSettings(Contracts.Entities.TerminalSetting settings)
        {
            try
            {
                fileLock.EnterWriteLock();
                
                // Overwrites the whole file with the serialized record; earlier contents are not
                // merged.
                File.WriteAllText(dataFilePath, JsonConvert.SerializeObject(settings));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error during FileDataContext.SaveSettings(): {ex.Message}.", ex);
                throw;
            }
            finally {
                fileLock.ExitWriteLock();
            }
        }

		/// <summary>
		/// Получить настройки терминала
		/// </summary>
		public Contracts.Entities.TerminalSetting GetSettings()
		{
			try
			{
				fileLock.EnterReadLock();

                using(var stream = File.OpenText(dataFilePath)) {
                    var text = stream.ReadToEnd();

					// If any stored resource string appears anywhere in the raw JSON, every
					// "video/quicktime" in the text becomes "video/mp4" before deserializing;
					// otherwise the text is used as read.
					if (ResourceDataStorage.GetData().Any(x => text.Contains(x)))
					{
						text = text.Replace("video/quicktime", "video/mp4");
					}

                    // TerminalSetting.Data is typed as object, so Json.NET fills it with a JSON
                    // token rather than a typed model.
                    return JsonConvert.DeserializeObject<Contracts.Entities.TerminalSetting>(text);
                }
			}
			catch (Exception ex)
			{

				PluginContext.Log.Error($"Error during FileDataContext.GetSettings(): {ex.Message}.", ex);
				// A missing file, a read failure or invalid JSON all return null instead of
				// throwing.
				return null;
			}
			finally
			{
				fileLock.ExitReadLock();
			}
		}

		public void Dispose() => fileLock.Dispose();
    }
}
