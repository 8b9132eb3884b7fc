using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyteNia.Arayuz;
using CyteNia.Modeller;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Bir filmin ayrıntısı: afiş, künye, konu, oynat, favori, kayıt.</summary>
public class AyrintiEkrani : Ekran
{
    private readonly Kaynak _kaynak;
    private readonly Icerik _film;
    private readonly IzlemeDeposu _izleme = new();
    private readonly Button _oynat;
    private readonly Button _favori;

    public AyrintiEkrani(Kaynak kaynak, Icerik icerik) : base(icerik.Ad, true)
    {
        _kaynak = kaynak;
        _film = icerik;

        // Two columns as on the series screen: poster on the left, details and actions on the right.
        var govde = new Grid();
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var afis = new Image { Width = 220, Height = 326, Stretch = Stretch.UniformToFill, VerticalAlignment = VerticalAlignment.Top };
        afis.Clip = new RectangleGeometry(new Rect(0, 0, 220, 326), 6, 6);
        afis.Margin = new Thickness(0, 0, 24, 0);
        GorselOnbellegi.Uygula(afis, icerik.GorselAdres, icerik.Ad, 220, 326);
        Grid.SetColumn(afis, 0);
        govde.Children.Add(afis);

        var sag = new StackPanel();
        Yazi(sag, icerik.Kunye(), 13, 0);
        Yazi(sag, icerik.Ozet, 14, 12);
        // Cast and director appear only when the panel gave them.
        if (!string.IsNullOrWhiteSpace(icerik.Oyuncular)) Yazi(sag, DilServisi.M("oyuncular") + ": " + icerik.Oyuncular, 13, 12);
        if (!string.IsNullOrWhiteSpace(icerik.Yonetmen)) Yazi(sag, DilServisi.M("yonetmen") + ": " + icerik.Yonetmen, 13, 6);

        var eylemler = new WrapPanel { Margin = new Thickness(0, 20, 0, 0) };
        _oynat = Duzen.Dugme(DilServisi.M("oynat"), (_, _) => Oynat(), true);
        _favori = Duzen.Dugme(DilServisi.M("favoriler"), (_, _) => FavoriDegistir());
        var kaydet = Duzen.Dugme(DilServisi.M("kaydet_yayin"), (_, _) => Kaydet());
        foreach (var d in new[] { _oynat, _favori, kaydet })
        {
            d.Margin = new Thickness(0, 0, 10, 10);
            eylemler.Children.Add(d);
        }
        sag.Children.Add(eylemler);

        var kaydirici = new ScrollViewer
        {
            Content = sag,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetColumn(kaydirici, 1);
        govde.Children.Add(kaydirici);
        Govde(govde);

        OynatYazisi();
        FavoriyiCiz(_izleme.FavoriMi(Anahtar));
        IlkOdak = _oynat;

        // As on the series screen: the resume point is read again when a layer such as the player
        // closes; detached on unload so the static event does not hold the screen.
        Loaded += (_, _) =>
        {
            AnaPencere.KatmanDegisti -= KatmanDegisti;
            AnaPencere.KatmanDegisti += KatmanDegisti;
        };
        Unloaded += (_, _) => AnaPencere.KatmanDegisti -= KatmanDegisti;
    }

    private string Anahtar => _film.Anahtar(_kaynak.Kimlik);

    private static void Yazi(Panel panel, string metin, double punto, double ust)
    {
        if (string.IsNullOrWhiteSpace(metin)) return;
        panel.Children.Add(new TextBlock
        {
            Text = metin, Foreground = Tema.Firca(Tema.YaziSoft), FontSize = punto,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, ust, 0, 0)
        });
    }

    private void KatmanDegisti() => Dispatcher.BeginInvoke(OynatYazisi);

    /// <summary>An unfinished film shows where it stopped; five seconds or less counts as not started.</summary>
    private void OynatYazisi()
    {
        var kayit = _izleme.Kayit(Anahtar);
        _oynat.Content = kayit is { Bitti: false, KonumSaniye: > 5 }
            ? $"{DilServisi.M("oynat")}   ({DilServisi.M("kaldigin_yer")} {Duzen.SureyiYaz(kayit.KonumSaniye)})"
            : DilServisi.M("oynat");
    }

    private void FavoriyiCiz(bool favori)
    {
        // The star shows the state, as on the list cards.
        var simge = Ikonlar.Gorsel(favori ? Ikonlar.Simge.YildizDolu : Ikonlar.Simge.YildizBos, 18, 2);
        simge.Margin = new Thickness(0, 0, 8, 0);
        var icerik = new StackPanel { Orientation = Orientation.Horizontal };
        icerik.Children.Add(simge);
        icerik.Children.Add(new TextBlock { Text = DilServisi.M("favoriler"), VerticalAlignment = VerticalAlignment.Center });
        _favori.Content = icerik;
    }

    private string Adres() => IcerikIstemcileri.Olustur(_kaynak)!.FilmAdres(_film.Kimlik, _film.Uzanti);

    private void FavoriDegistir()
    {
        _izleme.FavoriDegistir(new IzlemeKaydi
        {
            Anahtar = Anahtar, KaynakKimlik = _kaynak.Kimlik, Tur = _film.Tur, Ad = _film.Ad,
            GorselAdres = _film.GorselAdres, ToplamSaniye = _film.ToplamSaniye, OynatmaAdresi = Adres(),
        });
        // Read back from the store, so the star matches what it holds.
        FavoriyiCiz(_izleme.FavoriMi(Anahtar));
    }

    private void Oynat()
    {
        // Resumes only an unfinished film; a finished or unrecorded one starts at zero.
        var kayit = _izleme.Kayit(Anahtar);
        var istek = new OynatmaIstegi
        {
            Ad = _film.Ad, Adres = Adres(), Tur = IcerikTuru.Film, Anahtar = Anahtar,
            KaynakKimlik = _kaynak.Kimlik, GorselAdres = _film.GorselAdres, Kunye = _film.Kunye(),
            ToplamSaniye = _film.ToplamSaniye, BaslangicSaniye = kayit is { Bitti: false } ? kayit.KonumSaniye : 0
        };
        // A film has no neighbours: a queue left from another list must not step away from it.
        OynatmaSirasi.Kur(new List<OynatmaIstegi> { istek }, 0);
        OynatmaBaslatici.Baslat(istek);
    }

    private void Kaydet()
    {
        var adres = Adres();
        // A film already being recorded is reported instead of starting a second recording.
        if (KayitMotoru.Aktif(adres) != null)
        {
            Pencere.Bilgi(DilServisi.M("kaydet_yayin"), DilServisi.M("kaydediliyor"));
            return;
        }
        var secim = Pencere.KayitSor(DilServisi.M("kaydet_yayin"),
            KayitMotoru.SureSecilebilir(adres, _film.ToplamSaniye), true, KayitMotoru.AralikSecilebilir(adres, false));
        if (secim == null) return;
        Pencere.KayitBaslat(new KayitIstegi
        {
            Ad = _film.Ad, Adres = adres, Tur = IcerikTuru.Film, KaynakKimlik = _kaynak.Kimlik,
            GorselAdres = _film.GorselAdres, Kunye = _film.Kunye(), ToplamSaniye = _film.ToplamSaniye
        }, secim.Value);
    }
}
