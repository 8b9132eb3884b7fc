using CyteNia.Servisler;
using Sunucular;
using Xunit;

namespace CyteNia.Tests;

public class GuncellemeTestleri : IDisposable
{
    private readonly GuncellemeSunucusu _depo = new();
    private readonly long _mevcut = GuncellemeServisi.MevcutKod();

    public GuncellemeTestleri()
    {
        Ayarlar.MetinYaz("guncelleme_adresi", _depo.Kok);
        // The failures reported on the way stay off the diagnostics endpoint.
        TaniServisi.KapaliYaz(true);
    }

    public void Dispose()
    {
        _depo.Dispose();
        TestOrtami.YerelAdresler();
        Ayarlar.Sil("tani_kapali");
        Ayarlar.Sil("guncelleme_beklenen");
        var klasor = Path.Combine(Gunluk.Klasor, "guncelleme");
        if (Directory.Exists(klasor)) Directory.Delete(klasor, true);
    }

    [Fact]
    public async Task IndirVeKur_DosyayiDenetler()
    {
        _depo.VersiyonKodu = _mevcut + 1;
        var yeniExe = Path.Combine(Gunluk.Klasor, "guncelleme", $"CyteNia-{_mevcut + 1}.exe");
        var tam = _depo.Dosya;

        // The file is replaced by 500,000 zero bytes, which the service reports as an incomplete
        // download. No executable is left behind.
        _depo.Dosya = new byte[500_000];
        Assert.Equal("indirme yarim kaldi", await GuncellemeServisi.IndirVeKurAsync());
        Assert.False(File.Exists(yeniExe));

        _depo.Dosya = tam;
        // The full file is back, but the depot is flagged so the fingerprint check fails.
        _depo.Bozuk = true;
        Assert.Equal("parmak izi tutmadi - paket bozuk indi", await GuncellemeServisi.IndirVeKurAsync());
        Assert.False(File.Exists(yeniExe));

        // On Windows the next step really swaps the running executable.
        if (OperatingSystem.IsWindows()) return;
        _depo.Bozuk = false;
        var adimlar = new List<string>();
        // On other platforms the executable is written in full and two progress steps are
        // reported. The install then stops at the single-file check, and nothing is recorded as
        // pending.
        Assert.Equal("tek dosya surumu degil - guncelleme elle yapilmali",
            await GuncellemeServisi.IndirVeKurAsync(adimlar.Add));
        Assert.Equal(tam, File.ReadAllBytes(yeniExe));
        Assert.Equal(2, adimlar.Count);
        Assert.Equal("", Ayarlar.Metin("guncelleme_beklenen"));
    }

    [Fact]
    public async Task Nobetci_SunumDegisinceHaberVerir()
    {
        var sayac = 0;
        Action say = () => sayac++;
        GuncellemeNobetcisi.Degisti += say;
        try
        {
            _depo.VersiyonKodu = _mevcut + 1;
            // The first refresh against a code one above the running one raises Degisti once.
            // SonSonuc carries that code and the version string "1.0.1".
            await GuncellemeNobetcisi.TazeleAsync();
            Assert.Equal(1, sayac);
            Assert.Equal((true, _mevcut + 1, "1.0.1"),
                (GuncellemeNobetcisi.SonSonuc?.Var, GuncellemeNobetcisi.SonSonuc?.YeniKod, GuncellemeNobetcisi.SonSonuc?.Surum));

            // The same offer again is no change, so the count stays at 1.
            await GuncellemeNobetcisi.TazeleAsync();
            Assert.Equal(1, sayac);

            _depo.VersiyonKodu = _mevcut + 2;
            await GuncellemeNobetcisi.TazeleAsync();
            Assert.Equal(2, sayac);

            // Back to the running version: the offer is withdrawn.
            _depo.VersiyonKodu = _mevcut;
            await GuncellemeNobetcisi.TazeleAsync();
            Assert.Equal(3, sayac);
            Assert.Null(GuncellemeNobetcisi.SonSonuc);

            // Still no offer: nothing changed, so nothing is told.
            await GuncellemeNobetcisi.TazeleAsync();
            Assert.Equal(3, sayac);
        }
        finally { GuncellemeNobetcisi.Degisti -= say; }
    }
}
