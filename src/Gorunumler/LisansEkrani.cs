using CyteNia.Arayuz;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Lisans kararı ve bu cihazın anahtarı.</summary>
public class LisansEkrani : Ekran
{
    public LisansEkrani(bool acilis, bool kilit) : base(DilServisi.M("lisans"), !acilis) => throw new NotImplementedException();
}
