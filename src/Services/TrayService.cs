/*
 * Puts a notification-area icon in front of the main window and turns each entry of its context
 * menu into a call on the MainWindow passed to Initialize. Initialize must run first, because it
 * stores the window and creates the icon; before that, ShowBalloon and Dispose do nothing.
 * Double-clicking the icon restores the window the same way the open entry does. The exit entry
 * disposes the icon and then shuts down the WPF application.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace MiNube.Desktop.Services
{
    public class TrayService : IDisposable
    {
        private NotifyIcon? _notifyIcon;
        private MainWindow? _mainWindow;
        public void Initialize(MainWindow mainWindow, System.Drawing.Icon? icon)
        {
            _mainWindow = mainWindow;

            _notifyIcon = new NotifyIcon
            {
                Icon = icon ?? SystemIcons.Application,
                Text = "MiNube - Sincronizando en segundo plano",
                Visible = true,
            };

            // Menú contextual
            var contextMenu = new ContextMenuStrip();

            contextMenu.Items.Add("🪟 Abrir MiNube", null, (s, e) => ShowWindow());
            contextMenu.Items.Add(new ToolStripSeparator());
            // These async lambdas become async void event handlers, so the menu does not wait for
            // the sync or the update check to finish.
            contextMenu.Items.Add("🔄 Sincronizar ahora", null, async (s, e) => await SyncNow());
            contextMenu.Items.Add("🔍 Buscar actualizaciones", null, async (s, e) => await CheckUpdates());
            contextMenu.Items.Add("⚙️ Configurar carpetas", null, (s, e) => ConfigureFolders());
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("🚪 Cerrar sesión", null, (s, e) => Logout());

            // Opción de auto-inicio con Windows
            var autoStartItem = new ToolStripMenuItem("🚀 Iniciar con Windows")
            {
                CheckOnClick = true,
                Checked = MainWindow.IsAutoStartEnabled()
            };
            // CheckOnClick flips Checked before Click fires, so the handler passes the new state;
            // the initial state is read once above and never refreshed.
            autoStartItem.Click += (s, e) => MainWindow.SetAutoStart(autoStartItem.Checked);
            contextMenu.Items.Add(autoStartItem);

            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("❌ Salir de MiNube", null, (s, e) => ExitApp());

            _notifyIcon.ContextMenuStrip = contextMenu;
            _notifyIcon.DoubleClick += (s, e) => ShowWindow();
        }
        private void Logout()
        {
            if (_mainWindow == null) return;
            _mainWindow.CerrarSesion();
        }
        private void ShowWindow()
        {
            if (_mainWindow == null) return;

            _mainWindow.Show();
            // Show alone would leave a minimized window minimized, so the state is restored before
            // Activate brings it to the front.
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        }

        private async Task SyncNow()
        {
            if (_mainWindow == null) return;
            await _mainWindow.TriggerSync();
        }

        private async Task CheckUpdates()
        {
            if (_mainWindow == null) return;
            await _mainWindow.VerificarActualizacionesManualAsync();
        }

        private void ConfigureFolders()
        {
            if (_mainWindow == null) return;
            _mainWindow.TriggerConfigureFolders();
        }

        private void ExitApp()
        {
            // Disposing first takes the icon out of the notification area before the application
            // shuts down.
            _notifyIcon?.Dispose();
            Application.Current.Shutdown();
        }

        public void ShowBalloon(string title, string text)
        {
            // 3000 ms is the requested display time; the call does nothing before Initialize.
            _notifyIcon?.ShowBalloonTip(3000, title, text, ToolTipIcon.Info);
        }

        public void Dispose()
        {
            _notifyIcon?.Dispose();
        }
    }
}
