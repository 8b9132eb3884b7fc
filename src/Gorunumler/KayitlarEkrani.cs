/*
 * Lists either favourite or recently watched records, with the mode fixed by the constructor. Each
 * redraw clears the panel, re-reads the matching list from the record store and builds one card
 * per record, showing a poster, the title, resume progress and two buttons. The remove buttons and
 * the clear-history button change the store and then redraw at once. Redraws also run on Loaded
 * and, while the screen is loaded, whenever the static AnaPencere.KatmanDegisti event fires. The
 * continue button resets the play queue and then starts playback from the record.
 */
using System.Windows;
using System.Windows.Controls;
using CyteNia.Arayuz;
using CyteNia.Modeller;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Favoriler (Favori) ve Son İzlenenler (Gecmis).</summary>
public class KayitlarEkrani : Ekran
{
    public enum Kip { Favori, Gecmis }

    private readonly Kip _kip;
    /// <summary>
    /// Each redraw queries this store again, so the list always shows the store's state after a
    /// change made on this screen.
    /// </summary>
    private readonly IzlemeDeposu _depo = new();
    private readonly StackPanel _liste = new();

    public KayitlarEkrani(Kip kip)
        : base(kip == Kip.Favori
            ? DilServisi.M("favoriler")
            : DilServisi.M("son_izlenenler"), true)
    {
        _kip = kip;

        // Only history mode gets the clear button; if the confirmation returns false, nothing is
        // cleared or redrawn.
        if (kip == Kip.Gecmis)
            SeritEylemi(Duzen.Dugme(DilServisi.M("gecmisi_temizle"), (_, _) =>
            {
                if (!Pencere.Onay(DilServisi.M("gecmisi_temizle"),
                    DilServisi.M("silme_onay_metin"), DilServisi.M("sil"),
                    DilServisi.M("vazgec"))) return;

                _depo.GecmisiTemizle();
                Ciz();
            }, false));

        Govde(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _liste,
        });

        Loaded += (_, _) =>
        {
            Ciz();
            // Removing the handler before adding it means a repeated Loaded event does not stack
            // handlers, which would redraw several times per event.
            AnaPencere.KatmanDegisti -= KatmanDegisti;
            AnaPencere.KatmanDegisti += KatmanDegisti;
        };
        // The event is static, so its delegate would keep this screen reachable and redrawing
        // after it leaves the visual tree.
        Unloaded += (_, _) => AnaPencere.KatmanDegisti -= KatmanDegisti;
    }

    /// <summary>
    /// Queues the redraw on this screen's dispatcher rather than rebuilding inside the event raise.
    /// </summary>
    private void KatmanDegisti() => Dispatcher.BeginInvoke(Ciz);

    private void Ciz()
    {
        // Without this clear, each redraw would append a second copy of every card.
        _liste.Children.Clear();
        var kayitlar = _kip == Kip.Favori
            ? _depo.Favoriler(null)
            : _depo.Gecmis(null, true);

        // On an empty list, only the empty-state block is shown, and the method returns before any
        // focus is set.
        if (kayitlar.Count == 0)
        {
            _liste.Children.Add(Duzen.BosDurum(
                _kip == Kip.Favori ? DilServisi.M("favori_yok") : DilServisi.M("gecmis_yok"),
                DilServisi.M("kapsam_notu")));
            return;
        }

        Button? ilk = null;
        foreach (var k in kayitlar)
        {
            var satir = Satir(k);
            _liste.Children.Add(satir.Kart);
            // The ??= keeps the first card's continue button, so initial focus lands on the top
            // record.
            ilk ??= satir.Birincil;
        }
        IlkOdak = ilk;
        ilk?.Focus();
    }

    private (Border Kart, Button Birincil) Satir(IzlemeKaydi k)
    {
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var poster = new Image
        {
            Width = 74, Height = 108, Stretch = System.Windows.Media.Stretch.UniformToFill,
            Margin = new Thickness(0, 0, 16, 0),
            Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 74, 108), 4, 4),
        };
        // The poster is 74 by 108 with a radius-4 clip, and the same size goes to the image cache.
        GorselOnbellegi.Uygula(poster, k.GorselAdres, k.Ad, 74, 108);
        Grid.SetColumn(poster, 0);
        izgara.Children.Add(poster);

        var bilgi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        bilgi.Children.Add(new TextBlock
        {
            Text = k.Ad, Foreground = Tema.Firca(Tema.YaziParlak), FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
        });

        // Kaldığı yer + ilerleme çubuğu.
        if (k.Tur != IcerikTuru.Canli && k.ToplamSaniye > 0)
        {
            // A finished record shows only "izlendi". Otherwise, for example, with a total of 3600
            // s and a position of 1200 s, it shows the 1200 position and a remaining time of 2400.
            bilgi.Children.Add(new TextBlock
            {
                Text = k.Bitti
                    ? DilServisi.M("izlendi")
                    : $"{DilServisi.M("kaldigin_yer")} {Duzen.SureyiYaz(k.KonumSaniye)}  ·  " +
                      DilServisi.M("kalan_sure", Duzen.SureyiYaz(k.ToplamSaniye - k.KonumSaniye)),
                Foreground = Tema.Firca(Tema.YaziSoft), FontSize = 13,
                Margin = new Thickness(0, 6, 0, 0),
            });

            var zemin = new Border
            {
                Height = 4, CornerRadius = new CornerRadius(0),
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // A resource reference, unlike a fixed brush, lets the track colour follow later
            // changes to the "IlerlemeIzi" resource.
            zemin.SetResourceReference(Border.BackgroundProperty, "IlerlemeIzi");

            var dolu = new Border
            {
                Height = 4, Background = Tema.Firca(Tema.Vurgu),
                CornerRadius = new CornerRadius(0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            zemin.Child = dolu;
            // The fill is resized on every size change of the track. For example, an ActualWidth
            // of 400 at 25 percent gives a width of 100.
            zemin.SizeChanged += (_, _) =>
                dolu.Width = zemin.ActualWidth * k.YuzdeTamamlanan / 100.0;
            bilgi.Children.Add(zemin);
        }

        Grid.SetColumn(bilgi, 1);
        izgara.Children.Add(bilgi);

        // Eylemler.
        var eylemler = new SaranSatir { VerticalAlignment = VerticalAlignment.Center };
        var devam = new Button
        {
            Content = DilServisi.M("devam_et"),
            Style = (Style)Application.Current.Resources["NoxDugmeBirincil"],
            MinWidth = 150, Margin = new Thickness(12, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // This button is also returned as the row's primary control, which Ciz uses for focus.
        devam.Click += (_, _) => Ac(k);
        eylemler.Children.Add(devam);

        var sil = new Button
        {
            Content = _kip == Kip.Favori ? DilServisi.M("kaynak_sil") : DilServisi.M("gecmisten_kaldir"),
            Style = (Style)Application.Current.Resources["NoxDugme"],
            MinWidth = 140, Margin = new Thickness(10, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        sil.Click += (_, _) =>
        {
            // In favourite mode the whole record goes to FavoriDegistir; in history mode only its
            // key is used. Either way the list is rebuilt.
            if (_kip == Kip.Favori) _depo.FavoriDegistir(k);
            else _depo.GecmistenSil(k.Anahtar);
            Ciz();
        };
        eylemler.Children.Add(sil);

        Grid.SetColumn(eylemler, 2);
        eylemler.KabaSigdir(izgara);
        izgara.Children.Add(eylemler);

        // The bottom margin of 10 spaces the stacked cards apart.
        var kart = Duzen.Kutu(izgara, 14);
        kart.Margin = new Thickness(0, 0, 0, 10);
        return (kart, devam);
    }

    private void Ac(IzlemeKaydi k)
    {
        // A record with no playback address only shows an information message, and nothing is
        // started.
        if (string.IsNullOrEmpty(k.OynatmaAdresi))
        {
            Pencere.Bilgi(DilServisi.M("favoriler"), DilServisi.M("kaynak_secili_degil"));
            return;
        }
        // Started on its own, not from a list: a queue left by an earlier list must not step
        // away from it (an episode then gets its season queue from OynatmaBaslatici).
        OynatmaSirasi.Kur([], -1);
        // A finished record restarts from 0; an unfinished one resumes at KonumSaniye, for example
        // 1200.
        OynatmaBaslatici.Baslat(new OynatmaIstegi
        {
            Ad = k.Ad, Adres = k.OynatmaAdresi, Tur = k.Tur, Anahtar = k.Anahtar,
            KaynakKimlik = k.KaynakKimlik, GorselAdres = k.GorselAdres,
            ToplamSaniye = k.ToplamSaniye,
            BaslangicSaniye = k.Bitti ? 0 : k.KonumSaniye,
        });
    }
}
