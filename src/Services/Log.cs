using System.IO;

namespace MiNube.Desktop.Services
{
    /// <summary>
    /// Registro de la aplicación: una línea por llamada, un archivo por día en %APPDATA%\MiNube\.
    /// </summary>
    public static class Log
    {
        private static readonly object _candado = new();

        public static string RutaActual => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MiNube", $"minube_{DateTime.Now:yyyyMMdd}.log");

        public static void Info(string mensaje, string origen) => Escribir("INFO", origen, mensaje);

        public static void Warn(string mensaje, string origen) => Escribir("WARN", origen, mensaje);

        public static void Error(string mensaje, Exception? ex, string origen) =>
            Escribir("ERROR", origen, ex == null ? mensaje : $"{mensaje} | {ex.ToString().ReplaceLineEndings(" ")}");

        private static void Escribir(string nivel, string origen, string mensaje)
        {
            try
            {
                // Las llamadas llegan también desde hilos del pool: una escritura a la vez.
                lock (_candado)
                {
                    var ruta = RutaActual;
                    Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
                    File.AppendAllText(ruta, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{nivel}] [{origen}] {mensaje}{Environment.NewLine}");
                }
            }
            catch { } // Un fallo del log nunca llega al que llama
        }
    }
}
