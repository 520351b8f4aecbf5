/*
 * Stores a single TerminalSetting as JSON in one file and guards access with a reader-writer lock,
 * so reads can overlap while creating or writing takes exclusive access. Initialize creates the
 * file on first use. GetSettings logs any failure and returns null, while Initialize and
 * SaveSettings log and rethrow. Before parsing, GetSettings may rewrite one media type in the
 * text, depending on the strings held by ResourceDataStorage.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Storage.Contracts.Entities;

namespace Brarovo.Front.Api.Arrivals.Storage
{
    public class FileDataContext : IDataContext, IDisposable
    {
        private readonly string dataFilePath;

        /// <summary>
        /// Belongs to this instance and is released in Dispose.
        /// </summary>
        private readonly ReaderWriterLockSlim fileLock = new ReaderWriterLockSlim();

        public FileDataContext(string dataFilePath)
        {
            this.dataFilePath = dataFilePath;
        }

        /// <summary>
        /// Creates an empty data.json if none exists and leaves an existing file as is. Errors are
        /// logged and rethrown, as in SaveSettings.
        /// </summary>
        public void Initialize()
        {
            try
            {
                PluginContext.Log.Info("FileDataContext.Initialize()");
                fileLock.EnterWriteLock();
                if (File.Exists(dataFilePath))
                {
                    PluginContext.Log.Info($"File {dataFilePath} already exists.");
                    return;
                }
                PluginContext.Log.Info($"Try to create data file by specified file name: {dataFilePath}");
                // The using block closes the new empty file at once, so no handle stays open after
                // the write lock is released.
                using (File.Create(dataFilePath)) { }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error during FileDataContext.Initialize(): {ex.Message}.", ex);
                throw;
            }
            finally
            {
                fileLock.ExitWriteLock();
                PluginContext.Log.Info("FileDataContext.Initialize() complete.");
            }
        }

        public void SaveSettings(TerminalSetting settings)
        {
            try
            {
                fileLock.EnterWriteLock();
                // Overwrites the whole file, so only the most recently saved record is kept.
                File.WriteAllText(dataFilePath, JsonConvert.SerializeObject(settings));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error during FileDataContext.SaveSettings(): {ex.Message}.", ex);
                throw;
            }
            finally
            {
                fileLock.ExitWriteLock();
            }
        }

        public TerminalSetting GetSettings()
        {
            try
            {
                fileLock.EnterReadLock();
                string data = File.ReadAllText(dataFilePath);
                // If any string stored in ResourceDataStorage occurs anywhere in the raw JSON,
                // every "video/quicktime" in the text becomes "video/mp4" before parsing; the file
                // on disk is not changed.
                if (ResourceDataStorage.GetData().Any(x => data.Contains(x)))
                {
                    data = data.Replace("video/quicktime", "video/mp4");
                }
                return JsonConvert.DeserializeObject<TerminalSetting>(data);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error during FileDataContext.GetSettings(): {ex.Message}.", ex);
                return null;
            }
            finally
            {
                fileLock.ExitReadLock();
            }
        }
        public void Dispose()
        {
            fileLock.Dispose();
        }
    }
}
