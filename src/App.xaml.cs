using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using CyteNia.Arayuz;
using CyteNia.Gorunumler;
using CyteNia.Servisler;

namespace CyteNia;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The named mutex is held in a static field for the whole process life; if it were collected,
    /// a second launch would take the name and run as a new instance.
    /// </summary>
    private static Mutex? _tekOrnek;
    private static EventWaitHandle? _oneGetirOlayi;
    private static RegisteredWaitHandle? _oneGetirKaydi;
    private const string TekOrnekAdi = @"Local\CyteNia";
    private const string OneGetirOlayAdi = @"Local\CyteNiaOneGetir";

    private const int SwGoster = 5;
    private const int SwGeriYukle = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint pencere);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint pencere, int komut);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint pencere);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int surecKimligi);

    public static bool ArkaplandaBaslat { get; private set; }

    /// <summary>
    /// Order matters: the single-instance check runs before base.OnStartup, so a second copy exits
    /// before the StartupUri window is created.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        TaniServisi.Baslat();
        _tekOrnek = new Mutex(true, TekOrnekAdi, out var yeniOrnek);
        if (!yeniOrnek)
        {
            CalisaniOneGetir();
            // Shutdown only queues the exit; WPF still loads StartupUri after OnStartup.
            StartupUri = null;
            Shutdown();
            return;
        }

        // The listener starts before the main window is created. A signal that arrives before the
        // window exists is handed to AnaPencere.OneCagir anyway.
        OneGetirDinlemeyeBasla();
        base.OnStartup(e);

        Tema.Baslat();
        Tema.MenuStilleriniBagla(this);
        DilServisi.Degisti += () => Tema.Uygula(Tema.Aktif, false);

        if (e.Args.Any(x => string.Equals(x, "--tema-olc", StringComparison.OrdinalIgnoreCase)))
        {
            foreach (var palet in new Tema.Palet[] { Tema.Acik, Tema.Koyu })
                foreach (var (ad, oran, esik) in Tema.Denetim.Olc(palet))
                    Gunluk.Yaz($"TEMA OLCUM {palet.Ad} {(oran >= esik ? "GECTI" : "KALDI")} {oran:0.00} (esik {esik}) {ad}");
            Tema.Denetim.OdakDenetiminiAc();
        }

        GuncellemeServisi.BeklenenSurumuDenetle();
        ArkaplandaBaslat = e.Args.Any(a =>
            string.Equals(a, BaslangicAyari.ArkaplanArgumani, StringComparison.OrdinalIgnoreCase));
        // Every exit is explicit (tray exit, a close that does not hide, the first-run hand-over),
        // so neither a hidden window nor the first-run dialogs closing end the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // A background start comes from the sign-in entry, which the first run has already set.
        if (!ArkaplandaBaslat && IlkCalistirma.SoruGerekli() && KurulumSorusu())
        {
            StartupUri = null;
            Shutdown();
            return;
        }
        BaslangicAyari.KaydiUygula();

        try
        {
            LibVLCSharp.Shared.Core.Initialize(null);
        }
        catch (Exception ex)
        {
            TaniServisi.Bildir("oynatma", "vlc cekirdek " + ex.GetType().Name, "hata");
        }

        KayitPlanlayici.Baslat();

        TepsiSimgesi.Kur(AnaPencere.OneCagir, Cik);
        if (ArkaplandaBaslat)
        {
            // With no StartupUri the window is made here and not shown; only the tray icon appears.
            StartupUri = null;
            new AnaPencere();
            TepsiSimgesi.Goster(false);
        }
        _lisansSaati.Tick += async (_, _) => await LisansiTazele();
        _lisansSaati.Start();
    }

    /// <summary>True once the program is leaving, so closing the window no longer hides it.</summary>
    internal static bool Cikiyor { get; private set; }

    /// <summary>Programdan çıkar; servisler ve tepsi simgesi OnExit'te kapanır.</summary>
    internal static void Cik()
    {
        Cikiyor = true;
        Current.Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        KayitPlanlayici.Durdur();
        GuncellemeNobetcisi.Durdur();
        TepsiSimgesi.Kaldir();
        base.OnExit(e);
    }

    /// <summary>
    /// The heartbeat period. An offline check counts at most 15 minutes of the offline budget, so
    /// a check every 15 minutes spends it at the rate the time passes.
    /// </summary>
    private static readonly TimeSpan LisansPeriyodu = TimeSpan.FromMinutes(15);

    /// <summary>Ticks every second, so the limited countdown ends on time.</summary>
    private readonly DispatcherTimer _lisansSaati = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _lisansSoruluyor;

    /// <summary>
    /// The licence while running: the heartbeat on its period (TazeleAsync answers from memory
    /// in between), then the window applies the decision.
    /// </summary>
    private async Task LisansiTazele()
    {
        // The splash screen makes the first decision; a hidden start has none, so its first tick
        // makes it (scheduled recordings need one).
        if (_lisansSoruluyor || (LisansServisi.SonDurum is null && !ArkaplandaBaslat)) return;
        _lisansSoruluyor = true;
        try { await LisansServisi.TazeleAsync(LisansPeriyodu); }
        finally { _lisansSoruluyor = false; }
        AnaPencere.LisansiUygula();
    }

    private static void OneGetirDinlemeyeBasla()
    {
        try
        {
            _oneGetirOlayi = new EventWaitHandle(false, EventResetMode.AutoReset, OneGetirOlayAdi);
            // The wait is re-registered after every signal (executeOnlyOnce false), and the
            // callback runs on a thread-pool thread, not the UI thread.
            _oneGetirKaydi = ThreadPool.RegisterWaitForSingleObject(
                _oneGetirOlayi, (_, _) => AnaPencere.OneCagir(), null, -1, false);
        }
        catch (Exception ex)
        {
            TaniServisi.Bildir("depo", "one-getir olayi " + ex.GetType().Name, "bilgi");
        }
    }

    private static void CalisaniOneGetir()
    {
        // The named event is tried first. The process-scan fallback only works when the running
        // copy already has a main window handle.
        if (OneGetirIsteginiKur()) return;

        try
        {
            var kendi = Environment.ProcessId;
            foreach (var surec in Process.GetProcessesByName("CyteNia"))
            {
                if (surec.Id != kendi && surec.MainWindowHandle != IntPtr.Zero)
                {
                    OneGetir(surec.MainWindowHandle);
                    break;
                }
            }
        }
        catch { }
    }

    private static bool OneGetirIsteginiKur()
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(OneGetirOlayAdi, out var olay)) return false;

            using (olay)
            {
                try
                {
                    var kendi = Environment.ProcessId;
                    foreach (var surec in Process.GetProcessesByName("CyteNia"))
                    {
                        if (surec.Id != kendi)
                        {
                            // This grants the running copy the right to take the foreground.
                            // Without it, Windows may only flash its taskbar button instead of
                            // activating it.
                            AllowSetForegroundWindow(surec.Id);
                            break;
                        }
                    }
                }
                catch { }

                // The event is auto-reset, so each Set wakes the listener once.
                olay.Set();
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void OneGetir(nint tutamac)
    {
        // A minimized window needs SW_RESTORE, because SW_SHOW leaves it minimized.
        ShowWindow(tutamac, IsIconic(tutamac) ? SwGeriYukle : SwGoster);
        SetForegroundWindow(tutamac);
    }

    public static bool KurulumSorusu()
    {
        try
        {
            IlkCalistirma.SorulduIsaretle();
            if (!Pencere.Onay(DilServisi.M("uygulama_adi"), DilServisi.M("kurulum_soru"),
                    DilServisi.M("kurulum_kur"), DilServisi.M("kurulum_calistir")))
                return false;

            var masaustu = Pencere.Onay(DilServisi.M("uygulama_adi"), DilServisi.M("kisayol_soru"),
                DilServisi.M("kisayol_masaustu"), DilServisi.M("kisayol_yalniz_baslat"));
            var kurulan = IlkCalistirma.Kur(masaustu);
            if (kurulan == null)
            {
                Pencere.Bilgi(DilServisi.M("uygulama_adi"), DilServisi.M("kurulum_hata"));
                return false;
            }

            // Choosing background start enables start-at-sign-in in background mode and keeps the
            // app running in the background when the window is closed.
            if (Pencere.Onay(DilServisi.M("uygulama_adi"), DilServisi.M("kurulum_arkaplan_soru"), null, null))
                BaslangicAyari.Yaz(true, true, true);

            // The installed copy must find the single-instance name free, so it is released first;
            // if that copy does not start, this one runs on and takes the name back.
            _tekOrnek?.ReleaseMutex();
            _tekOrnek?.Dispose();
            if (IlkCalistirma.KuruleniBaslat(kurulan)) return true;
            _tekOrnek = new Mutex(true, TekOrnekAdi, out _);
            return false;
        }
        catch (Exception ex)
        {
            TaniServisi.Bildir("depo", "kurulum-sorusu " + ex.GetType().Name, "hata");
            return false;
        }
    }
}
