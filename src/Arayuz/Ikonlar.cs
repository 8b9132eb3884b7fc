using System.Windows;
using System.Windows.Media;

namespace CyteNia.Arayuz;

/// <summary>Uygulamanın çizgi simgeleri.</summary>
public static class Ikonlar
{
    public enum Simge
    {
        Geri, YildizDolu, YildizBos, Oynat, Duraklat, GeriSar, IleriSar, OncekiOge, SonrakiOge,
        Kaldir, SesAzalt, Sessiz, SesArtir, Ses, Altyazi, EnBoy, Onay,
    }

    public static FrameworkElement Gorsel(Simge simge, double boy, double kalinlik = 1.6) => throw new NotImplementedException();
    public static ImageSource Ciz(Simge simge, Brush firca, double kalinlik) => throw new NotImplementedException();
}
