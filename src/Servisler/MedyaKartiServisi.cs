/*
 * Mirrors the active player onto the main window's taskbar entry and routes global media keys back
 * to it. One owner at a time attaches its callbacks through Baglan, which also registers four
 * media keys as hotkeys on a hidden message window. Coz, when called by that same owner, drops the
 * callbacks, releases the keys and clears the taskbar. Bildir is called with each player state: it
 * rebuilds the thumbnail buttons only when a signature of the relevant state changes, and it
 * updates progress on every call. Hotkeys and button clicks invoke the stored callbacks through
 * null checks, so they do nothing once detached.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Media;
using Simge = CyteNia.Arayuz.Ikonlar.Simge;

namespace CyteNia.Servisler;

/// <summary>Görev çubuğu düğmeleri + simge durumu ilerleme çubuğu denetimi; medya tuşları global RegisterHotKey
/// ile görünmez bir ileti penceresine bağlanır.</summary>
public static class MedyaKartiServisi
{
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
    private const int WmHotkey = 0x0312;
    private const uint VkMediaNext = 0xB0;
    private const uint VkMediaPrev = 0xB1;
    private const uint VkMediaStop = 0xB2;
    private const uint VkMediaPlayPause = 0xB3;
    /// <summary>
    /// Hotkey ids given to RegisterHotKey; the hook matches them against the wParam of WM_HOTKEY.
    /// </summary>
    private const int KimlikOynatDurdur = 9301;
    private const int KimlikDurdur = 9302;
    private const int KimlikOnceki = 9303;
    private const int KimlikSonraki = 9304;

    /// <summary>
    /// Seek steps in seconds for the rewind and fast-forward buttons, replaced on each Baglan.
    /// </summary>
    private static int _geriSn = 10;
    private static int _ileriSn = 30;
    /// <summary>
    /// Compared by reference, so only the attached caller can report state or detach.
    /// </summary>
    private static object? _sahip;
    private static Action? _duraklatDevam, _kapat;
    private static Action<int>? _atla;
    private static Action<int>? _komsuyaGec;
    /// <summary>
    /// Non-null while the hotkeys are registered.
    /// </summary>
    private static HwndSource? _mesajPenceresi;
    /// <summary>
    /// Taken from the application's main window on the first Bildir after attaching and forgotten
    /// on detach.
    /// </summary>
    private static Window? _pencere;
    /// <summary>
    /// Emptied on attach and detach so the next Bildir always rebuilds the buttons.
    /// </summary>
    private static string _sonImza = "";
    /// <summary>
    /// Boxed theme flag where null means recompute; it is volatile because the preference-change
    /// handler clears it.
    /// </summary>
    private static volatile object? _sistemAcik;
    /// <summary>
    /// Ensures the preference handler is subscribed only once.
    /// </summary>
    private static bool _sistemDinleniyor;

    public static bool Kurulu => _sahip is not null;

    public static void Baglan(object sahip, Action duraklatDevam, Action kapat, Action<int> atla,
        Action<int> konuma, Action<int> komsuyaGec, int geriSn, int ileriSn)
    {
        _sahip = sahip;
        _duraklatDevam = duraklatDevam;
        _kapat = kapat;
        _atla = atla;
        _komsuyaGec = komsuyaGec;
        _geriSn = geriSn;
        _ileriSn = ileriSn;
        _sonImza = "";
        MedyaTuslariniAl();
    }

    public static void Coz(object sahip)
    {
        // A stale owner detaching after another has attached must not tear down the newer one.
        if (_sahip != sahip)
        {
            return;
        }

        _sahip = _duraklatDevam = _kapat = null;
        _atla = null;
        _komsuyaGec = null;
        _sonImza = "";
        MedyaTuslariniBirak();
        GorevCubuguTemizle();
    }

    private static void MedyaTuslariniAl()
    {
        // Keys are registered at most once; a later Baglan while they are held keeps the existing
        // window.
        if (_mesajPenceresi is not null)
        {
            return;
        }

        try
        {
            // A zero-size window with no style stays invisible and exists only to receive
            // messages.
            _mesajPenceresi = new HwndSource(new HwndSourceParameters("SolriliaMedyaTuslari")
                { Width = 0, Height = 0, PositionX = 0, PositionY = 0, WindowStyle = 0 });
            _mesajPenceresi.AddHook(IletiGeldi);
            nint h = _mesajPenceresi.Handle;
            RegisterHotKey(h, KimlikOynatDurdur, 0, VkMediaPlayPause);
            RegisterHotKey(h, KimlikDurdur, 0, VkMediaStop);
            RegisterHotKey(h, KimlikOnceki, 0, VkMediaPrev);
            RegisterHotKey(h, KimlikSonraki, 0, VkMediaNext);
        }
        catch (Exception hata)
        {
            // Failure is logged and reported, and playback continues without media keys.
            Gunluk.Uyari("Medya tuslari alinamadi: " + hata.GetType().Name);
            TaniServisi.Bildir("oynatma", "medya-tus " + hata.GetType().Name, "hata");
        }
    }

    private static void MedyaTuslariniBirak()
    {
        if (_mesajPenceresi is null)
        {
            return;
        }

        try
        {
            nint h = _mesajPenceresi.Handle;
            foreach (int kimlik in new[] { KimlikOynatDurdur, KimlikDurdur, KimlikOnceki, KimlikSonraki })
            {
                UnregisterHotKey(h, kimlik);
            }

            _mesajPenceresi.RemoveHook(IletiGeldi);
            _mesajPenceresi.Dispose();
        }
        catch (Exception hata)
        {
            Gunluk.Uyari("Medya tuslari birakilamadi: " + hata.GetType().Name);
        }

        // Reset even if teardown threw, so the next Baglan creates a fresh window.
        _mesajPenceresi = null;
    }

    private static nint IletiGeldi(nint hwnd, int ileti, nint wParam, nint lParam, ref bool islendi)
    {
        // Other messages pass through unhandled.
        if (ileti != WmHotkey)
        {
            return nint.Zero;
        }

        islendi = true;
        try
        {
            // wParam carries the registration id; previous and next step to neighbouring items
            // with -1 and +1.
            switch (wParam.ToInt32())
            {
                case KimlikOynatDurdur:
                    _duraklatDevam?.Invoke();
                    break;
                case KimlikDurdur:
                    _kapat?.Invoke();
                    break;
                case KimlikOnceki:
                    _komsuyaGec?.Invoke(-1);
                    break;
                case KimlikSonraki:
                    _komsuyaGec?.Invoke(1);
                    break;
            }
        }
        catch (Exception hata)
        {
            // Callback exceptions are logged and never escape the window procedure.
            Gunluk.Uyari("Medya tusu: " + hata.GetType().Name);
        }

        return nint.Zero;
    }

    /// <summary>Oynatıcı durumunu görev çubuğuna yazar. Aynı durumda düğmeleri tekrar kurmaz.</summary>
    public static void Bildir(object sahip, YayinProtokolu.Durum durum, bool oncekiVar, bool sonrakiVar)
    {
        if (_sahip != sahip || durum is null)
        {
            return;
        }

        Application? uyg = Application.Current;
        if (uyg is null)
        {
            return;
        }

        try
        {
            _pencere ??= uyg.MainWindow;
            if (_pencere is null)
            {
                return;
            }

            // Joining the fields that affect the buttons lets calls that only change the position
            // skip the rebuild; the theme flag is included so icons are redrawn in the new colour
            // after a theme change.
            string imza = string.Join("|",
                durum.Ad, durum.Canli, durum.Oynuyor, oncekiVar, sonrakiVar, SistemAcik());
            if (imza != _sonImza)
            {
                _sonImza = imza;
                DugmeleriKur(durum, oncekiVar, sonrakiVar);
            }

            // Progress is written every call because position changes do not alter the signature.
            IlerlemeyiYaz(durum);
        }
        catch (Exception hata)
        {
            Gunluk.Uyari("Gorev cubugu denetimi: " + hata.GetType().Name);
            TaniServisi.Bildir("oynatma", "gorev-cubugu " + hata.GetType().Name, "hata");
        }
    }

    private static void DugmeleriKur(YayinProtokolu.Durum durum, bool oncekiVar, bool sonrakiVar)
    {
        if (_pencere is null)
        {
            return;
        }

        // Created on first use and reused afterwards.
        TaskbarItemInfo gorev = _pencere.TaskbarItemInfo ??= new TaskbarItemInfo();
        var dugmeler = new ThumbButtonInfoCollection();
        // Live streams get only play/pause and stop; other content also gets seek buttons, plus
        // previous and next buttons only when a neighbour exists.
        if (durum.Canli)
        {
            // Shows the pause icon while playing and the play icon otherwise.
            dugmeler.Add(Dugme(Simge.Oynat, Simge.Duraklat, durum.Oynuyor,
                DilServisi.M(durum.Oynuyor ? "duraklat" : "oynat"), () => _duraklatDevam?.Invoke()));
            dugmeler.Add(Dugme(Simge.Kaldir, Simge.Kaldir, true,
                DilServisi.M("oynatmayi_durdur"), () => _kapat?.Invoke()));
        }
        else
        {
            if (oncekiVar)
            {
                dugmeler.Add(Dugme(Simge.OncekiOge, Simge.OncekiOge, true,
                    DilServisi.M("onceki_bolum"), () => _komsuyaGec?.Invoke(-1)));
            }

            dugmeler.Add(Dugme(Simge.GeriSar, Simge.GeriSar, true,
                DilServisi.M("sar_geri", _geriSn), () => _atla?.Invoke(-_geriSn)));
            dugmeler.Add(Dugme(Simge.Oynat, Simge.Duraklat, durum.Oynuyor,
                DilServisi.M(durum.Oynuyor ? "duraklat" : "oynat"), () => _duraklatDevam?.Invoke()));
            dugmeler.Add(Dugme(Simge.IleriSar, Simge.IleriSar, true,
                DilServisi.M("sar_ileri", _ileriSn), () => _atla?.Invoke(_ileriSn)));
            if (sonrakiVar)
            {
                dugmeler.Add(Dugme(Simge.SonrakiOge, Simge.SonrakiOge, true,
                    DilServisi.M("sonraki_bolum"), () => _komsuyaGec?.Invoke(1)));
            }
        }

        // Assigning a new collection replaces every button at once.
        gorev.ThumbButtonInfos = dugmeler;
        gorev.Description = durum.Ad ?? "";
    }

    /// <summary>Güncel tema simge rengini belirlemek içindir; kullanıcı tercihi değişene kadar önbellekten verir.</summary>
    private static bool SistemAcik()
    {
        if (_sistemAcik is bool onceki)
        {
            return onceki;
        }
        if (!_sistemDinleniyor)
        {
            _sistemDinleniyor = true;
            // The handler only clears the cache, so the next call reads the theme again.
            try { Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) => _sistemAcik = null; }
            catch { }
        }
        bool acik = Arayuz.Tema.SistemAcikMi();
        _sistemAcik = acik;
        return acik;
    }

    private static ThumbButtonInfo Dugme(Simge duran, Simge oynayan, bool oynuyor, string ad, Action tiklama)
    {
        // The icon is drawn in the strong text colour of the light or dark palette, and
        // DismissWhenClicked set to false keeps the thumbnail open after a click.
        var dugme = new ThumbButtonInfo
        {
            Description = ad,
            ImageSource = Arayuz.Ikonlar.Ciz(oynuyor ? oynayan : duran,
                Arayuz.Tema.Firca(SistemAcik() ? Arayuz.Tema.Acik.MetinGuclu : Arayuz.Tema.Koyu.MetinGuclu), 2),
            DismissWhenClicked = false,
        };
        // Callback exceptions are logged rather than propagated into the click event.
        dugme.Click += (_, _) =>
        {
            try
            {
                tiklama();
            }
            catch (Exception hata)
            {
                Gunluk.Uyari("Gorev cubugu dugmesi: " + hata.GetType().Name);
            }
        };
        return dugme;
    }

    private static void IlerlemeyiYaz(YayinProtokolu.Durum durum)
    {
        TaskbarItemInfo? gorev = _pencere?.TaskbarItemInfo;
        if (gorev is null)
        {
            return;
        }

        // Live content or an unknown duration shows no progress bar.
        if (durum.Canli || durum.Sure <= 0)
        {
            gorev.ProgressState = TaskbarItemProgressState.None;
            return;
        }

        gorev.ProgressState = durum.Oynuyor ? TaskbarItemProgressState.Normal : TaskbarItemProgressState.Paused;
        // Position over duration clamped to 0..1: 90 of 3600 seconds gives 0.025, and a position
        // past the end shows 1.
        gorev.ProgressValue = Math.Clamp((double)durum.Konum / durum.Sure, 0, 1);
    }

    /// <summary>Oynatıcı kapandığında görev çubuğu düğmelerini, ilerlemeyi ve açıklamayı temizler.</summary>
    private static void GorevCubuguTemizle()
    {
        try
        {
            TaskbarItemInfo? gorev = _pencere?.TaskbarItemInfo;
            if (gorev is not null)
            {
                gorev.ThumbButtonInfos = new ThumbButtonInfoCollection();
                gorev.ProgressState = TaskbarItemProgressState.None;
                gorev.Description = "";
            }
        }
        catch (Exception hata)
        {
            Gunluk.Uyari("Gorev cubugu temizlenemedi: " + hata.GetType().Name);
        }

        // Forgotten so the next owner picks up the current main window.
        _pencere = null;
    }
}
