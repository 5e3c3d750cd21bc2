/*
 * Checks the server for a newer release and, when asked, downloads the package, verifies it and
 * hands installation to a batch script that runs after this process exits. The current version is
 * fixed at construction, taken from version.txt beside the executable or else from the assembly,
 * and it is sent with every check. DescargarEInstalarAsync takes an UpdateInfo from
 * VerificarActualizacionAsync. It streams the zip into a fresh temp folder, checks its SHA-256
 * against HashSHA256, extracts it into a second temp folder, may rewrite the user's config.json,
 * and then writes and starts the script before shutting the application down. Errors are logged
 * and reported as null or false rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MiNube.Desktop.Models;
using Application = System.Windows.Application;

namespace MiNube.Desktop.Services
{
    public class UpdateService
    {
        private readonly ApiService _api;

        public UpdateService(ApiService api)
        {
            _api = api;
            // Read once here; every later check sends this same value, so only a new instance sees
            // a changed version.txt.
            _versionActual = GetVersionActual();
        }

        private readonly string _versionActual;

        private static readonly JsonSerializerOptions _json = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public string VersionActual => _versionActual;

        public async Task<UpdateInfo?> VerificarActualizacionAsync()
        {
            try
            {
                Log.Info($"Verificando actualizaciones... versión actual: {_versionActual}", nameof(VerificarActualizacionAsync));

                // Escaping keeps characters such as spaces or & in the version from breaking the
                // query string.
                var response = await _api.HttpClient.GetAsync($"api/updates/check?versionActual={Uri.EscapeDataString(_versionActual)}");
                
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warn($"Verificación de updates respondió {(int)response.StatusCode}", nameof(VerificarActualizacionAsync));
                    // Null from here, from the catch, or from a JSON null body means no usable
                    // answer; it is distinct from an UpdateInfo whose HayActualizacion is false.
                    return null;
                }

                var info = await response.Content.ReadFromJsonAsync<UpdateInfo>(_json);
                
                if (info != null && info.HayActualizacion)
                {
                    Log.Info($"✅ Nueva versión disponible: {info.Version}", nameof(VerificarActualizacionAsync));
                }
                else
                {
                    Log.Info("La aplicación está actualizada", nameof(VerificarActualizacionAsync));
                }
                
                return info;
            }
            catch (Exception ex)
            {
                Log.Error("Error verificando actualización", ex, nameof(VerificarActualizacionAsync));
                return null;
            }
        }

        /// <summary>Descarga e instala la actualización mediante un script externo</summary>
        public async Task<bool> DescargarEInstalarAsync(UpdateInfo update, IProgress<double>? progreso = null)
        {
            // Declared outside the try so the catch block can delete whichever of the two folders
            // was already created.
            string? tempDir = null, extractDir = null;
            try
            {
                Log.Info($"Descargando actualización {update.Version}...", nameof(DescargarEInstalarAsync));

                // A new GUID in "N" form (32 hex digits) gives each attempt its own folder, so an
                // earlier download is never reused.
                tempDir = Path.Combine(Path.GetTempPath(), $"MiNubeUpdate_{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempDir);

                var tempPath = Path.Combine(tempDir, $"MiNube-{update.Version}.zip");

                // ResponseHeadersRead lets the body stream to disk in 8 KB pieces instead of being
                // buffered whole; an error status throws into the catch below.
                using (var response = await _api.HttpClient.GetAsync(update.UrlDescarga, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    
                    // -1 marks an unknown length, and in that case progress is never reported.
                    var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                    using var contentStream = await response.Content.ReadAsStreamAsync();
                    using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
                    
                    var buffer = new byte[8192];
                    long totalLeidos = 0;
                    int leidos;

                    while ((leidos = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, leidos);
                        totalLeidos += leidos;
                        
                        if (totalBytes > 0 && progreso != null)
                        {
                            // Percent from 0 to 100: 4,096 of 8,192 bytes read gives 50.
                            var porcentaje = (double)totalLeidos / totalBytes * 100;
                            progreso.Report(porcentaje);
                        }
                    }
                    
                    // Asegurar que todo se haya escrito al disco
                    fileStream.Flush(true);
                }

                // The using block has closed both streams by this point, so the file is complete
                // and released before it is measured and hashed.
                Log.Info($"Descarga completada: {new FileInfo(tempPath).Length} bytes", nameof(DescargarEInstalarAsync));

                // Verificar hash con reintentos (el archivo puede estar bloqueado temporalmente)
                Log.Info("Verificando integridad del archivo...", nameof(DescargarEInstalarAsync));
                string hash = "";
                bool hashOk = false;
                // Up to five tries, 2 s apart, on IOException; the exception filter lets the fifth
                // failure escape to the outer catch, which deletes the temp folders and returns
                // false.
                for (int intento = 1; intento <= 5; intento++)
                {
                    try
                    {
                        hash = CalcularHashSHA256(tempPath);
                        hashOk = true;
                        break;
                    }
                    catch (IOException) when (intento < 5)
                    {
                        Log.Warn($"⚠️ Archivo bloqueado, reintentando en 2s (intento {intento}/5)...", nameof(DescargarEInstalarAsync));
                        await Task.Delay(2000);
                    }
                }

                if (!hashOk)
                {
                    Log.Error("No se pudo calcular el hash después de 5 intentos", null, nameof(DescargarEInstalarAsync));
                    return false;
                }
                
                // CalcularHashSHA256 yields lowercase hex, and the ignore-case compare accepts the
                // expected hash in either case.
                if (!hash.Equals(update.HashSHA256, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Error($"Hash mismatch: esperado {update.HashSHA256}, obtenido {hash}", null, nameof(DescargarEInstalarAsync));
                    // The mismatched zip is removed along with its folder; nothing has been
                    // extracted yet.
                    Directory.Delete(tempDir, true);
                    return false;
                }
                
                Log.Info("✅ Hash verificado correctamente", nameof(DescargarEInstalarAsync));

                // Descomprimir
                extractDir = Path.Combine(Path.GetTempPath(), $"MiNubeExtract_{Guid.NewGuid():N}");
                if (Directory.Exists(extractDir))
                    Directory.Delete(extractDir, true);
                    
                // ExtractToDirectory throws if a target file already exists; the fresh GUID folder
                // and the delete above keep the target empty.
                System.IO.Compression.ZipFile.ExtractToDirectory(tempPath, extractDir);
                Log.Info($"Archivos descomprimidos en: {extractDir}", nameof(DescargarEInstalarAsync));

                // Preparar script de actualización
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                var appDirectory = Path.GetDirectoryName(exePath)!;

                // Sustituir config.json por config.production.json si cambia el ApiBaseUrl
                ActualizarConfigSiEsNecesario(extractDir);

                // Keeps only letters, digits, dot, underscore and hyphen, because the version is
                // pasted into a batch echo line where characters like & or | would be read by cmd;
                // "1.2.3 beta&x" becomes "1.2.3betax" and a null version becomes empty.
                var versionScript = Regex.Replace(update.Version ?? "", @"[^0-9A-Za-z._-]", "");

                var scriptPath = Path.Combine(tempDir, "update.bat");
                // The script waits 3 s for this process to exit. It then copies every file and
                // subfolder over the app folder with xcopy /E /Y /Q and no prompts, launches the
                // executable, and removes both temp folders after 5 s. The empty "" after start is
                // the window title, so that the quoted path is read as the program.
                var scriptContent = $@"@echo off
title Actualizando MiNube...
echo ============================================
echo   Actualizando MiNube a v{versionScript}
echo ============================================
echo.
echo Esperando a que MiNube se cierre...
timeout /t 3 /nobreak >nul

echo Copiando archivos nuevos (incluyendo version.txt)...
xcopy ""{extractDir}\*.*"" ""{appDirectory}\"" /E /Y /Q

echo.
echo ✅ Actualización completada
echo Reiniciando MiNube...
timeout /t 2 /nobreak >nul
start """" ""{exePath}""

echo.
echo Limpiando archivos temporales...
timeout /t 5 /nobreak >nul
rd /s /q ""{tempDir}""
rd /s /q ""{extractDir}""

exit
";
                File.WriteAllText(scriptPath, scriptContent);
                Log.Info($"Script de actualización creado: {scriptPath}", nameof(DescargarEInstalarAsync));

                // Ejecutar el script
                Process.Start(new ProcessStartInfo
                {
                    FileName = scriptPath,
                    UseShellExecute = true,
                    CreateNoWindow = false
                });

                // Shutdown follows right after the script starts; the script's 3 s wait gives the
                // app time to exit and release its files before xcopy overwrites them.
                Log.Info("Script iniciado. Cerrando aplicación actual...", nameof(DescargarEInstalarAsync));
                
                // Cerrar la aplicación actual
                Application.Current.Shutdown();
                
                // True means the script was launched, not that the copy succeeded; the copy
                // happens only after this process has exited.
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Error descargando/instalando actualización", ex, nameof(DescargarEInstalarAsync));
                // Lo descargado o descomprimido ya no sirve: se borra para no acumular copias
                foreach (var dir in new[] { tempDir, extractDir })
                    try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
                // Any failure from download to script launch ends here; each delete is wrapped so
                // that a locked folder does not raise a second exception.
                return false;
            }
        }

        /// <summary>
        /// Sustituye config.json por el config.production.json de la actualización
        /// cuando su ApiBaseUrl es diferente.
        /// </summary>
        private void ActualizarConfigSiEsNecesario(string tempExtractDir)
        {
            try
            {
                // Buscar config.production.json en el update
                var prodConfigPath = Path.Combine(tempExtractDir, "config.production.json");
                // Without config.production.json in the package, the user's config.json stays as
                // it is.
                if (!File.Exists(prodConfigPath))
                {
                    Log.Info("No hay config.production.json en la actualización, omitiendo", nameof(ActualizarConfigSiEsNecesario));
                    return;
                }

                // Leer el ApiBaseUrl del nuevo config.production.json
                var prodJson = File.ReadAllText(prodConfigPath);
                using var prodDoc = JsonDocument.Parse(prodJson);
                string? nuevoApiUrl = null;
                if (prodDoc.RootElement.TryGetProperty("ApiBaseUrl", out var urlElement))
                    nuevoApiUrl = urlElement.GetString();

                // A missing or empty ApiBaseUrl leaves config.json untouched.
                if (string.IsNullOrEmpty(nuevoApiUrl))
                {
                    Log.Info("No hay ApiBaseUrl en config.production.json, omitiendo", nameof(ActualizarConfigSiEsNecesario));
                    return;
                }

                // Leer config.json existente
                var configPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MiNube", "config.json");

                // Stays null when config.json is missing or has no string ApiBaseUrl, so the
                // comparison below then always writes the file.
                string? configAntiguoUrl = null;
                if (File.Exists(configPath))
                {
                    using var configAntiguoDoc = JsonDocument.Parse(File.ReadAllText(configPath));
                    if (configAntiguoDoc.RootElement.TryGetProperty("ApiBaseUrl", out var antiguoUrl))
                        configAntiguoUrl = antiguoUrl.GetString();
                }

                // Solo actualizar si el ApiBaseUrl es diferente
                if (configAntiguoUrl != nuevoApiUrl)
                {
                    // String != is an exact, case-sensitive compare, so a URL that differs only in
                    // case or in a trailing slash also triggers the rewrite; the whole file is
                    // replaced by the production JSON, not just ApiBaseUrl.
                    Log.Info($" Actualizando config.json: {configAntiguoUrl} → {nuevoApiUrl}", nameof(ActualizarConfigSiEsNecesario));
                    
                    var configDir = Path.GetDirectoryName(configPath)!;
                    Directory.CreateDirectory(configDir);
                    
                    // Guardar el contenido de config.production.json como config.json
                    File.WriteAllText(configPath, prodJson);
                    Log.Info("✅ config.json actualizado", nameof(ActualizarConfigSiEsNecesario));
                }
                else
                {
                    Log.Info("config.json ya está actualizado, no se requieren cambios", nameof(ActualizarConfigSiEsNecesario));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here, so a bad config file does not stop the
                // install and never reaches the catch in DescargarEInstalarAsync.
                Log.Error("Error actualizando config.json", ex, nameof(ActualizarConfigSiEsNecesario));
            }
        }

        private static string CalcularHashSHA256(string rutaArchivo)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            using var stream = File.OpenRead(rutaArchivo);
            var hash = sha256.ComputeHash(stream);
            // Convert.ToHexString returns uppercase, so it is lowered here: 32 hash bytes become
            // 64 lowercase hex characters.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Lee la versión actual: primero de version.txt, luego del ensamblado
        /// </summary>
        private static string GetVersionActual()
        {
            // Intentar leer de version.txt (método principal)
            try
            {
                var exeDir = Path.GetDirectoryName(
                    Process.GetCurrentProcess().MainModule?.FileName) ?? "";
                var versionTxt = Path.Combine(exeDir, "version.txt");
                if (File.Exists(versionTxt))
                {
                    // Trimmed so that a trailing newline or spaces in the file do not become part
                    // of the version.
                    var v = File.ReadAllText(versionTxt).Trim();
                    if (!string.IsNullOrEmpty(v))
                    {
                        Log.Info($"📋 Versión leída desde version.txt: {v}", nameof(GetVersionActual));
                        return v;
                    }
                }
            }
            catch { }

            // Fallback: leer del ensamblado
            try
            {
                var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (assemblyVersion != null)
                    return $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
            }
            catch { }

            return "0.0.0";
        }
    }
}
