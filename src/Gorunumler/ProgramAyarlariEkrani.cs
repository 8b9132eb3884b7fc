/*
 * Builds a two-column settings screen: a left column with one button per section and a right pane
 * holding a title box, a description panel and a column of option buttons. Each section is a Bolum
 * record that pairs a localized name with a builder delegate, and Sec clears the right pane and
 * runs the chosen builder to fill it. Builders store some of their option buttons in fields, so
 * label helpers can refresh the text after a click changes a setting. Setting reads and writes go
 * through static services, and this screen keeps none of the values itself.
 */
using System.Windows;
using System.Windows.Controls;
using CyteNia.Arayuz;
using CyteNia.Servisler;
using Panel = System.Windows.Controls.Panel;

namespace CyteNia.Gorunumler;

/// <summary>Program ayarları: sol sütunda bölüm adları, sağda seçili bölümün içeriği.</summary>
public class ProgramAyarlariEkrani : Ekran
{
    /// <summary>
    /// The order of this list sets the order of the left buttons and the index passed to Sec, and
    /// entry 0 is the one shown when the screen opens.
    /// </summary>
    private readonly List<Bolum> _bolumler;
    /// <summary>
    /// Kept parallel to _bolumler by index, so Sec can use one index to pick both the section and
    /// the button to highlight.
    /// </summary>
    private readonly List<Button> _bolumDugmeleri = [];
    /// <summary>
    /// The title, description panel and option column are shared by all sections, and each Sec call
    /// clears and refills them.
    /// </summary>
    private readonly TextBlock _sagBaslik = new();
    private readonly StackPanel _sagAciklama = new();
    private readonly SigdiranSutun _sagDugmeler = new();
    /// <summary>
    /// These start as null! and are assigned only when their own section is built, so the label
    /// helpers that use them are called only from that builder or from its buttons' handlers.
    /// </summary>
    private Button _dil = null!, _sesAdimi = null!, _kucukOynatici = null!,
        _acilista = null!, _acilisKipi = null!, _kapatinca = null!, _tani = null!;

    public ProgramAyarlariEkrani() : base(DilServisi.M("program_ayarlari"), true)
    {
        _bolumler =
        [
            new(DilServisi.M("arayuz_dili"), DilBolumu),
            new(DilServisi.M("gorunum"), GorunumBolumu),
            new(DilServisi.M("ses_adimi"), SesBolumu),
            new(DilServisi.M("kucuk_oynatici"), KucukOynaticiBolumu),
            new(DilServisi.M("acilista_baslat"), AcilisBolumu),
            new(DilServisi.M("gecmisi_temizle"), BakimBolumu),
            new(DilServisi.M("gizlilik"), GizlilikBolumu),
            new(DilServisi.M("destek"), DestekBolumu),
            new(DilServisi.M("hukuki_belgeler"), HukukiBolumu),
        ];

        var iskelet = new Grid();
        iskelet.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        iskelet.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        var sol = new SigdiranSutun { SutunTabanEn = 236, EnAzSutunEn = 200, OgeArasi = 6, Width = 236 };
        for (var i = 0; i < _bolumler.Count; i++)
        {
            // Copies the index so each lambda gets its own value: a C# for loop shares one i
            // across iterations, so every button would pass _bolumler.Count (9) and Sec would
            // ignore it.
            var sira = i;
            var dugme = Duzen.Dugme(_bolumler[i].Ad, (_, _) => Sec(sira), false);
            dugme.Margin = new(0);
            _bolumDugmeleri.Add(dugme);
            sol.Children.Add(dugme);
        }
        Grid.SetColumn(sol, 0);
        iskelet.Children.Add(sol);

        // The right pane has three rows: the title and description take their natural height, and
        // the option column gets the remaining space.
        var sag = new Grid { Margin = new(24, 0, 0, 0) };
        sag.RowDefinitions.Add(new() { Height = GridLength.Auto });
        sag.RowDefinitions.Add(new() { Height = GridLength.Auto });
        sag.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        _sagBaslik.Foreground = Tema.Firca(Tema.KutuYazi);
        _sagBaslik.FontSize = 15;
        _sagBaslik.TextWrapping = TextWrapping.Wrap;
        // Left alignment lets the box background cover only the title text and not the whole pane
        // width.
        var baslikKutusu = new Border
        {
            Background = Tema.Firca(Tema.Kutu),
            Padding = new(16, 7, 16, 8),
            Margin = new(0, 0, 0, 12),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = _sagBaslik,
        };
        Grid.SetRow(baslikKutusu, 0);
        sag.Children.Add(baslikKutusu);
        Grid.SetRow(_sagAciklama, 1);
        sag.Children.Add(_sagAciklama);
        _sagDugmeler.OgeArasi = 8;
        _sagDugmeler.SutunTabanEn = 300;
        _sagDugmeler.EnAzSutunEn = 250;
        Grid.SetRow(_sagDugmeler, 2);
        sag.Children.Add(_sagDugmeler);
        Grid.SetColumn(sag, 1);
        iskelet.Children.Add(sag);

        Govde(iskelet);
        // Fills the right pane with the first section and highlights its button.
        Sec(0);
        IlkOdak = _bolumDugmeleri[0];
    }

    /// <summary>Seçilen bölümün içeriğini sağ panelde gösterir ve bölüm düğmesini vurgular.</summary>
    private void Sec(int sira)
    {
        // Out-of-range indexes are ignored, and the pane keeps its current content.
        if (sira < 0 || sira >= _bolumler.Count) return;
        // Every section button is restyled, so only the selected one keeps the primary style and
        // the old highlight is removed.
        for (var i = 0; i < _bolumDugmeleri.Count; i++)
            _bolumDugmeleri[i].Style = (Style)Application.Current.Resources[i == sira ? "NoxDugmeBirincil" : "NoxDugme"];
        _sagBaslik.Text = Tema.Buyuk(_bolumler[sira].Ad);
        // Clearing comes before the builder runs, so content from the last section doesn't pile
        // up; the builder then makes new buttons and overwrites the button fields.
        _sagAciklama.Children.Clear();
        _sagDugmeler.Children.Clear();
        _bolumler[sira].Kur(_sagAciklama, _sagDugmeler);
    }

    /// <summary>Bölüm açıklaması.</summary>
    private static void Aciklama(Panel kap, string metin)
    {
        kap.Children.Add(new TextBlock
        {
            Text = metin,
            Foreground = Tema.Firca(Tema.YaziSoft),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 12),
        });
    }

    /// <summary>Seçenek düğmesi (sola dayalı, en az 300 en).</summary>
    private static Button Secenek(string yazi, RoutedEventHandler tiklama)
    {
        var dugme = Duzen.Dugme(yazi, tiklama, false);
        dugme.MinWidth = 300;
        dugme.Margin = new(0);
        dugme.HorizontalAlignment = HorizontalAlignment.Left;
        return dugme;
    }

    private void DilBolumu(Panel aciklama, SigdiranSutun dugmeler)
    {
        _dil = Secenek(DilAdi(), (_, _) => DilSec());
        dugmeler.Children.Add(_dil);
    }

    private void GorunumBolumu(Panel aciklama, SigdiranSutun dugmeler)
    {
        Aciklama(aciklama, DilServisi.M("gorunum_aciklama"));
        dugmeler.Children.Add(Secenek(TemaAdi(), (_, _) => TemaSec()));
    }

    /// <summary>
    /// Any mode other than "acik" or "koyu" gets the system theme label.
    /// </summary>
    private static string TemaAdi() => Tema.SeciliKip() switch
    {
        "acik" => DilServisi.M("tema_acik"),
        "koyu" => DilServisi.M("tema_koyu"),
        _ => DilServisi.M("tema_sistem"),
    };

    /// <summary>Tema seçenek listesi; sırası açık, koyu, sistem.</summary>
    private static readonly string[] TemaKipleri = ["acik", "koyu", "sistem"];

    private static void TemaSec()
    {
        List<string> satirlar =
        [
            DilServisi.M("tema_acik"),
            DilServisi.M("tema_koyu"),
            DilServisi.M("tema_sistem"),
        ];
        // IndexOf gives -1 for a mode not in the list, and Math.Max then preselects row 0; for
        // example, with mode "koyu" onSecili is 1, picking row 1 changes nothing, and picking row
        // 2 calls Tema.Sec("sistem").
        var onSecili = Array.IndexOf(TemaKipleri, Tema.SeciliKip());
        var sira = Pencere.Sec(DilServisi.M("gorunum"), satirlar, Math.Max(0, onSecili));
        if (sira < 0 || sira == onSecili) return;
        Tema.Sec(TemaKipleri[sira]);
    }

    private void SesBolumu(Panel aciklama, SigdiranSutun dugmeler)
    {
        Aciklama(aciklama, DilServisi.M("ses_adimi_aciklama"));
        _sesAdimi = Secenek(YayinKomutu.SesAdimi().ToString(), (_, _) => SesAdimiSec());
        dugmeler.Children.Add(_sesAdimi);
    }

    private void KucukOynaticiBolumu(Panel aciklama, SigdiranSutun dugmeler)
    {
        // The label starts empty and KucukOynaticiYazisi sets it right after the button is added.
        _kucukOynatici = Secenek("", (_, _) =>
        {
            // Flips the stored flag. Turning it off while AnaPencere.KucukMu is true also calls
            // AnaPencere.OynatimKapat.
            var acik = !Ayarlar.KucukOynatici;
            Ayarlar.KucukOynaticiYaz(acik);
            if (!acik && AnaPencere.KucukMu) AnaPencere.OynatimKapat();
            KucukOynaticiYazisi();
        });
        dugmeler.Children.Add(_kucukOynatici);
        KucukOynaticiYazisi();
    }

    private void KucukOynaticiYazisi() =>
        _kucukOynatici.Content = $"{DilServisi.M("kucuk_oynatici")}:  {DilServisi.M(Ayarlar.KucukOynatici ? "acik" : "kapali")}";

    private void AcilisBolumu(Panel aciklama, SigdiranSutun dugmeler)
    {
        Aciklama(aciklama, DilServisi.M("acilista_baslat_aciklama"));
        // Yaz takes all three start-up flags together, so each button flips its own flag and
        // passes the other two current values back unchanged.
        _acilista = Secenek("", (_, _) =>
        {
            BaslangicAyari.Yaz(!BaslangicAyari.AcilistaBaslat, BaslangicAyari.ArkaplanKipi, BaslangicAyari.KapatincaArkaplan);
            AcilisYazilari();
        });
        _acilisKipi = Secenek("", (_, _) =>
        {
            BaslangicAyari.Yaz(BaslangicAyari.AcilistaBaslat, !BaslangicAyari.ArkaplanKipi, BaslangicAyari.KapatincaArkaplan);
            AcilisYazilari();
        });
        _kapatinca = Secenek("", (_, _) =>
        {
            BaslangicAyari.Yaz(BaslangicAyari.AcilistaBaslat, BaslangicAyari.ArkaplanKipi, !BaslangicAyari.KapatincaArkaplan);
            AcilisYazilari();
        });
        dugmeler.Children.Add(_acilista);
        dugmeler.Children.Add(_acilisKipi);
        dugmeler.Children.Add(_kapatinca);
        // Runs after all three buttons exist, because AcilisYazilari sets the text on each of
        // them.
        AcilisYazilari();
    }

    private void BakimBolumu(Panel aciklama, SigdiranSutun dugmeler)
    {
        dugmeler.Children.Add(Secenek(DilServisi.M("gecmisi_temizle"), (_, _) =>
        {
            // Nothing is cleared unless the user confirms the dialog.
            if (!Pencere.Onay(DilServisi.M("gecmisi_temizle"), DilServisi.M("silme_onay_metin"),
                    DilServisi.M("sil"), DilServisi.M("vazgec"))) return;
            new IzlemeDeposu().GecmisiTemizle();
            Pencere.Bilgi(DilServisi.M("program_ayarlari"), DilServisi.M("kaldirildi"));
        }));
        dugmeler.Children.Add(Secenek(DilServisi.M("gorsel_onbellegi_temizle"), (_, _) =>
        {
            // SayaclariYaz is called before the image cache is cleared.
            GorselOnbellegi.SayaclariYaz();
            GorselOnbellegi.Temizle();
            Pencere.Bilgi(DilServisi.M("program_ayarlari"), DilServisi.M("kaldirildi"));
        }));
    }

    private void GizlilikBolumu(Panel aciklama, SigdiranSutun dugmeler)
    {
        Aciklama(aciklama, DilServisi.M("hata_kayitlari_aciklama"));
        _tani = Secenek("", (_, _) =>
        {
            // Flips the off flag, then the label is redrawn from the new value.
            TaniServisi.KapaliYaz(!TaniServisi.Kapali);
            TaniYazisi();
        });
        dugmeler.Children.Add(_tani);
        TaniYazisi();
        dugmeler.Children.Add(Secenek(DilServisi.M("son_gonderilenler"), (_, _) =>
        {
            // An empty list shows the "gonderilen_yok" text, and otherwise each sent entry goes on
            // its own line.
            var gonderilenler = TaniServisi.SonGonderilenler();
            Pencere.Bilgi(DilServisi.M("son_gonderilenler"),
                gonderilenler.Count == 0 ? DilServisi.M("gonderilen_yok") : string.Join("\n", gonderilenler));
        }));
    }

    private void DestekBolumu(Panel aciklama, SigdiranSutun dugmeler)
    {
        Aciklama(aciklama, DilServisi.M("destek_aciklama"));
        dugmeler.Children.Add(Secenek(DilServisi.M("destek"), (_, _) => AnaPencere.Ac(new DestekEkrani())));
    }

    private void HukukiBolumu(Panel aciklama, SigdiranSutun dugmeler)
    {
        Aciklama(aciklama, DilServisi.M("hukuki_aciklama"));
        Aciklama(aciklama, DilServisi.M("kapsam_notu"));
        dugmeler.Children.Add(Secenek(DilServisi.M("hukuki_belgeler"), (_, _) => AnaPencere.Ac(new HukukiEkrani())));
    }

    private void TaniYazisi() =>
        _tani.Content = $"{DilServisi.M("hata_kayitlari")}:  {DilServisi.M(TaniServisi.Kapali ? "kapali" : "acik")}";

    private void AcilisYazilari()
    {
        _acilista.Content = $"{DilServisi.M("acilista_baslat")}:  {DilServisi.M(BaslangicAyari.AcilistaBaslat ? "acik" : "kapali")}";
        _acilisKipi.Content = $"{DilServisi.M("acilis_kipi")}:  {DilServisi.M(BaslangicAyari.ArkaplanKipi ? "kip_arkaplan" : "kip_pencere")}";
        _kapatinca.Content = $"{DilServisi.M("kapatinca_arkaplan")}:  {DilServisi.M(BaslangicAyari.KapatincaArkaplan ? "acik" : "kapali")}";
    }

    private static string DilAdi()
    {
        // A null or empty language code means the system language, and the ?? gives that same
        // label when the matched entry's Ad is null.
        var kod = DilServisi.SeciliKod();
        if (string.IsNullOrEmpty(kod)) return DilServisi.M("sistem_dili");
        return DilServisi.Diller.FirstOrDefault(d => d.Kod == kod).Ad ?? DilServisi.M("sistem_dili");
    }

    private void DilSec()
    {
        // Rows follow the order of Diller, so the picked row indexes straight back into
        // Diller[sira]; the entry with an empty code is shown as the system language.
        var satirlar = DilServisi.Diller
            .Select(d => string.IsNullOrEmpty(d.Kod) ? DilServisi.M("sistem_dili") : d.Ad).ToList();
        // FindIndex returns -1 when the current code isn't in Diller, and Math.Max then preselects
        // row 0.
        var onSecili = Array.FindIndex(DilServisi.Diller, d => d.Kod == DilServisi.SeciliKod());
        var sira = Pencere.Sec(DilServisi.M("arayuz_dili"), satirlar, Math.Max(0, onSecili));
        // Only a cancel (a negative index) stops here. Unlike TemaSec, picking the current
        // language still goes on to save it, show the notice and return to the menu.
        if (sira < 0) return;
        DilServisi.Sec(DilServisi.Diller[sira].Kod);
        _dil.Content = DilAdi();
        Pencere.Bilgi(DilServisi.M("arayuz_dili"), DilServisi.M("dil_degisti"));
        AnaPencere.MenuyeDon();
    }

    private void SesAdimiSec()
    {
        // Rows are "1" to "10", so row index is step minus one; for example, a step of 3
        // preselects row 2, and picking row 4 saves 5 and shows "5".
        var satirlar = Enumerable.Range(1, 10).Select(i => i.ToString()).ToList();
        var onSecili = YayinKomutu.SesAdimi() - 1;
        var sira = Pencere.Sec(DilServisi.M("ses_adimi"), satirlar, onSecili);
        if (sira < 0) return;
        YayinKomutu.SesAdimiYaz(sira + 1);
        _sesAdimi.Content = (sira + 1).ToString();
    }

    /// <summary>Program ayarlarının bir bölümü: başlığı ve içeriği kuran iş.</summary>
    private record Bolum(string Ad, Action<Panel, SigdiranSutun> Kur);
}
