/*
 * Handles the manual login. On success the email and password are saved and a MainWindow is opened
 * unless one already exists, then this window closes. Failures are shown in txtError.
 */
using System;
using System.Linq;
using System.Windows;
using MiNube.Desktop.Services;

namespace MiNube.Desktop;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks a second login while the await is pending; finally
        // re-enables it on every path.
        btnLogin.IsEnabled = false;
        txtError.Text = "";

        try
        {
            var api = new ApiService();
            // The email is trimmed but the password is passed as typed.
            var ok = await api.LoginAsync(txtEmail.Text.Trim(), txtPassword.Password);

            if (ok)
            {
                CredentialService.GuardarCredenciales(txtEmail.Text.Trim(), txtPassword.Password);
                
                // Verifica si ya hay una MainWindow en ejecución
                var mainAbierta = System.Windows.Application.Current.Windows
                    .OfType<MainWindow>()
                    .FirstOrDefault();
                    
                // A MainWindow may already be open, for example one opened by the startup
                // auto-login, so only one is ever created here.
                if (mainAbierta == null)
                {
                    var main = new MainWindow(api);
                    main.Show();
                }
                else
                {
                    Log.Info("MainWindow ya abierto por auto-login, cerrando solo Login", "BtnLogin_Click");
                }
                
                Close();
            }
            else
            {
                txtError.Text = "Email o contraseña incorrectos.";
            }
        }
        catch (Exception ex)
        {
            txtError.Text = "Error de conexión: " + ex.Message;
            Log.Error("Error en login", ex, "BtnLogin_Click");
        }
        finally
        {
            btnLogin.IsEnabled = true;
        }
    }
}
