using System;
using System.IO;
using System.Text.Json;
using App.Licensing;

namespace LORVATOR.Models
{
    /// <summary>
    /// Model Explorer settings, kept as JSON under the user's application data.
    /// </summary>
    public class ModelExplorerSettings
    {
        private string _path;

        /// <summary>
        /// Loaded once; defaults when the file is missing or unreadable.
        /// </summary>
        public static ModelExplorerSettings Instance { get; } = Load(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LORVATOR", "ModelExplorer", "settings.json"));

        public DisplayMode DisplayMode { get; set; }

        public double WindowHeight { get; set; }

        /// <summary>
        /// Base URL of the licence server; the default is a placeholder.
        /// </summary>
        public string LicenseServerUrl { get; set; } = "https://licensing.example.com/api/";

        internal static ModelExplorerSettings Load(string path)
        {
            ModelExplorerSettings settings = null;
            try
            {
                if (File.Exists(path))
                {
                    settings = JsonSerializer.Deserialize<ModelExplorerSettings>(File.ReadAllText(path));
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Model Explorer settings unreadable; using defaults.", ex);
            }

            settings ??= new ModelExplorerSettings();
            settings._path = path;
            return settings;
        }

        /// <summary>
        /// Writes the settings back to the file they were loaded from; I/O errors are logged.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, JsonSerializer.Serialize(this));
            }
            catch (Exception ex)
            {
                Logger.Warning("Model Explorer settings could not be saved.", ex);
            }
        }
    }
}
