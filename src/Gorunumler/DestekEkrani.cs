using CyteNia.Arayuz;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Destek talepleri ve yazışmaları.</summary>
public class DestekEkrani : Ekran
{
    public DestekEkrani() : base(DilServisi.M("destek")) => throw new NotImplementedException();
}
