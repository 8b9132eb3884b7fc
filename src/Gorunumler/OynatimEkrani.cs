/*
 * Plays one media request through libVLC into a Windows Forms panel hosted in WPF, with a time
 * slider and a row of controls below the video for playback, volume, tracks, subtitles, aspect
 * ratio, recording and full screen. Ac reuses AnaPerncere.Oynatim or creates and places a new
 * instance, then Oynat resets the per-item state and waits for the host to load before Calistir
 * builds the player once (Kur) and starts the media (Baslat). A one-second timer drives Tazele and
 * saves the watch position every fifth tick. libVLC events are marshalled to the dispatcher and
 * dropped if their player has been replaced. A subtitle size or position change rebuilds the
 * player after a 700 ms pause, and Kapat stops the timers, saves history and releases libVLC and
 * the host.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Threading;
using CyteNia.Arayuz;
using CyteNia.Modeller;
using CyteNia.Servisler;
using LibVLCSharp.Shared;
using static CyteNia.Servisler.DilServisi;

namespace CyteNia.Gorunumler;

/// <summary>
/// libVLC ile oynatıcı; ana pencerenin oynatım katmanında durur. Görüntü WindowsFormsHost içindeki
/// bir Windows Forms paneline çizilir; küçük oynatıcıya bu görüntü öğesi taşınır.
/// </summary>
public class OynatimEkrani : UserControl
{
    /// <summary>
    /// Seconds jumped back and forward by the buttons, the arrow keys and the media card, which
    /// receives them through MedyaKartiServisi.Baglan.
    /// </summary>
    private const int GeriSn = 10, IleriSn = 30;
    // Boş: görüntünün kendi oranı.
    private static readonly string[] Oranlar = ["", "16:9", "4:3", "21:9"];
    // Altyazı yeri görüntü yüksekliğinin yüzdesidir; yükseklik bilinmeden son görülen kullanılır.
    private static uint _sonYukseklik = 1080;

    /// <summary>
    /// libVLC draws into this panel's native Handle, and its mouse events drive the mini player
    /// drag.
    /// </summary>
    private readonly System.Windows.Forms.Panel _panel = new() { BackColor = System.Drawing.Color.Black };
    private readonly WindowsFormsHost _video;
    /// <summary>
    /// Holds the video host in the grid; VideoAyir empties it so the host can be parented
    /// elsewhere, and VideoTak puts it back.
    /// </summary>
    private readonly Border _videoYeri = new();
    private readonly DispatcherTimer _saat = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// One-shot debounce: its Tick stops the timer before rebuilding the player.
    /// </summary>
    private readonly DispatcherTimer _altyaziSaati = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private readonly IzlemeDeposu _izleme = new();
    private readonly TextBlock _ad = Yazi(16), _zaman = Yazi(13), _sure = Yazi(13), _ses = Yazi(13), _bilgi = Yazi(13);
    /// <summary>
    /// The range is per mille of the duration, not seconds: on a 3600 s item a value of 250 means
    /// 900 s.
    /// </summary>
    private readonly Slider _cubuk = new()
    {
        Minimum = 0, Maximum = 1000, IsMoveToPointEnabled = true,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0),
    };
    private readonly Button _oynat, _geriSar, _ileriSar, _onceki, _sonraki, _kayit;

    /// <summary>
    /// These three are created together by Kur and Baslat and cleared together by Birak; a null _mp
    /// means no player, and most actions then return early.
    /// </summary>
    private LibVLC? _vlc;
    private MediaPlayer? _mp;
    private Media? _medya;
    private OynatmaIstegi? _istek;
    /// <summary>
    /// _basladi becomes true only on libVLC's Playing event; _surukleniyor is true while the left
    /// button is held on the slider.
    /// </summary>
    private bool _uzaktan, _basladi, _surukleniyor, _tamEkran;
    /// <summary>
    /// _sonKonum and _sonSure cache the last known position and duration in seconds for when libVLC
    /// reports none; _oran indexes Oranlar; _tik counts timer ticks; _bilgiTik counts ticks until
    /// the notice is cleared.
    /// </summary>
    private int _sonKonum, _sonSure, _oran, _tik, _bilgiTik;
    /// <summary>
    /// Id of a recording started from this screen, which SurenKayit looks up before falling back to
    /// the address.
    /// </summary>
    private string? _kayitKimlik;
    /// <summary>
    /// Window style and state saved on entering full screen and restored on leaving it.
    /// </summary>
    private WindowStyle _eskiStil;
    private WindowState _eskiDurum;

    /// <summary>
    /// Private: instances are created only through Ac.
    /// </summary>
    private OynatimEkrani()
    {
        Focusable = true;
        FocusVisualStyle = null;
        Background = System.Windows.Media.Brushes.Black;
        // Tab moves in a cycle inside the control instead of leaving it.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        _video = new WindowsFormsHost { Child = _panel, Background = System.Windows.Media.Brushes.Black };
        _videoYeri.Child = _video;

        // Tazele later swaps this button's icon, tooltip and automation name between play and
        // pause.
        _oynat = Duzen.IkonDugme(Ikonlar.Simge.Oynat, M("oynat"), (_, _) => DuraklatDevam());
        _geriSar = Duzen.SarmaDugmesi(false, (_, _) => Atla(-GeriSn));
        _ileriSar = Duzen.SarmaDugmesi(true, (_, _) => Atla(IleriSn));
        _onceki = Duzen.IkonDugme(Ikonlar.Simge.OncekiOge, M("onceki_bolum"), (_, _) => KomsuyaGec(-1));
        _sonraki = Duzen.IkonDugme(Ikonlar.Simge.SonrakiOge, M("sonraki_bolum"), (_, _) => KomsuyaGec(1));
        _kayit = Yazili(M("kaydet_yayin"), KayitDugmesi);
        var dugmeler = new SaranSatir { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var d in new UIElement[]
        {
            Duzen.IkonDugme(Ikonlar.Simge.Geri, M("geri"), (_, _) => AnaPencere.OynatimdanAyril()),
            _onceki, _geriSar, _oynat, _ileriSar, _sonraki,
            Duzen.IkonDugme(Ikonlar.Simge.SesAzalt, "-", (_, _) => SesAyarla(-YayinKomutu.SesAdimi(), -1)),
            Duzen.IkonDugme(Ikonlar.Simge.Sessiz, M("ses_seviyesi"), (_, _) => SessizDegistir()),
            Duzen.IkonDugme(Ikonlar.Simge.SesArtir, "+", (_, _) => SesAyarla(YayinKomutu.SesAdimi(), -1)),
            _ses,
            Duzen.IkonDugme(Ikonlar.Simge.Ses, M("ses_izi"), (_, _) => IzSecici(true)),
            Duzen.IkonDugme(Ikonlar.Simge.Altyazi, M("altyazi"), (_, _) => IzSecici(false)),
            Yazili(M("altyazi_konumu"), () => AltyaziSecici(true)),
            Yazili(M("altyazi_boyutu"), () => AltyaziSecici(false)),
            Duzen.IkonDugme(Ikonlar.Simge.EnBoy, M("en_boy"), (_, _) => EnBoyDegistir()),
            _kayit,
            Yazili(M("tam_ekran"), () => TamEkran(!_tamEkran)),
            Duzen.IkonDugme(Ikonlar.Simge.Kaldir, M("oynatmayi_durdur"), (_, _) => AnaPencere.OynatimKapat()),
            _bilgi,
        })
        {
            dugmeler.Children.Add(d);
        }

        // The slider is added last, so it fills the space between the time on the left and the
        // duration on the right.
        var cubukSatiri = new DockPanel();
        DockPanel.SetDock(_zaman, Dock.Left);
        DockPanel.SetDock(_sure, Dock.Right);
        cubukSatiri.Children.Add(_zaman);
        cubukSatiri.Children.Add(_sure);
        cubukSatiri.Children.Add(_cubuk);
        var alt = new StackPanel { Margin = new Thickness(24, 10, 24, 14) };
        alt.Children.Add(_ad);
        alt.Children.Add(cubukSatiri);
        alt.Children.Add(dugmeler);
        // The video is a separate window (airspace), so the controls sit below it, not over it.
        var kok = new Grid();
        // The first row takes all remaining height for the video; the Auto row fits the controls.
        kok.RowDefinitions.Add(new RowDefinition());
        kok.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(alt, 1);
        kok.Children.Add(_videoYeri);
        kok.Children.Add(alt);
        Content = kok;

        // Sürüklerken yalnız yazı değişir; konum bırakınca (ya da tıklayınca) bir kez gider.
        _cubuk.PreviewMouseLeftButtonDown += (_, _) => _surukleniyor = true;
        // The guard ignores a release whose press did not start on the slider; the per-mille value
        // becomes seconds, so 500 on a 1200 s item seeks to 600 s.
        _cubuk.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (!_surukleniyor) return;
            _surukleniyor = false;
            Konumla((int)(_cubuk.Value / 1000 * Sure()));
        };
        _cubuk.ValueChanged += (_, _) =>
        {
            // Only the label follows the drag; Tazele leaves the slider alone while dragging, so
            // the thumb is not pulled back.
            if (_surukleniyor) _zaman.Text = Duzen.SureyiYaz((int)(_cubuk.Value / 1000 * Sure()));
        };
        _saat.Tick += (_, _) =>
        {
            Tazele();
            // Every fifth tick, about every five seconds, the position is saved; GecmisYaz itself
            // skips remote or unstarted items.
            if (++_tik % 5 == 0) GecmisYaz();
            // Bildirim sets the count to 3, so a notice is cleared on the third tick after it
            // appears.
            if (_bilgiTik > 0 && --_bilgiTik == 0) _bilgi.Text = "";
        };
        _altyaziSaati.Tick += (_, _) =>
        {
            _altyaziSaati.Stop();
            Yeniden();
        };
        // A key is marked handled only when Tus recognises it; other keys keep their normal
        // routing.
        PreviewKeyDown += (_, e) => e.Handled = Tus(e.Key);
        // The borderless mini player is moved by dragging its video; WinForms gives the device
        // pixels that KucukOynaticiPenceresi.Kaydir takes.
        System.Drawing.Point? tutulan = null;
        // Only the left button starts a drag; the cursor is taken in screen device pixels, and any
        // other button clears the grip.
        _panel.MouseDown += (_, e) =>
            tutulan = e.Button == System.Windows.Forms.MouseButtons.Left ? System.Windows.Forms.Control.MousePosition : null;
        _panel.MouseUp += (_, _) => tutulan = null;
        _panel.MouseMove += (_, _) =>
        {
            // Dragging moves a window only when the host currently sits in a
            // KucukOynaticiPenceresi; in the main window it does nothing.
            if (tutulan is not { } once || Window.GetWindow(_video) is not KucukOynaticiPenceresi kucuk) return;
            var simdi = System.Windows.Forms.Control.MousePosition;
            kucuk.Kaydir(simdi.X - once.X, simdi.Y - once.Y);
            // The grip moves with the cursor, so each move passes only the increment since the
            // previous one.
            tutulan = simdi;
        };
    }

    /// <summary>
    /// Oynatıcıyı açar ya da açık oynatıcıda içeriği değiştirir. uzaktan: istek bu cihazı TV olarak
    /// kullanan bir telefondan ya da kopyadan geldi; o zaman içerik isteyen cihazındır: bu cihazın
    /// oynatma sırası adımlanmaz, izleme geçmişine yazılmaz, küçük oynatıcı öne alınmaz, odak alınmaz.
    /// </summary>
    public static void Ac(OynatmaIstegi istek, bool uzaktan)
    {
        // Only one player exists, the one AnaPencere holds; when placing a new one fails, the
        // request is dropped.
        var o = AnaPencere.Oynatim;
        if (o is null)
        {
            o = new OynatimEkrani();
            if (!AnaPencere.OynatimYerlestir(o)) return;
        }
        else if (!uzaktan && AnaPencere.KucukMu)
        {
            // A local request while the mini player is shown brings playback back to the full
            // window.
            AnaPencere.TamEkranaDon();
        }

        // A cast is seen: nothing plays in a window hidden in the tray or minimized.
        if (uzaktan && !AnaPencere.KucukMu) AnaPencere.OneCagir();
        o.Oynat(istek, uzaktan);
    }

    /// <summary>
    /// Empty while nothing is loaded.
    /// </summary>
    public string Anahtar => _istek?.Anahtar ?? "";

    /// <summary>Önceki/sonraki düğmelerini ve görev çubuğunu oynatma sırasına göre tazeler.</summary>
    public void SirayiTazele()
    {
        // Komsu is false for a remote request, so both buttons are hidden then.
        bool onceki = Komsu(-1), sonraki = Komsu(1);
        _onceki.Visibility = onceki ? Visibility.Visible : Visibility.Collapsed;
        _sonraki.Visibility = sonraki ? Visibility.Visible : Visibility.Collapsed;
        // The media card is updated only while a request is loaded.
        if (_istek != null) MedyaKartiServisi.Bildir(this, Durum(), onceki, sonraki);
    }

    // Alıcının ilettiği komutlar oynatıcının kendi eylemleridir.
    public YayinProtokolu.Durum Durum()
    {
        // With no request, an empty OynatmaIstegi supplies the fields, so a state is always
        // returned, with IcerikVar false.
        var i = _istek ?? new OynatmaIstegi();
        return new YayinProtokolu.Durum
        {
            Oynuyor = _mp?.IsPlaying == true, IcerikVar = _istek != null, Ad = i.Ad, Konum = Konum(), Sure = Sure(),
            Tur = (int)i.Tur, Toplam = i.ToplamSaniye, Adres = i.Adres, SesYuzde = Math.Clamp(_mp?.Volume ?? 0, 0, 100),
            Sessiz = _mp?.Mute == true, Anahtar = i.Anahtar, Kaynak = i.KaynakKimlik, EnBoy = Oranlar[_oran],
            Canli = Canli, Gorsel = i.GorselAdres, Kunye = i.Kunye,
        };
    }

    /// <summary>
    /// Subtitles count as off when Spu is negative or there is no player.
    /// </summary>
    public YayinProtokolu.Izler Izler() => new()
    {
        AltyaziKapali = (_mp?.Spu ?? -1) < 0,
        Ses = IzListesi(true).Select(x => x.Iz).ToList(),
        Altyazi = IzListesi(false).Select(x => x.Iz).ToList(),
    };

    /// <summary>
    /// SetPause(true) while playing pauses; SetPause(false) otherwise resumes.
    /// </summary>
    public void DuraklatDevam() => _mp?.SetPause(_mp.IsPlaying);

    public void EnBoyDegistir()
    {
        if (_mp is null) return;
        // Cycles through the four entries: from 21:9 it wraps to the empty entry, which sets
        // AspectRatio to null and returns to the video's own ratio.
        _oran = (_oran + 1) % Oranlar.Length;
        _mp.AspectRatio = Oranlar[_oran].Length > 0 ? Oranlar[_oran] : null;
        Bildirim(M("en_boy") + ": " + (Oranlar[_oran].Length > 0 ? Oranlar[_oran] : M("en_boy_ozgun")));
        Tazele();
    }

    public void Konumla(int saniye)
    {
        // Canlı yayında sarma yoktur.
        if (_mp is null || Canli) return;
        int sure = Sure();
        // With a 3600 s duration, 4000 becomes 3600 and -20 becomes 0; with an unknown duration of
        // 0 only the lower bound applies.
        _sonKonum = Math.Max(0, sure > 0 ? Math.Min(saniye, sure) : saniye);
        // Time is in milliseconds; the cache is set first, so Konum returns the target even before
        // libVLC reports the new time.
        _mp.Time = _sonKonum * 1000L;
        Tazele();
    }

    /// <summary>
    /// Konum reads the current position from the player, so a jump starts from where playback
    /// really is.
    /// </summary>
    public void Atla(int saniye) => Konumla(Konum() + saniye);

    /// <summary>tur "ses" ya da "altyazi"; dil, Izler()'in verdiği Dil değeridir.</summary>
    public void IzSec(string tur, string dil, bool kapat)
    {
        // Any type other than these two is ignored.
        if (_mp is null || tur is not ("ses" or "altyazi")) return;
        bool ses = tur == "ses";
        if (!ses && kapat)
        {
            _mp.SetSpu(-1);
            return;
        }

        // IzListesi keeps Dil unique within a list, so the first match is the only one; if there
        // is none, the default tuple has a null Iz.
        var iz = IzListesi(ses).FirstOrDefault(x => x.Iz.Dil == dil);
        if (iz.Iz is null) return;
        if (ses) _mp.SetAudioTrack(iz.Kimlik);
        else _mp.SetSpu(iz.Kimlik);
    }

    public void SessizDegistir()
    {
        _mp?.ToggleMute();
        Tazele();
    }

    /// <summary>yuzde 0..100 verilirse o düzey, -1 ise şimdiki düzeye adim eklenir.</summary>
    public void SesAyarla(int adim, int yuzde)
    {
        if (_mp is null) return;
        // A negative reported volume is treated as 0 before the step is added; with a step of 5
        // and a volume of 98 the result is clamped to 100.
        _mp.Volume = Math.Clamp(yuzde >= 0 ? yuzde : Math.Max(0, _mp.Volume) + adim, 0, 100);
        Tazele();
    }

    internal UIElement VideoAyir()
    {
        // Full screen is left first, so the main window is not left borderless while the video is
        // away.
        TamEkran(false);
        // A WPF element can have only one parent, so the host is detached before it is returned
        // for the mini player.
        _videoYeri.Child = null;
        return _video;
    }

    internal void VideoTak() => _videoYeri.Child = _video;

    /// <summary>AnaPencere.OynatimKapat çağırır: geçmiş yazılır, libVLC ve görüntü bırakılır.</summary>
    internal void Kapat()
    {
        // Timers stop first so nothing refreshes or writes during release; GecmisYaz runs before
        // Birak because it reads the position from the player.
        _saat.Stop();
        _altyaziSaati.Stop();
        GecmisYaz();
        TamEkran(false);
        Birak();
        // After this the host is gone, so this instance cannot play again.
        _video.Dispose();
        MedyaKartiServisi.Coz(this);
        TaniServisi.OynatmaAcikYaz(false);
        _istek = null;
    }

    private void Oynat(OynatmaIstegi istek, bool uzaktan)
    {
        // Saves the outgoing item's position; _basladi still describes that item at this point.
        GecmisYaz();
        _istek = istek;
        _uzaktan = uzaktan;
        // Cleared, so the new item is not written to history until libVLC reports it playing.
        _basladi = false;
        _sonKonum = istek.BaslangicSaniye;
        _sonSure = istek.ToplamSaniye;
        _kayitKimlik = null;
        _ad.Text = string.IsNullOrWhiteSpace(istek.Kunye) ? istek.Ad : istek.Ad + "   ·   " + istek.Kunye;
        _geriSar.Visibility = _ileriSar.Visibility = Canli ? Visibility.Collapsed : Visibility.Visible;
        // Bir kayıt yerel dosyadır; yeniden kaydedilmez.
        _kayit.Visibility = istek.Anahtar.StartsWith(KayitDeposu.AnahtarOneki, StringComparison.Ordinal) ? Visibility.Collapsed : Visibility.Visible;
        // libVLC draws into the panel's handle, which is final only once the host has loaded in the window.
        _video.Loaded -= IlkYukleme;
        // The handler is removed first, so repeated calls before loading do not stack up several
        // starts.
        if (_video.IsLoaded) Calistir();
        else _video.Loaded += IlkYukleme;
    }

    private void IlkYukleme(object gonderen, RoutedEventArgs e)
    {
        _video.Loaded -= IlkYukleme;
        // If Kapat ran before the host loaded, _istek is null and nothing starts.
        if (_istek != null) Calistir();
    }

    private void Calistir()
    {
        try
        {
            // The player is built once per instance, or again by Yeniden; later items reuse it and
            // go straight to Baslat.
            if (_mp is null)
            {
                Kur();
                TaniServisi.OynatmaAcikYaz(true);
                MedyaKartiServisi.Baglan(this, DuraklatDevam, AnaPencere.OynatimKapat, Atla, Konumla, KomsuyaGec, GeriSn, IleriSn);
            }

            Baslat(_istek!.BaslangicSaniye);
        }
        catch (Exception hata)
        {
            // Any failure in setup or Play closes playback through Basarisiz, and the timer is
            // never started.
            Basarisiz("baslat " + hata.GetType().Name);
            return;
        }

        _saat.Start();
        Tazele();
        // Focus is queued so the keys reach Tus; a remote request does not take focus.
        if (!_uzaktan) Dispatcher.BeginInvoke(DispatcherPriority.Input, () => Focus());
    }

    /// <summary>libVLC altyazı boyutunu ve yerini yalnız kurulurken okur; bu yüzden ayar değişince yeniden kurulur.</summary>
    private void Kur()
    {
        // Example: a height of 1080 and a position of 8 give 1080 * 8 / 100 = 86 after integer
        // division, a margin of 86.
        int marj = (int)(_sonYukseklik * (uint)Ayarlar.AltyaziKonum / 100);
        _vlc = new LibVLC($"--sub-text-scale={Ayarlar.AltyaziBoyut}", $"--sub-margin={marj}");
        // libVLC's own key and mouse handling is off, so the keys go to Tus and the mouse goes to
        // the panel drag.
        var mp = new MediaPlayer(_vlc) { Hwnd = _panel.Handle, EnableKeyInput = false, EnableMouseInput = false };
        _mp = mp;
        // The chosen ratio survives a rebuild.
        if (Oranlar[_oran].Length > 0) mp.AspectRatio = Oranlar[_oran];
        // libVLC olayları kendi iş parçacığında gelir; bırakılmış bir oynatıcının geç olayı yok sayılır.
        void Olay(Action eylem) => Dispatcher.BeginInvoke(() =>
        {
            // mp is the local captured at setup; after Birak and Kur it no longer equals _mp, so
            // late events from the old player are dropped.
            if (mp == _mp) eylem();
        });
        mp.Playing += (_, _) => Olay(() =>
        {
            // Marks the item as started, which allows GecmisYaz to save it.
            _basladi = true;
            Tazele();
        });
        mp.Paused += (_, _) => Olay(Tazele);
        mp.EndReached += (_, _) => Olay(Bitti);
        mp.EncounteredError += (_, _) => Olay(() => Basarisiz("medya"));
    }

    private void Baslat(int baslangic, params string[] secenekler)
    {
        var adres = _istek!.Adres;
        // Kayıtlar yerel dosya yoludur, gerisi ağ adresi.
        var medya = new Media(_vlc!, adres, Path.IsPathRooted(adres) ? FromType.FromPath : FromType.FromLocation, secenekler);
        // Only a positive start on a non-live item adds a start time; live streams always begin at
        // the current point.
        if (baslangic > 0 && !Canli) medya.AddOption(":start-time=" + baslangic.ToString(CultureInfo.InvariantCulture));
        bool oldu = _mp!.Play(medya);
        // The previous media is disposed only after the player has taken the new one; the new
        // media is stored even if Play fails, so Birak still disposes it.
        _medya?.Dispose();
        _medya = medya;
        if (!oldu) throw new InvalidOperationException("play");
    }

    private void Birak()
    {
        // The fields are cleared before disposal, so queued event checks and other methods already
        // see no player; a failure during disposal is only logged.
        var (mp, medya, vlc) = (_mp, _medya, _vlc);
        (_mp, _medya, _vlc) = (null, null, null);
        try
        {
            mp?.Stop();
            mp?.Dispose();
            medya?.Dispose();
            vlc?.Dispose();
        }
        catch (Exception hata)
        {
            Gunluk.Uyari("Oynatici birakilamadi: " + hata.GetType().Name);
        }
    }

    /// <summary>Altyazı ayarı değişti: aynı konumdan, aynı izlerle ve ses düzeyiyle yeniden kurulur.</summary>
    private void Yeniden()
    {
        if (_mp is null || _istek is null) return;
        // Position, volume, tracks and mute are read before Birak destroys the player that holds
        // them.
        int konum = Konum(), ses = _mp.Volume, sesIzi = _mp.AudioTrack, altyazi = _mp.Spu;
        bool sessiz = _mp.Mute;
        try
        {
            Birak();
            Kur();
            // The volume is restored only when it was non-negative.
            if (ses >= 0) _mp!.Volume = ses;
            _mp!.Mute = sessiz;
            // The old track ids are passed as media options, so the rebuilt player picks the same
            // audio and subtitle tracks.
            Baslat(konum, $":audio-track-id={sesIzi}", $":sub-track-id={altyazi}");
        }
        catch (Exception hata)
        {
            Basarisiz("altyazi " + hata.GetType().Name);
        }
    }

    private void Basarisiz(string ayrinti)
    {
        Gunluk.Uyari("Oynatilamadi: " + ayrinti);
        TaniServisi.Bildir("oynatma", ayrinti, "hata");
        // The name is taken first because closing clears _istek.
        var ad = _istek?.Ad ?? "";
        AnaPencere.OynatimKapat();
        // The notice is queued, so a remote start is not held up by a dialog.
        Dispatcher.BeginInvoke(() => Pencere.Bilgi(M("hata_oynatilamadi"), ad));
    }

    /// <summary>Öge bitti: sırada sonraki varsa o çalar, yoksa oynatım kapanır.</summary>
    private void Bitti()
    {
        // The position is set to the duration, so the history written by the next Oynat or by
        // Kapat marks the item as finished.
        _sonKonum = Sure();
        // A live item never advances, and a remote one cannot, because Komsu is false for it.
        if (!Canli && Komsu(1) && OynatmaSirasi.Git(1) is { } sonraki) Oynat(sonraki, _uzaktan);
        else AnaPencere.OynatimKapat();
    }

    private void KomsuyaGec(int yon)
    {
        if (Komsu(yon) && OynatmaSirasi.Git(yon) is { } istek) Oynat(istek, _uzaktan);
    }

    private bool Komsu(int yon) => !_uzaktan && OynatmaSirasi.KomsuVarMi(yon);

    private bool Canli => _istek?.Tur == IcerikTuru.Canli;

    private int Konum()
    {
        long t = _mp?.Time ?? -1;
        // Example: a Time of 125400 ms gives 125 s; 0 or -1 keeps the cached value, such as the
        // start second before playback begins.
        if (t > 0) _sonKonum = (int)(t / 1000);
        return _sonKonum;
    }

    private int Sure()
    {
        long u = _mp?.Length ?? -1;
        if (u > 0) _sonSure = (int)(u / 1000);
        // A live item reports a duration of 0, which disables the slider and the duration label.
        return Canli ? 0 : _sonSure;
    }

    /// <summary>Only an item that really started playing is written, so a failing start keeps the old resume point.</summary>
    private void GecmisYaz()
    {
        // Nothing is saved without a request, before playback really started, or for a remote
        // request.
        if (_istek is not { } i || !_basladi || _uzaktan) return;
        _izleme.KonumYaz(new IzlemeKaydi
        {
            Anahtar = i.Anahtar, KaynakKimlik = i.KaynakKimlik, Tur = i.Tur, Ad = i.Ad, GorselAdres = i.GorselAdres,
            OynatmaAdresi = i.Adres, KonumSaniye = Konum(), ToplamSaniye = Sure(),
        });
    }

    private void Tazele()
    {
        // Without a player or a request there is nothing to show.
        if (_mp is null || _istek is null) return;
        var durum = Durum();
        _oynat.Content = Ikonlar.Gorsel(durum.Oynuyor ? Ikonlar.Simge.Duraklat : Ikonlar.Simge.Oynat, 22, 2);
        var oynatAd = M(durum.Oynuyor ? "duraklat" : "oynat");
        _oynat.ToolTip = oynatAd;
        AutomationProperties.SetName(_oynat, oynatAd);
        _cubuk.IsEnabled = !durum.Canli && durum.Sure > 0;
        if (!_surukleniyor)
        {
            // Example: a position of 900 of 3600 s puts the slider at 250.
            _cubuk.Value = durum.Sure > 0 ? Math.Clamp(durum.Konum * 1000.0 / durum.Sure, 0, 1000) : 0;
            _zaman.Text = durum.Canli ? M("canli_yayin") : Duzen.SureyiYaz(durum.Konum);
        }

        _sure.Text = durum.Sure > 0 ? Duzen.SureyiYaz(durum.Sure) : "";
        // Muted shows 0 whatever the stored volume is.
        _ses.Text = M("ses_seviyesi") + " %" + (durum.Sessiz ? 0 : durum.SesYuzde);
        _kayit.Content = SurenKayit() is { } k ? M("kaydi_durdur") + "  " + Duzen.SureyiYaz(k.Saniye) : M("kaydet_yayin");
        SirayiTazele();
        uint en = 0, boy = 0;
        // The height of the first video track feeds _sonYukseklik, which the next Kur uses for the
        // subtitle margin.
        if (_mp.Size(0, ref en, ref boy) && boy > 0) _sonYukseklik = boy;
    }

    /// <summary>
    /// Dil, izin dil kodudur; kodu olmayan ya da aynı kodu ikinci kez taşıyan iz kimliğiyle anılır,
    /// böylece her iz seçilebilir. "Devre dışı" satırı (-1) listelenmez; altyazıda onu kapat yapar.
    /// </summary>
    private List<(YayinProtokolu.Iz Iz, int Kimlik)> IzListesi(bool ses)
    {
        var liste = new List<(YayinProtokolu.Iz Iz, int Kimlik)>();
        if (_mp is null) return liste;
        var tur = ses ? TrackType.Audio : TrackType.Text;
        // Languages come from the media's parsed track list; DistinctBy keeps ToDictionary from
        // failing on a repeated id.
        var diller = (_medya?.Tracks ?? []).Where(t => t.TrackType == tur).DistinctBy(t => t.Id)
            .ToDictionary(t => t.Id, t => t.Language ?? "");
        int secili = ses ? _mp.AudioTrack : _mp.Spu;
        foreach (var t in ses ? _mp.AudioTrackDescription : _mp.SpuDescription)
        {
            if (t.Id < 0) continue;
            var dil = diller.GetValueOrDefault(t.Id, "");
            // Example: two tracks both tagged "eng": the first keeps "eng" and the second, with id
            // 2, becomes "2".
            if (dil.Length == 0 || liste.Any(x => x.Iz.Dil == dil)) dil = t.Id.ToString(CultureInfo.InvariantCulture);
            liste.Add((new YayinProtokolu.Iz { Secili = t.Id == secili, Dil = dil, Etiket = t.Name ?? dil }, t.Id));
        }

        return liste;
    }

    /// <summary>Ses izi ya da altyazı seçimi; altyazıda başta "Kapalı" (KumandaEkrani'nin seçicisiyle aynı).</summary>
    private void IzSecici(bool ses)
    {
        // Izler() is called again on each branch, but only one of its lists is used.
        var liste = ses ? Izler().Ses : Izler().Altyazi;
        var baslik = M(ses ? "ses_izi" : "altyazi");
        if (liste.Count == 0)
        {
            Pencere.Bilgi(baslik, M("altyazi_yok"));
            return;
        }

        var etiketler = liste.Select(i => string.IsNullOrWhiteSpace(i.Etiket) ? i.Dil : i.Etiket).ToList();
        // Example: with the second subtitle selected the index is 1, then 2 after the "off" row is
        // inserted; with none selected it is -1, and the picker starts on the first row.
        int seciliSira = liste.FindIndex(i => i.Secili);
        if (!ses)
        {
            etiketler.Insert(0, M("altyazi_kapali"));
            seciliSira++;
        }

        // A negative result means the picker was cancelled.
        int sec = Pencere.Sec(baslik, etiketler, Math.Max(seciliSira, 0));
        if (sec < 0) return;
        if (!ses && sec == 0) IzSec("altyazi", "", true);
        else IzSec(ses ? "ses" : "altyazi", liste[ses ? sec : sec - 1].Dil, false);
    }

    private void AltyaziSecici(bool konum)
    {
        int enAz = konum ? Ayarlar.AltyaziKonumEnAz : Ayarlar.AltyaziBoyutEnAz;
        int enCok = konum ? Ayarlar.AltyaziKonumEnCok : Ayarlar.AltyaziBoyutEnCok;
        int adim = konum ? Ayarlar.AltyaziKonumAdim : Ayarlar.AltyaziBoyutAdim;
        // Example: a range of 0 to 20 in steps of 5 gives 0, 5, 10, 15 and 20; IndexOf gives -1
        // when the current value is not on this grid.
        var degerler = Enumerable.Range(0, (enCok - enAz) / adim + 1).Select(x => enAz + x * adim).ToList();
        int simdi = konum ? Ayarlar.AltyaziKonum : Ayarlar.AltyaziBoyut;
        int sec = Pencere.Sec(M(konum ? "altyazi_konumu" : "altyazi_boyutu"),
            degerler.Select(x => "%" + x).ToList(), degerler.IndexOf(simdi));
        // A relative difference is passed because AltyaziDegistir adds a change to the current
        // value.
        if (sec >= 0) AltyaziDegistir(konum, degerler[sec] - simdi);
    }

    private void AltyaziDegistir(bool konum, int fark)
    {
        int once = konum ? Ayarlar.AltyaziKonum : Ayarlar.AltyaziBoyut;
        if (konum) Ayarlar.AltyaziKonumYaz(once + fark);
        else Ayarlar.AltyaziBoyutYaz(once + fark);
        // The stored value is read back, so a write that leaves it unchanged is shown as it stands
        // and does not trigger a rebuild.
        int yeni = konum ? Ayarlar.AltyaziKonum : Ayarlar.AltyaziBoyut;
        Bildirim(M(konum ? "altyazi_konumu" : "altyazi_boyutu") + " %" + yeni);
        if (yeni == once) return;
        // Ardışık basışlar tek bir yeniden kuruluşta birleşir.
        _altyaziSaati.Stop();
        // Restarting postpones the rebuild: three presses within 700 ms give one Yeniden, 700 ms
        // after the last press.
        _altyaziSaati.Start();
    }

    /// <summary>
    /// A recording started here is found by its id first, then any active recording of the same
    /// address.
    /// </summary>
    private (string Kimlik, long Bayt, int Saniye)? SurenKayit() =>
        (_kayitKimlik is { } k ? KayitMotoru.AktifKimlikle(k) : null)
        ?? (_istek is { } i ? KayitMotoru.Aktif(i.Adres) : null);

    /// <summary>Bu adresin süren kaydını durdurur ya da çalanı kaydeder; akış DiziEkrani.Kaydet'teki gibidir.</summary>
    private void KayitDugmesi()
    {
        if (_istek is not { } i) return;
        // A running recording turns the button into a stop action.
        if (SurenKayit() is { } suren)
        {
            KayitMotoru.Durdur(suren.Kimlik);
            _kayitKimlik = null;
            Tazele();
            return;
        }

        // A live channel has no full content to record: only a duration or a time range.
        var secim = Pencere.KayitSor(M("kaydet_yayin"), KayitMotoru.SureSecilebilir(i.Adres, Sure()), !Canli,
            KayitMotoru.AralikSecilebilir(i.Adres, Canli));
        if (secim is not { } s) return;
        var kimlik = Pencere.KayitBaslat(new KayitIstegi
        {
            Ad = i.Ad, Adres = i.Adres, Tur = i.Tur, KaynakKimlik = i.KaynakKimlik, GorselAdres = i.GorselAdres,
            Kunye = i.Kunye, ToplamSaniye = Sure(),
            // A duration recording of a film or an episode starts where the viewer is.
            BaslangicSaniye = s.Kip == Pencere.KayitKipi.Sure && !Canli ? Konum() : 0,
        }, s);
        // Range recordings are not tracked by id; SurenKayit can still find them by address.
        if (s.Kip != Pencere.KayitKipi.Aralik) _kayitKimlik = kimlik;
        Tazele();
    }

    /// <summary>Ana pencereyi kenarlıksız tam ekrana alır ya da önceki hâline döndürür.</summary>
    private void TamEkran(bool ac)
    {
        // Does nothing when already in the asked state or when there is no main window.
        if (ac == _tamEkran || AnaPencere.Ornek is not { } p) return;
        _tamEkran = ac;
        if (ac)
        {
            (_eskiStil, _eskiDurum) = (p.WindowStyle, p.WindowState);
            p.WindowStyle = WindowStyle.None;
            // Maximized must be set again after the style change to cover the taskbar.
            p.WindowState = WindowState.Normal;
            p.WindowState = WindowState.Maximized;
            return;
        }

        p.WindowStyle = _eskiStil;
        // Simge durumundaki pencere küçültülmüş kalır. Normal first, as on entering: the window is
        // still maximized from full screen, so a maximized old state would otherwise change nothing.
        if (p.WindowState == WindowState.Minimized) return;
        p.WindowState = WindowState.Normal;
        p.WindowState = _eskiDurum;
    }

    /// <summary>
    /// Returns true only for keys it acts on, which PreviewKeyDown then marks handled.
    /// </summary>
    private bool Tus(Key tus)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        int sesAdimi = YayinKomutu.SesAdimi();
        switch (tus)
        {
            case Key.Space: DuraklatDevam(); break;
            case Key.Left: Atla(-GeriSn); break;
            case Key.Right: Atla(IleriSn); break;
            // The Ctrl case must come before the plain Up/Down case, or volume would take these
            // keys.
            case Key.Up or Key.Down when ctrl:
                AltyaziDegistir(true, tus == Key.Up ? Ayarlar.AltyaziKonumAdim : -Ayarlar.AltyaziKonumAdim);
                break;
            case Key.Up or Key.Down: SesAyarla(tus == Key.Up ? sesAdimi : -sesAdimi, -1); break;
            case Key.OemPlus or Key.Add or Key.OemMinus or Key.Subtract when ctrl:
                AltyaziDegistir(false, tus is Key.OemPlus or Key.Add ? Ayarlar.AltyaziBoyutAdim : -Ayarlar.AltyaziBoyutAdim);
                break;
            case Key.M: SessizDegistir(); break;
            case Key.A: EnBoyDegistir(); break;
            case Key.B: IzSecici(true); break;
            case Key.V: IzSecici(false); break;
            case Key.PageUp: KomsuyaGec(-1); break;
            case Key.PageDown: KomsuyaGec(1); break;
            case Key.F or Key.F11: TamEkran(!_tamEkran); break;
            // Escape first leaves full screen; a second Escape leaves playback.
            case Key.Escape when _tamEkran: TamEkran(false); break;
            case Key.Escape or Key.Back or Key.BrowserBack: AnaPencere.OynatimdanAyril(); break;
            default: return false;
        }

        return true;
    }

    private void Bildirim(string metin)
    {
        _bilgi.Text = metin;
        // Three timer ticks until the notice is cleared.
        _bilgiTik = 3;
    }

    private static TextBlock Yazi(double boy) => new()
    {
        FontSize = boy, Foreground = Tema.Firca(Tema.Koyu.Metin), VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 12, 0), TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>
    /// The text buttons are given a zero minimum width, a smaller font and a right margin, so they
    /// size to their label in the control row.
    /// </summary>
    private static Button Yazili(string metin, Action tiklama)
    {
        var d = Duzen.Dugme(metin, (_, _) => tiklama());
        d.MinWidth = 0;
        d.FontSize = 13;
        d.Margin = new Thickness(0, 0, 8, 0);
        return d;
    }
}
