/*
 * Shows one series from a source in three columns: the poster with credits and synopsis, a season
 * list, and the selected season's episodes. On load it subscribes to AnaPencere.KatmanDegisti and
 * fetches the seasons through a client built from the source. Choosing a season rebuilds the
 * episode rows, each labelled with progress from IzlemeDeposu. A row's main button queues the
 * whole season in OynatmaSirasi and starts the clicked episode. Its second button opens the
 * recording dialog unless a recording is already active for that address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyteNia.Arayuz;
using CyteNia.Modeller;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Dizi ekranı — kapak + künye/özet solda, sezon seçici ortada, bölümler sağda.</summary>
public class DiziEkrani : Ekran
{
    private readonly Kaynak _kaynak;
    private readonly Icerik _dizi;
    private readonly IzlemeDeposu _izleme = new();
    private readonly StackPanel _bolumler = new();
    private readonly ListBox _sezonlar = new();
    private readonly TextBlock _durum = new();
    /// <summary>
    /// Kept in the same order as the string items of _sezonlar, so BolumleriCiz and Oynat can use
    /// SelectedIndex to find the season here. It stays empty until Yukle finishes.
    /// </summary>
    private List<Sezon> _sezonListesi = new();

    public DiziEkrani(Kaynak kaynak, Icerik dizi) : base(dizi.Ad, true)
    {
        _kaynak = kaynak;
        _dizi = dizi;

        // ============================================================
        // Üç sütunlu gövde: KAPAK+ÖZET | SEZONLAR | BÖLÜMLER
        // ============================================================
        var govde = new Grid();
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // --- Sol: kapak, künye, özet ---
        var sol = new StackPanel { Width = 220, Margin = new Thickness(0, 0, 24, 0) };
        var kapak = new Image { Width = 220, Height = 326, Stretch = Stretch.UniformToFill };
        // Clips the image to a rectangle of the same 220x326 size with corner radius 6, which
        // rounds the poster's corners.
        kapak.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, 220, 326), 6, 6);
        CyteNia.Servisler.GorselOnbellegi.Uygula(kapak, dizi.GorselAdres, dizi.Ad, 220, 326);
        sol.Children.Add(kapak);

        var kunye = dizi.Kunye();
        if (!string.IsNullOrEmpty(kunye))
            sol.Children.Add(new TextBlock
            {
                Text = kunye, Foreground = Tema.Firca(Tema.YaziSoft), FontSize = 13,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
            });
        if (!string.IsNullOrWhiteSpace(dizi.Ozet))
            sol.Children.Add(new TextBlock
            {
                Text = dizi.Ozet, Foreground = Tema.Firca(Tema.YaziSoft), FontSize = 12,
                LineHeight = 19, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
            });
        Grid.SetColumn(sol, 0);
        govde.Children.Add(sol);

        // --- Orta: sezon listesi ---
        _sezonlar.Background = System.Windows.Media.Brushes.Transparent;
        _sezonlar.BorderThickness = new Thickness(0);
        _sezonlar.ItemContainerStyle = (Style)System.Windows.Application.Current.Resources["NoxSatir"];
        _sezonlar.Width = 190;
        _sezonlar.Margin = new Thickness(0, 0, 20, 0);
        // Rebuilds the episodes on every selection change, including the one Yukle causes by
        // setting SelectedIndex to 0.
        _sezonlar.SelectionChanged += (_, _) => BolumleriCiz();
        Grid.SetColumn(_sezonlar, 1);
        govde.Children.Add(_sezonlar);

        // --- Sağ: bölüm listesi ---
        var sag = new StackPanel();
        _durum.Foreground = Tema.Firca(Tema.YaziSoft);
        _durum.FontSize = 13;
        _durum.Margin = new Thickness(0, 0, 0, 10);
        // This loading text stays until Yukle replaces it with the empty-list message or
        // BolumleriCiz replaces it with the episode count.
        _durum.Text = DilServisi.M("yukleniyor");
        sag.Children.Add(_durum);
        sag.Children.Add(_bolumler);
        var kaydirici = new ScrollViewer
        {
            Content = sag,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetColumn(kaydirici, 2);
        govde.Children.Add(kaydirici);

        Govde(govde);

        Loaded += async (_, _) =>
        {
            // Removing before adding leaves exactly one subscription even if Loaded fires again.
            // Unloaded removes it.
            AnaPencere.KatmanDegisti -= KatmanDegisti;
            AnaPencere.KatmanDegisti += KatmanDegisti;
            await Yukle();
        };
        Unloaded += (_, _) => AnaPencere.KatmanDegisti -= KatmanDegisti;
    }

    /// <summary>
    /// Queues the redraw on this screen's dispatcher instead of running it inside the event, so the
    /// rows are rebuilt with fresh watch records.
    /// </summary>
    private void KatmanDegisti() => Dispatcher.BeginInvoke(BolumleriCiz);

    private async Task Yukle()
    {
        _sezonListesi = await IcerikIstemcileri.Olustur(_kaynak).SezonlarAsync(_dizi.Kimlik);
        if (_sezonListesi.Count == 0)
        {
            _durum.Text = DilServisi.M("bos_liste");
            return;
        }

        // Each item is a display string such as the localized season word followed by the number.
        // The item's index is the link back to _sezonListesi.
        _sezonlar.ItemsSource = _sezonListesi
            .Select(s => DilServisi.M("sezon") + " " + s.Numara).ToList();
        // Raises SelectionChanged, which draws the first season's episodes.
        _sezonlar.SelectedIndex = 0;
        IlkOdak = _sezonlar;
        Duzen.SatiraOdaklan(_sezonlar);
    }

    private void BolumleriCiz()
    {
        _bolumler.Children.Clear();
        // Returns with an empty list when nothing is selected (-1) or when the index is past the
        // loaded seasons.
        if (_sezonlar.SelectedIndex < 0 || _sezonlar.SelectedIndex >= _sezonListesi.Count) return;
        var sezon = _sezonListesi[_sezonlar.SelectedIndex];
        _durum.Text = $"{sezon.Bolumler.Count} {DilServisi.M("bolum")}";

        foreach (var bolum in sezon.Bolumler)
        {
            var anahtar = bolum.Anahtar(_kaynak.Kimlik, _dizi.Kimlik);
            var kayit = _izleme.Kayit(anahtar);
            // Season 2, episode 5, named "X" gives "2x05  ·  X". With a blank name, the localized
            // episode word and the number are used instead.
            var ad = $"{bolum.SezonNo}x{bolum.BolumNo:00}  ·  "
                     + (string.IsNullOrWhiteSpace(bolum.Ad) ? DilServisi.M("bolum") + " " + bolum.BolumNo : bolum.Ad);
            // Records at 5 seconds or less get no suffix. Finished records show the watched label,
            // and the rest show the resume position formatted by SureyiYaz.
            if (kayit != null && kayit.KonumSaniye > 5)
                ad += kayit.Bitti
                    ? "   (" + DilServisi.M("izlendi") + ")"
                    : $"   ({DilServisi.M("kaldigin_yer")} {Duzen.SureyiYaz(kayit.KonumSaniye)})";

            // Resumes only an unfinished record, even one at 3 seconds that has no label; a
            // missing or finished record starts at 0. The kayit used here is the one read when the
            // row was drawn.
            var dugme = Duzen.Dugme(ad, (_, _) =>
                Oynat(bolum, kayit is { Bitti: false } ? kayit.KonumSaniye : 0));

            var satir = new Grid();
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            satir.Children.Add(dugme);
            var kayitDugme = Duzen.Dugme(DilServisi.M("kaydet_yayin"), (_, _) => Kaydet(bolum));
            kayitDugme.Margin = new Thickness(8, 0, 0, 8);
            kayitDugme.MinWidth = 0;
            kayitDugme.FontSize = 13;
            kayitDugme.HorizontalContentAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(kayitDugme, 1);
            satir.Children.Add(kayitDugme);
            _bolumler.Children.Add(satir);
        }
    }

    private void Kaydet(Bolum bolum)
    {
        var istemci = IcerikIstemcileri.Olustur(_kaynak);
        var adres = istemci.BolumAdres(bolum.Kimlik, bolum.Uzanti);
        // A non-null result means a recording is already running for this address, so an info
        // message is shown and nothing new starts.
        if (CyteNia.Servisler.KayitMotoru.Aktif(adres) != null)
        {
            Pencere.Bilgi(DilServisi.M("kaydet_yayin"), DilServisi.M("kaydediliyor"));
            return;
        }
        var secim = Pencere.KayitSor(DilServisi.M("kaydet_yayin"),
            CyteNia.Servisler.KayitMotoru.SureSecilebilir(adres, bolum.ToplamSaniye),
            true,
            CyteNia.Servisler.KayitMotoru.AralikSecilebilir(adres, false));
        // A null choice means the dialog was dismissed.
        if (secim == null) return;
        Pencere.KayitBaslat(new CyteNia.Servisler.KayitIstegi
        {
            Ad = $"{_dizi.Ad} · {bolum.SezonNo}x{bolum.BolumNo:00}",
            Adres = adres, Tur = Modeller.IcerikTuru.Dizi,
            KaynakKimlik = _kaynak.Kimlik, GorselAdres = _dizi.GorselAdres, Kunye = _dizi.Kunye(),
            ToplamSaniye = bolum.ToplamSaniye
        }, secim.Value);
    }

    private void Oynat(Bolum bolum, int baslangic)
    {
        var istemci = IcerikIstemcileri.Olustur(_kaynak);
        var ad = $"{_dizi.Ad} · {bolum.SezonNo}x{bolum.BolumNo:00}";

        // The season queue is built only when a valid season is selected; otherwise only the
        // single episode is started.
        if (_sezonlar.SelectedIndex >= 0 && _sezonlar.SelectedIndex < _sezonListesi.Count)
        {
            var liste = new List<OynatmaIstegi>();
            var sira = -1;
            foreach (var b in _sezonListesi[_sezonlar.SelectedIndex].Bolumler)
            {
                // Records the clicked episode's position in the queue by matching Kimlik. Clicking
                // the third episode gives sira 2, and sira stays -1 if no episode matches.
                if (b.Kimlik == bolum.Kimlik) sira = liste.Count;
                liste.Add(new OynatmaIstegi
                {
                    Ad = $"{_dizi.Ad} · {b.SezonNo}x{b.BolumNo:00}",
                    Adres = istemci.BolumAdres(b.Kimlik, b.Uzanti),
                    Tur = Modeller.IcerikTuru.Dizi,
                    Anahtar = b.Anahtar(_kaynak.Kimlik, _dizi.Kimlik),
                    KaynakKimlik = _kaynak.Kimlik, GorselAdres = _dizi.GorselAdres,
                    Kunye = _dizi.Kunye(), ToplamSaniye = b.ToplamSaniye
                });
            }
            OynatmaSirasi.Kur(liste, sira);
        }

        // Only this request carries BaslangicSaniye; the queue entries built above leave it unset.
        OynatmaBaslatici.Baslat(new OynatmaIstegi
        {
            Ad = ad,
            Adres = istemci.BolumAdres(bolum.Kimlik, bolum.Uzanti),
            Tur = Modeller.IcerikTuru.Dizi,
            Anahtar = bolum.Anahtar(_kaynak.Kimlik, _dizi.Kimlik),
            KaynakKimlik = _kaynak.Kimlik,
            GorselAdres = _dizi.GorselAdres,
            Kunye = _dizi.Kunye(), ToplamSaniye = bolum.ToplamSaniye,
            BaslangicSaniye = baslangic
        });
    }
}
