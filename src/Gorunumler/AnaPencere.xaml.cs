using System.Windows;
using CyteNia.Arayuz;

namespace CyteNia.Gorunumler;

/// <summary>Ana pencere: ekran yığını ve üstünde oynatım katmanı.</summary>
public partial class AnaPencere : Window
{
    internal static AnaPencere? Ornek { get; private set; }

    public static event Action? KatmanDegisti;

    public AnaPencere()
    {
        InitializeComponent();
        Ornek = this;
        OynatimKur();
    }

    /// <summary>The player layer's own setup (AnaPencere.Oynatim.cs).</summary>
    partial void OynatimKur();

    public static void Ac(Ekran ekran) { KatmanDegisti?.Invoke(); throw new NotImplementedException(); }
    public static void Degistir(UIElement ekran) => throw new NotImplementedException();
    public static void Geri() => throw new NotImplementedException();
    public static void MenuyeDon() => throw new NotImplementedException();
    public static void OneCagir() => throw new NotImplementedException();
}
