using System.Windows;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Ana pencerenin oynatım katmanı ve küçük oynatıcı.</summary>
public partial class AnaPencere
{
    private static OynatimEkrani? _oynatim;
    private static KucukOynaticiPenceresi? _kucuk;

    public static OynatimEkrani? Oynatim => _oynatim;
    public static bool KucukMu => _kucuk != null;

    partial void OynatimKur()
    {
        // Simge durumuna küçültmek de oynatıcıdan ayrılmaktır.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized) OynatimdanAyril();
        };
        // Program kapanırken geçmiş ve oynatma bayrağı yazılır, küçük pencere de kapanır.
        Closed += (_, _) => OynatimKapat();
    }

    /// <summary>Yeni oynatıcıyı katmana koyar; pencere yoksa ya da lisanstan geçilmediyse false.</summary>
    internal static bool OynatimYerlestir(OynatimEkrani oynatim)
    {
        // Like screens, playback opens only past the licence (the menu is the root), so a remote
        // start cannot play over the splash or the licence screen.
        if (Ornek is not { MenudeMi: true } p) return false;
        _oynatim = oynatim;
        p.OynatimKatmani.Children.Add(oynatim);
        p.OynatimKatmani.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Geri ya da simge durumu: küçük oynatıcı açıksa görüntü KucukOynaticiPenceresi'ne geçer ve
    /// oynatım sürer; kapalıysa oynatım kapanır.
    /// </summary>
    internal static void OynatimdanAyril()
    {
        if (_oynatim is not { } o || KucukMu || Ornek is not { } p) return;
        if (!Ayarlar.KucukOynatici)
        {
            OynatimKapat();
            return;
        }

        var kucuk = new KucukOynaticiPenceresi();
        kucuk.Yerlestir(p);
        kucuk.Icerik = o.VideoAyir();
        // Kullanıcı küçük pencereyi kapattı: pencere zaten kapanmakta, yalnız oynatım kapanır.
        kucuk.KullaniciKapatti += () =>
        {
            _kucuk = null;
            OynatimKapat();
        };
        _kucuk = kucuk;
        p.OynatimKatmani.Visibility = Visibility.Collapsed;
        kucuk.Show();
        KatmanDegisti?.Invoke();
    }

    public static void OynatimKapat()
    {
        if (_oynatim is not { } o) return;
        _oynatim = null;
        if (_kucuk is { } k)
        {
            _kucuk = null;
            // İçerik önce sökülür ki Close, KullaniciKapatti'yı yeniden tetiklemesin.
            k.Icerik = null;
            k.Close();
        }

        o.Kapat();
        if (Ornek is { } p)
        {
            p.OynatimKatmani.Children.Clear();
            p.OynatimKatmani.Visibility = Visibility.Collapsed;
        }

        KatmanDegisti?.Invoke();
    }

    public static void TamEkranaDon()
    {
        if (_oynatim is not { } o || _kucuk is not { } k || Ornek is not { } p) return;
        _kucuk = null;
        k.Icerik = null;
        k.Close();
        o.VideoTak();
        p.OynatimKatmani.Visibility = Visibility.Visible;
        p.OneGetir();
        o.Focus();
    }
}
