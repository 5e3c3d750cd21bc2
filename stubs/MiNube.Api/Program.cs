// Stand-in for the MiNube server, for local runs and the tests: it serves the routes of
// shared/api-contract.md and keeps everything (the user's session tokens, devices, folders, files,
// uploads in progress and the trash) in memory for the life of the process. The user comes from
// appsettings.json; every setting can also be given on the command line (--TokenSegundos 5).

using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var config = app.Configuration;
var usuario = config.GetSection("Usuario");
var datos = new Datos();
var tiposMime = new FileExtensionContentTypeProvider();

app.MapGet("api/health", () => Results.Ok());

// ── Sesión ──────────────────────────────────────────────────────────────
IResult NuevaSesion()
{
    var ahora = DateTime.UtcNow;
    var expira = ahora.AddSeconds(config.GetValue("TokenSegundos", 3600));
    var payload = JsonSerializer.Serialize(new { sub = usuario["Email"], exp = new DateTimeOffset(expira).ToUnixTimeSeconds(), jti = Guid.NewGuid() });
    string B64(string texto) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(texto));
    var token = $"{B64("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{B64(payload)}.{Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32))}";
    var refreshToken = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    datos.Tokens[token] = expira;
    datos.RefreshTokens[refreshToken] = ahora.AddSeconds(config.GetValue("RefreshTokenSegundos", 604800));
    return Results.Ok(new { token, refreshToken, email = usuario["Email"], nombreCompleto = usuario["NombreCompleto"] });
}

app.MapPost("api/auth/login", (LoginPeticion p) =>
{
    if (!string.Equals(p.Email, usuario["Email"], StringComparison.OrdinalIgnoreCase) || p.Password != usuario["Password"])
        return Results.Unauthorized();
    lock (datos) return NuevaSesion();
});

app.MapPost("api/auth/refresh", (RefreshPeticion p) =>
{
    lock (datos)
    {
        if (p.RefreshToken == null || !datos.RefreshTokens.Remove(p.RefreshToken, out var expira) || expira < DateTime.UtcNow)
            return Results.Unauthorized();
        return NuevaSesion();
    }
});

// ── Rutas con sesión ────────────────────────────────────────────────────
var api = app.MapGroup("api").AddEndpointFilter(async (ctx, next) =>
{
    var cabecera = ctx.HttpContext.Request.Headers.Authorization.ToString();
    var token = cabecera.StartsWith("Bearer ") ? cabecera["Bearer ".Length..] : "";
    bool valido;
    lock (datos) valido = datos.Tokens.TryGetValue(token, out var expira) && expira > DateTime.UtcNow;
    return valido ? await next(ctx) : Results.Unauthorized();
});

Carpeta CrearCarpeta(string nombre, int? padreId)
{
    var carpeta = new Carpeta { Id = datos.Carpetas.Count + 1, Nombre = nombre, CarpetaPadreId = padreId, FechaCreacion = DateTime.UtcNow };
    datos.Carpetas.Add(carpeta);
    return carpeta;
}

Carpeta? BuscarCarpeta(int? id) => datos.Carpetas.FirstOrDefault(c => c.Id == id);

api.MapPost("devices", (NombrePeticion p) =>
{
    lock (datos)
    {
        var device = datos.Devices.FirstOrDefault(d => d.Nombre == p.Nombre);
        if (device == null)
        {
            device = new Device(datos.Devices.Count + 1, p.Nombre, CrearCarpeta(p.Nombre, null).Id);
            datos.Devices.Add(device);
        }
        return Results.Ok(new { id = device.Id });
    }
});

api.MapPost("devices/{deviceId:int}/carpetas-sync", (int deviceId, NombrePeticion p) =>
{
    lock (datos)
    {
        var device = datos.Devices.FirstOrDefault(d => d.Id == deviceId);
        if (device == null) return Results.NotFound();
        var carpeta = datos.Carpetas.FirstOrDefault(c => c.CarpetaPadreId == device.CarpetaId && !c.EnPapelera && c.Nombre == p.Nombre)
                      ?? CrearCarpeta(p.Nombre, device.CarpetaId);
        return Results.Ok(carpeta);
    }
});

api.MapGet("carpetas", (int? padreId) =>
{
    lock (datos) return Results.Ok(datos.Carpetas.Where(c => c.CarpetaPadreId == padreId && !c.EnPapelera).ToList());
});

api.MapPost("carpetas", (CarpetaPeticion p) =>
{
    lock (datos)
    {
        if (p.CarpetaPadreId != null && BuscarCarpeta(p.CarpetaPadreId) == null) return Results.NotFound();
        return Results.Ok(CrearCarpeta(p.Nombre, p.CarpetaPadreId));
    }
});

api.MapPost("carpetas/{id:int}/papelera", (int id) =>
{
    void APapelera(Carpeta carpeta)
    {
        carpeta.EnPapelera = true;
        foreach (var a in datos.Archivos.Where(a => a.CarpetaId == carpeta.Id)) a.EnPapelera = true;
        foreach (var hija in datos.Carpetas.Where(c => c.CarpetaPadreId == carpeta.Id)) APapelera(hija);
    }
    lock (datos)
    {
        var carpeta = BuscarCarpeta(id);
        if (carpeta == null) return Results.NotFound();
        APapelera(carpeta);
        return Results.NoContent();
    }
});

// ── Archivos ────────────────────────────────────────────────────────────
api.MapGet("archivos", (int? carpetaId) =>
{
    lock (datos) return Results.Ok(datos.Archivos.Where(a => a.CarpetaId == carpetaId && !a.EnPapelera).ToList());
});

api.MapGet("archivos/{id:int}/descargar", (int id) =>
{
    lock (datos)
    {
        var archivo = datos.Archivos.FirstOrDefault(a => a.Id == id);
        return archivo == null ? Results.NotFound() : Results.Bytes(archivo.Bytes, archivo.TipoMime);
    }
});

api.MapPost("archivos/{id:int}/papelera", (int id) =>
{
    lock (datos)
    {
        var archivo = datos.Archivos.FirstOrDefault(a => a.Id == id);
        if (archivo == null) return Results.NotFound();
        archivo.EnPapelera = true;
        return Results.NoContent();
    }
});

api.MapPost("uploads/init", (InitPeticion p) =>
{
    if (p.TamañoChunk <= 0 || p.TamañoBytes < 0) return Results.BadRequest();
    var upload = new Upload(Guid.NewGuid().ToString("N"), p, (int)Math.Max(1, (p.TamañoBytes + p.TamañoChunk - 1) / p.TamañoChunk));
    lock (datos) datos.Uploads[upload.Id] = upload;
    return Results.Ok(new { uploadId = upload.Id, totalChunks = upload.TotalChunks });
});

api.MapPut("uploads/{uploadId}/chunks/{indice:int}", async (string uploadId, int indice, HttpRequest request) =>
{
    using var cuerpo = new MemoryStream();
    await request.Body.CopyToAsync(cuerpo);
    lock (datos)
    {
        if (!datos.Uploads.TryGetValue(uploadId, out var upload)) return Results.NotFound();
        if (indice < 0 || indice >= upload.TotalChunks) return Results.BadRequest();
        upload.Chunks[indice] = cuerpo.ToArray();
        return Results.NoContent();
    }
});

api.MapPost("uploads/{uploadId}/complete", (string uploadId) =>
{
    lock (datos)
    {
        if (!datos.Uploads.TryGetValue(uploadId, out var upload)) return Results.NotFound();
        if (Enumerable.Range(0, upload.TotalChunks).Any(i => !upload.Chunks.ContainsKey(i)) ||
            upload.Chunks.Values.Sum(c => (long)c.Length) != upload.Peticion.TamañoBytes)
            return Results.BadRequest();
        datos.Uploads.Remove(uploadId);

        var nombre = upload.Peticion.NombreOriginal;
        var archivo = datos.Archivos.FirstOrDefault(a => a.CarpetaId == upload.Peticion.CarpetaId && !a.EnPapelera &&
                                                         string.Equals(a.NombreOriginal, nombre, StringComparison.OrdinalIgnoreCase));
        if (archivo == null)
        {
            archivo = new Archivo { Id = datos.Archivos.Count + 1, NombreOriginal = nombre, CarpetaId = upload.Peticion.CarpetaId };
            datos.Archivos.Add(archivo);
        }
        archivo.Bytes = Enumerable.Range(0, upload.TotalChunks).SelectMany(i => upload.Chunks[i]).ToArray();
        archivo.TipoMime = tiposMime.TryGetContentType(nombre, out var tipo) ? tipo : "application/octet-stream";
        archivo.Extension = Path.GetExtension(nombre);
        archivo.FechaSubida = DateTime.UtcNow;
        return Results.Ok(archivo);
    }
});

// ── Actualizaciones ─────────────────────────────────────────────────────
List<(Version Version, string Texto, string Zip)> Actualizaciones()
{
    var carpeta = config.GetValue("UpdatesCarpeta", "updates")!;
    if (!Directory.Exists(carpeta)) return new();
    return Directory.GetFiles(carpeta, "MiNube-*.zip")
        .Select(zip => (Texto: Path.GetFileNameWithoutExtension(zip)["MiNube-".Length..], Zip: zip))
        .Where(u => Version.TryParse(u.Texto, out _))
        .Select(u => (Version.Parse(u.Texto), u.Texto, u.Zip)).ToList();
}

app.MapGet("api/updates/check", (string? versionActual) =>
{
    var actual = Version.TryParse(versionActual, out var v) ? v : new Version(0, 0);
    var nueva = Actualizaciones().Where(u => u.Version > actual).OrderByDescending(u => u.Version).FirstOrDefault();
    if (nueva.Zip == null) return Results.Ok(new { hayActualizacion = false });
    var notas = Path.ChangeExtension(nueva.Zip, ".txt");
    return Results.Ok(new
    {
        hayActualizacion = true,
        version = nueva.Texto,
        tamañoBytes = new FileInfo(nueva.Zip).Length,
        hashSHA256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(nueva.Zip))),
        urlDescarga = $"api/updates/download/{nueva.Texto}",
        notasCambio = File.Exists(notas) ? File.ReadAllText(notas) : "",
        forzarActualizacion = config.GetValue("ForzarActualizacion", false)
    });
});

app.MapGet("api/updates/download/{version}", (string version) =>
{
    var update = Actualizaciones().FirstOrDefault(u => u.Texto == version);
    return update.Zip == null ? Results.NotFound() : Results.Bytes(File.ReadAllBytes(update.Zip), "application/zip");
});

app.Run();

record LoginPeticion(string Email, string Password);
record RefreshPeticion(string? RefreshToken);
record NombrePeticion(string Nombre);
record CarpetaPeticion(string Nombre, int? CarpetaPadreId);
record InitPeticion(string NombreOriginal, long TamañoBytes, int TamañoChunk, int? CarpetaId);
record Device(int Id, string Nombre, int CarpetaId);

record Upload(string Id, InitPeticion Peticion, int TotalChunks)
{
    public Dictionary<int, byte[]> Chunks { get; } = new();
}

class Carpeta
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";
    public int? CarpetaPadreId { get; set; }
    public DateTime FechaCreacion { get; set; }
    [JsonIgnore] public bool EnPapelera { get; set; }
}

class Archivo
{
    public int Id { get; set; }
    public string NombreOriginal { get; set; } = "";
    public string TipoMime { get; set; } = "";
    public long TamañoOriginalBytes => Bytes.Length;
    public string? Extension { get; set; }
    public int? CarpetaId { get; set; }
    public DateTime FechaSubida { get; set; }
    [JsonIgnore] public byte[] Bytes { get; set; } = [];
    [JsonIgnore] public bool EnPapelera { get; set; }
}

class Datos
{
    public Dictionary<string, DateTime> Tokens { get; } = new();
    public Dictionary<string, DateTime> RefreshTokens { get; } = new();
    public List<Device> Devices { get; } = new();
    public List<Carpeta> Carpetas { get; } = new();
    public List<Archivo> Archivos { get; } = new();
    public Dictionary<string, Upload> Uploads { get; } = new();
}
