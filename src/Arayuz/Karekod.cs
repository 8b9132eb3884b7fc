using System.Windows.Media;

namespace CyteNia.Arayuz;

/// <summary>Metnin karekodunu çizer.</summary>
public static class Karekod
{
    public static ImageSource Ciz(string icerik, int boyut) => throw new NotImplementedException();
}
