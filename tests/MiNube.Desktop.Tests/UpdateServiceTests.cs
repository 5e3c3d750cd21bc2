/*
 * Checks that UpdateService announces an update only for a zip whose file-name version is newer
 * than the current one. It reports a MiNube-0.0.1 zip as no update, then a MiNube-99.1.0 zip as
 * one. It also checks the byte size, the notes read from the matching .txt file, and the SHA-256
 * of the zip's contents.
 */
using System.Security.Cryptography;
using MiNube.Desktop.Services;

namespace MiNube.Desktop.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task VerificarActualizacion_SoloUnZipMasNuevoQueLaVersionActualLaAnuncia()
    {
        using var servidor = new ServidorStub();
        var updates = new UpdateService(await servidor.ConSesionAsync());
        File.WriteAllBytes(Path.Combine(servidor.CarpetaUpdates, "MiNube-0.0.1.zip"), [1, 2, 3]);

        var sinNueva = await updates.VerificarActualizacionAsync();
        Assert.False(sinNueva!.HayActualizacion);

        var zip = Path.Combine(servidor.CarpetaUpdates, "MiNube-99.1.0.zip");
        File.WriteAllBytes(zip, [4, 5, 6, 7]);
        // ChangeExtension turns MiNube-99.1.0.zip into MiNube-99.1.0.txt beside it.
        File.WriteAllText(Path.ChangeExtension(zip, ".txt"), "Notas");

        var info = await updates.VerificarActualizacionAsync();
        Assert.True(info!.HayActualizacion);
        Assert.Equal("99.1.0", info.Version);
        Assert.Equal(4, info.TamañoBytes);
        Assert.Equal("Notas", info.NotasCambio);
        // Convert.ToHexString yields uppercase hex, so the match ignores case.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))), info.HashSHA256, ignoreCase: true);
    }
}
