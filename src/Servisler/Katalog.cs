using CyteNia.Modeller;

namespace CyteNia.Servisler;

/// <summary>
/// Admin panelden gelen kategori/icerik snapshot'i
/// Zaman = onbellege yazilma/okunma zamani (UTC)
/// </summary>
public record Katalog(List<Kategori> Kategoriler, List<Icerik> Icerikler, DateTime Zaman)
{
    /// <summary>
    /// Bos looks only at content items. A catalogue with categories but no items still counts as
    /// empty.
    /// </summary>
    public bool Bos => Icerikler.Count == 0;
    /// <summary>
    /// This is only valid if Zaman is UTC. A local-time value would skew the age by the UTC offset.
    /// </summary>
    public TimeSpan Yas => DateTime.UtcNow - Zaman;
}
