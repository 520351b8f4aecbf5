/*
 * Packs the ArrivalsScreenApp folder next to the running program into a zip in the host's data
 * storage folder, and starts the screen program from that folder as a separate process. Both
 * methods work from the same folder location, but neither needs the other to run first. Each one
 * logs and returns without throwing when the folder or the program is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Brarovo.Front.Api.Arrivals.Settings;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// The customer screen window program (ArrivalsScreenApp beside the plug-in): packs it into a zip
    /// in the data folder for other devices, and starts it on this terminal with the main address.
    /// </summary>
    public class ArrivalsScreenLauncher
    {
        private const string AppFolderName = "ArrivalsScreenApp";
        private const string AppFileName = "arrivalsScreen";

        private static string AppFolder =>
            Path.Combine(AppContext.BaseDirectory, AppFolderName);

        public void CreateZipArchive()
        {
            if (!Directory.Exists(AppFolder))
            {
                PluginContext.Log.Info($"ArrivalsScreenApp not found at '{AppFolder}', no archive created.");
                return;
            }

            var archivePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), AppFolderName + ".zip");
            // An existing archive is deleted first because ZipFile.CreateFromDirectory throws
            // IOException when the destination file already exists.
            if (File.Exists(archivePath))
                File.Delete(archivePath);
            ZipFile.CreateFromDirectory(AppFolder, archivePath);
            PluginContext.Log.Info($"ArrivalsScreenApp archive created: {archivePath}");
        }

        public void Launch(string serviceAddress, AppSettings appSettings)
        {
            var program = Path.Combine(AppFolder, AppFileName);
            // The bare name is tried first, so a program file without an extension wins; ".exe" is
            // added only when the bare name is absent and the .exe file exists.
            if (!File.Exists(program) && File.Exists(program + ".exe"))
                program += ".exe";
            if (!File.Exists(program))
            {
                PluginContext.Log.Warn($"ArrivalsScreenApp launch skipped: '{program}' not found.");
                return;
            }

            var arguments = serviceAddress + (appSettings.DisplayNumber.HasValue ? " " + appSettings.DisplayNumber.Value : string.Empty)
                + (appSettings.AllowSingleDisplayForCustomerScreen ? " --single-display" : string.Empty);
            // The started process is neither waited for nor kept.
            Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
            PluginContext.Log.Info($"ArrivalsScreenApp launched: {program} {arguments}");
        }
    }
}
