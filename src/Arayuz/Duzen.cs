using System.Windows;
using System.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;

namespace CyteNia.Arayuz;

/// <summary>Ekranların ortak yapı taşları.</summary>
public static class Duzen
{
    public static TextBlock AltBaslik(string metin) => throw new NotImplementedException();
    public static TextBox Alan() => throw new NotImplementedException();
    public static PasswordBox ParolaAlani() => throw new NotImplementedException();
    public static StackPanel BosDurum(string baslik, string aciklama) => throw new NotImplementedException();
    public static Button Dugme(string yazi, RoutedEventHandler tiklama, bool birincil = false) => throw new NotImplementedException();
    public static TextBlock Etiket(string metin) => throw new NotImplementedException();
    public static Button IkonDugme(Ikonlar.Simge simge, string ad, RoutedEventHandler? tiklama) => throw new NotImplementedException();
    public static Grid IpucluAlan(string ipucu, out TextBox kutu) => throw new NotImplementedException();
    public static Border Kutu(UIElement icerik, double ic) => throw new NotImplementedException();
    public static Button SarmaDugmesi(bool ileri, RoutedEventHandler tiklama) => throw new NotImplementedException();
    public static bool SatiraOdaklan(ListBox liste) => throw new NotImplementedException();
    public static string SureyiYaz(int saniye) => throw new NotImplementedException();
}
