/*
 * Keeps user preferences as JSON in a per-user local application data folder, and manages a
 * separate scratch folder under the system temp path. Load and Save swallow every exception, so a
 * missing or corrupt file yields defaults and a failed write is dropped. ResolveOutputDirectory
 * turns the loaded flags into a destination folder, while the static temp helpers need no
 * instance.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace CysaLin.Services
{
    internal sealed class AppSettings
    {
        /// <summary>
        /// Kept apart from the temp root, so ClearTemporaryFiles never removes saved preferences.
        /// </summary>
        internal static readonly string SettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SampleDeveloper", "CysaLin");
        private static readonly string SettingsPath = Path.Combine(SettingsDirectory, "settings.json");

        public bool UseSourceDirectory { get; set; } = true;
        public string CustomOutputDirectory { get; set; } = string.Empty;
        public bool OpenFolderAfterCompletion { get; set; } = true;
        public bool ConfirmBeforeOverwrite { get; set; } = true;
        public string FfmpegPath { get; set; } = string.Empty;

        public static AppSettings Load()
        {
            try
            {
                // A missing file, a JSON null, or any read or parse error each give an instance
                // with the initializer defaults.
                if (!File.Exists(SettingsPath)) return new AppSettings();
                var json = File.ReadAllText(SettingsPath);
                var serializer = new JavaScriptSerializer();
                return serializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch
            {
                return new AppSettings();
            }
        }

        public void Save()
        {
            try
            {
                // Created first because File.WriteAllText fails when the folder does not exist
                // yet.
                Directory.CreateDirectory(SettingsDirectory);
                var json = new JavaScriptSerializer().Serialize(this);
                File.WriteAllText(SettingsPath, json);
            }
            catch
            {
                // Preferences should never block the primary workflow.
            }
        }

        public string ResolveOutputDirectory(string sourceFile)
        {
            // A non-blank custom folder wins only when UseSourceDirectory is off; e.g. false with
            // CustomOutputDirectory "   " falls through to the source file's folder, and a blank
            // source path ends at the desktop.
            if (!UseSourceDirectory && !string.IsNullOrWhiteSpace(CustomOutputDirectory))
                return CustomOutputDirectory;
            if (!string.IsNullOrWhiteSpace(sourceFile))
                return Path.GetDirectoryName(sourceFile);
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        public static string GetTemporaryRoot()
        {
            return Path.Combine(Path.GetTempPath(), "CysaLin");
        }

        public static long GetTemporaryBytes()
        {
            try
            {
                var root = GetTemporaryRoot();
                if (!Directory.Exists(root)) return 0;
                long total = 0;
                foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    // An unreadable or vanished file is skipped instead of zeroing the whole total
                    // through the outer catch.
                    try { total += new FileInfo(file).Length; } catch { }
                }
                return total;
            }
            catch
            {
                return 0;
            }
        }

        public static void ClearTemporaryFiles()
        {
            var root = GetTemporaryRoot();
            // There is no catch here, so a locked file raises an exception to the caller.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
