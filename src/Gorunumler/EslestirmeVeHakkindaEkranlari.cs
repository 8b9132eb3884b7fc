/*
 * Two WPF screens are defined here. The pairing screen does one of two things. If the account is
 * linked, it shows the account and an unlink button. Otherwise it asks the account service to
 * start pairing with a fresh code, shows that code as text and as a QR image, and polls every two
 * seconds until the service reports a match or an error. Loaded subscribes to account changes and
 * redraws, and Unloaded unsubscribes and stops polling. A linked device that holds the key can
 * also enter a code shown by another device to finish that device's pairing. The about screen
 * builds a static panel with the emblem, version, info rows and buttons that open the license and
 * legal screens.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyteNia.Arayuz;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Telefon eşleştirme. Kod üretilir, karekodla gösterilir ve nöbetle
/// eşleşme ya da sürenin dolması sorulur.</summary>
public class EslestirmeEkrani : Ekran
{
    /// <summary>
    /// This value is only inserted into the waiting instruction text. Expiry itself is detected
    /// from the service's poll answer in Sor, not timed here.
    /// </summary>
    const int KodDakika = 15;

    readonly StackPanel _govde = new() { MaxWidth = 720, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
    readonly TextBlock _durum = Duzen.AltBaslik("");
    /// <summary>
    /// The timer ticks on the dispatcher thread. Each tick calls Sor, and Sor skips the tick while
    /// a previous query is still awaiting.
    /// </summary>
    readonly DispatcherTimer _nobet = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// This is the code currently being polled. It is set only after the service accepted it, and
    /// while it is null Sor returns at once.
    /// </summary>
    string? _kod;
    bool _soruluyor;
    /// <summary>
    /// The reader status text is kept here because BaskaCihazBolumu recreates _okuyucuDurum on
    /// every redraw. The new label starts from this text.
    /// </summary>
    string _okuyucuMetni = "";
    Image? _qr;
    TextBlock? _kodYazi;
    TextBlock? _okuyucuDurum;

    public EslestirmeEkrani() : base(DilServisi.M("telefonla_eslestir"), true)
    {
        _durum.TextWrapping = TextWrapping.Wrap;
        _durum.Margin = new Thickness(0, 0, 0, 14);

        var ic = new StackPanel();
        ic.Children.Add(_durum);
        ic.Children.Add(_govde);
        var kaydir = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        kaydir.Content = ic;
        Govde(kaydir);

        // Sor catches its own exceptions, so this async void handler does not let failures escape
        // to the dispatcher.
        _nobet.Tick += async (_, _) => await Sor();

        // Geri gelen ekran tazelenir.
        Loaded += (_, _) => { HesapServisi.Degisti += HesapDegisti; Ciz(); };
        // Unsubscribing stops account changes from redrawing a screen that is no longer shown.
        // Stopping the timer ends polling until Loaded draws a new code.
        Unloaded += (_, _) => { HesapServisi.Degisti -= HesapDegisti; _nobet.Stop(); };
    }

    /// <summary>
    /// Invoke runs Ciz on this screen's dispatcher, so the redraw touches controls from their own
    /// thread wherever the event is raised.
    /// </summary>
    void HesapDegisti() => Dispatcher.Invoke(Ciz);
    /// <summary>
    /// A linked device that is still waiting for its key is treated as unpaired and gets a new
    /// code. The KodUret task is discarded because it catches its own exceptions.
    /// </summary>
    void Ciz() { _govde.Children.Clear(); if (HesapServisi.BagliMi && !HesapServisi.AnahtarBekliyor) BagliCiz(); else _ = KodUret(); }

    void BagliCiz()
    {
        // Polling stops and the code is cleared, so a tick already queued finds _kod null and does
        // nothing.
        _nobet.Stop();
        _kod = null;
        _durum.Text = "";
        _govde.Children.Add(Duzen.Etiket(DilServisi.M("bu_cihazi_esle")));

        var kart = new StackPanel();
        kart.Children.Add(new TextBlock { Text = DilServisi.M("hesap_bagli", HesapServisi.Eposta),
                                          Foreground = Tema.Firca(Tema.YaziParlak), FontSize = 18, FontWeight = FontWeights.SemiBold });
        // When no summary is available, the device usage line is left out.
        var ozet = HesapServisi.SonOzet();
        if (ozet is not null)
        {
            var sayi = Duzen.Etiket(DilServisi.M("cihaz_kullanim", ozet.CihazSayisi, ozet.CihazSiniri));
            sayi.Margin = new Thickness(0, 8, 0, 0);
            kart.Children.Add(sayi);
        }
        var kutu = Duzen.Kutu(kart, 18);
        kutu.Margin = new Thickness(0, 0, 0, 18);
        _govde.Children.Add(kutu);

        var kopar = Duzen.Dugme(DilServisi.M("eslestirmeyi_kopar"), async (_, _) =>
        {
            // If the user cancels the confirmation, nothing changes.
            if (!Pencere.Onay(DilServisi.M("eslestirmeyi_kopar"), HesapServisi.Eposta, DilServisi.M("eslestirmeyi_kopar"), DilServisi.M("vazgec"))) return;
            _durum.Text = DilServisi.M("islem_suruyor");
            // If unlinking fails, the error is shown and the redraw is skipped, so it stays visible.
            try { await HesapServisi.CikisAsync(); }
            catch (Exception ex) { TaniServisi.Bildir("eslestirme", ex, "hata"); _durum.Text = DilServisi.M("hata_bilinmeyen"); return; }
            Ciz();
        }, false);
        kopar.MinWidth = 260; kopar.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; kopar.Margin = new Thickness(0, 0, 0, 0);
        _govde.Children.Add(kopar);

        // İlk odak başka cihaz bölümünün düğmesinde; o yoksa koparma düğmesinde.
        var baskasi = BaskaCihazBolumu();
        // BaskaCihazBolumu returns a button only when this device can read another device's code,
        // and otherwise returns null.
        var odak = baskasi ?? kopar;
        IlkOdak = odak;
        // Before the screen is loaded, only IlkOdak is set and the keyboard is not moved.
        if (IsLoaded) Keyboard.Focus(odak);
    }

    async Task KodUret()
    {
        // A fresh code replaces the old one, so polling stops and _kod stays null until the new
        // code is accepted.
        _nobet.Stop();
        _kod = null;
        _govde.Children.Clear();
        _durum.Text = DilServisi.M("islem_suruyor");
        _govde.Children.Add(Duzen.Etiket(DilServisi.M("bu_cihazi_esle")));

        _qr = new Image { Width = 300, Height = 300, Stretch = System.Windows.Media.Stretch.Uniform, SnapsToDevicePixels = true };
        // Nearest-neighbour scaling keeps the QR modules hard-edged. The 300-pixel image matches
        // the size passed to Karekod.Ciz.
        RenderOptions.SetBitmapScalingMode(_qr, BitmapScalingMode.NearestNeighbor);
        var kare = new Border { Background = System.Windows.Media.Brushes.White, Padding = new Thickness(16),
                                CornerRadius = new CornerRadius(0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = _qr };
        _govde.Children.Add(kare);

        _kodYazi = new TextBlock { Text = "", Foreground = Tema.Firca(Tema.YaziParlak), FontSize = 40, FontWeight = FontWeights.Bold,
                                   FontFamily = new System.Windows.Media.FontFamily("Consolas, Courier New, monospace"), Margin = new Thickness(0, 16, 0, 8) };
        _govde.Children.Add(_kodYazi);
        var yonerge = Duzen.Etiket(DilServisi.M("eslestirme_bekleniyor", KodDakika));
        yonerge.TextWrapping = TextWrapping.Wrap;
        _govde.Children.Add(yonerge);

        // Each press reruns this method, which clears the panel and creates a new _qr. That makes
        // any reply still pending for the previous code stale.
        var yeni = Duzen.Dugme(DilServisi.M("yeni_kod"), async (_, _) => await KodUret(), false);
        yeni.MinWidth = 200; yeni.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; yeni.Margin = new Thickness(0, 18, 0, 0);
        _govde.Children.Add(yeni);
        // The returned button is ignored here, and focus goes to the new-code button instead.
        BaskaCihazBolumu();
        IlkOdak = yeni;
        if (IsLoaded) Keyboard.Focus(yeni);

        try
        {
            var kod = HesapSifreleme.KodUret();
            // The current image instance marks this request. If another KodUret replaces _qr
            // during the await, the comparison below fails.
            var qr = _qr;
            // _kod is assigned only after this call succeeds, so the timer never polls a code the
            // service refused.
            var (tamam, hata) = await HesapServisi.EslestirmeBaslatAsync(kod);
            // A newer request drew its own code meanwhile: this older answer is dropped.
            if (qr != _qr) return;
            // On refusal, the service's error text is shown and the QR and code text stay empty.
            if (!tamam) { _durum.Text = hata; return; }
            _kod = kod;
            _durum.Text = DilServisi.M("eslestirme_kodu");
            _kodYazi!.Text = HesapSifreleme.KodGoster(kod);
            _qr!.Source = Karekod.Ciz(HesapSifreleme.QrIcerigi(kod), 300);
            // A screen left while the request was pending is not polled; coming back draws a new code.
            if (IsLoaded) _nobet.Start();
        }
        catch (Exception ex) { TaniServisi.Bildir("eslestirme", ex, "hata"); _durum.Text = DilServisi.M("hata_bilinmeyen"); }
    }

    /// <summary>Başka cihazı eşleme bölümü. Bu cihaz bağlı ve anahtarı elindeyse
    /// kod girme düğmesi eklenir ve döndürülür; değilse açıklama yazılır.</summary>
    Button? BaskaCihazBolumu()
    {
        var baslik = Duzen.Etiket(DilServisi.M("baska_cihazi_esle"));
        baslik.Margin = new Thickness(0, 24, 0, 6);
        _govde.Children.Add(baslik);
        // A code can be entered only when all three hold: the account is linked, no key is
        // awaited, and a key is actually available.
        if (HesapServisi.BagliMi && !HesapServisi.AnahtarBekliyor && HesapServisi.Anahtar() is not null)
        {
            var gir = Duzen.Dugme(DilServisi.M("kodu_gir"), (_, _) => KoduSor(), true);
            gir.MinWidth = 260; gir.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _govde.Children.Add(gir);
            _okuyucuDurum = Duzen.Etiket(_okuyucuMetni);
            _okuyucuDurum.TextWrapping = TextWrapping.Wrap;
            _okuyucuDurum.Margin = new Thickness(0, 8, 0, 0);
            _govde.Children.Add(_okuyucuDurum);
            return gir;
        }
        var anlat = Duzen.Etiket(DilServisi.M("okuyucu_olamaz"));
        anlat.TextWrapping = TextWrapping.Wrap;
        _govde.Children.Add(anlat);
        // Other devices' names are collected, excluding this device and blank names, and
        // duplicates are removed. For example, this device plus "Phone", "Phone" and "" gives the
        // list "Phone".
        var adlar = HesapServisi.SonOzet()?.Cihazlar.Where(c => !c.BuCihaz && !string.IsNullOrWhiteSpace(c.Ad))
                                           .Select(c => c.Ad).Distinct().ToList();
        // With no summary or no named device, the text instead points to the menu path, built from
        // two labels joined by " · ".
        var bilgi = Duzen.Etiket(adlar is { Count: > 0 } ? DilServisi.M("kodu_su_cihazlardan", string.Join(", ", adlar))
                                                      : DilServisi.M("oteki_cihazda", DilServisi.M("eslestir") + " · " + DilServisi.M("baska_cihazi_esle")));
        bilgi.TextWrapping = TextWrapping.Wrap;
        bilgi.Margin = new Thickness(0, 4, 0, 0);
        _govde.Children.Add(bilgi);
        return null;
    }

    void OkuyucuDurum(string? metin)
    {
        // Metin saklanır; ekran yeniden çizilince etiket onu gösterir.
        _okuyucuMetni = metin ?? "";
        // The label is null when the section showed the explanation instead of the button. The
        // text is still kept for the next redraw.
        if (_okuyucuDurum is not null) _okuyucuDurum.Text = _okuyucuMetni;
    }

    /// <summary>Başka cihazın gösterdiği kod bu cihazda girilir ve eşleme buradan
    /// tamamlanır.</summary>
    void KoduSor()
    {
        // A null result means the dialog was cancelled, so nothing is shown.
        var giris = Pencere.MetinSor(DilServisi.M("eslestirme_kodu"), "XXXX-XXXX");
        if (giris is null) return;
        var temiz = HesapSifreleme.KodDuzelt(giris);
        // Both checks run on the normalised code. An empty result gets the required-field message,
        // and any length other than 8, such as 7, gets the length message.
        if (temiz.Length == 0) { OkuyucuDurum(DilServisi.M("zorunlu_alan")); return; }
        if (temiz.Length != 8) { OkuyucuDurum(DilServisi.M("kod_uzunluk_hatali")); return; }
        // The task is discarded because KoduTamamla reports its own failures through OkuyucuDurum.
        _ = KoduTamamla(temiz);
    }

    async Task KoduTamamla(string kod)
    {
        OkuyucuDurum(DilServisi.M("islem_suruyor"));
        try
        {
            var (tamam, hata, eposta) = await HesapServisi.EslestirmeTamamlaAsync(kod);
            // The result is shown before returning, so a failure message stays visible and no
            // redraw follows.
            OkuyucuDurum(tamam ? DilServisi.M("eslestirme_tamam", eposta) : hata);
            if (!tamam) return;
            // Account info is refreshed before Ciz, so the redrawn view reflects the new pairing.
            // The success text survives the redraw through _okuyucuMetni.
            await HesapServisi.BilgiAsync();
        }
        catch (Exception ex) { TaniServisi.Bildir("eslestirme", ex, "hata"); OkuyucuDurum(DilServisi.M("hata_bilinmeyen")); return; }
        Ciz();
    }

    async Task Sor()
    {
        // This guard stops overlapping queries when a tick fires while the previous request is
        // still pending.
        if (_soruluyor || _kod is null) return;
        _soruluyor = true;
        // Any exception stops polling and clears the code, so a failing service is not queried
        // again every two seconds. The user has to request a new code.
        try
        {
            // A local copy is taken so a code replaced during the await can be detected.
            var kod = _kod;
            var (eslesti, hata, eposta, sebep) = await HesapServisi.EslestirmeDurumAsync(kod);
            // On a match, polling stops, resources are downloaded and account info refreshed. The
            // dialog adds the synced line only when the download reports a change, and Ciz then
            // shows the linked view.
            if (eslesti)
            {
                _nobet.Stop();
                var degisti = await KaynakSenkron.IndirAsync(true);
                await HesapServisi.BilgiAsync();
                Pencere.Bilgi(DilServisi.M("telefonla_eslestir"), DilServisi.M("eslestirme_tamam", eposta) + (degisti ? "\n" + DilServisi.M("kaynaklar_esitlendi") : ""));
                Ciz();
                return;
            }
            if (_kod != kod) return; // Bu arada yeni kod üretildi
            if (hata)
            {
                _nobet.Stop();
                _kod = null;
                // The reason "bulunamadi" shows the invalid-code message, and any other error
                // reason shows the expired message. The QR and code text are then cleared.
                _durum.Text = sebep == "bulunamadi" ? DilServisi.M("eslestirme_kod_gecersiz") : DilServisi.M("eslestirme_suresi_doldu");
                if (_kodYazi is not null) _kodYazi.Text = "";
                if (_qr is not null) _qr.Source = null;
            }
        }
        catch (Exception ex) { _nobet.Stop(); _kod = null; TaniServisi.Bildir("eslestirme", ex, "hata"); _durum.Text = DilServisi.M("hata_bilinmeyen"); }
        finally { _soruluyor = false; }
    }
}

/// <summary>Hakkında — uygulama, sürüm, geliştirici, iletişim.</summary>
public class HakkindaEkrani : Ekran
{
    /// <summary>
    /// All content is built once in the constructor, and nothing here redraws it later.
    /// </summary>
    public HakkindaEkrani() : base(DilServisi.M("hakkinda"), true)
    {
        var govde = new StackPanel { MaxWidth = 720, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

        // ── Marka: solda amblem + yanında alt alta (ad, sürüm) ──
        var marka = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
        // Marka amblemi (Marka/marka_amblem.png) 64×64 gösterilir.
        try { marka.Children.Add(new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Marka/marka_amblem.png", UriKind.Absolute)),
                                              Width = 64, Height = 64, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center }); }
        catch (Exception ex) { Gunluk.Uyari("Amblem yuklenemedi: " + ex.Message); }
        // If the emblem fails to load, the failure is logged and the row shows only the name and
        // version.
        var baslik = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        baslik.Children.Add(new TextBlock { Text = DilServisi.M("uygulama_adi"), Foreground = Tema.Firca(Tema.YaziParlak), FontSize = 22, FontWeight = FontWeights.Bold });
        // The version text comes from GuncellemeServisi.MevcutSurum.
        baslik.Children.Add(new TextBlock { Text = DilServisi.M("surum") + " " + GuncellemeServisi.MevcutSurum(), Foreground = Tema.Firca(Tema.YaziSoft), FontSize = 14, Margin = new Thickness(0, 4, 0, 0) });
        marka.Children.Add(baslik);
        govde.Children.Add(marka);

        var kutuIc = new StackPanel();
        // Satir is a local function declared further down. It can be called here because kutuIc is
        // already assigned and is captured by it.
        Satir(DilServisi.M("gelistirici"), "Örnek Yazılım — Örneksoft");
        Satir(DilServisi.M("iletisim"), "destek@orneksoft.example · urun.example/player/destek");
        Satir(DilServisi.M("web_sitesi"), "urun.example/player · www.orneksoft.example");
        var kutu = Duzen.Kutu(kutuIc, 18);
        govde.Children.Add(kutu);

        var not = new TextBlock
        {
            Text = DilServisi.M("kapsam_notu"),
            Foreground = Tema.Firca(Tema.YaziSoft),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 18, 0, 18)
        };
        govde.Children.Add(not);

        var eylemler = new SaranSatir();
        // Each press opens a new screen instance through AnaPencere.Ac.
        var lisans = Duzen.Dugme(DilServisi.M("lisans"), (_, _) => AnaPencere.Ac(new LisansEkrani(false, false)), true);
        lisans.MinWidth = 200;
        lisans.Margin = new Thickness(0, 0, 10, 8);
        lisans.VerticalAlignment = VerticalAlignment.Top;
        eylemler.Children.Add(lisans);
        var hukuki = Duzen.Dugme(DilServisi.M("hukuki_belgeler"), (_, _) => AnaPencere.Ac(new HukukiEkrani()), false);
        hukuki.MinWidth = 200;
        hukuki.Margin = new Thickness(0, 0, 0, 8);
        hukuki.VerticalAlignment = VerticalAlignment.Top;
        eylemler.Children.Add(hukuki);
        govde.Children.Add(eylemler);

        IlkOdak = lisans;   // İlk odak lisans düğmesinde

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        scroll.Content = govde;
        Govde(scroll);

        // Each call appends two rows to the info box: a small soft-coloured label and a larger
        // bright value that wraps when long.
        void Satir(string etiket, string deger)
        {
            kutuIc.Children.Add(new TextBlock
            {
                Text = etiket,
                Foreground = Tema.Firca(Tema.YaziSoft),
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 0)
            });
            kutuIc.Children.Add(new TextBlock
            {
                Text = deger,
                Foreground = Tema.Firca(Tema.YaziParlak),
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap
            });
        }
    }
}
