using CyteNia.Modeller;
using CyteNia.Servisler;
using Sunucular;
using Xunit;

namespace CyteNia.Tests;

/// <summary>Adding a source: the check against the panel stand-in, then the source store.</summary>
public class KaynakTestleri : IDisposable
{
    private readonly bool _taniKapali = TaniServisi.Kapali;
    private readonly PanelSunucusu _panel = new(new PanelKatalogu());

    // The checks report their faults; nothing leaves this machine during tests.
    public KaynakTestleri() => TaniServisi.KapaliYaz(true);

    public void Dispose()
    {
        _panel.Dispose();
        TaniServisi.KapaliYaz(_taniKapali);
    }

    private Kaynak Xtream(string adres, string parola = "demo") =>
        new() { Tur = KaynakTuru.Xtream, Adres = adres, KullaniciAdi = "demo", Parola = parola };

    [Fact]
    public async Task XtreamHesabiDenenir()
    {
        // A pasted full link is reduced to the base that answered.
        var sonuc = await KaynakDogrulayici.DeneAsync(Xtream(_panel.Kok + "/player_api.php?username=demo&password=demo"));
        Assert.True(sonuc.Gecerli, sonuc.Mesaj);
        Assert.Equal(_panel.Kok, sonuc.Taban);
        Assert.Contains(DilServisi.M("ozet_baglanti") + ": 2", sonuc.Ozet);

        sonuc = await KaynakDogrulayici.DeneAsync(Xtream(_panel.Kok, "yanlis"));
        Assert.False(sonuc.Gecerli);
        Assert.Equal(DilServisi.M("hata_kimlik"), sonuc.Mesaj);

        _panel.Katalog.Durum = "Banned";
        sonuc = await KaynakDogrulayici.DeneAsync(Xtream(_panel.Kok));
        Assert.False(sonuc.Gecerli);
        Assert.StartsWith(DilServisi.M("hata_hesap_pasif"), sonuc.Mesaj);
    }

    [Fact]
    public async Task M3uListesiDenenir()
    {
        Kaynak M3u(string yol) => new() { Tur = KaynakTuru.M3u, Adres = _panel.Kok + yol };

        var sonuc = await KaynakDogrulayici.DeneAsync(M3u("/get.php?username=demo&password=demo&type=m3u_plus"));
        Assert.True(sonuc.Gecerli, sonuc.Mesaj);
        // Three channels, two films and three episodes.
        Assert.Equal(DilServisi.M("ozet_girdi") + ": 8", sonuc.Ozet);

        sonuc = await KaynakDogrulayici.DeneAsync(M3u("/player_api.php?username=demo&password=demo"));
        Assert.Equal(DilServisi.M("hata_m3u_degil"), sonuc.Mesaj);

        sonuc = await KaynakDogrulayici.DeneAsync(M3u("/get.php?username=demo&password=yanlis"));
        Assert.Equal(DilServisi.M("hata_kimlik"), sonuc.Mesaj);
    }

    [Fact]
    public void KaynakDeposuEklerSecerDuzenlerSiler()
    {
        var depo = new KaynakDeposu();
        Bosalt(depo);
        try
        {
            // The first source becomes the selected one; a later one does not.
            var a = Xtream("127.0.0.1:8080");
            depo.Ekle(a);
            var b = new Kaynak { Ad = "B", Tur = KaynakTuru.M3u, Adres = "http://127.0.0.1:9/liste.m3u" };
            depo.Ekle(b);
            Assert.Equal(a.Kimlik, depo.SeciliOlan()!.Kimlik);
            depo.Sec(b.Kimlik);
            Assert.Equal(b.Kimlik, depo.SeciliOlan()!.Kimlik);

            // The same account (address normalised and case-blind, user trimmed) is updated and
            // selected, not added twice; another user is another account.
            var ayni = new Kaynak { Ad = "A2", Tur = KaynakTuru.Xtream, Adres = "HTTP://127.0.0.1:8080/", KullaniciAdi = " demo ", Parola = "yeni" };
            depo.Ekle(ayni);
            Assert.Equal(a.Kimlik, ayni.Kimlik);
            var secili = depo.SeciliOlan()!;
            Assert.Equal((a.Kimlik, "A2", "yeni"), (secili.Kimlik, secili.Ad, secili.Parola));
            depo.Ekle(new Kaynak { Tur = KaynakTuru.Xtream, Adres = "127.0.0.1:8080", KullaniciAdi = "baska", Parola = "p" });
            Assert.Equal(3, depo.Listele().Count);

            b.Ad = "B2";
            depo.Guncelle(b);
            Assert.Equal("B2", depo.Listele().Single(x => x.Kimlik == b.Kimlik).Ad);

            // Deleting the selected source selects the first one left.
            depo.Sil(a.Kimlik);
            Assert.Equal(2, depo.Listele().Count);
            Assert.Equal(b.Kimlik, depo.SeciliOlan()!.Kimlik);
        }
        finally { Bosalt(depo); }
    }

    internal static void Bosalt(KaynakDeposu depo)
    {
        foreach (var k in depo.Listele()) depo.Sil(k.Kimlik);
    }
}
