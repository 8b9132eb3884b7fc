/*
 * Each call builds a fresh JSON body holding the device token, adds its fields, sends it to a
 * named endpoint through HesapServisi.GonderAsync and reads the reply into the classes below.
 * Except in YanitlaAsync, success also needs the expected data to be read from the reply; the
 * sender's message is passed back either way.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyteNia.Servisler;

/// <summary>Destek talepleri: hesap sunucusuna HesapServisi'nin istek yoluyla, bu cihazın
/// oturumuyla gider; talepler hesaba bağlıdır.</summary>
public static class IletisimServisi
{
    // The DTOs hold public fields; the server's camelCase names map onto them.
    private static readonly JsonSerializerOptions Secenek = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

    /// <summary>Bu hesabın talepleri, en yeni önce (sunucunun sırası).</summary>
    public static async Task<(bool ok, string mesaj, List<DestekTalebi> talepler)> TaleplerAsync()
    {
        var (ok, mesaj, veri, _) = await HesapServisi.GonderAsync("destek-talepler", Govde());
        // A reply without a readable talepler array gives ok false and an empty list, never null.
        var liste = ok ? veri?["talepler"]?.Deserialize<List<DestekTalebi>>(Secenek) : null;
        return (liste != null, mesaj, liste ?? []);
    }

    /// <summary>Bir talebin mesajları.</summary>
    public static async Task<(bool ok, string mesaj, DestekYazismasi? yazisma)> YazismaAsync(int id)
    {
        var govde = Govde();
        govde["id"] = id;
        var (ok, mesaj, veri, _) = await HesapServisi.GonderAsync("destek-talep", govde);
        var yazisma = ok ? veri?.Deserialize<DestekYazismasi>(Secenek) : null;
        return (yazisma != null, mesaj, yazisma);
    }

    /// <summary>Yeni talep açar; dönen: açılan talebin kimliği.</summary>
    public static async Task<(bool ok, string mesaj, int id)> TalepAcAsync(string konu, string metin)
    {
        var govde = Govde();
        // Trimmed before sending; a null konu or metin throws before any request is made.
        govde["konu"] = konu.Trim();
        govde["metin"] = metin.Trim();
        var (ok, mesaj, veri, _) = await HesapServisi.GonderAsync("destek-talep-ac", govde);
        // The id counts only when it is a JSON integer; anything else becomes 0, which fails the
        // result even if the server said ok.
        var id = veri?["id"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
        return (ok && id > 0, mesaj, id);
    }

    /// <summary>Talebe yanıt yazar.</summary>
    public static async Task<(bool ok, string mesaj)> YanitlaAsync(int id, string metin)
    {
        var govde = Govde();
        govde["id"] = id;
        govde["metin"] = metin.Trim();
        var (ok, mesaj, _, _) = await HesapServisi.GonderAsync("destek-yanitla", govde);
        return (ok, mesaj);
    }

    private static JsonObject Govde() => new() { ["cihazToken"] = HesapServisi.Token };
}

/// <summary>
/// Durum stays the raw number the server sends; Guncelleme stays null when the reply omits it or
/// sends null.
/// </summary>
public sealed class DestekTalebi
{
    public int Id;
    public string TalepNo = "";
    public string Konu = "";
    public int Durum;
    public DateTime Tarih;
    public DateTime? Guncelleme;
}

public sealed class DestekMesaji
{
    public bool Biz;
    public string Gonderen = "";
    public string Metin = "";
    public DateTime Tarih;
}

public sealed class DestekYazismasi
{
    public int Id;
    public string TalepNo = "";
    public string Konu = "";
    public int Durum;
    /// <summary>
    /// Starts empty, so a reply that omits the messages still gives a usable list.
    /// </summary>
    public List<DestekMesaji> Mesajlar = [];
}
