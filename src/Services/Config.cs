/*
 * Keeps the API base address in a static property that starts with a local HTTPS default. Load
 * replaces it with the value from a JSON file in the user's application data folder, and Save
 * writes that file and updates the property. Load must run before ApiBaseUrl is read for a saved
 * address to take effect.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using MessageBox = System.Windows.MessageBox;
namespace MiNube.Desktop.Services
{
    public static class Config
    {
        public static string ApiBaseUrl { get; private set; } = "https://localhost:7127/";

        // Ruta para guardar la configuración en la carpeta del usuario
        private static string ConfigPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MiNube", "config.json");

        public static void Load()
        {
            // Any read or parse failure is swallowed and leaves the current address unchanged.
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("ApiBaseUrl", out var urlElement))
                    {
                        string? url = urlElement.GetString();
                        // An empty or whitespace value keeps the previous address.
                        if (!string.IsNullOrWhiteSpace(url))
                            ApiBaseUrl = url;
                    }
                }
            }
            catch { }
        }

        public static void Save(string url)
        {
            // Aseguramos que exista el directorio
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);

            var configObj = new { ApiBaseUrl = url };
            var json = JsonSerializer.Serialize(configObj);
            // Errors here reach the caller, and ApiBaseUrl changes only after the write succeeds.
            File.WriteAllText(ConfigPath, json);

            // Actualizamos el valor en memoria inmediatamente
            ApiBaseUrl = url;
        }
    }
}
