/*
 * Integration tests that drive ApiService against a running ServidorStub. The tests in
 * ApiServiceTests share one stub through IClassFixture. SesionExpiradaTests starts its own stub
 * with a one-second token, so it can let the token expire. Together they cover login, an
 * unreachable server, navigation, chunked transfer, trash, sync roots, failed calls and the
 * refresh callbacks.
 */
using System.Net.Http;
using MiNube.Desktop.Services;

namespace MiNube.Desktop.Tests;

public class ApiServiceTests : IClassFixture<ServidorStub>
{
    private readonly ServidorStub _servidor;

    public ApiServiceTests(ServidorStub servidor) => _servidor = servidor;

    private static string ArchivoTemporal(byte[] contenido, string nombre)
    {
        // Each call gets a new temp subfolder, so the same file name used by several tests never
        // collides.
        var ruta = Path.Combine(Directory.CreateTempSubdirectory("minube-test").FullName, nombre);
        File.WriteAllBytes(ruta, contenido);
        return ruta;
    }

    [Fact]
    public async Task Login_ConElUsuarioDelServidor_AbreSesion()
    {
        var api = _servidor.NuevaApi();
        // Before any login _expira is MinValue, so this is true.
        Assert.True(api.TokenEstaPorExpirar());

        Assert.True(await api.LoginAsync(ServidorStub.Email, ServidorStub.Password));

        Assert.Equal(ServidorStub.Email, api.Email);
        // With the stub's default TokenSegundos of 3600, the exp lies far past the two-minute
        // margin.
        Assert.False(api.TokenEstaPorExpirar());
    }

    [Fact]
    public async Task Login_ContraseñaIncorrecta_DevuelveFalseSinLanzar()
    {
        Assert.False(await _servidor.NuevaApi().LoginAsync(ServidorStub.Email, "otra"));
    }

    [Fact]
    public async Task SinServidor_PingEsFalseYLoginLanza()
    {
        // Nothing listens there: App keeps the saved credentials when LoginAsync throws.
        Config.Save($"http://127.0.0.1:{ServidorStub.PuertoLibre()}/");
        // Built after Config.Save because the base address is read only in the constructor.
        var api = new ApiService();

        Assert.False(await api.PingAsync());
        // An unreachable server makes LoginAsync throw, unlike the false it returns for 400 or
        // 401.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync(ServidorStub.Email, ServidorStub.Password));
    }

    [Fact]
    public async Task Navegar_CarpetaCreadaYArchivoSubido_SeListanBajoSuPadre()
    {
        var api = await _servidor.ConSesionAsync();
        var padre = await api.CrearCarpetaAsync("Fotos", null);
        var hija = await api.CrearCarpetaAsync("2026", padre);
        // The 4 bytes of "hola" fit in one chunk.
        await api.SubirArchivoChunkedAsync(ArchivoTemporal("hola"u8.ToArray(), "nota.txt"), hija);

        Assert.Contains(await api.GetCarpetasAsync(null), c => c.Id == padre);
        var carpetas = await api.GetCarpetasAsync(padre);
        Assert.Equal("2026", Assert.Single(carpetas).Nombre);
        var archivo = Assert.Single(await api.GetArchivosAsync(hija));
        Assert.Equal("nota.txt", archivo.NombreOriginal);
        Assert.Equal(4, archivo.TamañoOriginalBytes);
    }

    [Fact]
    public async Task SubirYDescargar_VariosChunks_LlegaByteAByteYElMismoNombreConservaElId()
    {
        var api = await _servidor.ConSesionAsync();
        var carpeta = await api.CrearCarpetaAsync("Grandes", null);
        // 2.5 MiB splits into 3 chunks at 1 MiB each, the last one half full.
        var contenido = new byte[(int)(2.5 * 1024 * 1024)];
        // A fixed seed makes the content the same on every run.
        new Random(7).NextBytes(contenido);
        var ruta = ArchivoTemporal(contenido, "datos.bin");

        long subidos = 0, totalSubida = 0;
        var subido = await api.SubirArchivoChunkedAsync(ruta, carpeta, (s, t) => (subidos, totalSubida) = (s, t));
        // The last progress call reports all bytes against the total.
        Assert.Equal((contenido.Length, contenido.Length), (subidos, totalSubida));

        var destino = ruta + ".bajado";
        long leidos = 0, totalBajada = 0;
        await api.DescargarArchivoStreamAsync(subido.Id, destino, (l, t) => (leidos, totalBajada) = (l, t));
        Assert.Equal(contenido, File.ReadAllBytes(destino));
        // The response carries a Content-Length, so the download total equals the file length.
        Assert.Equal((contenido.Length, contenido.Length), (leidos, totalBajada));

        // The sync's path for a changed file: the same name again replaces the content in place.
        File.WriteAllBytes(ruta, "cambiado"u8.ToArray());
        await api.SubirArchivoChunkedAsync(ruta, carpeta);
        var listado = Assert.Single(await api.GetArchivosAsync(carpeta));
        // The second upload with the same name and folder keeps the first upload's id.
        Assert.Equal(subido.Id, listado.Id);
        await api.DescargarArchivoStreamAsync(subido.Id, destino);
        Assert.Equal("cambiado"u8.ToArray(), File.ReadAllBytes(destino));
    }

    [Fact]
    public async Task Papelera_ArchivoYCarpetaSalenDeLosListados()
    {
        var api = await _servidor.ConSesionAsync();
        var carpeta = await api.CrearCarpetaAsync("Viejo", null);
        var sub = await api.CrearCarpetaAsync("Sub", carpeta);
        var suelto = await api.SubirArchivoChunkedAsync(ArchivoTemporal([1], "suelto.txt"), carpeta);
        await api.SubirArchivoChunkedAsync(ArchivoTemporal([2], "dentro.txt"), sub);

        await api.MoverArchivoPapeleraAsync(suelto.Id);
        // Only the trashed file was directly in carpeta, so the listing is empty.
        Assert.Empty(await api.GetArchivosAsync(carpeta));

        await api.MoverCarpetaPapeleraAsync(carpeta);
        Assert.DoesNotContain(await api.GetCarpetasAsync(null), c => c.Id == carpeta);
        // Trashing the parent also hides its child folder, and the next line checks the files
        // inside that child.
        Assert.Empty(await api.GetCarpetasAsync(carpeta));
        Assert.Empty(await api.GetArchivosAsync(sub));
    }

    [Fact]
    public async Task RaicesDeSync_ElMismoEquipoYNombreDanLaMismaCarpeta()
    {
        var api = await _servidor.ConSesionAsync();
        var device = await api.RegistrarDeviceAsync();
        // A second registration from the same machine gives back the same id.
        Assert.Equal(device, await api.RegistrarDeviceAsync());

        var raiz = await api.AsegurarCarpetaSyncAsync(device, "Documentos");
        Assert.Equal(raiz, await api.AsegurarCarpetaSyncAsync(device, "Documentos"));
        Assert.NotEqual(raiz, await api.AsegurarCarpetaSyncAsync(device, "Musica"));
    }

    [Fact]
    public async Task LlamadaFallida_LanzaHttpRequestException()
    {
        var api = await _servidor.ConSesionAsync();
        var destino = Path.Combine(Directory.CreateTempSubdirectory("minube-test").FullName, "x");

        // A nonexistent id makes EnviarAsync throw. For the download this happens before any file
        // is created.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.DescargarArchivoStreamAsync(99999, destino));
        await Assert.ThrowsAsync<HttpRequestException>(() => api.AsegurarCarpetaSyncAsync(99999, "x"));
    }

    [Fact]
    public async Task Sesion_RenovacionRechazada_LlamaOnFail()
    {
        var api = _servidor.NuevaApi();
        int exitos = 0, fallos = 0;
        api.SetRefreshCallbacks(() => { exitos++; return Task.CompletedTask; }, () => { fallos++; return Task.CompletedTask; });

        // A fresh ApiService sends a null refresh token, so onFail runs once and onSuccess never
        // runs.
        Assert.False(await api.RefreshTokenAsync());
        Assert.Equal((0, 1), (exitos, fallos));
    }
}

public class SesionExpiradaTests
{
    [Fact]
    public async Task TokenExpirado_LaSiguienteLlamadaLoRenuevaYLlamaOnSuccess()
    {
        using var servidor = new ServidorStub("--TokenSegundos 1");
        var api = await servidor.ConSesionAsync();
        int exitos = 0, fallos = 0;
        api.SetRefreshCallbacks(() => { exitos++; return Task.CompletedTask; }, () => { fallos++; return Task.CompletedTask; });
        // A 1-second token is already inside the two-minute margin.
        Assert.True(api.TokenEstaPorExpirar());

        // Waits past the expiry so the server answers the next call with 401.
        await Task.Delay(1500);
        // This call gets a 401, refreshes once and repeats, so the folder is still created.
        var carpeta = await api.CrearCarpetaAsync("Tras renovar", null);

        Assert.Equal((1, 0), (exitos, fallos));
        Assert.Contains(await api.GetCarpetasAsync(null), c => c.Id == carpeta);
    }
}
