using CyteNia.Modeller;
using CyteNia.Servisler;
using Sunucular;
using Xunit;

namespace CyteNia.Tests;

/// <summary>The catalogue sync, series seasons, playback addresses and search, against the panel stand-in.</summary>
public class KatalogTestleri : IDisposable
{
    private static readonly IcerikTuru[] Turler = { IcerikTuru.Canli, IcerikTuru.Film, IcerikTuru.Dizi };
    private readonly bool _taniKapali = TaniServisi.Kapali;
    private readonly PanelSunucusu _panel = new(new PanelKatalogu());
    private readonly KaynakDeposu _kaynaklar = new();
    private readonly KatalogDeposu _katalog = new();
    private readonly List<IcerikTuru> _tazelenen = new();

    public KatalogTestleri()
    {
        TaniServisi.KapaliYaz(true);
        KaynakTestleri.Bosalt(_kaynaklar);
        SenkronServisi.Tazelendi += Tazelendi;
    }

    public void Dispose()
    {
        SenkronServisi.Tazelendi -= Tazelendi;
        foreach (var k in _kaynaklar.Listele()) _katalog.Temizle(k.Kimlik);
        KaynakTestleri.Bosalt(_kaynaklar);
        _panel.Dispose();
        TaniServisi.KapaliYaz(_taniKapali);
    }

    private void Tazelendi(IcerikTuru tur) { lock (_tazelenen) _tazelenen.Add(tur); }

    private Kaynak Xtream() => new() { Tur = KaynakTuru.Xtream, Adres = _panel.Kok, KullaniciAdi = "demo", Parola = _panel.Katalog.Parola };

    /// <summary>Runs one sync and returns the types it wrote.</summary>
    private async Task<List<IcerikTuru>> EsitleAsync(bool zorla)
    {
        lock (_tazelenen) _tazelenen.Clear();
        SenkronServisi.Baslat(zorla);
        await SenkronServisi.Gorev.WaitAsync(TimeSpan.FromSeconds(30));
        lock (_tazelenen) return _tazelenen.OrderBy(x => x).ToList();
    }

    private int[] Sayilar(Kaynak k) => Turler.Select(t => _katalog.Oku(k.Kimlik, t).Icerikler.Count).ToArray();

    private DateTime[] YazimZamanlari(Kaynak k) => Turler
        .Select(t => File.GetLastWriteTimeUtc(Path.Combine(Gunluk.Klasor, "katalog", $"katalog_{k.Kimlik}_{(int)t}.json"))).ToArray();

    [Fact]
    public async Task XtreamKataloguEsitlenirDegismeyenYenidenYazilmaz()
    {
        var kaynak = Xtream();
        _kaynaklar.Ekle(kaynak);

        Assert.Equal(Turler, await EsitleAsync(false));
        Assert.Equal(new[] { 3, 2, 1 }, Sayilar(kaynak));
        var film = _katalog.Oku(kaynak.Kimlik, IcerikTuru.Film);
        Assert.Equal(new[] { "10", "11" }, film.Kategoriler.Select(x => x.Kimlik));
        var simsek = film.Icerikler.Single(x => x.Kimlik == "201");
        Assert.Equal(("Kara Şimşek", "Ece Yıldız", "7.4/10 · 2021 · Aksiyon"), (simsek.Ad, simsek.Yonetmen, simsek.Kunye()));

        // The unchanged panel: nothing is written again, even when forced.
        var zamanlar = YazimZamanlari(kaynak);
        Assert.Empty(await EsitleAsync(true));
        Assert.Equal(zamanlar, YazimZamanlari(kaynak));

        // A change on the panel waits while the stored catalogue is fresh; a forced sync writes
        // only the type that changed.
        _panel.Katalog.Filmler.Add(new PanelKatalogu.Oge { Kimlik = 203, Ad = "Yeni Film", KategoriKimlik = "10" });
        Assert.Empty(await EsitleAsync(false));
        Assert.Equal(new[] { IcerikTuru.Film }, await EsitleAsync(true));
        Assert.Equal(new[] { 3, 3, 1 }, Sayilar(kaynak));

        // A film that moves to another category keeps its id and name; the fingerprint still sees it.
        _panel.Katalog.Filmler.Single(x => x.Kimlik == 203).KategoriKimlik = "11";
        Assert.Equal(new[] { IcerikTuru.Film }, await EsitleAsync(true));
        Assert.Equal("11", _katalog.Oku(kaynak.Kimlik, IcerikTuru.Film).Icerikler.Single(x => x.Kimlik == "203").KategoriKimlik);
    }

    [Fact]
    public async Task BasarisizPanelKayitliKataloguKorur()
    {
        var kaynak = Xtream();
        _kaynaklar.Ekle(kaynak);
        await EsitleAsync(true);

        // Wrong credentials answer every list with auth 0, which the client reads as empty.
        _panel.Katalog.Parola = "degisti";
        Assert.Empty(await EsitleAsync(true));
        Assert.Equal(new[] { 3, 2, 1 }, Sayilar(kaynak));

        _panel.Dispose();
        Assert.Empty(await EsitleAsync(true));
        Assert.Equal(new[] { 3, 2, 1 }, Sayilar(kaynak));
    }

    [Fact]
    public async Task M3uKataloguEsitlenir()
    {
        var kaynak = new Kaynak { Tur = KaynakTuru.M3u, Adres = _panel.Kok + "/get.php?username=demo&password=demo&type=m3u_plus" };
        _kaynaklar.Ekle(kaynak);

        // A playlist has no series: that type is stored empty, so it counts as synced.
        Assert.Equal(Turler, await EsitleAsync(true));
        Assert.Equal(new[] { 3, 5, 0 }, Sayilar(kaynak));
        Assert.True(_katalog.Tazelik(kaynak.Kimlik, IcerikTuru.Dizi).VarMi);
        Assert.Equal(new[] { "Haber", "Spor" }, _katalog.Oku(kaynak.Kimlik, IcerikTuru.Canli).Kategoriler.Select(x => x.Ad));
        Assert.Empty(await EsitleAsync(true));

        // A channel that keeps its id and name but gets a new logo is written again.
        _panel.Katalog.Kanallar[0].Gorsel = "http://127.0.0.1:9/yeni.png";
        Assert.Equal(new[] { IcerikTuru.Canli }, await EsitleAsync(true));
        Assert.Contains(_katalog.Oku(kaynak.Kimlik, IcerikTuru.Canli).Icerikler, x => x.GorselAdres == "http://127.0.0.1:9/yeni.png");
    }

    [Fact]
    public async Task DizininSezonlariSiraliGelir()
    {
        // Seasons and episodes out of order on the panel come back sorted.
        var bolumler = _panel.Katalog.Diziler[0].Bolumler;
        bolumler.Reverse();
        var istemci = new XtreamIstemcisi(Xtream());

        var sezonlar = await istemci.SezonlarAsync("301");
        Assert.Equal(new[] { 1, 2 }, sezonlar.Select(s => s.Numara));
        Assert.Equal(new[] { "3011", "3012" }, sezonlar[0].Bolumler.Select(b => b.Kimlik));
        Assert.Equal((1, 2, "Fırtına", "mp4", 2700), (sezonlar[0].Bolumler[1].SezonNo, sezonlar[0].Bolumler[1].BolumNo,
            sezonlar[0].Bolumler[1].Ad, sezonlar[0].Bolumler[1].Uzanti, sezonlar[0].Bolumler[1].ToplamSaniye));
        Assert.Empty(await istemci.SezonlarAsync("999"));
    }

    [Fact]
    public async Task OynatmaAdresleriDogrudanKaynagiOnceler()
    {
        // The credentials go into the path escaped.
        _panel.Katalog.Parola = "p@ss/1 #";
        _panel.Katalog.Filmler[0].DogrudanKaynak = "http://127.0.0.1:9/dogrudan/201.mp4";
        _panel.Katalog.Filmler[1].DogrudanKaynak = "rtmp://127.0.0.1/202";
        var istemci = new XtreamIstemcisi(Xtream());
        var kurulan = _panel.Kok + "/movie/demo/p@ss%2F1%20%23/201.mp4";
        Assert.Equal(kurulan, istemci.FilmAdres("201", "mp4"));

        Assert.Equal(2, (await istemci.IceriklerAsync(IcerikTuru.Film)).Count);
        // Only an http(s) direct source replaces the built address.
        Assert.Equal("http://127.0.0.1:9/dogrudan/201.mp4", istemci.FilmAdres("201", "mp4"));
        Assert.Equal(_panel.Kok + "/movie/demo/p@ss%2F1%20%23/202.mkv", istemci.FilmAdres("202", "mkv"));
        Assert.Equal(_panel.Kok + "/live/demo/p@ss%2F1%20%23/101.ts", istemci.CanliAdres("101"));
        Assert.Equal(_panel.Kok + "/series/demo/p@ss%2F1%20%23/3011.mp4", istemci.BolumAdres("3011", ""));
    }

    [Fact]
    public void AramaAlakayaGoreSiralar()
    {
        // The list screen orders by rank (whole name, prefix, word start, inside a word), then by
        // where the match is; a name without the text gets no rank and is dropped.
        var aranan = AramaMetni.Sadelestir("şimşek");
        int Alaka(string ad) => AramaMetni.Alaka(new Icerik { Ad = ad }.AdSade, aranan);
        Assert.Equal(new[] { 0, 1, 2, 3, int.MaxValue },
            new[] { "ŞİMŞEK", "Şimşekler", "Kara Şimşek", "Karaşimşek", "Yıldırım" }.Select(Alaka));
        Assert.Equal(new[] { 3, 5, int.MaxValue },
            new[] { "Ak Şimşek", "Kara Şimşek", "Yıldırım" }.Select(a => AramaMetni.Yer(new Icerik { Ad = a }.AdSade, aranan)));
    }
}
