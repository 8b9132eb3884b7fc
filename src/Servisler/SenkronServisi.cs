using CyteNia.Modeller;

namespace CyteNia.Servisler;

/// <summary>Seçili kaynağın kataloğunu arka planda güncel tutar.</summary>
public static class SenkronServisi
{
    public static event Action<IcerikTuru>? Tazelendi;

    public static void Baslat(bool zorla) { Tazelendi?.Invoke(IcerikTuru.Canli); throw new NotImplementedException(); }
}
