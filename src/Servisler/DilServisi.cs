using System.Globalization;
using System.Text.Json;

namespace CyteNia.Servisler;

/// <summary>Arayüz metinleri, etkin dilde. Her dilin metinleri derlemeye gömülü
/// <c>Diller/&lt;kod&gt;.json</c> dosyasında, düz bir anahtar → metin nesnesi olarak durur.</summary>
public static class DilServisi
{
    private const string AyarDil = "arayuz_dili";

    /// <summary>Seçilebilen diller; boş kodlu ilk satır sistem dilidir (adı ekranda çevrilir).</summary>
    public static (string Kod, string? Ad)[] Diller { get; } = [("", null), ("tr", "Türkçe"), ("en", "English")];

    /// <summary>Dil seçimi değişince tetiklenir.</summary>
    public static event Action? Degisti;

    // Both languages are read once; a missing or broken file leaves that language empty so the
    // lookup falls back to the other one, then to the key.
    private static readonly Dictionary<string, Dictionary<string, string>> Metinler =
        Diller.Where(d => d.Kod.Length > 0).ToDictionary(d => d.Kod, d => Oku(d.Kod));

    /// <summary>Anahtarın etkin dildeki metni, değerlerle biçimlenmiş. Etkin dilde yoksa öteki
    /// dildeki, o da yoksa anahtarın kendisi döner.</summary>
    public static string M(string anahtar, params object[] degerler)
    {
        var metin = Bul(anahtar) ?? anahtar;
        return degerler.Length == 0 ? metin : string.Format(metin, degerler);
    }

    /// <summary>Etkin dil: seçilen dil; seçim yoksa Diller'de bulunan sistem arayüz dili; o da yoksa İngilizce.</summary>
    public static string EtkinKod()
    {
        var secili = SeciliKod();
        if (secili != null && Metinler.ContainsKey(secili)) return secili;
        var sistem = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Metinler.ContainsKey(sistem) ? sistem : "en";
    }

    /// <summary>Kullanıcının seçtiği dil; sistem dili kullanılıyorsa null.</summary>
    public static string? SeciliKod()
    {
        var kod = Ayarlar.Metin(AyarDil);
        return kod.Length == 0 ? null : kod;
    }

    /// <summary>Dili seçer ve saklar; boş kod sistem dilidir.</summary>
    public static void Sec(string? kod)
    {
        Ayarlar.MetinYaz(AyarDil, kod ?? "");
        Degisti?.Invoke();
    }

    /// <summary>Hesap sunucusu yanıtının kullanıcıya gösterilecek metni: koda ait bir
    /// <c>sunucu_&lt;kod&gt;</c> metni varsa o, yoksa sunucunun kendi iletisi, o da boşsa genel hata metni.</summary>
    public static string SunucuMetni(string kod, string mesaj)
    {
        var metin = kod.Length > 0 ? Bul("sunucu_" + kod) : null;
        return metin ?? (string.IsNullOrWhiteSpace(mesaj) ? M("hata_bilinmeyen") : mesaj);
    }

    private static string? Bul(string anahtar)
    {
        var kod = EtkinKod();
        if (Metinler[kod].TryGetValue(anahtar, out var metin)) return metin;
        // Only two languages exist, so "the other one" is the fallback.
        return Metinler[kod == "tr" ? "en" : "tr"].GetValueOrDefault(anahtar);
    }

    private static Dictionary<string, string> Oku(string kod)
    {
        // Only the log is written here: TaniServisi reads EtkinKod, which would re-enter this
        // type while its static fields are still being set up.
        try
        {
            using var akis = typeof(DilServisi).Assembly.GetManifestResourceStream($"CyteNia.Diller.{kod}.json");
            if (akis != null) return JsonSerializer.Deserialize<Dictionary<string, string>>(akis) ?? new();
            Gunluk.Uyari("Dil dosyasi yok: " + kod);
        }
        catch (Exception ex) { Gunluk.Uyari("Dil dosyasi okunamadi: " + kod + " " + ex.GetType().Name); }
        return new();
    }
}
