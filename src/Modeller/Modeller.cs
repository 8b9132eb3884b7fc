/*
 * Plain data models for sources, categories, content items, seasons, episodes and watch records.
 * Beyond stored properties, they derive a search-ready name, a rating check, a one-line info
 * string, composite lookup keys and watch progress.
 */
using System.Globalization;

namespace CyteNia.Modeller;

// ============================================================
// Kaynak
// ============================================================

public class Kaynak
{
    /// <summary>
    /// Defaults to a new GUID in "N" format, 32 hex digits without hyphens, so each new Kaynak gets
    /// its own id unless one is assigned.
    /// </summary>
    public string Kimlik { get; set; } = Guid.NewGuid().ToString("N");
    public string Ad { get; set; } = "";
    public KaynakTuru Tur { get; set; }

    public string Adres { get; set; } = "";
    public string KullaniciAdi { get; set; } = "";
    public string Parola { get; set; } = "";

    public DateTime EklenmeTarihi { get; set; } = DateTime.UtcNow;
    public DateTime? SonKullanim { get; set; }
    public string SonDurumOzeti { get; set; } = "";
    public bool Secili { get; set; }
}

// ============================================================
// Kategori / içerik
// ============================================================

public class Kategori
{
    public string Kimlik { get; set; } = "";
    public string Ad { get; set; } = "";
    public IcerikTuru Tur { get; set; }
}

public class Icerik
{
    public string Kimlik { get; set; } = "";
    public string Ad { get; set; } = "";
    public IcerikTuru Tur { get; set; }
    public string KategoriKimlik { get; set; } = "";
    public string GorselAdres { get; set; } = "";

    private string _adKaynak = "";
    private string _adSade = "";

    /// <summary>
    /// Caches Sadelestir's result together with the Ad it came from, so repeated reads skip the
    /// work. Changing Ad makes the next read recompute.
    /// </summary>
    public string AdSade
    {
        get
        {
            if (_adKaynak != Ad)
            {
                _adKaynak = Ad;
                _adSade = CyteNia.Servisler.AramaMetni.Sadelestir(Ad);
            }
            return _adSade;
        }
    }

    public string Uzanti { get; set; } = "";

    public string Ozet { get; set; } = "";
    public string Puan { get; set; } = "";
    public string Yil { get; set; } = "";
    public string TurAdi { get; set; } = "";
    public string Oyuncular { get; set; } = "";
    public string Yonetmen { get; set; } = "";
    public string ArkaGorsel { get; set; } = "";
    public int ToplamSaniye { get; set; }

    /// <summary>
    /// A missing, unparsable, zero or negative Puan counts as no rating.
    /// </summary>
    public bool PuanVar =>
        double.TryParse(Puan, NumberStyles.Any, CultureInfo.InvariantCulture, out var p) && p > 0;

    /// <summary>
    /// Example: Puan "7.8", Yil "2019", TurAdi "Dram" gives "7.8/10 · 2019 · Dram". A Yil of "None"
    /// or a blank field is left out, and with nothing present the result is empty.
    /// </summary>
    public string Kunye()
    {
        var parcalar = new List<string>();
        if (PuanVar) parcalar.Add(Puan + "/10");
        if (!string.IsNullOrWhiteSpace(Yil) && Yil != "None") parcalar.Add(Yil);
        if (!string.IsNullOrWhiteSpace(TurAdi)) parcalar.Add(TurAdi);
        return string.Join(" · ", parcalar);
    }

    /// <summary>
    /// Joins source id, the numeric IcerikTuru and the content id with '|', for example "abc|1|42".
    /// </summary>
    public string Anahtar(string kaynakKimlik)
        => $"{kaynakKimlik}|{(int)Tur}|{Kimlik}";
}

public class Sezon
{
    public int Numara { get; set; }
    public List<Bolum> Bolumler { get; set; } = new();
}

public class Bolum
{
    public string Kimlik { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Uzanti { get; set; } = "";
    public int SezonNo { get; set; }
    public int BolumNo { get; set; }
    public int ToplamSaniye { get; set; }

    /// <summary>
    /// Uses a fixed 2 in the type slot and adds the series id, so an episode key has four parts
    /// where a content key has three.
    /// </summary>
    public string Anahtar(string kaynakKimlik, string diziKimlik)
        => $"{kaynakKimlik}|2|{diziKimlik}|{Kimlik}";
}

// ============================================================
// İzleme
// ============================================================

public class IzlemeKaydi
{
    public string Anahtar { get; set; } = "";
    public string KaynakKimlik { get; set; } = "";
    public IcerikTuru Tur { get; set; }
    public string Ad { get; set; } = "";
    public string GorselAdres { get; set; } = "";
    public DateTime Zaman { get; set; } = DateTime.UtcNow;
    public int KonumSaniye { get; set; }
    public int ToplamSaniye { get; set; }
    public string OynatmaAdresi { get; set; } = "";

    /// <summary>
    /// Counts as finished within the last 30 seconds: with ToplamSaniye 3600, any KonumSaniye of
    /// 3570 or more is done. An unknown length of 0 never finishes.
    /// </summary>
    public bool Bitti => ToplamSaniye > 0 && KonumSaniye >= ToplamSaniye - 30;

    /// <summary>
    /// 100L keeps the product in long so a large KonumSaniye cannot overflow int. For example, 1800
    /// of 3600 gives 50, and a position past the end is clamped to 100.
    /// </summary>
    public int YuzdeTamamlanan =>
        ToplamSaniye <= 0 ? 0 : Math.Clamp((int)(100L * KonumSaniye / ToplamSaniye), 0, 100);
}
