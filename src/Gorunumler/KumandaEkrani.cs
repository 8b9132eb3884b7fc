/*
 * Builds a remote-control screen for one device: a poster card, a seek bar with elapsed and
 * remaining labels, transport, track, aspect and stop buttons, a player volume row, an optional
 * Windows volume row, and disconnect and device-pick buttons. Most controls send a command through
 * YayinKomutu and then call Tazele, which fetches the device state and rewrites the labels, play
 * icon, seek bar and volume rows. A one-second timer also calls Tazele, running only while the
 * screen is loaded. The _surukleniyor and _cubukYaziliyor flags keep the seek bar from sending
 * seeks while Tazele writes it or while a drag is in progress. Volume buttons go through
 * BasiliTekrar, which repeats a throttled step while held.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CyteNia.Arayuz;
using CyteNia.Servisler;
using static CyteNia.Servisler.DilServisi;
using static CyteNia.Servisler.YayinProtokolu;

namespace CyteNia.Gorunumler;

// Köprüyle eşleşen cihazın uzaktan kumandası. Durum her saniye çekilir: çalınan içeriği
// gösteren afiş/poster, kalan süre çizgisi ve yerlisinin aynı basamakları — oynat-duraklat,
// atlama, seek, ses izi, altyazı, en boy. Cihazın gerçek durumu hangisiyse gösterilir; bu
// bir uzaktan kumandadır, başka bir ses katmanı değil.
public class KumandaEkrani : Ekran
{
    readonly Cihaz _cihaz;
    /// <summary>
    /// Polling clock; Loaded starts it and Unloaded stops it, so a screen that is not shown stops
    /// asking the device for state.
    /// </summary>
    readonly DispatcherTimer _saat = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly Image _afis = new();
    readonly TextBlock _ad = new(), _kunye = new(), _cihazAdi = new(), _zaman = new(), _kalan = new();
    readonly Slider _cubuk = new();
    readonly TextBlock _sesYazi = new(), _sistemSesYazi = new();
    readonly SaranSatir _sistemSesSatir;
    readonly Button _oynatDugme;
    /// <summary>
    /// Poster source last handed to GorselOnbellegi; Tazele reloads the image only when the
    /// reported source differs from this.
    /// </summary>
    string _sonGorsel = "";
    /// <summary>
    /// True between drag start and drag completion; while set, Tazele leaves the bar and time
    /// labels alone and ValueChanged only previews times.
    /// </summary>
    bool _surukleniyor;
    /// <summary>
    /// Raised while Tazele assigns _cubuk.Value, so ValueChanged can tell a programmatic write from
    /// a user move and send no seek.
    /// </summary>
    bool _cubukYaziliyor;
    /// <summary>
    /// Duration in seconds from the last state; zero or less means there is no seek target, and
    /// seek handlers then send nothing.
    /// </summary>
    int _sonSure;
    /// <summary>
    /// Makes the unreachable diagnostic go out once per outage; the next successful state clears
    /// it.
    /// </summary>
    bool _ulasilamadiBildirildi;

    public KumandaEkrani(Cihaz cihaz) : base(M("kumanda"), true)
    {
        _cihaz = cihaz;
        // Created before the layout because DugmeSatiri adds this button and IlkOdak points at it;
        // building the rows first would add a null child.
        _oynatDugme = Duzen.IkonDugme(Ikonlar.Simge.Duraklat, M("devam_et"),
            async (_, _) => { await YayinKomutu.DuraklatDevamAsync(_cihaz); await Tazele(); });

        // Sol: içerik kartı (afiş + ad + künye), altında ilerleme satırı.
        var sol = new StackPanel { Width = 400 };
        sol.Children.Add(Kart());
        sol.Children.Add(CubukSatiri());
        // Orta: kontroller ve izler.
        var orta = new StackPanel { Margin = new Thickness(24, 0, 0, 0) };
        orta.Children.Add(DugmeSatiri());
        orta.Children.Add(SesSatiri());
        // Kept in a field so Tazele can show or hide the Windows volume row.
        _sistemSesSatir = SistemSesSatiri();
        orta.Children.Add(_sistemSesSatir);
        orta.Children.Add(AltSatir());
        var govde = new Grid();
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(sol, 0); govde.Children.Add(sol);
        Grid.SetColumn(orta, 1); govde.Children.Add(orta);
        Govde(govde);

        _saat.Tick += async (_, _) => await Tazele();
        // Refreshes at once on load instead of waiting for the first one-second tick.
        Loaded += async (_, _) => { _saat.Start(); await Tazele(); };
        Unloaded += (_, _) => _saat.Stop();
        IlkOdak = _oynatDugme;
    }

    Border Kart()
    {
        var satir = new Grid();
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Same 120×178 size that Tazele passes to GorselOnbellegi.Uygula.
        _afis.Width = 120; _afis.Height = 178;
        _afis.Stretch = System.Windows.Media.Stretch.Uniform;
        _afis.Margin = new Thickness(0, 0, 18, 0);
        Grid.SetColumn(_afis, 0);
        satir.Children.Add(_afis);

        var yazi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Initial text only; Tazele replaces it with the name the device reports when that is not
        // empty.
        _cihazAdi.Text = _cihaz.Ad;
        _cihazAdi.Foreground = Tema.Firca(Tema.Celik);
        _cihazAdi.FontSize = 12;
        yazi.Children.Add(_cihazAdi);
        _ad.Foreground = Tema.Firca(Tema.YaziParlak);
        _ad.FontSize = 20; _ad.FontWeight = FontWeights.SemiBold;
        _ad.TextWrapping = TextWrapping.Wrap;
        _ad.Margin = new Thickness(0, 6, 0, 0);
        yazi.Children.Add(_ad);
        _kunye.Foreground = Tema.Firca(Tema.YaziSoft);
        _kunye.FontSize = 13;
        _kunye.TextWrapping = TextWrapping.Wrap;
        _kunye.Margin = new Thickness(0, 6, 0, 0);
        yazi.Children.Add(_kunye);
        Grid.SetColumn(yazi, 1);
        satir.Children.Add(yazi);

        var kutu = Duzen.Kutu(satir, 18);
        kutu.Margin = new Thickness(0, 0, 0, 18);
        return kutu;
    }

    Grid CubukSatiri()
    {
        var s = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        s.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        s.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        s.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _zaman.Foreground = Tema.Firca(Tema.Yazi);
        _zaman.FontSize = 13;
        _zaman.VerticalAlignment = VerticalAlignment.Center;
        _zaman.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(_zaman, 0); s.Children.Add(_zaman);
        // The bar works in per-mille of the duration: a value v means v / 1000 × _sonSure seconds,
        // so 250 on a 3600-second item is 900 seconds.
        _cubuk.Minimum = 0; _cubuk.Maximum = 1000;
        // A click on the track jumps the thumb there, which raises ValueChanged without a drag and
        // so seeks at once.
        _cubuk.IsMoveToPointEnabled = true;
        _cubuk.VerticalAlignment = VerticalAlignment.Center;
        // Sürüklerken anlık sayı; bırakınca cihaza gider. Yoksa her piksel bir komut
        // ve cihaz ilerleme çubuğunu yarıda bırakırdı.
        _cubuk.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _surukleniyor = true));
        _cubuk.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(async (_, _) =>
        {
            _surukleniyor = false;
            // With no known duration the drop sends no seek; the refresh that follows puts the bar
            // back to the device state.
            if (_sonSure > 0)
                await YayinKomutu.KonumaAsync(_cihaz, (int)(_cubuk.Value / 1000 * _sonSure));
            await Tazele();
        }));
        _cubuk.ValueChanged += async (_, _) =>
        {
            if (_cubukYaziliyor || _sonSure <= 0) return;
            // A click on the track or an arrow key moves the value without a drag: that seeks at
            // once. When Tazele sets Value the labels are written from the device state.
            if (!_surukleniyor)
            {
                await YayinKomutu.KonumaAsync(_cihaz, (int)(_cubuk.Value / 1000 * _sonSure));
                await Tazele();
                return;
            }
            // During a drag only the labels move: value 500 on a 600-second item shows 300 elapsed
            // and 300 remaining.
            int saniye = (int)(_cubuk.Value / 1000 * _sonSure);
            _zaman.Text = Duzen.SureyiYaz(saniye);
            _kalan.Text = M("kalan_sure", Duzen.SureyiYaz(Math.Max(0, _sonSure - saniye)));
        };
        Grid.SetColumn(_cubuk, 1); s.Children.Add(_cubuk);
        _kalan.Foreground = Tema.Firca(Tema.YaziSoft);
        _kalan.FontSize = 13;
        _kalan.VerticalAlignment = VerticalAlignment.Center;
        _kalan.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(_kalan, 2); s.Children.Add(_kalan);
        return s;
    }

    SaranSatir DugmeSatiri()
    {
        var satir = new SaranSatir { SatirHizasi = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 16) };
        // Skips 10 seconds back; the matching forward button skips 30 seconds.
        satir.Children.Add(Duzen.SarmaDugmesi(false, async (_, _) => await Atla(-10)));
        satir.Children.Add(_oynatDugme);
        satir.Children.Add(Duzen.SarmaDugmesi(true, async (_, _) => await Atla(30)));
        satir.Bosluk(24);
        satir.Children.Add(Duzen.IkonDugme(Ikonlar.Simge.Ses, M("ses_izi"), async (_, _) => await IzSec("ses")));
        satir.Children.Add(Duzen.IkonDugme(Ikonlar.Simge.Altyazi, M("altyazi"), async (_, _) => await IzSec("altyazi")));
        satir.Children.Add(Duzen.IkonDugme(Ikonlar.Simge.EnBoy, M("en_boy"), async (_, _) => { await YayinKomutu.EnBoyAsync(_cihaz); await Tazele(); }));
        satir.Children.Add(Duzen.IkonDugme(Ikonlar.Simge.Kaldir, M("oynatmayi_durdur"), async (_, _) => { await YayinKomutu.DurAsync(_cihaz); await Tazele(); }));
        return satir;
    }

    SaranSatir SesSatiri()
    {
        var satir = new SaranSatir { SatirHizasi = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 16) };
        // Passes no click handler; BasiliTekrar supplies the behaviour, stepping the player volume
        // down by SesAdimi, while the plus button steps it up.
        satir.Children.Add(BasiliTekrar(Duzen.IkonDugme(Ikonlar.Simge.SesAzalt, "-", null),
            () => YayinKomutu.SesAsync(_cihaz, -YayinKomutu.SesAdimi())));
        satir.Children.Add(Duzen.IkonDugme(Ikonlar.Simge.Sessiz, M("ses_seviyesi"),
            async (_, _) => { await YayinKomutu.SessizAsync(_cihaz); await Tazele(); }));
        satir.Children.Add(BasiliTekrar(Duzen.IkonDugme(Ikonlar.Simge.SesArtir, "+", null),
            () => YayinKomutu.SesAsync(_cihaz, YayinKomutu.SesAdimi())));
        _sesYazi.Foreground = Tema.Firca(Tema.YaziSoft);
        _sesYazi.FontSize = 13;
        _sesYazi.VerticalAlignment = VerticalAlignment.Center;
        _sesYazi.Margin = new Thickness(14, 0, 0, 0);
        satir.Children.Add(_sesYazi);
        return satir;
    }

    // Windows ana sesi — yalnız cihaz bildirirse görünür. hedef="sistem": bu satır
    // Windows'un sesini açar/kısar, oynatıcının değil.
    SaranSatir SistemSesSatiri()
    {
        // Starts collapsed; Tazele shows it only when the state carries a Windows volume value of
        // zero or more.
        var satir = new SaranSatir { SatirHizasi = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 16), Visibility = Visibility.Collapsed };
        satir.Children.Add(BasiliTekrar(Duzen.IkonDugme(Ikonlar.Simge.SesAzalt, M("windows_sesi"), null),
            () => YayinKomutu.SesAsync(_cihaz, -YayinKomutu.SesAdimi(), -1, "sistem")));
        satir.Children.Add(Duzen.IkonDugme(Ikonlar.Simge.Sessiz, M("windows_sesi"),
            async (_, _) => { await YayinKomutu.SessizAsync(_cihaz, "sistem"); await Tazele(); }));
        satir.Children.Add(BasiliTekrar(Duzen.IkonDugme(Ikonlar.Simge.SesArtir, M("windows_sesi"), null),
            () => YayinKomutu.SesAsync(_cihaz, YayinKomutu.SesAdimi(), hedef: "sistem")));
        _sistemSesYazi.Foreground = Tema.Firca(Tema.YaziSoft);
        _sistemSesYazi.FontSize = 13;
        _sistemSesYazi.VerticalAlignment = VerticalAlignment.Center;
        _sistemSesYazi.Margin = new Thickness(14, 0, 0, 0);
        satir.Children.Add(_sistemSesYazi);
        return satir;
    }

    // Bağlantıyı kesme ve cihaz seçme düğmeleri.
    SaranSatir AltSatir()
    {
        var satir = new SaranSatir();
        // Releases the session through YayinKomutu.Birak and then goes back to the previous
        // screen.
        var birak = Duzen.Dugme(M("baglantiyi_kes"), (_, _) => { YayinKomutu.Birak(); AnaPencere.Geri(); }, birincil: true);
        birak.MinWidth = 180; birak.HorizontalAlignment = HorizontalAlignment.Left;
        birak.HorizontalContentAlignment = HorizontalAlignment.Center; birak.Margin = new Thickness(0, 0, 10, 0);
        satir.Children.Add(birak);
        var cihazlar = Duzen.Dugme(M("cihaz_sec"), (_, _) => AnaPencere.Ac(new CihazlarEkrani()), birincil: true);
        cihazlar.MinWidth = 170; cihazlar.HorizontalAlignment = HorizontalAlignment.Left;
        cihazlar.HorizontalContentAlignment = HorizontalAlignment.Center;
        satir.Children.Add(cihazlar);
        return satir;
    }

    /// <summary>
    /// Relative skip by the given seconds, followed by a refresh so the bar shows the new position.
    /// </summary>
    async Task Atla(int saniye)
    {
        await YayinKomutu.AtlaAsync(_cihaz, saniye);
        await Tazele();
    }

    // Basılı tutunca tekrarlı tıklama. Tek tık bir adım: basılı tutunca önce gecikmeli,
    // sonra daha kısa periyotla tekrarlayan adım. Uzaktan her adım bir çağrı; biri
    // sürerken ya da çok yakın aralıkla yenisi gönderilmez.
    Button BasiliTekrar(Button dugme, Func<Task<bool>> adim)
    {
        // Press mode fires Click when the button goes down, so the handler sees IsPressed true and
        // can start the repeat timer.
        dugme.ClickMode = ClickMode.Press;
        // Per-button state held in the closures below: a pending-call flag, the time of the last
        // send, and the repeat timer.
        bool gonderiliyor = false;
        long son = 0;
        DispatcherTimer? zaman = null;
        async Task Bir()
        {
            // Drops a step while one is still awaiting or if under 180 ms have passed since the
            // last send.
            if (gonderiliyor || Environment.TickCount64 - son < 180) return;
            son = Environment.TickCount64;
            gonderiliyor = true;
            // A failing step is swallowed so the repeat continues; finally always clears the
            // pending flag.
            try { await adim(); }
            catch { }
            finally { gonderiliyor = false; }
        }
        void Durdur()
        {
            if (zaman is null) return;
            zaman.Stop();
            zaman = null;
            // Fire-and-forget refresh once the repeat ends, replacing whatever the screen showed
            // during the hold.
            _ = Tazele();   // gerçeğe dön, iyimser çizimi düzelt
        }
        dugme.Click += async (_, _) =>
        {
            // Zamanlayıcı yalnız düğme basılıyken ve henüz kurulmamışsa kurulur.
            if (zaman is null && dugme.IsPressed)
            {
                // First repeat comes 400 ms after the press; the tick then shortens the interval
                // to 180 ms, matching the throttle in Bir.
                zaman = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                zaman.Tick += (_, _) =>
                {
                    // Stops when the button is released or hidden, so a repeat cannot outlive the
                    // press or the screen.
                    if (!dugme.IsPressed || !dugme.IsVisible) { Durdur(); return; }
                    if (zaman is not null) zaman.Interval = TimeSpan.FromMilliseconds(180);
                    _ = Bir();
                };
                zaman.Start();
            }
            // The press itself is the first step, so a single short tap changes the volume by
            // exactly one step.
            await Bir();
            // Tekrar sürmüyorsa durum hemen tazelenir; sürüyorsa Durdur tazeler.
            if (zaman is null) await Tazele();
        };
        // Catches a release that happens after the pointer leaves the button, which may end
        // capture without a further tick.
        dugme.LostMouseCapture += (_, _) => { if (zaman is not null && !dugme.IsPressed) Durdur(); };
        return dugme;
    }

    async Task Tazele()
    {
        // A null state is treated as the device being unreachable: the title shows a message and
        // every other control keeps its last drawn value.
        Durum? durum = await YayinKomutu.DurumAsync(_cihaz);
        if (durum is null)
        {
            if (!_ulasilamadiBildirildi)
            {
                _ulasilamadiBildirildi = true;
                TaniServisi.Bildir("yayin-gonder", "cihaz-ulasilamiyor", "bilgi");
            }
            _ad.Text = M("cihaza_ulasilamadi");
            _kunye.Text = "";
            return;
        }
        _ulasilamadiBildirildi = false;

        _cihazAdi.Text = string.IsNullOrEmpty(durum.CihazAdi) ? _cihaz.Ad : durum.CihazAdi;
        _ad.Text = durum.IcerikVar ? durum.Ad : M("bos_liste");
        // Joins only the non-blank parts, so with no aspect value the line is just the Kunye text
        // without a dangling separator.
        _kunye.Text = string.Join("   ·   ",
            new[] { durum.Kunye, durum.EnBoy }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (durum.Gorsel != _sonGorsel)
        {
            _sonGorsel = durum.Gorsel;
            GorselOnbellegi.Uygula(_afis, durum.Gorsel, durum.Ad, 120, 178);
        }

        // Shows pause while playing and play otherwise; tooltip and automation name follow so
        // screen readers announce the current action.
        _oynatDugme.Content = Ikonlar.Gorsel(durum.Oynuyor ? Ikonlar.Simge.Duraklat : Ikonlar.Simge.Oynat, 22, 2);
        string oynatAd = M(durum.Oynuyor ? "duraklat" : "oynat");
        _oynatDugme.ToolTip = oynatAd;
        AutomationProperties.SetName(_oynatDugme, oynatAd);

        _sonSure = durum.Sure;
        // Seeking is disabled for live streams and for items whose duration is unknown or zero.
        _cubuk.IsEnabled = !durum.Canli && durum.Sure > 0;
        if (!_surukleniyor)
        {
            _cubukYaziliyor = true;
            if (durum.Canli || durum.Sure <= 0)
            {
                _cubuk.Value = 0;
                _zaman.Text = M("canli_yayin");
                _kalan.Text = "";
            }
            else
            {
                // Position becomes per-mille: Konum 900 of Sure 3600 gives 250; the clamp stops a
                // position past the end from exceeding 1000.
                _cubuk.Value = Math.Clamp(durum.Konum * 1000.0 / durum.Sure, 0, 1000);
                _zaman.Text = Duzen.SureyiYaz(durum.Konum);
                _kalan.Text = M("kalan_sure", Duzen.SureyiYaz(Math.Max(0, durum.Sure - durum.Konum)));
            }
            _cubukYaziliyor = false;
        }

        // A negative SistemSesYuzde means the device reports no Windows volume; when it does, the
        // player label changes so the two rows can be told apart.
        bool sistemVar = durum.SistemSesYuzde >= 0;
        // Muted reads as 0 even though the stored level is kept by the device.
        string sesText = durum.Sessiz ? "0" : durum.SesYuzde.ToString();
        _sesYazi.Text = (sistemVar ? M("oynatici_sesi") : M("ses_seviyesi")) + " %" + sesText;
        _sistemSesSatir.Visibility = sistemVar ? Visibility.Visible : Visibility.Collapsed;
        if (sistemVar)
            _sistemSesYazi.Text = M("windows_sesi") + " %" + (durum.SistemSessiz ? "0" : durum.SistemSesYuzde.ToString());
    }

    async Task IzSec(string tur)
    {
        Izler? izler = await YayinKomutu.IzlerAsync(_cihaz);
        // A failed fetch is reported but not returned on; the null list then falls into the
        // empty-list message below.
        if (izler is null)
            TaniServisi.Bildir("yayin-gonder", "iz-listesi-alinamadi", "bilgi");
        var liste = tur == "ses" ? izler?.Ses : izler?.Altyazi;
        if (liste is null || liste.Count == 0)
        {
            Pencere.Bilgi(tur == "ses" ? M("ses_izi") : M("altyazi"), M("altyazi_yok"));
            return;
        }
        // Shows the label when present, else the language code.
        var etiketler = liste.Select(i => string.IsNullOrWhiteSpace(i.Etiket) ? i.Dil : i.Etiket).ToList();
        // Altyazıda başta "Kapalı" seçeneği, sonrasında cihazın izleri.
        if (tur == "altyazi") etiketler.Insert(0, M("altyazi_kapali"));
        int seciliSira = liste.FindIndex(i => i.Secili);
        // Subtitle entries sit one place later because of the Off entry: selected track 2 opens on
        // entry 3; with none selected, subtitles open on Off and audio on its first track.
        int ilk = tur == "altyazi" ? (seciliSira < 0 ? 0 : seciliSira + 1) : (seciliSira < 0 ? 0 : seciliSira);
        int sec = Pencere.Sec(tur == "ses" ? M("ses_izi") : M("altyazi"), etiketler, ilk);
        // A negative result means the picker was closed without a choice, so no command is sent.
        if (sec < 0) return;
        if (tur == "altyazi")
        {
            // Entry 0 is Off; any other entry maps back to liste[sec - 1], and the track is chosen
            // by its Dil value.
            if (sec == 0)
                await YayinKomutu.IzSecAsync(_cihaz, "altyazi", "", kapat: true);
            else
                await YayinKomutu.IzSecAsync(_cihaz, "altyazi", liste[sec - 1].Dil);
        }
        else
        {
            await YayinKomutu.IzSecAsync(_cihaz, "ses", liste[sec].Dil);
        }
        await Tazele();
    }
}
