using CyteNia.Arayuz;
using CyteNia.Modeller;

namespace CyteNia.Gorunumler;

/// <summary>Bir filmin ayrıntısı: afiş, künye, konu, oynat, favori, kayıt.</summary>
public class AyrintiEkrani : Ekran
{
    public AyrintiEkrani(Kaynak kaynak, Icerik icerik) : base(icerik.Ad) => throw new NotImplementedException();
}
