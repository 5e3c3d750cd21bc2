/*
 * Picks the first window at startup. Configuration is loaded, then saved credentials are tried
 * against the API. On success the main window opens with that logged-in service; otherwise the
 * login window appears.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using MiNube.Desktop.Services;

namespace MiNube.Desktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Config.Load();
        // Started without await, so OnStartup returns while the login attempt is still running.
        AutoLoginAsync();
    }

    private async Task AutoLoginAsync()
    {
        try
        {
            var credenciales = CredentialService.ObtenerCredenciales();
            
            if (credenciales == null)
            {
                Log.Info("No hay credenciales guardadas, mostrando login", "AutoLoginAsync");
                var login = new LoginWindow();
                login.Show();
                return;
            }

            Log.Info("Intentando auto-login...", "AutoLoginAsync");
            var api = new ApiService();
            // The same ApiService instance that performed the login is passed to MainWindow, so
            // the main window receives the already logged-in instance.
            var loginOk = await api.LoginAsync(credenciales.Value.email, credenciales.Value.password);

            if (loginOk)
            {
                Log.Info("✅ Auto-login exitoso", "AutoLoginAsync");
                var main = new MainWindow(api);
                main.Show();
            }
            else
            {
                Log.Warn("❌ Auto-login falló, credenciales inválidas", "AutoLoginAsync");
                // Rejected credentials are deleted, so the next start shows the login window
                // instead of trying them again.
                CredentialService.EliminarCredenciales();
                var login = new LoginWindow();
                login.Show();
            }
        }
        catch (Exception ex)
        {
            // Any exception, whether from reading credentials or from the login call, falls back
            // to the login window and leaves the saved credentials untouched.
            Log.Error("Error en auto-login", ex, "AutoLoginAsync");
            var login = new LoginWindow();
            login.Show();
        }
    }
}
