/*
 * Applies the current theme to a window's native frame through DwmSetWindowAttribute. It sets dark
 * mode from Tema.KoyuMu, then the caption, border and text colours taken from Tema, each packed
 * into a COLORREF integer by Colorref. Any exception is written to Gunluk instead of propagating.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using CyteNia.Servisler;

namespace CyteNia.Arayuz;

/// <summary>
/// Pencerenin Windows cercevesini (koyu kip, baslik, kenar ve yazi renkleri) temaya uydurur.
/// </summary>
public static class PencereCercevesi
{
    private const int KoyuKip = 20;
    private const int KoyuKipEski = 19;
    private const int KenarRengi = 34;
    private const int BaslikRengi = 35;
    private const int YaziRengi = 36;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint pencere, int ozellik, ref int deger, int boyut);

    public static void Uygula(Window pencere)
    {
        try
        {
            // EnsureHandle creates the native window handle if it does not exist yet, so this can
            // be called before the window is shown.
            var tutacak = new WindowInteropHelper(pencere).EnsureHandle();

            int koyu = Tema.KoyuMu ? 1 : 0;
            // A nonzero result from the first attribute makes it retry with KoyuKipEski; the
            // result of that second call is not checked.
            if (DwmSetWindowAttribute(tutacak, KoyuKip, ref koyu, sizeof(int)) != 0)
            {
                DwmSetWindowAttribute(tutacak, KoyuKipEski, ref koyu, sizeof(int));
            }

            // For example R=0x12, G=0x34, B=0x56 becomes 0x563412 through Colorref.
            int zemin = Colorref(Tema.ZeminAlt);
            int kenar = Colorref(Tema.Denetim.Bindir(Tema.HairlineAcik, Tema.ZeminAlt));
            int yazi = Colorref(Tema.YaziParlak);
            // The results of the three colour calls are not checked; only an exception reaches the
            // catch block.
            DwmSetWindowAttribute(tutacak, BaslikRengi, ref zemin, sizeof(int));
            DwmSetWindowAttribute(tutacak, KenarRengi, ref kenar, sizeof(int));
            DwmSetWindowAttribute(tutacak, YaziRengi, ref yazi, sizeof(int));
        }
        // Eski/desteklenmeyen Windows'ta DWM ozelligi yok - acilis bozulmaz, yalniz gunluge yazilir
        catch (Exception ex)
        {
            Gunluk.Yaz("Pencere cercevesi temaya uydurulamadi: " + ex.Message);
        }
    }

    // COLORREF bayt sirasi BGR'dir, tema rengi RGB yazildigindan donusturulur
    private static int Colorref(System.Windows.Media.Color r) => r.R | (r.G << 8) | (r.B << 16);
}
