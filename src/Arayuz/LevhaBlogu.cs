using System.Windows;

namespace CyteNia.Arayuz;

/// <summary>Menü satırının solundaki numaralı levha.</summary>
public class LevhaBlogu : FrameworkElement
{
    public LevhaBlogu(int sira, double genislik, double yukseklik) => throw new NotImplementedException();

    public void Ileri(bool ileri) => throw new NotImplementedException();
}
