/*
 * Keeps an email and password for auto-login as JSON encrypted with DPAPI, scoped to the current
 * Windows user, in %APPDATA%\MiNube\credenciales.dat. Reading returns null when the file is
 * missing, when it cannot be decrypted (for example for another user) or when it is unreadable,
 * and it logs the cause. Saving overwrites the file and lets its errors reach the caller, and
 * deleting a missing file only logs.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MiNube.Desktop.Services
{
    /// <summary>
    /// Credenciales guardadas para el auto-login, protegidas con DPAPI para el usuario actual de Windows.
    /// </summary>
    public static class CredentialService
    {
        private static string RutaCredenciales => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MiNube", "credenciales.dat");

        private record Credenciales(string Email, string Password);

        public static (string email, string password)? ObtenerCredenciales()
        {
            try
            {
                if (!File.Exists(RutaCredenciales)) return null;
                // No extra entropy is used, so the user scope alone decides who can decrypt.
                var datos = ProtectedData.Unprotect(File.ReadAllBytes(RutaCredenciales), null, DataProtectionScope.CurrentUser);
                // A file holding JSON "null" deserializes to null and is treated as no
                // credentials.
                var c = JsonSerializer.Deserialize<Credenciales>(Encoding.UTF8.GetString(datos));
                if (c == null) return null;
                return (c.Email, c.Password);
            }
            catch (Exception ex)
            {
                Log.Error("No se pudieron leer las credenciales guardadas", ex, nameof(ObtenerCredenciales));
                return null;
            }
        }

        public static void GuardarCredenciales(string email, string password)
        {
            var json = JsonSerializer.Serialize(new Credenciales(email, password));
            var datos = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            // WriteAllBytes does not create folders, so the MiNube folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(RutaCredenciales)!);
            File.WriteAllBytes(RutaCredenciales, datos);
            Log.Info("Credenciales guardadas", nameof(GuardarCredenciales));
        }

        public static void EliminarCredenciales()
        {
            if (File.Exists(RutaCredenciales))
                File.Delete(RutaCredenciales);
            Log.Info("Credenciales eliminadas", nameof(EliminarCredenciales));
        }
    }
}
