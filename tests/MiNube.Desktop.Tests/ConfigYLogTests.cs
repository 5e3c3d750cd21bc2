/*
 * Checks Config and Log against the real files under %APPDATA%\MiNube, so running these tests
 * overwrites config.json there.
 */
using MiNube.Desktop.Services;

namespace MiNube.Desktop.Tests;

public class ConfigYLogTests
{
    private static string RutaConfig => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiNube", "config.json");

    [Fact]
    public void Config_LoadLeeLoQueSaveEscribioYConservaLaDireccionSiNoEsJson()
    {
        Config.Save("http://uno.local/");
        var escrito = File.ReadAllText(RutaConfig);
        Config.Save("http://dos.local/");

        // Restores the first file after a second save, so the assert shows that Load reads the
        // file rather than keeping the last saved value.
        File.WriteAllText(RutaConfig, escrito);
        Config.Load();
        Assert.Equal("http://uno.local/", Config.ApiBaseUrl);

        File.WriteAllText(RutaConfig, "{ no es json");
        // Invalid JSON leaves ApiBaseUrl at the value loaded before.
        Config.Load();
        Assert.Equal("http://uno.local/", Config.ApiBaseUrl);
    }

    [Fact]
    public void Log_InfoYErrorConSuExcepcionQuedanEnRutaActual()
    {
        Log.Info("mensaje de prueba", "OrigenInfo");
        Log.Error("algo falló", new InvalidOperationException("detalle del fallo"), "OrigenError");

        var lineas = File.ReadAllText(Log.RutaActual);
        Assert.Matches(@"\[INFO\] \[OrigenInfo\] mensaje de prueba", lineas);
        // The exception text sits on the same line after the message, joined by " | ".
        Assert.Matches(@"\[ERROR\] \[OrigenError\] algo falló .*InvalidOperationException: detalle del fallo", lineas);
    }
}
