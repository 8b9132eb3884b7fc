/*
 * Remote control for a selected cast device over HTTP. The chosen device's name, address and port
 * are kept in Ayarlar, and Secili rebuilds it from there. Command methods POST a JSON body to the
 * device's Kok plus a path and return true only for a success status. DurumAsync and IzlerAsync
 * GET state or track lists and parse them leniently, returning null when anything fails. All calls
 * share one HttpClient.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CyteNia.Servisler;

public static class YayinKomutu
{
    private const string AnahtarAd = "yayin_cihaz_ad";
    private const string AnahtarAdres = "yayin_cihaz_adres";
    private const string AnahtarKapi = "yayin_cihaz_kapi";
    private const string AnahtarSesAdimi = "ses_adimi";

    /// <summary>
    /// Shared by every call: 3 s to connect and 5 s per whole request, with pooled connections
    /// replaced after two minutes.
    /// </summary>
    private static readonly HttpClient _istemci = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(3),
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
    })
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    /// <summary>
    /// With no stored address there is no device. Otherwise the name falls back to the address and
    /// the port to YayinProtokolu.KomutKapisi when unset.
    /// </summary>
    public static YayinProtokolu.Cihaz? Secili()
    {
        var adres = Ayarlar.Metin(AnahtarAdres, "");
        if (string.IsNullOrEmpty(adres)) return null;
        return new YayinProtokolu.Cihaz
        {
            Ad = Ayarlar.Metin(AnahtarAd, adres),
            Adres = adres,
            Kapi = Ayarlar.Sayi(AnahtarKapi, YayinProtokolu.KomutKapisi),
        };
    }

    public static void Sec(YayinProtokolu.Cihaz cihaz)
    {
        Ayarlar.MetinYaz(AnahtarAd, cihaz.Ad);
        Ayarlar.MetinYaz(AnahtarAdres, cihaz.Adres);
        Ayarlar.SayiYaz(AnahtarKapi, cihaz.Kapi);
    }

    /// <summary>
    /// Removes all three keys, so Secili returns null afterwards.
    /// </summary>
    public static void Birak()
    {
        Ayarlar.Sil(AnahtarAd);
        Ayarlar.Sil(AnahtarAdres);
        Ayarlar.Sil(AnahtarKapi);
    }

    /// <summary>
    /// Keeps the volume step within 1 to 10 on both read and write; for example, 15 is stored as 10
    /// and a stored 0 reads as 1.
    /// </summary>
    public static int SesAdimi()
        => Math.Clamp(Ayarlar.Sayi(AnahtarSesAdimi, 1), 1, 10);

    public static void SesAdimiYaz(int adim)
        => Ayarlar.SayiYaz(AnahtarSesAdimi, Math.Clamp(adim, 1, 10));

    /// <summary>
    /// Sends every request field under lowercase JSON keys to /oynat.
    /// </summary>
    public static Task<bool> OynatAsync(YayinProtokolu.Cihaz cihaz, YayinProtokolu.Istek istek)
    {
        var govde = new Dictionary<string, object?>
        {
            ["ad"] = istek.Ad,
            ["adres"] = istek.Adres,
            ["tur"] = istek.Tur,
            ["anahtar"] = istek.Anahtar,
            ["kaynak"] = istek.Kaynak,
            ["gorsel"] = istek.Gorsel,
            ["kunye"] = istek.Kunye,
            ["toplam"] = istek.Toplam,
            ["konum"] = istek.Konum,
        };
        return GonderAsync(cihaz, "/oynat", JsonSerializer.Serialize(govde));
    }

    public static Task<bool> DuraklatDevamAsync(YayinProtokolu.Cihaz c)
        => GonderAsync(c, "/duraklat-devam", "{}");
    public static Task<bool> DurAsync(YayinProtokolu.Cihaz c)
        => GonderAsync(c, "/dur", "{}");
    public static Task<bool> EnBoyAsync(YayinProtokolu.Cihaz c)
        => GonderAsync(c, "/enboy", "{}");

    /// <summary>
    /// Negative targets are sent as 0, while AtlaAsync passes saniye as given, negatives included.
    /// </summary>
    public static Task<bool> KonumaAsync(YayinProtokolu.Cihaz c, int saniye)
        => GonderAsync(c, "/konum", JsonSerializer.Serialize(new { saniye = Math.Max(0, saniye) }));

    public static Task<bool> AtlaAsync(YayinProtokolu.Cihaz c, int saniye)
        => GonderAsync(c, "/atla", JsonSerializer.Serialize(new { saniye }));

    /// <summary>
    /// Any failure yields null: an unreachable device, a timeout, a non-success status
    /// (GetStringAsync throws on it) or invalid JSON.
    /// </summary>
    public static async Task<YayinProtokolu.Durum?> DurumAsync(YayinProtokolu.Cihaz cihaz)
    {
        try
        {
            using var veri = JsonDocument.Parse(
                await _istemci.GetStringAsync(cihaz.Kok + "/durum"));
            var j = veri.RootElement;
            return new YayinProtokolu.Durum
            {
                CihazAdi = Metin(j, "cihazAdi", cihaz.Ad),
                Ad = KaynakDogrulayici.Metin(j, "ad"),
                Oynuyor = Bayrak(j, "oynuyor"),
                IcerikVar = Bayrak(j, "icerikVar"),
                Konum = Sayi(j, "konum"),
                Sure = Sayi(j, "sure"),
                Canli = Bayrak(j, "canli"),
                EnBoy = KaynakDogrulayici.Metin(j, "enBoy"),
                Gorsel = KaynakDogrulayici.Metin(j, "gorsel"),
                Kunye = KaynakDogrulayici.Metin(j, "kunye"),
                SesYuzde = Sayi(j, "sesYuzde"),
                Sessiz = Bayrak(j, "sessiz"),
                SistemSesYuzde = j.TryGetProperty("sistemSesYuzde", out _) ? Sayi(j, "sistemSesYuzde") : -1,
                SistemSessiz = Bayrak(j, "sistemSessiz"),
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An empty or missing value gives varsayilan, which DurumAsync uses to fall back to the stored
    /// device name.
    /// </summary>
    private static string Metin(JsonElement j, string ad, string varsayilan)
    {
        var deger = KaynakDogrulayici.Metin(j, ad);
        return !string.IsNullOrEmpty(deger) ? deger : varsayilan;
    }

    /// <summary>
    /// Only a JSON true counts; false, a missing key or the string "true" all give false.
    /// </summary>
    private static bool Bayrak(JsonElement j, string ad)
        => j.TryGetProperty(ad, out var e) && e.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing key gives 0, and a numeric string such as "42" is parsed.
    /// </summary>
    private static int Sayi(JsonElement j, string ad)
    {
        if (!j.TryGetProperty(ad, out var e)) return 0;
        // A fractional number is cut to its whole part; a boolean or an object gives 0.
        return e.ValueKind == JsonValueKind.Number
            ? (int)e.GetDouble()
            : e.ValueKind == JsonValueKind.String && int.TryParse(e.GetString(), out var n) ? n : 0;
    }

    /// <summary>
    /// Exceptions such as timeouts or refused connections return false without a report. A
    /// non-success status is reported under a key built from path and status code, so BirKez can
    /// limit repeats for each path and code pair.
    /// </summary>
    private static async Task<bool> GonderAsync(YayinProtokolu.Cihaz cihaz, string yol, string govde)
    {
        try
        {
            using var icerik = new StringContent(govde, Encoding.UTF8);
            // Replaces the text/plain header that StringContent sets, leaving application/json
            // with no charset parameter.
            icerik.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            using var cevap = await _istemci.PostAsync(cihaz.Kok + yol, icerik);
            if (!cevap.IsSuccessStatusCode)
            {
                var kod = ((int)cevap.StatusCode).ToString();
                if (TaniServisi.BirKez("yayin-gonder komut " + yol + " " + kod))
                    TaniServisi.Bildir("yayin-gonder", "komut-basarisiz " + kod, "bilgi");
            }
            return cevap.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A null dil is sent as an empty string; kapat defaults to false.
    /// </summary>
    public static Task<bool> IzSecAsync(YayinProtokolu.Cihaz c, string tur, string dil, bool kapat = false)
    => GonderAsync(c, "/iz-sec", JsonSerializer.Serialize(new
    {
        tur,
        dil = dil ?? "",
        kapat
    }));

    public static Task<bool> SessizAsync(YayinProtokolu.Cihaz c, string hedef = "")
        => GonderAsync(c, "/sessiz", JsonSerializer.Serialize(new { hedef = hedef ?? "" }));

    /// <summary>
    /// Sends adim, yuzde and hedef in one body, with defaults 0 and -1 passed as they are and a
    /// null hedef turned into an empty string.
    /// </summary>
    public static Task<bool> SesAsync(YayinProtokolu.Cihaz c, int adim = 0, int yuzde = -1, string hedef = "")
        => GonderAsync(c, "/ses", JsonSerializer.Serialize(new { adim, yuzde, hedef = hedef ?? "" }));

    /// <summary>Cihazın o an var olan seslerini ve altyazılarını sorar; cihaz ulaşılmazsa null.</summary>
    public static async Task<YayinProtokolu.Izler?> IzlerAsync(YayinProtokolu.Cihaz cihaz)
    {
        // altyaziKapali is true only for a JSON true, and an absent or non-array ses or altyazi
        // leaves that list empty.
        try
        {
            using var veri = JsonDocument.Parse(
                await _istemci.GetStringAsync(cihaz.Kok + "/izler"));
            var kok = veri.RootElement;
            var izler = new YayinProtokolu.Izler
            {
                AltyaziKapali = kok.TryGetProperty("altyaziKapali", out var ak)
                    && ak.ValueKind == JsonValueKind.True,
            };
            IzleriOku(kok, "ses", izler.Ses);
            IzleriOku(kok, "altyazi", izler.Altyazi);
            return izler;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Appends one Iz per array element in order. Secili is true only for a JSON true.
    /// </summary>
    private static void IzleriOku(JsonElement kok, string ad, List<YayinProtokolu.Iz> hedef)
    {
        if (!kok.TryGetProperty(ad, out var dizi) || dizi.ValueKind != JsonValueKind.Array)
            return;
        foreach (var iz in dizi.EnumerateArray())
        {
            hedef.Add(new YayinProtokolu.Iz
            {
                Dil = KaynakDogrulayici.Metin(iz, "dil"),
                Etiket = KaynakDogrulayici.Metin(iz, "etiket"),
                Secili = iz.TryGetProperty("secili", out var s) && s.ValueKind == JsonValueKind.True,
            });
        }
    }
}
