using System.Windows;
using System.Windows.Input;
using CyteNia.Arayuz;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Ana pencere: ekran yığını ve üstünde oynatım katmanı.</summary>
public partial class AnaPencere : Window
{
    internal static AnaPencere? Ornek { get; private set; }

    /// <summary>
    /// Raised whenever the top layer changes (a screen opens or closes, the player closes); the
    /// player may raise it off the UI thread.
    /// </summary>
    public static event Action? KatmanDegisti;

    /// <summary>Açık ekranlar; sonuncusu görünür, ilki kök (açılış, lisans ya da menü).</summary>
    private readonly List<UIElement> _yigin = [];
    private WindowState _sonDurum = WindowState.Normal;

    /// <summary>
    /// A bring-to-front request that came before the window existed. Only the UI thread reads or
    /// writes it, because OneCagir queues its work there.
    /// </summary>
    private static bool _oneBekliyor;
    private static bool _balonGosterildi;

    public AnaPencere()
    {
        InitializeComponent();
        Ornek = this;
        // A first-run dialog may have been the first window and so the main one; dialogs fall back
        // to MainWindow as their owner.
        Application.Current.MainWindow = this;
        Title = DilServisi.M("uygulama_adi");
        // The palette's brushes are resources, so a change of mode recolours the window too.
        SetResourceReference(BackgroundProperty, "Zemin");
        SetResourceReference(ForegroundProperty, "Yazi");
        OynatimKur();
        Koy(new AcilisEkrani());

        // Theme changes re-apply the frame from Tema.Uygula, which walks the open windows.
        SourceInitialized += (_, _) => PencereCercevesi.Uygula(this);
        StateChanged += (_, _) => { if (WindowState != WindowState.Minimized) _sonDurum = WindowState; };
        KeyDown += (_, e) =>
        {
            // Escape belongs to the player while it covers the screens.
            if (e.Key != Key.Escape || (Oynatim != null && !KucukMu)) return;
            // As the back button: a screen's own back step (a sub-view back to its list) comes first.
            var serit = ((EkranKatmani.Content as Ekran)?.Content as System.Windows.Controls.Grid)?.Children.OfType<BaslikSeridi>().FirstOrDefault();
            if (serit?.GeriDavranisi is { } geri) geri();
            else Geri();
            e.Handled = true;
        };
        Closing += (_, e) =>
        {
            if (App.Cikiyor || !BaslangicAyari.KapatincaArkaplan) return;
            e.Cancel = true;
            ArkaplanaAl();
        };
        // A close that was not turned into hiding ends the program.
        Closed += (_, _) => App.Cik();

        if (_oneBekliyor)
        {
            _oneBekliyor = false;
            Dispatcher.BeginInvoke(OneGetir);
        }
    }

    /// <summary>The player layer's own setup (AnaPencere.Oynatim.cs).</summary>
    partial void OynatimKur();

    /// <summary>
    /// Ekranı yığına ekler; geri dönülünce önceki ekran yeniden görünür. Screens open only over the
    /// menu, so one that arrives late (after a dialog or an await) cannot pass the licence screen.
    /// </summary>
    public static void Ac(Ekran ekran)
    {
        if (Ornek is { } p && p.MenudeMi) p.Koy(ekran);
    }

    /// <summary>Bütün yığını bu ekranla değiştirir; geri dönülecek bir şey kalmaz.</summary>
    public static void Degistir(UIElement ekran)
    {
        if (Ornek is not { } p) return;
        p._yigin.Clear();
        p.Koy(ekran);
    }

    /// <summary>Üstteki ekranı kapatır; kökte bir şey yapmaz.</summary>
    public static void Geri()
    {
        if (Ornek is not { } p || p._yigin.Count < 2) return;
        p._yigin.RemoveAt(p._yigin.Count - 1);
        p.Koy(null);
    }

    /// <summary>
    /// Yeni bir ana menüye döner; dil değiştiyse yazıları da yenidir. Only from within the menu's
    /// stack: a licence screen that replaced it meanwhile stays.
    /// </summary>
    public static void MenuyeDon()
    {
        if (Ornek is { MenudeMi: true }) Degistir(new AnaMenu());
    }

    /// <summary>
    /// Brings the window forward: shown, restored from minimized or from the tray, and activated.
    /// Safe from any thread and before the window exists; the request then waits for it.
    /// </summary>
    public static void OneCagir() => Application.Current?.Dispatcher.BeginInvoke(() =>
    {
        if (Ornek is { } p) p.OneGetir();
        else _oneBekliyor = true;
    });

    /// <summary>
    /// The running licence check's verdict, past the licence only (the menu is the root): on a
    /// decision that is neither granted nor usage-limited, as at the splash, or when limited use
    /// has run out, playback closes and the licence screen replaces everything.
    /// </summary>
    internal static void LisansiUygula()
    {
        if (Ornek is not { MenudeMi: true }) return;
        // The limited countdown starts on its first call, so it is asked only once the app is open.
        if (LisansServisi.SonDurum is { MenuAcilir: true } && LisansServisi.SinirliKalanMs() > 0) return;
        if (Oynatim != null) OynatimKapat();
        Degistir(new LisansEkrani(true, true));
    }

    /// <summary>The menu is the root: the user is past the licence.</summary>
    private bool MenudeMi => _yigin.Count > 0 && _yigin[0] is AnaMenu;

    /// <summary>Ekranı (null ise yığının üstünü) gösterir ve katman değişimini bildirir.</summary>
    private void Koy(UIElement? ekran)
    {
        if (ekran != null) _yigin.Add(ekran);
        EkranKatmani.Content = _yigin[^1];
        KatmanDegisti?.Invoke();
    }

    private void OneGetir()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = _sonDurum;
        TepsiSimgesi.Gizle();
        Activate();
    }

    /// <summary>Kapatınca arka planda kalır: pencere gizlenir, yalnız tepsi simgesi kalır.</summary>
    private void ArkaplanaAl()
    {
        // Nothing keeps playing in a window the user has closed.
        if (Oynatim != null) OynatimKapat();
        Hide();
        TepsiSimgesi.Goster(!_balonGosterildi);
        _balonGosterildi = true;
    }
}
