/*
 * Runs a desktop client that browses cloud folders and files through ApiService and keeps chosen
 * local folders in two-way sync with per-device folders in the cloud. The browsing view loads one
 * cloud folder at a time, with _ruta tracking the path from the root. Sync can be started by a
 * 30-second timer, by FileSystemWatcher events, by the sync button or by TriggerSync. Every sync
 * path takes the same interlocked flag first, so at most one sync runs at a time.
 * SincronizarTodoAsync reloads the JSON manifest, runs a three-way comparison (manifest, local,
 * cloud) for each root in SincronizarRaizAsync, then writes the manifest back. The class also
 * hides the window to the tray on close, manages the logon autostart value, checks for updates and
 * reacts to session-refresh callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using MiNube.Desktop.Models;
using MiNube.Desktop.Services;
using Icon = System.Drawing.Icon;

namespace MiNube.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Result of the last CargarAsync for the folder being shown; each load replaces both lists.
    /// </summary>
    private List<CarpetaDto> _carpetas = new();
    private List<ArchivoDto> _archivos = new();
    /// <summary>
    /// Path from the cloud root down to the folder being shown, as (cloud id, name) pairs. The last
    /// pair is the current folder, and an empty list means the root, which matches _carpetaActual
    /// being null.
    /// </summary>
    private readonly List<(int Id, string Nombre)> _ruta = new();
    /// <summary>
    /// Null is passed to the API as "root" when listing folders and files.
    /// </summary>
    private int? _carpetaActual;
    /// <summary>
    /// Absolute local folder paths under sync, read from syncfolders.json. Each one is paired with
    /// a cloud folder named after its last path segment.
    /// </summary>
    private List<string> _carpetasSync = new();
    /// <summary>
    /// One recursive watcher for each sync folder that existed when IniciarMonitoreo last ran.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Created on the first IniciarMonitoreo and kept afterwards, so repeated calls do not stack
    /// timers.
    /// </summary>
    private DispatcherTimer? _pullTimer;

    /// <summary>
    /// Full local paths whose watcher events must be dropped because sync itself just touched them.
    /// It is locked on every access because watcher threads read it while the delayed removal in
    /// OlvidarEvento runs on the thread pool.
    /// </summary>
    private readonly HashSet<string> _archivosIgnorados = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each local root path to the entries of that root, keyed by path relative to the root.
    /// Each entry records what the last completed sync left on both sides. It is rebuilt from disk
    /// at the start of every SincronizarTodoAsync.
    /// </summary>
    private Dictionary<string, Dictionary<string, ManifestEntry>> _manifesto = new(StringComparer.OrdinalIgnoreCase);
    private readonly UpdateService _updateService;
    /// <summary>
    /// Zero means the device is not registered yet, and autosync does nothing while it stays zero.
    /// </summary>
    private int _deviceId;
    private readonly ApiService _api;
    /// <summary>
    /// Read and written only through Interlocked, so the timer, watcher and button paths all share
    /// this one guard.
    /// </summary>
    private int _syncCorriendo = 0; // 0 = libre, 1 = corriendo
    /// <summary>
    /// CompareExchange writes 1 only if the field still holds 0, so exactly one concurrent caller
    /// gets true. A caller that gets false does not own the flag and must not call LiberarLockSync.
    /// </summary>
    private bool TomarLockSync()
    {
        var tomado = Interlocked.CompareExchange(ref _syncCorriendo, 1, 0) == 0;
        Log.Info(tomado ? "🔒 Candado tomado" : "\uFE0F Candado ya estaba tomado", "TomarLockSync");
        return tomado;
    }

    /// <summary>
    /// Resets the flag to free without checking the owner. The logged previous value is 1 when a
    /// holder releases normally.
    /// </summary>
    private void LiberarLockSync()
    {
        var anterior = Interlocked.Exchange(ref _syncCorriendo, 0);
        Log.Info($"🔓 Candado liberado (estado anterior: {anterior})", "LiberarLockSync");
    }

    /// <summary>
    /// Reset by each SincronizarTodoAsync and incremented once per file changed on both sides.
    /// AutoSyncSilenciosaAsync reads it after the run ends.
    /// </summary>
    private int _conflictosPend = 0;  // Contador de conflictos de la sync actual
    
    private TrayService? _trayService;
    /// <summary>
    /// Per-user Run key. A value named AppName under it makes Windows start the program at logon.
    /// </summary>
    private const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "MiNube";

    /// <summary>
    /// Registers the refresh callbacks before anything else reaches the API. It then loads the
    /// folder config and the tray, and starts three tasks without awaiting them: the listing,
    /// device registration with monitoring, and the update check. Each of those tasks handles its
    /// own errors.
    /// </summary>
    public MainWindow(ApiService api)
    {
        InitializeComponent();
        _api = api;
        _updateService = new UpdateService(api);

        // Configurar callbacks para renovar token
        _api.SetRefreshCallbacks(
            onSuccess: () =>
            {
                // The callback may run off the UI thread, so the status text is updated through
                // the dispatcher.
                Log.Info("✅ Token renovado automáticamente", ".ctor");
                _ = Dispatcher.InvokeAsync(() =>
                {
                    ActualizarEstado("Sesión renovada automáticamente");
                });
                return Task.CompletedTask;
            },
            onFail: () =>
            {
                // The dialog and Shutdown need the UI thread, so the re-login is queued on the
                // dispatcher. The callback itself returns a completed task at once, without
                // waiting for the re-login to finish.
                Log.Error("❌ Refresh falló, forzando re-login", null, ".ctor");
                // Forzar logout y volver a login
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    // Goes through ActualizarEstado, which dispatches again, so the text appears
                    // after the current dispatcher work.
                    ActualizarEstado("Sesión expirada. Re-iniciando sesión...");
                    
                    // Intentar re-login automático con credenciales guardadas
                    var creds = CredentialService.ObtenerCredenciales();
                    // HasValue is false when nothing is stored, and that case goes straight to the
                    // expiry dialog and shutdown.
                    if (creds.HasValue)
                    {
                        Log.Info("🔄 Intentando re-login automático...", ".ctor");
                        // The saved credentials sign this window's own _api in again, so the
                        // sync goes on with the new session.
                        if (await _api.LoginAsync(creds.Value.email, creds.Value.password))
                        {
                            Log.Info("✅ Re-login automático exitoso", ".ctor");
                            ActualizarEstado("Sesión renovada automáticamente");
                            return;
                        }
                        else
                        {
                            Log.Error("❌ Re-login automático falló", null, ".ctor");
                            MessageBox.Show("Tu sesión expiró y no se pudo renovar automáticamente.\n\n" +
                                "Por favor, inicia sesión nuevamente.", "Sesión expirada", MessageBoxButton.OK, MessageBoxImage.Warning);
                            // The stored credentials that just failed are removed before the
                            // process exits.
                            CredentialService.EliminarCredenciales();
                            Application.Current.Shutdown();
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Tu sesión expiró. Por favor, inicia sesión nuevamente.", "Sesión expirada", MessageBoxButton.OK, MessageBoxImage.Warning);
                        Application.Current.Shutdown();
                    }
                });
                return Task.CompletedTask;
            });
        
        // Email can be null, and an empty box is shown in that case.
        txtUsuario.Text = _api.Email ?? "";
        txtEquipo.Text = $"Equipo: {Environment.MachineName} | v{_updateService.VersionActual}";
        // Must be loaded before IniciarAsync reads _carpetasSync, which is why it comes ahead of
        // the task starts below.
        _carpetasSync = CargarCarpetasConfig();
        _trayService = new TrayService();
        // The icon can be null if the resource cannot be read; TrayService receives it as it is.
        _trayService.Initialize(this, LoadAppIcon());
        _ = CargarAsync();
        _ = IniciarAsync();
        _ = VerificarActualizacionesAlInicioAsync();
    }

    /// <summary>
    /// First tries to read the embedded resource as an .ico file. If that throws, it rewinds the
    /// stream, decodes it as a bitmap and builds the icon from the bitmap's HICON. A missing
    /// resource or any other failure returns null.
    /// </summary>
    private Icon? LoadAppIcon()
    {
        try
        {
            var resInfo = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/cloud.ico", UriKind.Absolute));
            if (resInfo == null) return null;
            using var s = resInfo.Stream;
            try { return new Icon(s); }
            catch
            {
                // The failed Icon constructor may have read part of the stream, so the bitmap
                // decode has to start again from byte 0.
                s.Position = 0;
                using var bmp = new System.Drawing.Bitmap(s);
                return System.Drawing.Icon.FromHandle(bmp.GetHicon());
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Watchers and the timer start only after the device id is known. If registration throws,
    /// monitoring is not started here; the folder dialog and the manual sync can start it later.
    /// </summary>
    private async Task IniciarAsync()
    {
       try
        {
            // A later SincronizarTodoAsync or manual sync also registers the device when this id
            // is still 0.
            _deviceId = await _api.RegistrarDeviceAsync();
                   
            if (_carpetasSync.Count > 0)
            {
                IniciarMonitoreo();
            }            
        }
        catch (Exception ex)
        {
            ActualizarEstado("Error al registrar el equipo: " + ex.Message);
        }        
    }

    /// <summary>
    /// Lists the subfolders and files of _carpetaActual and builds rows with all folders first,
    /// then all files. Folders sort by name ignoring case; files sort with the default comparer.
    /// Dates are shown in local time as dd/MM/yyyy HH:mm.
    /// </summary>
    private async Task CargarAsync()
    {
        try
        {
            // On failure the text is replaced by "Error de conexión", and the previous rows stay
            // in the list.
            txtEstado.Text = "Cargando...";
            
            _carpetas = await _api.GetCarpetasAsync(_carpetaActual);
            _archivos = await _api.GetArchivosAsync(_carpetaActual);

            var items = new List<ItemVista>();
            foreach (var c in _carpetas.OrderBy(c => c.Nombre, StringComparer.OrdinalIgnoreCase))
                items.Add(new ItemVista { Icono = "📁", Nombre = c.Nombre, Tamaño = "", Tipo = "Carpeta", Modificado = c.FechaCreacion.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), EsCarpeta = true, Id = c.Id });
            // When the server gives no extension, the extension of the original name is used, and
            // the download dialog relies on it.
            foreach (var a in _archivos.OrderBy(a => a.NombreOriginal))
                items.Add(new ItemVista { Icono = "📄", Nombre = a.NombreOriginal, Tamaño = FormatFileSize(a.TamañoOriginalBytes), Tipo = "Archivo", Modificado = a.FechaSubida.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), EsCarpeta = false, Id = a.Id, Extension = a.Extension ?? Path.GetExtension(a.NombreOriginal) });

            listView.ItemsSource = items;
            // Example: with _ruta holding (5,"Fotos") and (9,"Viaje"), this shows "Inicio / Fotos
            // / Viaje".
            txtRuta.Text = "Inicio" + string.Concat(_ruta.Select(r => " / " + r.Nombre));
            txtEstado.Text = $"{_carpetas.Count} carpeta(s), {_archivos.Count} archivo(s)";
        }
        catch (Exception ex)
        {
            txtEstado.Text = "Error de conexión";
            MessageBox.Show("Error al cargar: " + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A folder is pushed onto _ruta and becomes current before the reload. A file goes to the
    /// save-and-download flow instead.
    /// </summary>
    private async void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (listView.SelectedItem is ItemVista item)
        {
            if (item.EsCarpeta) { _ruta.Add((item.Id, item.Nombre)); _carpetaActual = item.Id; await CargarAsync(); }
            else await DescargarAsync(item);
        }
    }

    private async void BtnAtras_Click(object sender, RoutedEventArgs e)
    {
        // Pops one level and makes the new last pair current, or the root (null) once _ruta is
        // empty. At the root the click does nothing.
        if (_ruta.Count > 0) { _ruta.RemoveAt(_ruta.Count - 1); _carpetaActual = _ruta.Count > 0 ? _ruta[^1].Id : null; await CargarAsync(); }
    }

    private async void BtnActualizar_Click(object sender, RoutedEventArgs e) => await CargarAsync();

    /// <summary>
    /// Turns the stored extension into a dotted form, so "pdf" becomes ".pdf" and ".pdf" stays the
    /// same. With no extension at all, the filter offers only "all files".
    /// </summary>
    private async Task DescargarAsync(ItemVista item)
    {
        var extension = string.IsNullOrWhiteSpace(item.Extension)
                    ? Path.GetExtension(item.Nombre)
                    : item.Extension.StartsWith(".") ? item.Extension : "." + item.Extension;
                
                // 1) Pedir dónde guardar
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = item.Nombre,
                    DefaultExt = extension,
                    AddExtension = true,
                    Filter = string.IsNullOrEmpty(extension)
                        ? "Todos los archivos (*.*)|*.*"
                        : $"Archivo (*{extension})|*{extension}|Todos los archivos (*.*)|*.*"
                };

                // The dialog is shown before the try block, so cancelling returns quietly and
                // writes no log entry.
                if (dialog.ShowDialog() != true)
                    return;
                
        try
        {
            // 2) Descargar con streaming (RAM baja, progreso real)
            Log.Info($"Iniciando descarga de: {item.Nombre} ({item.Tamaño})", "DescargarAsync");
            // The progress text below replaces this message while bytes arrive.
            txtEstado.Text = $"Descargando {item.Nombre}...";
                    
            // The progress callback uses Dispatcher.Invoke to update the text on the UI thread.
            // Example: 52428800 of 104857600 bytes shows 50.0% (50 MB / 100 MB). Integer division
            // rounds the MB values down.
            await _api.DescargarArchivoStreamAsync(item.Id, dialog.FileName, (leidos, total) =>
            {
                var porcentaje = total > 0 ? (double)leidos / total * 100 : 0;
                        
                // Actualizar UI en main thread
                Dispatcher.Invoke(() =>
                {
                    txtEstado.Text = $"Descargando {item.Nombre}: {porcentaje:F1}% ({leidos / 1048576} MB / {total / 1048576} MB)";
                });
            });

            txtEstado.Text = "Descarga completada.";
            Log.Info("✅ Descarga completada: " + item.Nombre, "DescargarAsync");
            MessageBox.Show("Archivo descargado correctamente.", AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            
        }
        catch (Exception ex)
        {
            Log.Error("Error al descargar " + item.Nombre, ex, "DescargarAsync");
            txtEstado.Text = "Error al descargar";
            MessageBox.Show("Error al descargar: " + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Resolves to the AppName folder under the roaming AppData folder; GuardarCarpetasConfig
    /// creates that folder if it is missing.
    /// </summary>
    private static string ConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName, "syncfolders.json");

    /// <summary>
    /// Reads the JSON list and keeps only folders that still exist. When the file is missing or
    /// holds JSON null, it falls back to the single path in the older syncfolder.txt. Any exception
    /// yields an empty list, which disables autosync.
    /// </summary>
    private static List<string> CargarCarpetasConfig()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var lista = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ConfigPath));
                // Only existing directories are returned, so a removed drive or folder disappears
                // from the list for this session.
                if (lista != null)
                    return lista.Where(Directory.Exists!).ToList();
            }
            var old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName, "syncfolder.txt");
            if (File.Exists(old))
            {
                var unica = File.ReadAllText(old).Trim();
                if (Directory.Exists(unica))
                    return new List<string> { unica };
            }
        }
        catch (Exception) { }
        return new List<string>();
    }

    /// <summary>
    /// Overwrites the whole list each time. Exceptions are not caught here and reach the caller.
    /// </summary>
    private static void GuardarCarpetasConfig(List<string> carpetas)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(carpetas));
    }

    private async void BtnCarpetas_Click(object sender, RoutedEventArgs e)
{
    // The dialog starts from the current list, and its Carpetas property replaces the list only
    // when the user confirms.
    var w = new CarpetasWindow(_carpetasSync) { Owner = this };
    if (w.ShowDialog() == true)
    {
        _carpetasSync = w.Carpetas;
        GuardarCarpetasConfig(_carpetasSync);
        // Watchers are rebuilt before the immediate sync so that changes made during that sync are
        // already observed.
        IniciarMonitoreo();
        
        await AutoSyncSilenciosaAsync();  // ← Sincronización silenciosa, sin bloqueos
    }
}

/// <summary>
/// Disposes every existing watcher first, so calling this after the folder list changes leaves no
/// stale watchers firing. It then adds one recursive watcher per existing folder, with all four
/// event kinds going to OnCambioLocal.
/// </summary>
private void IniciarMonitoreo()
{
    foreach (var w in _watchers)
    {
        // Events are turned off before Dispose so that no more handlers start while the watcher is
        // being dropped.
        w.EnableRaisingEvents = false;
        w.Dispose();
    }
    _watchers.Clear();

    foreach (var carpeta in _carpetasSync)
    {
        if (!Directory.Exists(carpeta)) continue;
        var watcher = new FileSystemWatcher(carpeta)
        {
            IncludeSubdirectories = true,
            EnableRaisingEvents = true
        };
        watcher.Created += OnCambioLocal;
        watcher.Renamed += OnCambioLocal;
        watcher.Deleted += OnCambioLocal;
        watcher.Changed += OnCambioLocal;
        _watchers.Add(watcher);
    }

    if (_pullTimer == null)
    {
        // DispatcherTimer ticks on the UI thread, so every 30 s autosync starts there and takes
        // the lock like any other trigger.
        _pullTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _pullTimer.Tick += async (s, e) => await AutoSyncSilenciosaAsync();
        _pullTimer.Start();
    }
}

/// <summary>
/// Runs on a watcher thread. Events for paths that sync just touched are dropped. The 2 s wait lets
/// a burst of events from a single save settle, and then autosync runs on the dispatcher. Each
/// event still reaches autosync, where every caller after the lock holder returns at once.
/// </summary>
private async void OnCambioLocal(object sender, FileSystemEventArgs e)
{
    // Matching is by exact full path, ignoring case. For a rename, FullPath is the new name.
    lock (_archivosIgnorados)
    {
        if (_archivosIgnorados.Contains(e.FullPath)) return;
    }
    
    await Task.Delay(2000);
    
    await Dispatcher.InvokeAsync(async () => await AutoSyncSilenciosaAsync());
}

private async Task AutoSyncSilenciosaAsync()
{
    // Returns before taking the lock, so the finally block below never releases a flag this call
    // did not take.
    if (_deviceId == 0 || _carpetasSync.Count == 0) return;
    if (!TomarLockSync())
    {
        return;
    }

    try
    {
        // The caller holds the lock for the whole run, as SincronizarTodoAsync requires.
        var (bajados, subidos, eliminados) = await SincronizarTodoAsync();
        
        // Conflicts are not added to these counts, so the listing reload and the warning below
        // happen only when some item was also transferred or deleted in the same run.
        if (bajados + subidos + eliminados > 0)
        {
            ActualizarEstado($"🔄 Autosync: {subidos} ⬆️, {bajados} ⬇️, {eliminados} 🗑️");
            await CargarAsync();
            
            // Si hubo conflictos, mostrar alerta al usuario
            if (_conflictosPend > 0)
            {
                // The count comes from the run that just finished, because SincronizarTodoAsync
                // resets it at the start.
                MessageBox.Show(
                    $"⚠️ Se detectaron {_conflictosPend} archivo(s) modificados en ambos lados.\n" +
                    $"No se tocaron para no perder datos.",
                    AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
    catch (Exception ex)
    {
        // Sin diálogos para no molestar al usuario: queda en el log y en la barra de estado
        Log.Error("Error en autosync", ex, nameof(AutoSyncSilenciosaAsync));
        // Errors go only to the log and the status bar, and the next trigger simply tries again.
        ActualizarEstado("❌ Error en autosync (ver log)");
    }
    finally
    {
        LiberarLockSync();
    }
}

// ── Manifiesto de sync ─────────

private static string ManifestPath =>
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName, "manifest.json");

/// <summary>
/// Always starts from an empty map, and a missing file leaves it empty. The JSON deserializer
/// builds dictionaries whose keys compare with case, so each inner map is copied into one that
/// ignores case.
/// </summary>
private void CargarManifiesto()
{
    try
    {
        _manifesto = new(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(ManifestPath)) return;
        
        var json = File.ReadAllText(ManifestPath);
        var data = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, ManifestEntry>>>(json);
        
        if (data != null)
        {
            foreach (var kv in data)
            {
                // Without this copy, "Docs\A.txt" and "docs\a.txt" would be treated as different
                // entries on Windows paths.
                _manifesto[kv.Key] = new Dictionary<string, ManifestEntry>(kv.Value, StringComparer.OrdinalIgnoreCase);
            }
            Log.Info($"✅ Manifiesto cargado: {_manifesto.Count} carpeta(s)", "CargarManifiesto");
        }
    }
    catch (Exception ex)
    {
        // With an empty manifest, items present on both sides count as unchanged, and items
        // present on one side count as new. That run therefore copies but never deletes anything.
        Log.Error("❌ Manifiesto corrupto, se reconstruirá desde la nube", ex, "CargarManifiesto");
        _manifesto = new(StringComparer.OrdinalIgnoreCase);
        
        // Queued rather than shown inline, so the sync goes on while the warning waits for the
        // dispatcher.
        _ = Dispatcher.InvokeAsync(() =>
        {
            MessageBox.Show(
                "El archivo de sincronización está dañado. Se reconstruirá desde la nube en la próxima sync.\n\n" +
                "Esto puede causar re-descargas.",
                AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        });
    }
}

/// <summary>
/// Writes the whole map to a .tmp file first, then replaces the real file with it. A failure while
/// serializing or writing therefore leaves the previous manifest on disk. Errors are only logged.
/// </summary>
private void GuardarManifiesto()
{
    try
    {
        var path = ManifestPath + ".tmp";  // ← Escribir en temp primero
        Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath)!);
        File.WriteAllText(path, JsonSerializer.Serialize(_manifesto));
        // Mover al archivo final
        
        if (File.Exists(ManifestPath))
            File.Delete(ManifestPath);
        // File.Move without overwrite needs the target gone, which is why the old file is deleted
        // first.
        File.Move(path, ManifestPath);
        
        if (File.Exists(path)) File.Delete(path); // cleanup por si acaso
        
    }
    catch (Exception ex)
    {
        Log.Error("❌ Error guardando manifiesto", ex, "GuardarManifiesto");
    }
}

/// <summary>
/// Adds the path to the ignore set for 5 s. A second call for the same path during that window does
/// not extend it, because the first delayed removal still deletes the entry.
/// </summary>
private void OlvidarEvento(string ruta)
{
    lock (_archivosIgnorados)
    {
        _archivosIgnorados.Add(ruta);
    }
    // The removal runs on the thread pool, which is why the set is locked on every access.
    _ = Task.Run(async () =>
    {
        await Task.Delay(5000);
        lock (_archivosIgnorados)
        {
            _archivosIgnorados.Remove(ruta);
        }
    });
}

/// <summary>
/// Tries to open the file for reading while allowing only other readers, up to intentos times with
/// 1 s between tries. It returns true on the first success, and false after every try hits a
/// sharing or access error. With the default of 5, the worst case is about 5 s.
/// </summary>
private static async Task<bool> EsperarDesbloqueoAsync(string ruta, int intentos = 5)
{
    for (int i = 0; i < intentos; i++)
    {
        try
        {
            // The handle is disposed right away; the open is only a probe for another process
            // holding the file for writing.
            using (File.Open(ruta, FileMode.Open, FileAccess.Read, FileShare.Read))
                return true;
        }
        catch (IOException)
        {
            await Task.Delay(1000);
        }
        catch (UnauthorizedAccessException)
        {
            await Task.Delay(1000);
        }
    }
    return false;
}

/// <summary>
/// Both callers hold the sync flag. The method reloads the manifest, resets the conflict count and
/// syncs each root in turn, adding up the counts. An exception in any root skips the remaining
/// roots and the save, so the file on disk keeps the previous state.
/// </summary>
private async Task<(int bajados, int subidos, int eliminados)> SincronizarTodoAsync()
{
    // Covers the case where startup registration failed but a sync trigger runs anyway.
    if (_deviceId == 0)
        _deviceId = await _api.RegistrarDeviceAsync();
    
    CargarManifiesto();
    _conflictosPend = 0;
    int tb = 0, ts = 0, te = 0;
    
    // Iterates over a copy, so changes to the list during an await do not disturb the loop.
    foreach (var carpetaLocal in _carpetasSync.ToList())
    {
        if (!Directory.Exists(carpetaLocal)) continue;
        // The cloud folder takes the last path segment. For example, "D:\Trabajo\Docs" maps to
        // "Docs".
        var cloudNombre = new DirectoryInfo(carpetaLocal).Name;
        var cloudBase = await _api.AsegurarCarpetaSyncAsync(_deviceId, cloudNombre);
        var (b, s, e) = await SincronizarRaizAsync(carpetaLocal, cloudBase);
        tb += b; ts += s; te += e;
    }
    
    // Written only after every root has finished without an exception.
    GuardarManifiesto();
    return (tb, ts, te);
}

// ══════════════════════════════════════════════════════════════════════
// 🔄 SINCRONIZACIÓN BIDIRECCIONAL POR RAÍZ
//    Manifest = estado de la última sync exitosa
//    Algoritmo 3-vías: compara manifest vs local vs cloud
// ══════════════════════════════════════════════════════════════════════

private async Task<(int bajados, int subidos, int eliminados)> SincronizarRaizAsync(string rutaBase, int cloudBase)
{
    // Builds a cloud snapshot (folder map and file map by relative path) and a local snapshot,
    // then classifies every item by where it appears: local, cloud, manifest. Folders are handled
    // before files. Only items that still exist afterwards go into the new manifest. The manifest
    // of this root is replaced only at the end, so an exception leaves the loaded one untouched in
    // memory.
    int bajados = 0, subidos = 0, eliminados = 0;
    // Used to tell parent paths from sibling names in prefix tests and to count folder depth.
    var sep = Path.DirectorySeparatorChar;

    // ── 1) FOTO NUBE ──────────────────────────────────────────────────
    var carpetasCloud = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    // An empty prefix makes top-level cloud folders key as bare names, such as "Fotos" and then
    // "Fotos\Viaje".
    await RecursivoCarpetasAsync(cloudBase, "", carpetasCloud);
    // Drops cloud names that would resolve to the root itself or outside it, such as ".." or an
    // absolute path. These are never created locally or compared.
    foreach (var fuera in carpetasCloud.Keys.Where(k => !EstaDentroDeBase(rutaBase, k)).ToList())
    {
        Log.Warn($"Carpeta de la nube omitida por nombre no válido: {fuera}", "SincronizarRaizAsync");
        carpetasCloud.Remove(fuera);
    }
    
    // Keys ignore case, so if two cloud files differ only in case within a folder, the later one
    // replaces the earlier one.
    var archivosCloud = new Dictionary<string, ArchivoDto>(StringComparer.OrdinalIgnoreCase);
    // Files in the cloud root key by name alone, and files in subfolders key by folder path plus
    // name.
    foreach (var a in await _api.GetArchivosAsync(cloudBase))        // archivos en raíz
    {
        if (EstaDentroDeBase(rutaBase, a.NombreOriginal))
            archivosCloud[a.NombreOriginal] = a;
        else
            Log.Warn($"Archivo de la nube omitido por nombre no válido: {a.NombreOriginal}", "SincronizarRaizAsync");
    }
    foreach (var (cf, cid) in carpetasCloud)                         // archivos en subcarpetas
        foreach (var a in await _api.GetArchivosAsync(cid))
        {
            // Example: file "a.jpg" in cloud folder "Fotos\Viaje" keys as "Fotos\Viaje\a.jpg", the
            // same form the local snapshot produces.
            var relArchivo = Path.Combine(cf, a.NombreOriginal);
            if (EstaDentroDeBase(rutaBase, relArchivo))
                archivosCloud[relArchivo] = a;
            else
                Log.Warn($"Archivo de la nube omitido por nombre no válido: {relArchivo}", "SincronizarRaizAsync");
        }

    // ── 2) FOTO LOCAL ─────────────────────────────────────────────────
    var archivosLocal = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
    // Relative directory paths, used in step A to decide whether a folder exists locally.
    var carpetasLocal = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var archivosIgnorados = 0;
    
    if (Directory.Exists(rutaBase))
    {
        // Walks every file under the root. Names that EsArchivoTemporal accepts never enter the
        // snapshot, so they are neither uploaded nor deleted.
        foreach (var fi in new DirectoryInfo(rutaBase).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            // Filtrar archivos temporales de Office, Google Drive, etc
            if (EsArchivoTemporal(fi.Name))
            {
                archivosIgnorados++;
                continue;
            }
            
            // Limpiar nombre antes de guardar en el diccionario
            var nombreLimpio = LimpiarNombreCloud(fi.Name);
            // The file on disk is renamed to the cleaned name when nothing already uses it. For
            // example, "informe - copia.docx" becomes "informe.docx". That file then keys under
            // the new name.
            if (nombreLimpio != fi.Name)
            {
                Log.Info($"🔄 Nombre limpiado: '{fi.Name}' → '{nombreLimpio}'", "SincronizarRaizAsync");
                try
                {
                    var newPath = Path.Combine(fi.DirectoryName!, nombreLimpio);
                    // If the cleaned name is already taken, the file keeps its own name and key,
                    // so the existing file is not overwritten.
                    if (!File.Exists(newPath))
                    {
                        File.Move(fi.FullName, newPath);
                        archivosLocal[Path.GetRelativePath(rutaBase, newPath)] = new FileInfo(newPath);
                        continue;
                    }
                    // Si el destino ya existe, usar ruta original
                    archivosLocal[Path.GetRelativePath(rutaBase, fi.FullName)] = fi;
                    continue;
                }
                catch (Exception ex)
                {
                    // A failed rename is logged and the file still syncs under its original name.
                    Log.Warn($"No se pudo renombrar {fi.Name}: {ex.Message}", "SincronizarRaizAsync");
                    archivosLocal[Path.GetRelativePath(rutaBase, fi.FullName)] = fi;
                    continue;
                }
            }
            
            archivosLocal[Path.GetRelativePath(rutaBase, fi.FullName)] = fi;
        }
        // Directories key relative to the root as well, such as "Fotos\Viaje".
        foreach (var dir in Directory.GetDirectories(rutaBase, "*", SearchOption.AllDirectories))
            carpetasLocal.Add(Path.GetRelativePath(rutaBase, dir));
    }
    
    if (archivosIgnorados > 0)
        Log.Info($"🗑️ Omitidos {archivosIgnorados} archivo(s) temporal(es)", "SincronizarRaizAsync");

    // ── 3) MANIFEST (última sync exitosa) ─────────────────────────────
    if (!_manifesto.TryGetValue(rutaBase, out var manifest))
    {
        // The first sync of a root starts with an empty manifest and follows the no-deletion
        // behaviour described in CargarManifiesto.
        manifest = new(StringComparer.OrdinalIgnoreCase);
        _manifesto[rutaBase] = manifest;
    }

    // Filled only with items that exist after this run, so items deleted in this run drop out of
    // the manifest.
    var nuevoManifest = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);

    // ════════════════════════════════════════════════════════════════
    // 🔹 PASO A: Sincronizar CARPETAS
    // ════════════════════════════════════════════════════════════════
    var carpetasEliminadas = new List<string>();

    // Crea en la nube la ruta de carpetas (y sus padres) que falte
    async Task<int> CrearRutaCloudAsync(string relCarpeta)
    {
        // Ensures every missing parent exists. For "A\B\C" where only "A" exists, it creates B
        // under A and then C under B. Each new id is cached in carpetasCloud and recorded in
        // nuevoManifest. An empty path means the sync root.
        if (string.IsNullOrEmpty(relCarpeta)) return cloudBase;
        if (carpetasCloud.TryGetValue(relCarpeta, out var existente)) return existente;
        var padreId = await CrearRutaCloudAsync(Path.GetDirectoryName(relCarpeta)!);
        var nuevoId = await _api.CrearCarpetaAsync(Path.GetFileName(relCarpeta), padreId);
        carpetasCloud[relCarpeta] = nuevoId;
        nuevoManifest[relCarpeta] = new ManifestEntry { EsCarpeta = true, CloudId = nuevoId };
        return nuevoId;
    }

    // Carpeta de la nube donde va un archivo (la raíz si no se conoce)
    int? ResolverCloudFolderId(string relArchivo)
    {
        // Files at the root, and files whose folder is not in the cloud map, go to cloudBase. For
        // example, "Fotos\a.jpg" goes to the id of "Fotos".
        var dir = Path.GetDirectoryName(relArchivo);
        return string.IsNullOrEmpty(dir) ? cloudBase : carpetasCloud.TryGetValue(dir, out var cid) ? cid : cloudBase;
    }

    // The separator is added so that deleting "Fotos" does not match "Fotos2\x.jpg".
    bool EstaEnCarpetaEliminada(string relArchivo) =>
        carpetasEliminadas.Any(c => relArchivo.StartsWith(c + sep, StringComparison.OrdinalIgnoreCase));

    // Ordering by separator count visits parents before children, for example "A" before "A\B".
    // Folders that exist only in the manifest are included so that deletions can be detected.
    var todasCarpetas = carpetasLocal.Union(carpetasCloud.Keys)
        .Union(manifest.Where(kv => kv.Value.EsCarpeta).Select(kv => kv.Key))
        .OrderBy(r => r.Count(c => c == sep)).ToList();

    // The combinations handled are: both sides present, kept; local only and new, created in the
    // cloud; cloud only with an entry, deleted locally so trashed; local only with an entry,
    // deleted in the cloud so removed locally; cloud only and new, created locally. A folder found
    // only in the manifest matches no branch and drops out.
    foreach (var rel in todasCarpetas)
    {
        var enLocal = carpetasLocal.Contains(rel);
        var enCloud = carpetasCloud.TryGetValue(rel, out var cloudCid);
        var enManifest = manifest.TryGetValue(rel, out var e) && e.EsCarpeta;

        // Folders present on both sides are kept as they are; no rename detection is done for
        // folders.
        if (enLocal && enCloud)
        {
            nuevoManifest[rel] = new ManifestEntry { EsCarpeta = true, CloudId = cloudCid };
            continue;
        }
        // Creating the folder's parents here also records them in nuevoManifest, so a parent
        // visited before its child is not created twice.
        if (enLocal && !enCloud && !enManifest)
        {
            // Local nueva → crear en cloud
            var newCloudCid = await CrearRutaCloudAsync(rel);
            carpetasCloud[rel] = newCloudCid;
            nuevoManifest[rel] = new ManifestEntry { EsCarpeta = true, CloudId = newCloudCid };
            subidos++;
            continue;
        }
        if (!enLocal && enCloud && enManifest)
        {
            // Borrada local → enviar a papelera cloud
            await _api.MoverCarpetaPapeleraAsync(cloudCid);
            // Files under this folder are then skipped in step B instead of being trashed one by
            // one.
            carpetasEliminadas.Add(rel);
            eliminados++;
            continue;
        }
        if (enLocal && !enCloud && enManifest)
        {
            // Borrada en cloud → borrar local
            OlvidarEvento(Path.Combine(rutaBase, rel));
            // Delete errors are swallowed. The folder is still counted and left out of the
            // manifest.
            try { Directory.Delete(Path.Combine(rutaBase, rel), recursive: true); } catch { }
            carpetasEliminadas.Add(rel);
            eliminados++;
            continue;
        }
        if (!enLocal && enCloud && !enManifest)
        {
            // Nueva en cloud → crear local
            Directory.CreateDirectory(Path.Combine(rutaBase, rel));
            // CreateDirectory also creates any missing parents, although parents were already
            // handled earlier because of the depth order.
            nuevoManifest[rel] = new ManifestEntry { EsCarpeta = true, CloudId = cloudCid };
            bajados++;
        }
    }

    // ════════════════════════════════════════════════════════════════
    // 🔹 PASO B: Sincronizar ARCHIVOS
    // ════════════════════════════════════════════════════════════════
    var todosArchivos = archivosLocal.Keys.Union(archivosCloud.Keys)
        .Union(manifest.Where(kv => !kv.Value.EsCarpeta).Select(kv => kv.Key)).ToList();

    // Every file key from the three sources is visited once. A key that exists only in the
    // manifest matches no branch and drops out.
    foreach (var rel in todosArchivos)
    {
        // These files get no new manifest entry, because their whole folder was handled in step A.
        if (EstaEnCarpetaEliminada(rel)) continue;
        var enLocal = archivosLocal.TryGetValue(rel, out var fi);
        var enCloud = archivosCloud.TryGetValue(rel, out var cf);
        var enManifest = manifest.TryGetValue(rel, out var entryf) && !entryf.EsCarpeta;

        // Both sides present: the result depends on which side changed since the manifest entry.
        if (enLocal && enCloud)
        {
            // A local change means the size or the UTC last-write time differs from the entry.
            // Without an entry, both flags are false and the file is recorded as identical.
            bool cambiaronLocal = enManifest && (entryf.Size != fi.Length || entryf.LastWrite != fi.LastWriteTimeUtc);
            // A cloud change is judged by size alone, and only for entries that carry a CloudId.
            // For example, an entry of 1000 bytes against a cloud size of 1200 counts as a cloud
            // change.
            bool cambiaronCloud = enManifest && entryf.CloudId.HasValue && entryf.Size != cf.TamañoOriginalBytes;

            // Example: the entry holds 1000 bytes, the local file now has 1200 and the cloud still
            // has 1000, so the file is uploaded.
            if (cambiaronLocal && !cambiaronCloud)
            {
                // ✈️ LOCAL → CLOUD (Subir archivo existente modificado)
                // ✅ Esperar a que el archivo esté desbloqueado
                if (await EsperarDesbloqueoAsync(fi.FullName))
                {
                    // Called with sent and total byte counts and marshalled to the UI thread for
                    // the status text.
                    Action<long, long> progreso = (subido, total) =>
                    {
                        var porcentaje = (double)subido / total * 100;
                        Dispatcher.Invoke(() => { txtEstado.Text = $"Subiendo {Path.GetFileName(fi.FullName)}: {porcentaje:F0}%"; });
                    };
                    
                    await _api.SubirArchivoChunkedAsync(fi.FullName, ResolverCloudFolderId(rel), progreso);
                    // This entry has no CloudId, so the cloud-change check is off for this file
                    // until a later unchanged pass records cf.Id.
                    nuevoManifest[rel] = new ManifestEntry { Size = fi.Length, LastWrite = fi.LastWriteTimeUtc };
                    subidos++;
                    continue;
                }
                else
                {
                    // The old entry is kept, so the next run still sees the local difference and
                    // tries again.
                    nuevoManifest[rel] = entryf; // Mantener entry vieja
                    continue;
                }
            }
            
            if (!cambiaronLocal && cambiaronCloud)
            {
                // ☁️ CLOUD → LOCAL (Descargar versión nueva del archivo)
                if (!HayEspacioSuficiente(Path.Combine(rutaBase, rel), cf!.TamañoOriginalBytes))
                {
                    // Skipping here writes no manifest entry for this file. The warning dialog is
                    // shown for each file that does not fit.
                    Log.Error($" No hay espacio suficiente para descargar: {rel} ({cf.TamañoOriginalBytes / 1048576} MB)", null, "SincronizarRaizAsync");
                    MessageBox.Show($"No hay espacio suficiente para descargar:\n{rel}\n\nLibera espacio en disco e intenta de nuevo.",
                        AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                // The download writes straight to the synced path, replacing the local copy.
                var ruta = Path.Combine(rutaBase, rel);
                Log.Info($"🔄 Descargando cambio: {rel}", "SincronizarRaizAsync");
                // Retries transient network and IO errors up to 3 times. If every attempt fails,
                // the exception stops the whole sync run.
                await ConReintentosAsync(async () =>
                {
                    await _api.DescargarArchivoStreamAsync(cf.Id, ruta,
                        (leidos, total) =>
                        {
                            Dispatcher.Invoke(() => txtEstado.Text = $"Descargando {rel}: {leidos / 1048576} MB");
                        });
                    return true;
                }, 3, $"Descarga de cambio {rel}");
                // The entry is read from the file on disk after the download, so the next run sees
                // no local change.
                var fi2 = new FileInfo(ruta);
                nuevoManifest[rel] = new ManifestEntry { CloudId = cf.Id, Size = fi2.Length, LastWrite = fi2.LastWriteTimeUtc };
                bajados++;
                continue;
            }
            
            if (cambiaronLocal && cambiaronCloud)
            {
                // ⚠️ CONFLICTO: Ambos lados modificados → mantener ambos con sufijo
                _conflictosPend++;
                // Neither side is overwritten. Both versions are saved next to the original under
                // the same timestamp so that they pair up.
                Log.Warn($"⚠️ CONFLICTO detectado: {rel} (modificado local y en la nube)", "SincronizarRaizAsync");
                
                var rutaLocal = Path.Combine(rutaBase, rel);
                // The local-time timestamp, in yyyyMMdd_HHmmss form, makes names from different
                // conflicts distinct.
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                
                // 1️⃣ Respaldar versión LOCAL (copiar con sufijo .local)
                var nombreLocalConflicto = rel + $".conflicto_{timestamp}.local";
                // The path becomes "<rel>.conflicto_<timestamp>.local" beside the original file,
                // for example "doc.txt.conflicto_<timestamp>.local".
                var rutaLocalConflicto = Path.Combine(rutaBase, nombreLocalConflicto);
                try
                {
                    // overwrite is true, so a second conflict in the same second replaces the
                    // earlier backup.
                    File.Copy(rutaLocal, rutaLocalConflicto, overwrite: true);
                    Log.Info($"✅ Respaldo local creado: {Path.GetFileName(rutaLocalConflicto)}", "SincronizarRaizAsync");
                }
                catch (Exception ex)
                {
                    Log.Error($"No se pudo crear respaldo local de {rel}", ex, "SincronizarRaizAsync");
                }
                
                // 2️⃣ Descargar versión CLOUD con sufijo (para que también veas lo que hay en la nube)
                var nombreCloudConflicto = rel + $".conflicto_{timestamp}.cloud";
                // Same naming with a ".cloud" suffix, which holds the server's content.
                var rutaCloudConflicto = Path.Combine(rutaBase, nombreCloudConflicto);
                try
                {
                    // The parent folder normally exists already; creating it keeps the download
                    // from failing if it was removed during the run.
                    Directory.CreateDirectory(Path.GetDirectoryName(rutaCloudConflicto)!);
                    await _api.DescargarArchivoStreamAsync(cf.Id, rutaCloudConflicto);
                    Log.Info($"✅ Versión cloud descargada: {Path.GetFileName(rutaCloudConflicto)}", "SincronizarRaizAsync");
                }
                catch (Exception ex)
                {
                    Log.Error($"No se pudo descargar versión cloud de {rel}", ex, "SincronizarRaizAsync");
                }
                
                // 3️⃣ Actualizar manifest con el estado del local
                nuevoManifest[rel] = new ManifestEntry
                {
                    CloudId = cf.Id,
                    Size = fi.Length,
                    LastWrite = fi.LastWriteTimeUtc
                };
                // The entry records the local size and time. On the next run the local file
                // matches it while the cloud size still differs, so that run takes the
                // cloud-to-local branch; the .local copy keeps the local content.
                continue;
            }
            
            // Mismo contenido en ambos lados
            nuevoManifest[rel] = new ManifestEntry
            {
                CloudId = cf.Id,
                Size = fi.Length,
                LastWrite = fi.LastWriteTimeUtc
            };
            // Used both for truly unchanged files and for files first seen on both sides, which
            // links them to cloud ids.
            continue;
        }

        // Local only and not in the manifest: the file is either new or a local rename of a cloud
        // file.
        if (enLocal && !enCloud && !enManifest)
        {
            // Primero verificar si el archivo fue renombrado (mismo tamaño y extensión, nombre diferente)
            // The cloud file is looked up by its relative key, as the manifest stores it. One that
            // is in the manifest or also present locally is a different file, not the old name.
            var posibleRenombre = archivosCloud.FirstOrDefault(kv =>
                kv.Value.TamañoOriginalBytes == fi.Length &&
                Path.GetExtension(kv.Value.NombreOriginal).ToLowerInvariant() == Path.GetExtension(rel).ToLowerInvariant() &&
                !manifest.ContainsKey(kv.Key) && !archivosLocal.ContainsKey(kv.Key)).Value; // Antes no existía en manifest
            
            // The match takes the first cloud file with the same size and extension (ignoring
            // case) that is neither in the manifest nor present locally. For example, local
            // "b.pdf" of 5000 bytes links to cloud "a.pdf" of 5000 bytes, and nothing is sent to
            // the API.
            if (posibleRenombre != null)
            {
                Log.Info($"🔄 Posible renombrado detectado: '{posibleRenombre.NombreOriginal}' → '{rel}'", "SincronizarRaizAsync");
                
                // Actualizar manifest sin resubir
                nuevoManifest[rel] = new ManifestEntry
                {
                    CloudId = posibleRenombre.Id,
                    Size = fi.Length,
                    LastWrite = fi.LastWriteTimeUtc
                };
                
                // The old entry is never copied into nuevoManifest anyway; this lookup only feeds
                // the log line.
                var entryViejaKey = manifest.Keys.FirstOrDefault(k => manifest[k].CloudId == posibleRenombre.Id);
                if (entryViejaKey != null)
                {
                    Log.Info($"🗑️ Removido entry viejo del manifest: {entryViejaKey}", "SincronizarRaizAsync");
                }
                
                continue;  // ← Saltar al siguiente archivo, no resubir
            }
            
            // ✅ Verificar que el archivo no esté bloqueado antes de hashear/subir
            if (await EsperarDesbloqueoAsync(fi.FullName) && 
                EsArchivoAccesible(fi.FullName))
            {
                // Called with sent and total byte counts and marshalled to the UI thread for the
                // status text.
                Action<long, long> progreso = (subido, total) =>
                {
                    var porcentaje = (double)subido / total * 100;
                    Dispatcher.Invoke(() => 
                    {
                        txtEstado.Text = $"Subiendo {Path.GetFileName(fi.FullName)}: {porcentaje:F0}%";
                    });
                };

                // A SHA-256 of the full content taken before the upload, so that edits made during
                // a long upload can be detected.
                var hashActual = CalcularHashArchivo(fi.FullName);

                // The file goes to its parent's cloud folder, which step A created when it was
                // new.
                await _api.SubirArchivoChunkedAsync(fi.FullName, ResolverCloudFolderId(rel), progreso);

                // Verificar que el archivo no cambió durante el upload
                var hashPost = CalcularHashArchivo(fi.FullName);
                // A content change during the upload triggers a single extra upload, with no
                // further hash check.
                if (hashActual != hashPost)
                {
                    Log.Warn($"⚠️ Archivo cambió durante upload: {rel}. Re-subiendo...", "SincronizarRaizAsync");
                    await _api.SubirArchivoChunkedAsync(fi.FullName, ResolverCloudFolderId(rel), progreso);
                }

                // No CloudId is stored here; the next unchanged pass fills it in.
                nuevoManifest[rel] = new ManifestEntry
                {
                    Size = fi.Length,
                    LastWrite = fi.LastWriteTimeUtc
                };
                subidos++;
            }
            // A locked or unreadable file gets no entry, so the next run treats it as new again
            // and retries.
            continue;
        }
        if (!enLocal && enCloud && !enManifest)
        {
            // The new file is written straight to its final path inside the root.
            var ruta = Path.Combine(rutaBase, rel);
            Log.Info($"\uFE0F Descargando nuevo: {rel}", "SincronizarRaizAsync");
            // Makes sure the parent exists even for folders that step A skipped.
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            // Retries transient network and IO errors up to 3 times. If every attempt fails, the
            // exception stops the whole sync run.
            await ConReintentosAsync(async () =>
            {
                await _api.DescargarArchivoStreamAsync(cf.Id, ruta,
                    (leidos, total) =>
                    {
                        Dispatcher.Invoke(() => txtEstado.Text = $"Descargando {rel}: {leidos / 1048576} MB");
                    });
                return true;
            }, 3, $"Descarga de {rel}");
            // The entry is read from the file on disk, so the next run sees the download as
            // unchanged.
            var fi2 = new FileInfo(ruta);
            nuevoManifest[rel] = new ManifestEntry { CloudId = cf.Id, Size = fi2.Length, LastWrite = fi2.LastWriteTimeUtc };
            bajados++;
            continue;
        }
        // Local only with an entry: the file was deleted in the cloud, so it is deleted locally.
        if (enLocal && !enCloud && enManifest)
        {
            // Borrada en cloud → eliminar local
            OlvidarEvento(fi.FullName);
            try
            {
                // Failures are swallowed. The file is still counted and left out of the manifest,
                // so the next run sees it as a new local file.
                File.Delete(fi.FullName);
            }
            catch
            {
            }
            eliminados++;
            continue;
        }
        // Cloud only with an entry: the file was deleted locally, so the cloud copy goes to the
        // trash.
        if (!enLocal && enCloud && enManifest)
        {
            // Borrada local → enviar a papelera cloud
            await _api.MoverArchivoPapeleraAsync(cf.Id);
            // Counted as deleted, and no entry is written, so the file leaves the manifest.
            eliminados++;
            continue;
        }
    }

    // Replaces the whole root's state; keys absent from nuevoManifest are forgotten.
    _manifesto[rutaBase] = nuevoManifest;
    return (bajados, subidos, eliminados);
}

// ╔══════════════════════════════════════════════════════════════╗
//  Sincronización manual (logging paso a paso)
// ╚══════════════════════════════════════════════════════════════╝
private async Task SincronizarConLogsAsync()
{
    // The manual path. It renews the token if it is near expiry, pings the API, checks the folders
    // and device, logs up to five files per folder, then runs SincronizarTodoAsync and reloads the
    // listing. It catches and shows its own errors, so the caller's catch rarely sees one. The
    // caller holds the sync flag.
    Log.Info("=== INICIO SINCRONIZACIÓN CON LOGS ===", nameof(SincronizarConLogsAsync));
    
    try
    {
        // Verificar token
        if (_api.TokenEstaPorExpirar())
        {
            // A failed renewal ends the run before anything touches the files.
            Log.Info("Token por expirar, renovando...", nameof(SincronizarConLogsAsync));
            if (!await _api.RefreshTokenAsync())
            {
                Log.Error("No se pudo renovar el token. Sesión expirada.", null, nameof(SincronizarConLogsAsync));
                ActualizarEstado("❌ Sesión expirada. Inicia sesión nuevamente.");
                MessageBox.Show("Tu sesión expiró. Inicia sesión nuevamente.", AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        
        Log.Info("Verificando conexión con API...", nameof(SincronizarConLogsAsync));
        // An unreachable API ends the run with only a status message, and no dialog is shown.
        var apiOk = await _api.PingAsync();
        Log.Info($"Ping API: {(apiOk ? "OK" : "FALLÓ")}", nameof(SincronizarConLogsAsync));
        
        if (!apiOk) 
        {
            Log.Warn("API no responde. Abortando sync.", nameof(SincronizarConLogsAsync));
            ActualizarEstado("❌ API no disponible");
            return;
        }

        Log.Info($"Carpetas configuradas: {_carpetasSync.Count}", nameof(SincronizarConLogsAsync));
        foreach (var c in _carpetasSync)
        {
            Log.Info($"  - {c} (existe: {Directory.Exists(c)})", nameof(SincronizarConLogsAsync));
        }

        if (_carpetasSync.Count == 0)
        {
            Log.Warn("No hay carpetas configuradas para sincronizar", nameof(SincronizarConLogsAsync));
            return;
        }

        Log.Info($"DeviceId: {_deviceId}", nameof(SincronizarConLogsAsync));

        if (_deviceId == 0)
        {
            Log.Info("Registrando dispositivo...", nameof(SincronizarConLogsAsync));
            _deviceId = await _api.RegistrarDeviceAsync();
            Log.Info($"DeviceId registrado: {_deviceId}", nameof(SincronizarConLogsAsync));
        }

        // Verificar que las carpetas locales tengan archivos
        foreach (var carpeta in _carpetasSync)
        {
            if (!Directory.Exists(carpeta))
            {
                Log.Warn($"Carpeta no existe: {carpeta}", nameof(SincronizarConLogsAsync));
                continue;
            }
            // This count includes temporary files that the sync snapshot later skips, so the two
            // numbers can differ.
            var arch = Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories);
            Log.Info($"📂 {carpeta}: {arch.Length} archivo(s) local(es)", nameof(SincronizarConLogsAsync));
            
            // Loguear los primeros 5 archivos
            foreach (var a in arch.Take(5))
            {
                var fi = new FileInfo(a);
                Log.Info($"  📄 {fi.Name} ({fi.Length} bytes)", nameof(SincronizarConLogsAsync));
            }
            if (arch.Length > 5)
            {
                Log.Info($"  ... y {arch.Length - 5} más", nameof(SincronizarConLogsAsync));
            }
        }

        Log.Info("Ejecutando sincronización real...", nameof(SincronizarConLogsAsync));
        
        // ☆☆☆ LA SINCRONIZACIÓN REAL
        Log.Info("📡 Llamando a SincronizarTodoAsync()...", nameof(SincronizarConLogsAsync));
        var (bajados, subidos, eliminados) = await SincronizarTodoAsync();
        
        Log.Info($"Resultado: {subidos} ⬆️, {bajados} ⬇️, {eliminados} 🗑️", nameof(SincronizarConLogsAsync));
        Log.Info("=== FIN SINCRONIZACIÓN OK ===", nameof(SincronizarConLogsAsync));
        
        // Recargar listado principal
        await CargarAsync();
    }
    catch (Exception ex)
    {
        Log.Error("FALLA EN SINCRONIZACIÓN", ex, nameof(SincronizarConLogsAsync));
        ActualizarEstado("❌ Error (ver log)");
        MessageBox.Show($"Error: {ex.Message}\n\nLog: {Log.RutaActual}", AppName, 
            MessageBoxButton.OK, MessageBoxImage.Error);
    }
}

private async Task RecursivoCarpetasAsync(int? padreId, string prefijo, Dictionary<string, int> mapa)
{
    // Null lists the cloud root. Each folder costs one API call, made depth-first.
    var carpetas = await _api.GetCarpetasAsync(padreId);
    foreach (var c in carpetas)
    {
        // Construir ruta RELATIVA usando Path.Combine para respetar el separador del SO
        var rel = string.IsNullOrEmpty(prefijo) ? c.Nombre : Path.Combine(prefijo, c.Nombre);
        // Example: a root holding "A", which holds "B", yields the keys "A" and "A\B" with their
        // ids.
        mapa[rel] = c.Id;
        await RecursivoCarpetasAsync(c.Id, rel, mapa);
    }
}

private void VerLog_Click(object sender, RoutedEventArgs e)
{
    // Opens the file at Log.RutaActual in Notepad.
    Process.Start("notepad.exe", Log.RutaActual);
}

private async Task EscribirArchivoLocalAsync(string ruta, byte[] bytes)
{
    // The path is ignored before the write, so the watcher events from this write do not start a
    // sync.
    OlvidarEvento(ruta);
    await File.WriteAllBytesAsync(ruta, bytes);
}

private void ActualizarEstado(string texto)
{
    // Can be called from any thread. The text appears once the dispatcher reaches the queued work.
    _ = Dispatcher.InvokeAsync(() => txtEstado.Text = texto);
}

private async void BtnSincronizar_Click(object sender, RoutedEventArgs e)
{
    Log.Info("👆 Click en botón Sincronizar", nameof(BtnSincronizar_Click));
    
    // The flag is taken before anything else, and the finally block releases it on every later
    // return, including the early ones.
    if (!TomarLockSync())
    {
        MessageBox.Show("Ya hay una sincronización en curso. Espera a que termine.",
            AppName, MessageBoxButton.OK, MessageBoxImage.Information);
        return;
    }

    try
    {
        Log.Info("🚀 Iniciando sincronización manual...", nameof(BtnSincronizar_Click));
        
        // With no folders set, the dialog is offered first; if it ends with none, the run stops
        // here.
        if (_carpetasSync.Count == 0)
        {
            var w = new CarpetasWindow(_carpetasSync) { Owner = this };
            if (w.ShowDialog() == true)
            {
                _carpetasSync = w.Carpetas;
                GuardarCarpetasConfig(_carpetasSync);
                IniciarMonitoreo();
            }
            if (_carpetasSync.Count == 0)
            {
                Log.Info("Sin carpetas configuradas, cancelando sync", nameof(BtnSincronizar_Click));
                return;
            }
        }

        txtEstado.Text = "Sincronizando...";
        // The button is disabled only after the checks above, and finally enables it again on
        // every path.
        btnSincronizar.IsEnabled = false;

        await SincronizarConLogsAsync();

        Log.Info("✅ Sincronización manual completada", nameof(BtnSincronizar_Click));
    }
    catch (Exception ex)
    {
        Log.Error("Error en sincronización manual", ex, nameof(BtnSincronizar_Click));
        txtEstado.Text = "Error en sincronización";
        MessageBox.Show("Error al sincronizar: " + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
    }
    finally
    {
        Log.Info("🧹 Finally: liberando candado y reactivando botón", nameof(BtnSincronizar_Click));
        btnSincronizar.IsEnabled = true;
        LiberarLockSync();
    }
}

/// <summary>
/// Entry point for callers outside the window, which follows the same guards and flag as the timer.
/// </summary>
public async Task TriggerSync() => await AutoSyncSilenciosaAsync();

/// <summary>
/// Passes the window as sender; the handler does not use the arguments.
/// </summary>
public void TriggerConfigureFolders() => BtnCarpetas_Click(this, new RoutedEventArgs());

/// <summary>
/// Closing only hides the window, so sync and the tray keep running. The process ends through
/// Application.Current.Shutdown.
/// </summary>
protected override void OnClosing(CancelEventArgs e)
{
    e.Cancel = true;
    Hide();
    _trayService?.ShowBalloon("MiNube sigue activo", "Se está ejecutando en segundo plano y seguirá sincronizando.");
}

/// <summary>
/// Any value stored under AppName counts as enabled, whatever path it holds.
/// </summary>
public static bool IsAutoStartEnabled()
{
    using var key = Registry.CurrentUser.OpenSubKey(RegKey, writable: false);
    return key?.GetValue(AppName) != null;
}

/// <summary>
/// Writes the quoted path of the running exe so that paths with spaces parse as one. A missing key
/// does nothing, and disabling when no value exists does not throw.
/// </summary>
public static void SetAutoStart(bool enabled)
{
    using var key = Registry.CurrentUser.OpenSubKey(RegKey, writable: true);
    if (key is null) return;
    if (enabled)
    {
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (!string.IsNullOrWhiteSpace(exePath))
        {
            key.SetValue(AppName, $"\"{exePath}\"");
        }
    }
    else
    {
        key.DeleteValue(AppName, throwOnMissingValue: false);
    }
}

/// <summary>
/// Retries only HttpRequestException, TaskCanceledException and IOException; any other exception
/// propagates at once. When all tries fail, it throws a new exception that wraps the last error.
/// </summary>
private static async Task<T> ConReintentosAsync<T>(Func<Task<T>> operacion, int maxIntentos = 3, string descripcion = "operación")
{
    Exception? lastError = null;
    for (int intento = 1; intento <= maxIntentos; intento++)
    {
        try
        {
            return await operacion();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            lastError = ex;
            // Waits 2 to the power of the attempt number, so 2, 4 and 8 s over three tries. The
            // wait also follows the final failure, adding 14 s before the throw.
            var delay = Math.Pow(2, intento);
            Log.Warn($"⚠️ {descripcion} falló (intento {intento}/{maxIntentos}). Reintentando en {delay}s...", nameof(ConReintentosAsync));
            await Task.Delay(TimeSpan.FromSeconds(delay));
        }
    }
    throw new Exception($"{descripcion} falló después de {maxIntentos} intentos: {lastError?.Message}", lastError);
}

/// <summary>
/// Resolves the combined path and accepts it only if it lands strictly inside the root. Examples:
/// "a\b.txt" is true; "", ".", ".." and "..\x" are false. A rooted name such as "C:\x" makes
/// Combine ignore the root, so the relative result leaves the root and the check fails.
/// </summary>
private static bool EstaDentroDeBase(string rutaBase, string rel)
{
    if (string.IsNullOrEmpty(rel)) return false;
    var baseCompleta = Path.GetFullPath(rutaBase);
    var destino = Path.GetFullPath(Path.Combine(baseCompleta, rel));
    var relativa = Path.GetRelativePath(baseCompleta, destino);
    return relativa != "." && relativa != ".." &&
           !relativa.StartsWith(".." + Path.DirectorySeparatorChar) &&
           !Path.IsPathRooted(relativa);
}

private static string FormatFileSize(long bytes)
{
    string[] sizes = { "B", "KB", "MB", "GB" };
    int order = 0; double len = bytes;
    // Divides by 1024 until the value is below 1024 or the unit is GB. For example, 1536 gives
    // "1.5 KB" and 0 gives "0 B". The decimal separator follows the current culture.
    while (len >= 1024 && order < sizes.Length - 1) { order++; len /= 1024; }
    return $"{len:0.##} {sizes[order]}";
}

private static bool EsArchivoTemporal(string? nombre)
{
    if (string.IsNullOrEmpty(nombre)) return true;
    // Compared in lower case. Null or empty names count as temporary. The Contains tests also
    // match longer names, such as "data.lockfile.txt".
    var lower = nombre.ToLowerInvariant();
    return 
        // Temporales de Office
        lower.StartsWith("~$") || lower.StartsWith(".~") ||
        // Temporales de Google Drive / Chrome
        lower.EndsWith(".tmp") || lower.EndsWith(".crdownload") || lower.EndsWith(".part") || lower.EndsWith(".download") ||
        // Temporales de apps
        lower.EndsWith(".wbk") || lower.EndsWith(".xlb") ||
        // Windows
        lower.Contains("desktop.ini") || lower.Contains("thumbs.db") ||
        // Archivos de bloqueo
        lower.Contains(".lock");
}

private static bool EsArchivoAccesible(string ruta)
{
    try
    {
        // This allows other writers, so it is looser than the probe in EsperarDesbloqueoAsync and
        // mainly catches permission problems.
        using (File.Open(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            return true;
    }
    catch (UnauthorizedAccessException)
    {
        Log.Warn($"⚠️ Sin permisos de lectura: {ruta}", nameof(EsArchivoAccesible));
        return false;
    }
    catch (IOException)
    {
        return false;
    }
}

private static bool HayEspacioSuficiente(string rutaDestino, long bytesNecesarios)
{
    try
    {
        var drive = new DriveInfo(Path.GetPathRoot(rutaDestino)!);
        var espacioLibre = drive.AvailableFreeSpace;
        // Example: a 500 MB file needs at least 600 MB free on the target drive.
        const long margen = 100 * 1024 * 1024; // 100 MB de margen

        if (espacioLibre < bytesNecesarios + margen)
        {
            Log.Warn($"️ Espacio insuficiente: {espacioLibre / 1048576} MB libres, se necesitan {(bytesNecesarios + margen) / 1048576} MB", nameof(HayEspacioSuficiente));
            return false;
        }
        return true;
    }
    catch (Exception ex)
    {
        Log.Warn($"No se pudo verificar espacio en disco: {ex.Message}", nameof(HayEspacioSuficiente));
        // If the drive cannot be queried, the download goes ahead.
        return true; // Continuar si no se puede verificar (mejor que fallar)
    }
}

private static string LimpiarNombreCloud(string? nombre)
{
    // Null or empty input is returned unchanged.
    if (string.IsNullOrEmpty(nombre)) return nombre!;
    
    // ── Patrones de renombrado del SISTEMA (no borrar, solo limpiar nombre) ──
    
    // Windows y otros OS: "archivo - copia.txt"
    var match = Regex.Match(nombre, @"^(.+?)\s*-\s*copia(\..+)$", RegexOptions.IgnoreCase);
    // Example: "informe - Copia.docx" becomes "informe.docx". The lazy first group leaves the
    // extension whole, so "a.tar - copia.gz" becomes "a.tar.gz".
    if (match.Success) return match.Groups[1].Value + match.Groups[2].Value;
    
    // Navegador / app: "archivo(1).pdf", "foto(2).jpg" → "foto.jpg"
    match = Regex.Match(nombre, @"^(.+?)\s*\(\d+\)(\..+)$");
    // Example: "foto(2).jpg" becomes "foto.jpg". Names with no extension never match, because the
    // second group needs a dot.
    if (match.Success) return match.Groups[1].Value + match.Groups[2].Value;
    
    // Dropbox: "resume (conflicted copy of 2026-04-03).pdf"
    match = Regex.Match(nombre, @"^(.+?)\s*\(conflicted copy.*?\)(\..+)$", RegexOptions.IgnoreCase);
    // Example: "resumen (conflicted copy x).pdf" becomes "resumen.pdf". The patterns are tried in
    // order and the first match wins.
    if (match.Success) return match.Groups[1].Value + match.Groups[2].Value;
    
    return nombre; // No es renombrado del sistema → devolver con su nombre original (ej: "2.pdf")
}

private static string CalcularHashArchivo(string ruta)
{
    // Reads the whole file, so the cost grows with its size. The Base64 string is used only for
    // equality checks.
    using var sha = SHA256.Create();
    using var fs = File.OpenRead(ruta);
    return Convert.ToBase64String(sha.ComputeHash(fs));
}

private async Task VerificarActualizacionesAlInicioAsync()
{
    // The check starts 5 s after the window opens, leaving startup free of the network call.
    await Task.Delay(5000); // Esperar 5s para no bloquear el inicio

    try
    {
        // A null result or no new version ends the check quietly at startup.
        var update = await _updateService.VerificarActualizacionAsync();
        if (update == null || !update.HayActualizacion) return;

        await Dispatcher.InvokeAsync(async () =>
        {
            // A forced update differs only in the wording and icon of the prompt; the user can
            // still answer No.
            if (update.ForzarActualizacion)
            {
                // Actualización crítica
                var result = MessageBox.Show(
                    $"Hay una actualización crítica disponible: {update.Version}\n\n" +
                    $"Notas: {update.NotasCambio}\n\n" +
                    "Esta actualización es obligatoria. ¿Deseas instalarla ahora?",
                    "Actualización Obligatoria",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    ActualizarEstado($"Descargando actualización {update.Version}...");
                    var progress = new Progress<double>(p => 
                        ActualizarEstado($"Descargando actualización: {p:F0}%"));
                    
                    // The progress handler captures the UI context here, so each report updates
                    // the status text.
                    var exito = await _updateService.DescargarEInstalarAsync(update, progress);
                    if (!exito)
                    {
                        MessageBox.Show(
                            "No se pudo instalar la actualización. Inténtalo manualmente.",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                // Actualización normal
                var result = MessageBox.Show(
                    $"Hay una nueva versión disponible: {update.Version}\n\n" +
                    $"Notas: {update.NotasCambio}\n\n" +
                    "¿Deseas actualizar ahora?",
                    "Actualización Disponible",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    ActualizarEstado($"Descargando actualización {update.Version}...");
                    var progress = new Progress<double>(p => 
                        ActualizarEstado($"Descargando actualización: {p:F0}%"));
                    
                    var exito = await _updateService.DescargarEInstalarAsync(update, progress);
                    if (!exito)
                    {
                        MessageBox.Show(
                            "No se pudo instalar la actualización. Inténtalo manualmente.",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        });
    }
    catch (Exception ex)
    {
        Log.Error("Error en verificación de actualizaciones", ex, nameof(VerificarActualizacionesAlInicioAsync));
    }
}

// Método público para verificar manualmente
public async Task VerificarActualizacionesManualAsync()
{
    // Unlike the startup check, a null result or an up-to-date version is reported to the user.
    ActualizarEstado("Buscando actualizaciones...");

    try
    {
        var update = await _updateService.VerificarActualizacionAsync();
        if (update == null)
        {
            ActualizarEstado("No se pudo conectar al servidor de actualizaciones");
            MessageBox.Show("No se pudo conectar al servidor de actualizaciones.", AppName, 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!update.HayActualizacion)
        {
            ActualizarEstado("La aplicación está actualizada");
            MessageBox.Show($"Ya tienes la versión más reciente ({_updateService.VersionActual}).", AppName, 
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"Nueva versión: {update.Version}\n\nNotas: {update.NotasCambio}\n\n¿Actualizar ahora?",
            "Actualización Disponible",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (result == MessageBoxResult.Yes)
        {
            ActualizarEstado($"Descargando actualización {update.Version}...");
            var progress = new Progress<double>(p => ActualizarEstado($"Descargando actualización: {p:F0}%"));
            // The install result is not checked here, so a failed install shows no dialog on this
            // path.
            await _updateService.DescargarEInstalarAsync(update, progress);
        }
    }
    catch (Exception ex)
    {
        Log.Error("Error en verificación manual", ex, nameof(VerificarActualizacionesManualAsync));
        ActualizarEstado("Error al verificar actualizaciones");
    }
}

public void CerrarSesion()
{
    // Deletes the stored credentials, then exits the whole application instead of returning to a
    // login screen.
    CredentialService.EliminarCredenciales();
    Application.Current.Shutdown();
}
}
