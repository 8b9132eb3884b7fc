using CyteNia.Arayuz;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Ana menü: her ekrana numaralı bir satır.</summary>
public class AnaMenu : Ekran
{
    public AnaMenu() : base(DilServisi.M("uygulama_adi"), false) => throw new NotImplementedException();
}
