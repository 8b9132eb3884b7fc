using System.Collections.Generic;
using System.Threading.Tasks;
using CyteNia.Modeller;

namespace CyteNia.Servisler;

/// <summary>
/// Bir kaynağın içerik ağacı. Xtream portal API'si de düz M3U dosyası da aynı yüzeyi
/// konuşur.
/// </summary>
public interface IIcerikIstemcisi
{
    /// <summary>
    /// Both Xtream and M3U sources answer through this surface, so callers never branch on
    /// KaynakTuru.
    /// </summary>
    Task<List<Kategori>> KategorilerAsync(IcerikTuru tur);

    /// <param name="kategoriKimlik">Verilmezse türün tamamı.</param>
    Task<List<Icerik>> IceriklerAsync(IcerikTuru tur, string? kategoriKimlik = null);

    /// <param name="diziKimlik">Sezonları istenen dizinin kimliği.</param>
    Task<List<Sezon>> SezonlarAsync(string diziKimlik);

    /// <summary>Canlı kanalın çalınabilir adresi.</summary>
    string CanliAdres(string streamId, string uzanti = "ts");

    /// <summary>Filmin çalınabilir adresi.</summary>
    string FilmAdres(string streamId, string uzanti);

    /// <summary>Bölümün çalınabilir adresi.</summary>
    string BolumAdres(string bolumKimlik, string uzanti);
}
