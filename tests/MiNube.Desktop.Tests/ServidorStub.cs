/*
 * Runs the MiNube.Api stub in its own dotnet process on a loopback port from PuertoLibre, with a
 * new temp updates folder. The constructor then polls api/health every 200 ms for up to 60
 * seconds. If the process exits or time runs out, it kills the process and throws. NuevaApi saves
 * the server URL through Config before building an ApiService, and ConSesionAsync also logs in
 * with the fixed demo credentials. Tests run one at a time, so Config.Save calls from different
 * servers do not interleave.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using MiNube.Desktop.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiNube.Desktop.Tests;

/// <summary>
/// Starts stubs/MiNube.Api as its own process on a free loopback port and ends it when disposed.
/// </summary>
public class ServidorStub : IDisposable
{
    public const string Email = "demo@minube.local";
    public const string Password = "demo1234";

    private readonly Process _proceso;
    public string Url { get; }
    public string CarpetaUpdates { get; } = Directory.CreateTempSubdirectory("minube-updates").FullName;

    /// <summary>
    /// Runs once when the test assembly loads, before any test code, so XDG_CONFIG_HOME points at a
    /// temp folder for the whole process.
    /// </summary>
    [ModuleInitializer]
    internal static void AislarAppData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("minube-appdata").FullName);

    public ServidorStub() : this("") { }

    internal ServidorStub(string argumentos)
    {
        Url = $"http://127.0.0.1:{PuertoLibre()}/";
        // This assembly runs from tests/MiNube.Desktop.Tests/bin/{Configuration}/{tfm}; the stand-in
        // is built beside it under stubs/MiNube.Api/bin/{Configuration}/{tfm}.
        var salida = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs five levels from {tfm}: Configuration, bin, MiNube.Desktop.Tests, tests, then the
        // repository root.
        var raiz = salida.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var dll = Path.Combine(raiz, "stubs", "MiNube.Api", "bin", salida.Parent.Name, salida.Name, "MiNube.Api.dll");
        _proceso = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --UpdatesCarpeta \"{CarpetaUpdates}\" {argumentos}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _proceso.BeginOutputReadLine();
        _proceso.BeginErrorReadLine();

        using var cliente = new HttpClient();
        for (var limite = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < limite && !_proceso.HasExited; Thread.Sleep(200))
        {
            try
            {
                // Blocking on .Result wraps failures such as a refused connection during startup
                // in AggregateException, so those are swallowed and the loop retries.
                if (cliente.GetAsync(Url + "api/health").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
        }
        Dispose();
        throw new InvalidOperationException($"stubs/MiNube.Api did not start at {Url}");
    }

    public static int PuertoLibre()
    {
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        var puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    /// <summary>An ApiService pointed at this server the way a user does it, through config.json.</summary>
    public ApiService NuevaApi()
    {
        Config.Save(Url);
        return new ApiService();
    }

    public async Task<ApiService> ConSesionAsync()
    {
        var api = NuevaApi();
        Assert.True(await api.LoginAsync(Email, Password));
        return api;
    }

    public void Dispose()
    {
        // Kills the dotnet host with any children and waits, so the server is gone before the next
        // test starts.
        _proceso.Kill(entireProcessTree: true);
        _proceso.WaitForExit();
    }
}
