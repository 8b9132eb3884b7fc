using System.Runtime.CompilerServices;

// The services keep static state (Ayarlar, LisansServisi, the stores) for the whole process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CyteNia.Tests;

internal static class TestOrtami
{
    /// <summary>
    /// Gunluk.Klasor lies under LocalApplicationData, which on Linux is XDG_DATA_HOME and is ""
    /// when the folder does not exist: point it at a fresh temporary folder before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void Kur()
    {
        var klasor = Path.Combine(Path.GetTempPath(), "cytenia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", klasor);
        YerelAdresler();
    }

    /// <summary>
    /// The servers' fixed addresses are settings: between tests they point at a closed port on this
    /// machine, and the TV finder's broadcast address at this machine, so nothing a test starts in
    /// the background leaves it.
    /// </summary>
    internal static void YerelAdresler()
    {
        foreach (var anahtar in new[] { "merkez_adresi", "guncelleme_adresi", "tani_adresi" })
            CyteNia.Servisler.Ayarlar.MetinYaz(anahtar, "http://127.0.0.1:9/kapali");
        CyteNia.Servisler.Ayarlar.MetinYaz("yayin_kesif_adresi", "127.0.0.1");
    }
}
