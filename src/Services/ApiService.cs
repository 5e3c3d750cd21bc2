/*
 * Wraps one HttpClient, aimed at Config.ApiBaseUrl, that calls the MiNube REST routes. A login or
 * refresh puts the bearer token on the client's default headers and keeps the refresh token and
 * the JWT expiry. Each call that needs a session goes through EnviarAsync, or through LeerAsync,
 * which also reads the JSON body. On a 401 that path refreshes once and repeats the request, and
 * it throws HttpRequestException on any other failed status. Login and refresh instead return
 * false on 400 or 401. Downloads stream to disk, while uploads go init, one PUT per chunk, then
 * complete.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MiNube.Desktop.Models;

namespace MiNube.Desktop.Services
{
    /// <summary>
    /// Cliente del servidor MiNube (ver api-contract.md). Las llamadas con sesión que reciben 401
    /// renuevan el token una vez y se repiten.
    /// </summary>
    public class ApiService
    {
        /// <summary>
        /// Used both as the chunk size announced in init and as the read buffer, but the loop count
        /// comes from the server's TotalChunks, so both sides must split by this same size.
        /// </summary>
        private const int TamañoChunk = 1024 * 1024;

        /// <summary>
        /// Passing explicit options to ReadFromJsonAsync replaces its web defaults, so this flag is
        /// what lets camelCase fields such as "id" fill Id.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Null until a login succeeds, and RefreshTokenAsync then sends it as null.
        /// </summary>
        private string? _refreshToken;
        /// <summary>
        /// MinValue stays until a session is applied, or when the token could not be read, so
        /// TokenEstaPorExpirar reports true.
        /// </summary>
        private DateTimeOffset _expira = DateTimeOffset.MinValue;
        /// <summary>
        /// Optional, and awaited inside RefreshTokenAsync, so when EnviarAsync refreshes they run
        /// before the request is repeated.
        /// </summary>
        private Func<Task>? _onRefreshSuccess;
        private Func<Task>? _onRefreshFail;

        public HttpClient HttpClient { get; }
        public string? Email { get; private set; }

        public ApiService()
        {
            // The base address is read only here, so a later Config.Save needs a new ApiService.
            // Routes are relative ("api/..."), so the base must end in "/" or its last segment is
            // replaced.
            HttpClient = new HttpClient { BaseAddress = new Uri(Config.ApiBaseUrl) };
        }

        /// <summary>
        /// Later calls replace the earlier pair.
        /// </summary>
        public void SetRefreshCallbacks(Func<Task> onSuccess, Func<Task> onFail)
        {
            _onRefreshSuccess = onSuccess;
            _onRefreshFail = onFail;
        }

        public async Task<bool> LoginAsync(string email, string password)
        {
            // With no options, PostAsJsonAsync writes camelCase names, so the body is
            // {"email":..,"password":..}.
            var response = await HttpClient.PostAsJsonAsync("api/auth/login", new { email, password });
            // Rejected credentials give false. Any other failed status throws at the next check,
            // and an unreachable server throws HttpRequestException. Login does not go through
            // EnviarAsync, so no refresh is tried.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest)
            {
                Log.Warn($"Login rechazado para {email}", nameof(LoginAsync));
                return false;
            }
            response.EnsureSuccessStatusCode();
            var auth = (await response.Content.ReadFromJsonAsync<AuthResponseDto>(_json))!;
            AplicarSesion(auth);
            // Only a login sets Email, and a refresh leaves it unchanged.
            Email = auth.Email;
            Log.Info($"Sesión iniciada: {Email}", nameof(LoginAsync));
            return true;
        }

        public async Task<bool> RefreshTokenAsync()
        {
            var response = await HttpClient.PostAsJsonAsync("api/auth/refresh", new { refreshToken = _refreshToken });
            // After a rejection, EnviarAsync still holds the original 401 and throws it. Other
            // failed statuses throw at the next line without running either callback.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest)
            {
                Log.Warn("Renovación de token rechazada", nameof(RefreshTokenAsync));
                if (_onRefreshFail != null) await _onRefreshFail();
                return false;
            }
            response.EnsureSuccessStatusCode();
            // Both tokens are replaced, so the next refresh sends the new refresh token.
            AplicarSesion((await response.Content.ReadFromJsonAsync<AuthResponseDto>(_json))!);
            Log.Info("Token renovado", nameof(RefreshTokenAsync));
            // Runs after the new Authorization header is set, so a repeated request already
            // carries it.
            if (_onRefreshSuccess != null) await _onRefreshSuccess();
            return true;
        }

        // Sin sesión, _expira sigue en MinValue: cuenta como por expirar.
        public bool TokenEstaPorExpirar() => _expira < DateTimeOffset.UtcNow.AddMinutes(2);

        public async Task<bool> PingAsync()
        {
            try
            {
                // The health check bypasses EnviarAsync, so a 401 here is just false. Connection
                // errors and timeouts land in the catch.
                using var response = await HttpClient.GetAsync("api/health");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Log.Warn($"Ping falló: {ex.Message}", nameof(PingAsync));
                return false;
            }
        }

        public async Task<int> RegistrarDeviceAsync()
        {
            // The machine name is the device name, so the same machine registering again sends the
            // same name.
            var device = await LeerAsync<DeviceDto>(() => HttpClient.PostAsJsonAsync("api/devices", new { nombre = Environment.MachineName }));
            Log.Info($"Equipo {Environment.MachineName} registrado con id {device.Id}", nameof(RegistrarDeviceAsync));
            return device.Id;
        }

        public async Task<int> AsegurarCarpetaSyncAsync(int deviceId, string nombre)
        {
            var carpeta = await LeerAsync<CarpetaDto>(() => HttpClient.PostAsJsonAsync($"api/devices/{deviceId}/carpetas-sync", new { nombre }));
            return carpeta.Id;
        }

        /// <summary>
        /// Null lists the root without a query, while 5 gives "api/carpetas?padreId=5".
        /// </summary>
        public Task<List<CarpetaDto>> GetCarpetasAsync(int? padreId) =>
            LeerAsync<List<CarpetaDto>>(() => HttpClient.GetAsync(padreId == null ? "api/carpetas" : $"api/carpetas?padreId={padreId}"));

        public Task<List<ArchivoDto>> GetArchivosAsync(int? carpetaId) =>
            LeerAsync<List<ArchivoDto>>(() => HttpClient.GetAsync(carpetaId == null ? "api/archivos" : $"api/archivos?carpetaId={carpetaId}"));

        public async Task<int> CrearCarpetaAsync(string nombre, int? carpetaPadreId)
        {
            var carpeta = await LeerAsync<CarpetaDto>(() => HttpClient.PostAsJsonAsync("api/carpetas", new { nombre, carpetaPadreId }));
            return carpeta.Id;
        }

        public async Task MoverCarpetaPapeleraAsync(int id)
        {
            // Only success matters and the body is ignored, since EnviarAsync throws on any other
            // status.
            using var response = await EnviarAsync(() => HttpClient.PostAsync($"api/carpetas/{id}/papelera", null));
        }

        public async Task MoverArchivoPapeleraAsync(int id)
        {
            using var response = await EnviarAsync(() => HttpClient.PostAsync($"api/archivos/{id}/papelera", null));
        }

        public async Task DescargarArchivoStreamAsync(int id, string ruta, Action<long, long>? progreso = null)
        {
            // ResponseHeadersRead leaves the body unbuffered, and it is copied to disk block by
            // block.
            using var response = await EnviarAsync(() => HttpClient.GetAsync($"api/archivos/{id}/descargar", HttpCompletionOption.ResponseHeadersRead));
            // Without a Content-Length, progress reports (bytes read, 0).
            var total = response.Content.Headers.ContentLength ?? 0;
            using var origen = await response.Content.ReadAsStreamAsync();
            // FileMode.Create truncates an existing file. A failed request has already thrown
            // above, so no file is created then.
            using var destino = new FileStream(ruta, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

            var buffer = new byte[81920];
            long leidos = 0;
            int n;
            while ((n = await origen.ReadAsync(buffer)) > 0)
            {
                await destino.WriteAsync(buffer.AsMemory(0, n));
                leidos += n;
                progreso?.Invoke(leidos, total);
            }
        }

        public async Task<ArchivoDto> SubirArchivoChunkedAsync(string ruta, int? carpetaId, Action<long, long>? progreso = null)
        {
            using var archivo = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The size is taken once and sent as tamañoBytes, while chunks are read later from the
            // file as it is then.
            var total = archivo.Length;
            var nombreOriginal = Path.GetFileName(ruta);
            var init = await LeerAsync<UploadInitResponse>(() => HttpClient.PostAsJsonAsync("api/uploads/init",
                new { nombreOriginal, tamañoBytes = total, tamañoChunk = TamañoChunk, carpetaId }));

            var rutaUpload = $"api/uploads/{Uri.EscapeDataString(init.UploadId)}";
            var buffer = new byte[TamañoChunk];
            long enviados = 0;
            // A 2.5 MiB file gives 3 iterations of 1 MiB, 1 MiB and 0.5 MiB. If the server reports
            // 1 chunk for an empty file, one empty body is sent.
            for (int indice = 0; indice < init.TotalChunks; indice++)
            {
                // Se lee el chunk entero antes de enviarlo; el último puede ser más corto.
                int n = 0, leidos;
                // ReadAsync may return fewer bytes than asked, so reads accumulate at offset n
                // until the buffer is full or the file ends.
                while (n < buffer.Length && (leidos = await archivo.ReadAsync(buffer.AsMemory(n))) > 0)
                    n += leidos;

                // Built before the lambda, so a retry after a refresh hits the same index.
                var url = $"{rutaUpload}/chunks/{indice}";
                // The buffer is only refilled after this PUT and its possible retry finish, so a
                // retried request sends the same chunk.
                using var response = await EnviarAsync(() => HttpClient.PutAsync(url, new ByteArrayContent(buffer, 0, n)));
                enviados += n;
                progreso?.Invoke(enviados, total);
            }

            // Complete returns the stored file, whose Id is what callers keep.
            var subido = await LeerAsync<ArchivoDto>(() => HttpClient.PostAsync($"{rutaUpload}/complete", null));
            Log.Info($"Subido {nombreOriginal} ({total} bytes, {init.TotalChunks} chunk(s))", nameof(SubirArchivoChunkedAsync));
            return subido;
        }

        private async Task<T> LeerAsync<T>(Func<Task<HttpResponseMessage>> enviar)
        {
            // The response is disposed once the body has been deserialized.
            using var response = await EnviarAsync(enviar);
            return (await response.Content.ReadFromJsonAsync<T>(_json))!;
        }

        /// <summary>
        /// Envía la petición; con 401 renueva el token una vez y la repite. Lanza si el estado final no es de éxito.
        /// </summary>
        private async Task<HttpResponseMessage> EnviarAsync(Func<Task<HttpResponseMessage>> enviar)
        {
            // The factory builds a new request on each call, so the retry never resends a used
            // request or its content.
            var response = await enviar();
            // A single retry: a second 401 is not refreshed again. A false refresh leaves the 401
            // to be thrown below, and exceptions from the refresh propagate.
            if (response.StatusCode == HttpStatusCode.Unauthorized && await RefreshTokenAsync())
            {
                response.Dispose();
                response = await enviar();
            }
            if (!response.IsSuccessStatusCode)
            {
                // The caller never receives a failed response, so it is disposed as the exception
                // leaves.
                using (response)
                    response.EnsureSuccessStatusCode();
            }
            // On success the caller owns the response and must dispose it.
            return response;
        }

        private void AplicarSesion(AuthResponseDto auth)
        {
            _refreshToken = auth.RefreshToken;
            _expira = LeerExpiracion(auth.Token);
            // A default header, so every later request on this client carries the new token.
            HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth.Token);
        }

        /// <summary>
        /// Lee "exp" (segundos Unix) del payload del JWT; un token ilegible cuenta como ya expirado.
        /// </summary>
        private static DateTimeOffset LeerExpiracion(string token)
        {
            try
            {
                // The JWT payload is the second dot-separated segment, and base64url's '-' and '_'
                // map back to '+' and '/'.
                var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
                // Pads to a multiple of 4. A length of 10 gets (4 - 2) % 4 = 2 '=', while 12 gets
                // (4 - 0) % 4 = 0.
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                return DateTimeOffset.FromUnixTimeSeconds(doc.RootElement.GetProperty("exp").GetInt64());
            }
            catch
            {
                // A missing segment, bad base64, bad JSON or a missing "exp" all end here.
                return DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// Only the id of the devices response is read.
        /// </summary>
        private class DeviceDto
        {
            public int Id { get; set; }
        }
    }
}
