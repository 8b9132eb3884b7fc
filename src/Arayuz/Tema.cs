using System.Windows;
using System.Windows.Media;

namespace CyteNia.Arayuz;

/// <summary>Uygulamanın renkleri, yazı tipleri ve açık/koyu kipi.</summary>
public static class Tema
{
    public sealed class Palet
    {
        public string Ad = "";
        public Color Metin, MetinGuclu, Hata, OdaOrta, KenarBelirgin, Kenar, Vurgu, VurguCizgi;
    }

    public static Palet Acik { get; } = new() { Ad = "acik" };
    public static Palet Koyu { get; } = new() { Ad = "koyu" };
    public static Palet Aktif { get; private set; } = Koyu;

    public static Color Celik => throw new NotImplementedException();
    public static Color Yazi => throw new NotImplementedException();
    public static Color YaziSoft => throw new NotImplementedException();
    public static Color YaziParlak => throw new NotImplementedException();
    public static Color Vurgu => throw new NotImplementedException();
    public static Color VurguUstu => throw new NotImplementedException();
    public static Color VurguCizgi => throw new NotImplementedException();
    public static Color Hata => throw new NotImplementedException();
    public static Color Hairline => throw new NotImplementedException();
    public static Color HairlineAcik => throw new NotImplementedException();
    public static Color Kutu => throw new NotImplementedException();
    public static Color KutuYazi => throw new NotImplementedException();
    public static Color Panel => throw new NotImplementedException();
    public static Color PanelAcik => throw new NotImplementedException();
    public static Color ZeminAlt => throw new NotImplementedException();
    public static bool KoyuMu => throw new NotImplementedException();
    public static FontFamily GovdeYazi => throw new NotImplementedException();
    public static FontFamily BaslikYazi => throw new NotImplementedException();

    public static Brush Firca(Color renk) => throw new NotImplementedException();
    public static string Buyuk(string metin) => throw new NotImplementedException();
    public static void Baslat() => throw new NotImplementedException();
    public static void MenuStilleriniBagla(Application uygulama) => throw new NotImplementedException();
    public static void Uygula(Palet palet, bool kaydet) => throw new NotImplementedException();
    public static void KoyuKapsam(Window pencere) => throw new NotImplementedException();
    public static void Sec(string kip) => throw new NotImplementedException();
    public static string SeciliKip() => throw new NotImplementedException();
    public static bool SistemAcikMi() => throw new NotImplementedException();
    public static Color MenuZemin(Palet palet) => throw new NotImplementedException();
    public static Color MenuSecili(Palet palet) => throw new NotImplementedException();

    public static class Denetim
    {
        public static IEnumerable<(string ad, double oran, double esik)> Olc(Palet palet) => throw new NotImplementedException();
        public static void OdakDenetiminiAc() => throw new NotImplementedException();
        public static Color Bindir(Color ust, Color alt) => throw new NotImplementedException();
    }
}
