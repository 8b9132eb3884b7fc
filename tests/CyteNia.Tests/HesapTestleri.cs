using System.Security.Cryptography;
using CyteNia.Modeller;
using CyteNia.Servisler;
using Sunucular;
using Xunit;

namespace CyteNia.Tests;

/// <summary>
/// A fresh account server per test, reached through "merkez_adresi"; afterwards this device's
/// account, its source list and the changed settings are put back.
/// </summary>
public abstract class MerkezTesti : IDisposable
{
    protected const string Parola = "gizli-parola";
    protected readonly MerkezSunucusu Merkez = new();
    private readonly string _taniKapali = Ayarlar.Metin("tani_kapali");

    protected MerkezTesti()
    {
        // Diagnostics post to their own fixed address; these tests keep every request on 127.0.0.1.
        TaniServisi.KapaliYaz(true);
        Ayarlar.MetinYaz("merkez_adresi", Merkez.Kok);
    }

    public void Dispose()
    {
        HesapServisi.YereliTemizle();
        File.Delete(Path.Combine(Gunluk.Klasor, "kaynaklar.json"));
        TestOrtami.YerelAdresler();
        if (_taniKapali.Length == 0) Ayarlar.Sil("tani_kapali"); else Ayarlar.MetinYaz("tani_kapali", _taniKapali);
        Merkez.Dispose();
    }

    /// <summary>Uploads run in the background after a local write; this waits for their result.</summary>
    protected static async Task Bekle(Func<bool> kosul)
    {
        for (var i = 0; i < 200 && !kosul(); i++) await Task.Delay(25);
        Assert.True(kosul());
    }
}

public class HesapTestleri : MerkezTesti
{
    private const string Eposta = "ada@ornek.test";

    private static Kaynak K(string ad) =>
        new() { Ad = ad, Tur = KaynakTuru.Xtream, Adres = "http://127.0.0.1:9", KullaniciAdi = ad, Parola = "p" };

    private static string[] Adlar() => new KaynakDeposu().Listele().Select(k => k.Ad).ToArray();

    /// <summary>This device holds a key the account does not use (as HesapServisi stores it).</summary>
    private static void BaskaAnahtar() => Ayarlar.MetinYaz("hesap.anahtar",
        Ayarlar.Sifrele(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));

    [Fact]
    public async Task EslestirmeKodlaAnahtarVeEpostaGelir()
    {
        // This device, not linked, shows a code.
        var kod = HesapSifreleme.KodUret();
        Assert.True((await HesapServisi.EslestirmeBaslatAsync(kod)).ok);
        Assert.Equal((false, false, "", ""), await HesapServisi.EslestirmeDurumAsync(kod));

        // The other device, signed in with its account and key, enters it as shown.
        Assert.True((await HesapServisi.KayitAsync(Eposta, Parola, "Ada")).ok);
        var (ok, _, cihazAdi) = await HesapServisi.EslestirmeTamamlaAsync(HesapSifreleme.KodGoster(kod).ToLowerInvariant());
        Assert.True(ok);
        Assert.Equal(Environment.MachineName, cihazAdi);

        // Back on this device, which had no account: the answer brings the key and the e-mail.
        HesapServisi.YereliTemizle();
        Assert.Equal((true, false, Eposta, ""), await HesapServisi.EslestirmeDurumAsync(kod));
        Assert.True(HesapServisi.BagliMi);
        Assert.Equal(Eposta, HesapServisi.Eposta);
        Assert.Equal(HesapSifreleme.VeriAnahtari(Eposta, Parola), HesapServisi.Anahtar());
        Assert.Equal(2, (await HesapServisi.BilgiAsync())!.CihazSayisi);

        // An unknown code is invalid.
        Assert.Equal((false, true, "", "bulunamadi"), await HesapServisi.EslestirmeDurumAsync(HesapSifreleme.KodUret()));
    }

    [Fact]
    public async Task KaynaklarYuklenirIndirilirCakismadaBirlesir()
    {
        await HesapServisi.KayitAsync(Eposta, Parola, "Ada");
        var anahtar = HesapServisi.Anahtar()!;

        // A local change uploads.
        new KaynakDeposu().Yaz([K("S1")]);
        await Bekle(() => HesapServisi.PaketSurumu == 1);

        // Another device of the account writes its list; this one downloads and applies it.
        var (ok, cakisma, surum, _) = await HesapServisi.KaynaklariYazAsync(1, KaynakSenkron.SifreliPaket(anahtar, [K("S1"), K("S2")])!);
        Assert.Equal((true, false, 2L), (ok, cakisma, surum));
        Assert.True(await KaynakSenkron.IndirAsync(true));
        Assert.Equal(["S1", "S2"], Adlar());
        Assert.Equal(2, HesapServisi.PaketSurumu);

        // Both devices change version 2: the later upload meets a conflict and merges both lists.
        await HesapServisi.KaynaklariYazAsync(2, KaynakSenkron.SifreliPaket(anahtar, [K("S1"), K("S2"), K("S3")])!);
        new KaynakDeposu().Yaz([K("S1"), K("S2"), K("S4")]);
        await Bekle(() => HesapServisi.PaketSurumu == 4);
        Assert.Equal(["S1", "S2", "S3", "S4"], Adlar());
        HesapServisi.PaketSurumuYaz(0);
        var (_, paket, _) = await HesapServisi.KaynaklariAlAsync();
        Assert.Contains("\"S3\"", HesapSifreleme.Coz(anahtar, paket!));
        Assert.Contains("\"S4\"", HesapSifreleme.Coz(anahtar, paket!));
    }

    [Fact]
    public async Task BaskaAnahtarlaPaketReddedilirAnahtarEmanettenGelir()
    {
        await HesapServisi.KayitAsync(Eposta, Parola, "Ada");
        var anahtar = HesapServisi.Anahtar()!;
        // The accepted upload also escrows the key (EmanetYukleAsync).
        new KaynakDeposu().Yaz([K("S1")]);
        await Bekle(() => HesapServisi.PaketSurumu == 1);
        Assert.True((await HesapServisi.BilgiAsync())!.EmanetVar);
        await HesapServisi.KaynaklariYazAsync(1, KaynakSenkron.SifreliPaket(anahtar, [K("S1"), K("S2")])!);

        // A download with a key the account does not use takes the key from escrow and opens the package.
        BaskaAnahtar();
        Assert.True(await KaynakSenkron.IndirAsync(true));
        Assert.Equal(anahtar, HesapServisi.Anahtar());
        Assert.Equal(["S1", "S2"], Adlar());

        // An upload under another key is refused; the escrowed key comes back and the cloud list wins.
        BaskaAnahtar();
        var indi = new TaskCompletionSource();
        Action degisti = () => indi.TrySetResult();
        KaynakSenkron.Degisti += degisti;
        try
        {
            new KaynakDeposu().Yaz([K("S1"), K("S2"), K("S3")]);
            await indi.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally { KaynakSenkron.Degisti -= degisti; }
        Assert.Equal(anahtar, HesapServisi.Anahtar());
        Assert.Equal(2, HesapServisi.PaketSurumu);
        Assert.Equal(["S1", "S2"], Adlar());
    }

    [Fact]
    public async Task YenidenAcilanHesabaAnahtarYineEmanetEdilir()
    {
        await HesapServisi.KayitAsync(Eposta, Parola, "Ada");
        new KaynakDeposu().Yaz([K("S1")]);
        await Bekle(() => HesapServisi.PaketSurumu == 1);
        Assert.True((await HesapServisi.HesapSilAsync()).ok);

        // The same e-mail and password give the new account the same key; its escrow is still empty.
        await HesapServisi.KayitAsync(Eposta, Parola, "Ada");
        new KaynakDeposu().Yaz([K("S2")]);
        await Bekle(() => HesapServisi.PaketSurumu == 1);
        Assert.True((await HesapServisi.BilgiAsync())!.EmanetVar);
    }

    [Fact]
    public async Task EpostaHesabiKayitGirisBilgiCihazVeHesapSilme()
    {
        Assert.True((await HesapServisi.KayitAsync(Eposta, Parola, "Ada")).ok);
        Assert.False((await HesapServisi.KayitAsync(Eposta, Parola, "Ada")).ok);
        var birinci = HesapServisi.Token;

        // The server checks the verifier; the e-mail is normalised before it is sent.
        Assert.False((await HesapServisi.GirisAsync(Eposta, "yanlis")).ok);
        Assert.Equal(birinci, HesapServisi.Token);
        Assert.True((await HesapServisi.GirisAsync(" ADA@ornek.test ", Parola)).ok);
        var bilgi = (await HesapServisi.BilgiAsync())!;
        Assert.Equal((Eposta, "Ada", 2), (HesapServisi.Eposta, bilgi.Ad, bilgi.CihazSayisi));
        Assert.Equal(HesapSifreleme.VeriAnahtari(Eposta, Parola), HesapServisi.Anahtar());

        // Removing the other device keeps this one linked.
        Assert.True((await HesapServisi.CihazSilAsync(bilgi.Cihazlar.Single(c => !c.BuCihaz).Id)).ok);
        Assert.True(HesapServisi.BagliMi);

        // On the removed device the session is invalid, and asking for the summary signs it out.
        Ayarlar.MetinYaz("hesap.token", birinci);
        Assert.Null(await HesapServisi.BilgiAsync());
        Assert.False(HesapServisi.BagliMi);

        // Removing this device clears it locally.
        await HesapServisi.GirisAsync(Eposta, Parola);
        var bu = (await HesapServisi.BilgiAsync())!.Cihazlar.Single(c => c.BuCihaz);
        Assert.True((await HesapServisi.CihazSilAsync(bu.Id)).ok);
        Assert.False(HesapServisi.BagliMi);

        // A deleted account signs out here and cannot be signed into again.
        await HesapServisi.GirisAsync(Eposta, Parola);
        Assert.True((await HesapServisi.HesapSilAsync()).ok);
        Assert.False(HesapServisi.BagliMi);
        Assert.False((await HesapServisi.GirisAsync(Eposta, Parola)).ok);
    }

    [Fact]
    public async Task CikistaYerelVeriSilinirCihazSunucudanCikar()
    {
        await HesapServisi.KayitAsync(Eposta, Parola, "Ada");
        new KaynakDeposu().Yaz([K("S1")]);
        await Bekle(() => HesapServisi.PaketSurumu == 1);

        await HesapServisi.CikisAsync();
        Assert.False(HesapServisi.BagliMi);
        Assert.Equal("", HesapServisi.Eposta);
        Assert.Null(HesapServisi.Anahtar());
        Assert.Empty(Adlar());
        await HesapServisi.GirisAsync(Eposta, Parola);
        Assert.Equal(1, (await HesapServisi.BilgiAsync())!.CihazSayisi);
    }

    [Fact]
    public async Task AnahtarSifirlanirEmanetVarsaEmanettekiAlinir()
    {
        new KaynakDeposu().Yaz([K("S1")]);
        await HesapServisi.KayitAsync(Eposta, Parola, "Ada");
        var eski = HesapServisi.Anahtar()!;

        // The account has no key yet: a new key is made, the local list goes up under it, and it is escrowed.
        Assert.Equal("anahtar_sifirla_tamam", await HesapServisi.AnahtarSifirlaAsync(""));
        var yeni = HesapServisi.Anahtar()!;
        Assert.NotEqual(eski, yeni);
        Assert.Equal(1, HesapServisi.PaketSurumu);
        var bilgi = (await HesapServisi.BilgiAsync())!;
        Assert.True(bilgi.EmanetVar);
        Assert.Equal(HesapServisi.AnahtarOzeti(), bilgi.AnahtarOzeti);

        // A reset from a stale view of the key is refused.
        Assert.Equal("anahtar_sifirla_hata", await HesapServisi.AnahtarSifirlaAsync("eski"));
        Assert.Equal(yeni, HesapServisi.Anahtar());

        // With a key in escrow, a device that lost its key takes that one instead of resetting.
        BaskaAnahtar();
        Assert.Equal("anahtar_sifirla_emanet", await HesapServisi.AnahtarSifirlaAsync(bilgi.AnahtarOzeti));
        Assert.Equal(yeni, HesapServisi.Anahtar());
        Assert.Equal(["S1"], Adlar());
    }
}
