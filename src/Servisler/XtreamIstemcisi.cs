/*
 * Fetches an Xtream Codes panel's catalogue over player_api.php as JSON and builds playback
 * addresses from the same source credentials. Each request gets its own HttpClient from
 * YeniIstemci. Category, list and season calls catch their errors, report them through TaniServisi
 * and return empty lists. HamIceriklerAsync instead returns raw bytes, charset and fingerprint and
 * lets errors reach the caller, while IcerikleriCozAsync decodes such bytes later. Ayristir
 * records panel-supplied direct addresses in _dogrudanAdres, and the address methods prefer them,
 * so a list must be parsed before those addresses are used.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CyteNia.Modeller;

namespace CyteNia.Servisler;

/// <summary>
/// Xtream Codes istemcisi. player_api.php uzerinden JSON katalog ceker ve oynatma adreslerini kurar.
/// </summary>
public class XtreamIstemcisi : IIcerikIstemcisi
{
    /// <summary>
    /// Sent as the User-Agent by the default client, and also handed to an AgKabugu factory when
    /// one is set.
    /// </summary>
    private const string KullaniciAjani = "VLC/3.0.20 LibVLC/3.0.20";

    /// <summary>
    /// Her istek icin yeni istemci. Ag kabugu bir uretec verdiyse o kullanilir; yoksa yonlendirmeyi izleyen,
    /// 40 sn zaman asimli ve VLC kullanici ajanli varsayilan istemci kurulur.
    /// </summary>
    private static HttpClient YeniIstemci()
    {
        // When a factory is set, its client is returned as is, so the redirect and 40-second
        // timeout settings below do not apply to it.
        var uretec = AgKabugu.IstemciUreteci;
        if (uretec != null) return uretec.Invoke(KullaniciAjani);
        var istemci = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
        })
        {
            Timeout = System.TimeSpan.FromSeconds(40),
        };
        istemci.DefaultRequestHeaders.UserAgent.ParseAdd(KullaniciAjani);
        return istemci;
    }

    /// <summary>
    /// Supplies the credentials that Uc and the playback address methods put into every URL.
    /// </summary>
    private readonly Kaynak _kaynak;
    private readonly string _taban;
    // Katalog cevabinda gelen dogrudan (direct_source) adresler; icerik kimligine gore saklanir.
    private readonly System.Collections.Generic.Dictionary<string, string> _dogrudanAdres = new();

    public XtreamIstemcisi(Kaynak kaynak)
    {
        _kaynak = kaynak;
        // Every API and playback URL is built on this base instead of the raw kaynak.Adres.
        _taban = KaynakDogrulayici.XtreamTemizle(kaynak.Adres);
    }

    /// <summary>player_api.php adresi; kullanici adi ve parola kacislanir, ek parametre sona eklenir.</summary>
    private string Uc(string eylem, string ekParam = null) =>
        $"{_taban}/player_api.php?username={System.Uri.EscapeDataString(_kaynak.KullaniciAdi)}&password={System.Uri.EscapeDataString(_kaynak.Parola)}&action={eylem}" + ekParam;

    /// <summary>GET istegi ve metin cevabi. Basarisiz HTTP kodu bir kez bildirilir, sonra hata firlatilir.</summary>
    private async Task<string> GetirAsync(string adres)
    {
        // The client is disposed when the method returns, so no connection is shared between
        // requests.
        using var istemci = YeniIstemci();
        using var cevap = await istemci.GetAsync(adres);
        // The report key includes the status code, so each distinct code is reported once;
        // EnsureSuccessStatusCode then throws an HttpRequestException carrying that code, which
        // KoduBildirildi uses to skip a second report.
        if (!cevap.IsSuccessStatusCode && TaniServisi.BirKez("senkron xtream http " + (int)cevap.StatusCode)) TaniServisi.Bildir("senkron", "xtream http " + (int)cevap.StatusCode, "hata");
        cevap.EnsureSuccessStatusCode();
        return await cevap.Content.ReadAsStringAsync();
    }

    /// <summary>Katalog hatasinin HTTP kodu varsa o kod zaten bildirildi; genel bildirimi atla.</summary>
    private static bool KoduBildirildi(System.Exception e) => e is System.Net.Http.HttpRequestException r && r.StatusCode != null;

    /// <summary>
    /// All field reads go through KaynakDogrulayici.Metin, so Sayi and the address logic share its
    /// handling of missing or non-string fields.
    /// </summary>
    private static string Metin(JsonElement n, string ad) => KaynakDogrulayici.Metin(n, ad);

    /// <summary>Alanin tamsayi degeri; cevrilemezse sifir.</summary>
    private static int Sayi(JsonElement n, string ad) => int.TryParse(Metin(n, ad), out var s) ? s : 0;

    /// <summary>Turun kategorileri. Hata olursa bos liste doner.</summary>
    public async Task<List<Kategori>> KategorilerAsync(IcerikTuru tur)
    {
        // Any type that is neither Canli nor Film is treated as series.
        string eylem = tur switch
        {
            IcerikTuru.Canli => "get_live_categories",
            IcerikTuru.Film => "get_vod_categories",
            _ => "get_series_categories"
        };
        try
        {
            string govde = await GetirAsync(Uc(eylem));
            // JSON parsing runs on the thread pool, away from the calling context.
            return await Task.Run(() =>
            {
                var sonuc = new List<Kategori>();
                using var belge = JsonDocument.Parse(govde);
                // Cevap dizi degilse bicim hatasi bir kez bildirilir ve bos liste doner.
                if (belge.RootElement.ValueKind != JsonValueKind.Array) { if (TaniServisi.BirKez("senkron kategori bicim " + tur)) TaniServisi.Bildir("senkron", "kategori bicim " + tur, "hata"); return sonuc; }
                // Each array element becomes one category tagged with the requested type.
                foreach (var k in belge.RootElement.EnumerateArray())
                    sonuc.Add(new Kategori { Kimlik = Metin(k, "category_id"), Ad = Metin(k, "category_name"), Tur = tur });
                return sonuc;
            });
        }
        catch (System.Exception ex)
        {
            Gunluk.Uyari($"Kategori alinamadi ({tur}): {ex.Message}");
            // Errors carrying an HTTP status code were already reported in GetirAsync, so only
            // other exception types are reported here, once per type and exception name.
            if (!KoduBildirildi(ex) && TaniServisi.BirKez("senkron kategori " + tur + " " + ex.GetType().Name)) TaniServisi.Bildir("senkron", "kategori " + tur + " " + ex.GetType().Name, TaniServisi.SeviyeSec(ex));
            return new List<Kategori>();
        }
    }

    /// <summary>Turun tam liste eylemi.</summary>
    private static string Eylem(IcerikTuru tur) => tur switch
    {
        IcerikTuru.Canli => "get_live_streams",
        IcerikTuru.Film => "get_vod_streams",
        _ => "get_series"
    };

    /// <summary>Bir turun icerik listesi; kategori verilirse yalniz o kategori. Hata olursa bos liste doner.</summary>
    public async Task<List<Icerik>> IceriklerAsync(IcerikTuru tur, string kategoriKimlik = null)
    {
        // An empty or null category asks the panel for the whole list; otherwise the id is
        // escaped, because Uc appends ekParam without escaping it.
        string ek = string.IsNullOrEmpty(kategoriKimlik) ? "" : "&category_id=" + System.Uri.EscapeDataString(kategoriKimlik);
        try
        {
            string govde = await GetirAsync(Uc(Eylem(tur), ek));
            // For example, tur Film with category "5" requests
            // action=get_vod_streams&category_id=5.
            return await Task.Run(() => Ayristir(tur, govde));
        } catch (System.Exception ex)
        {
            Gunluk.Uyari($"Icerik alinamadi ({tur}): {ex.Message}");
            if (!KoduBildirildi(ex) && TaniServisi.BirKez("senkron icerik " + tur + " " + ex.GetType().Name)) TaniServisi.Bildir("senkron", "icerik " + tur + " " + ex.GetType().Name, TaniServisi.SeviyeSec(ex));
            return new List<Icerik>();
        }
    }

    /// <summary>Turun ham liste cevabi, cevabin karakter kumesi ve ham baytlardan hesaplanan katalog parmak izi. Hatalar cagirana gecer.</summary>
    public async Task<(byte[] ham, string karakter, string parmakIzi)> HamIceriklerAsync(IcerikTuru tur)
    {
        // Same request path as GetirAsync, but the body is kept as bytes and exceptions are not
        // caught.
        using var istemci = YeniIstemci();
        using var cevap = await istemci.GetAsync(Uc(Eylem(tur)));
        if (!cevap.IsSuccessStatusCode && TaniServisi.BirKez("senkron xtream http " + (int)cevap.StatusCode)) TaniServisi.Bildir("senkron", "xtream http " + (int)cevap.StatusCode, "hata");
        cevap.EnsureSuccessStatusCode();
        byte[] ham = await cevap.Content.ReadAsByteArrayAsync();
        // May be null when the response has no Content-Type or charset; IcerikleriCozAsync then
        // falls back to UTF-8.
        string karakter = cevap.Content.Headers.ContentType?.CharSet;
        // The fingerprint is computed from the undecoded bytes, so it does not depend on how the
        // charset is later interpreted.
        string parmak = await Task.Run(() => KatalogParmakIzi.Hesapla(ham, tur));
        return (ham, karakter, parmak);
    }

    /// <summary>Ham baytlari bildirilen karakter kumesiyle (yoksa UTF-8) cozer ve ayristirir. Hata olursa bos liste doner.</summary>
    public async Task<List<Icerik>> IcerikleriCozAsync(IcerikTuru tur, byte[] ham, string karakter)
    {
        // Takes the bytes and charset returned by HamIceriklerAsync and reports failures the same
        // way as IceriklerAsync.
        try
        {
            return await Task.Run(() =>
            {
                // Quotes and spaces are trimmed from the charset first, so a header value such as
                // "\"utf-8\"" still resolves.
                var kodlama = Encoding.UTF8;
                // Bildirilen karakter kumesi gecerliyse kullanilir.
                if (!string.IsNullOrWhiteSpace(karakter))
                    try { kodlama = Encoding.GetEncoding(karakter.Trim('"', ' ')); } catch { /* bilinmeyen karakter kumesi: utf-8 kalir. */ }
                string govde;
                // Bayt sirasi isareti varsa kodlamayi o belirler.
                using (var akis = new MemoryStream(ham, writable: false))
                using (var okuyucu = new StreamReader(akis, kodlama, detectEncodingFromByteOrderMarks: true))
                    govde = okuyucu.ReadToEnd();
                // Parsing goes through Ayristir, so this path also fills _dogrudanAdres.
                return Ayristir(tur, govde);
            });
        } catch (System.Exception ex)
        {
            Gunluk.Uyari($"Icerik alinamadi ({tur}): {ex.Message}");
            if (!KoduBildirildi(ex) && TaniServisi.BirKez("senkron icerik " + tur + " " + ex.GetType().Name)) TaniServisi.Bildir("senkron", "icerik " + tur + " " + ex.GetType().Name, TaniServisi.SeviyeSec(ex));
            return new List<Icerik>();
        }
    }

    // Liste cevabini icerik kayitlarina cevirir; dogrudan adresleri de saklar.
    private List<Icerik> Ayristir(IcerikTuru tur, string govde)
    {
        // Parse errors throw out of this method and are caught and reported by the public caller.
        var sonuc = new List<Icerik>();
        using var belge = JsonDocument.Parse(govde);
        // Cevap dizi degilse bicim hatasi bir kez bildirilir ve bos liste doner.
        if (belge.RootElement.ValueKind != JsonValueKind.Array) { if (TaniServisi.BirKez("senkron icerik bicim " + tur)) TaniServisi.Bildir("senkron", "icerik bicim " + tur, "hata"); return sonuc; }
        foreach (var n in belge.RootElement.EnumerateArray())
        {
            // Series rows are keyed by series_id and other rows by stream_id; rows without an id
            // are skipped and store no direct address.
            string kimlik = tur == IcerikTuru.Dizi ? Metin(n, "series_id") : Metin(n, "stream_id");
            if (string.IsNullOrEmpty(kimlik)) continue;
                    // Panel http(s) dogrudan kaynak verdiyse oynatma adresi olarak o kullanilir.
                    string dogrudan = Metin(n, "direct_source");
                    // Only absolute http or https values are stored, compared case-insensitively;
                    // a later row with the same id overwrites the earlier one.
                    if (dogrudan.Length > 0 && (dogrudan.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) || dogrudan.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)))
                        _dogrudanAdres[kimlik] = dogrudan;
                    // Yil yoksa ya da "None" ise cikis tarihinden alinir.
                    string yil = Metin(n, "year");
                    // For example, year "None" with release_date "2019-05-01" gives "2019"; if
                    // neither date has four leading digits, Yil is empty.
                    if (yil.Length == 0 || yil == "None") yil = YildanCikar(Metin(n, "release_date"), Metin(n, "releaseDate"));
                    // Series rows take their image from cover and other rows from stream_icon; run
                    // time is given in minutes and stored in seconds.
                    sonuc.Add(new Icerik
                    {
                        Kimlik = kimlik,
                        Ad = Metin(n, "name"),
                        Tur = tur,
                        KategoriKimlik = Metin(n, "category_id"),
                        GorselAdres = tur == IcerikTuru.Dizi ? Metin(n, "cover") : Metin(n, "stream_icon"),
                        Uzanti = Metin(n, "container_extension"),
                        Ozet = Metin(n, "plot"),
                        Puan = Metin(n, "rating"),
                        Yil = yil,
                        TurAdi = Metin(n, "genre"),
                        Oyuncular = Metin(n, "cast"),
                        Yonetmen = Metin(n, "director"),
                        ArkaGorsel = Metin(n, "backdrop_path"),
                        ToplamSaniye = DakikadanSaniye(Metin(n, "episode_run_time"))
                    });
        }
        // Rows keep the order the panel sent them in.
        return sonuc;
    }

    /// <summary>
    /// Returns the first candidate whose first four characters parse as an integer, checked in
    /// argument order, so release_date is tried before releaseDate.
    /// </summary>
    private static string YildanCikar(params string[] adaylar)
    {
        foreach (var a in adaylar)
            if (!string.IsNullOrWhiteSpace(a) && a.Length >= 4 && int.TryParse(a.Substring(0, 4), out _))
                return a.Substring(0, 4);
        return "";
    }

    /// <summary>
    /// For example, "45" gives 2700; zero, negative or unparsable minutes give 0.
    /// </summary>
    private static int DakikadanSaniye(string dakika) => int.TryParse(dakika, out var d) && d > 0 ? d * 60 : 0;

    public async Task<List<Sezon>> SezonlarAsync(string diziKimlik)
    {
        // The list is returned empty on any failure, or partly filled if the error happens midway.
        var sonuc = new List<Sezon>();
        try
        {
            string govde = await GetirAsync(Uc("get_series_info", "&series_id=" + System.Uri.EscapeDataString(diziKimlik)));
            using var belge = JsonDocument.Parse(govde);
            // A response without an episodes object is reported as information instead of an
            // error, and no seasons are returned.
            if (!belge.RootElement.TryGetProperty("episodes", out var bolumler) || bolumler.ValueKind != JsonValueKind.Object)
                // Bolum listesi yoksa bilgi olarak bildirilir.
                { TaniServisi.Bildir("senkron", "sezon bos", "bilgi"); return sonuc; }
            // Season keys are parsed and sorted as integers, so "10" comes after "2"; non-numeric
            // keys are dropped.
            var anahtarlar = new List<int>();
            foreach (var sk in bolumler.EnumerateObject())
                if (int.TryParse(sk.Name, out var s)) anahtarlar.Add(s);
            anahtarlar.Sort();
            foreach (var sezonNo in anahtarlar)
            {
                // The lookup uses the integer written back as text, so a key such as "01" parses
                // to 1 but is not found as "1" and its season is skipped.
                if (!bolumler.TryGetProperty(sezonNo.ToString(), out var sezonBolumleri) || sezonBolumleri.ValueKind != JsonValueKind.Array) continue;
                var sezon = new Sezon { Numara = sezonNo };
                foreach (var b in sezonBolumleri.EnumerateArray())
                {
                    // Bolum suresi "info.duration" alanindan okunur.
                    int sure = 0;
                    if (b.TryGetProperty("info", out var inf) && inf.ValueKind == JsonValueKind.Object)
                        sure = SureyiCoz(Metin(inf, "duration"));
                    sezon.Bolumler.Add(new Bolum
                    {
                        Kimlik = Metin(b, "id"),
                        Ad = Metin(b, "title"),
                        SezonNo = sezonNo,
                        BolumNo = Sayi(b, "episode_num"),
                        Uzanti = Metin(b, "container_extension"),
                        ToplamSaniye = sure
                    });
                }
                sezon.Bolumler.Sort((x, y) => x.BolumNo.CompareTo(y.BolumNo));
                sonuc.Add(sezon);
            }
        } catch (System.Exception ex)
        {
            Gunluk.Uyari("Sezon alinamadi: " + ex.Message);
            // Unlike the list methods, this report is not gated by BirKez, so each failure with no
            // status code is reported.
            if (!KoduBildirildi(ex)) TaniServisi.Bildir("senkron", "sezon " + ex.GetType().Name, TaniServisi.SeviyeSec(ex));
        }
        return sonuc;
    }

    // "01:30:00" -> 5400. Desteklenmeyen bicim sifir olur.
    private static int SureyiCoz(string metin)
    {
        // For example, "01:30:00" gives 3600 + 1800 + 0 = 5400, while "90:00" has two parts and
        // gives 0.
        var p = (metin ?? "").Split(':');
        return p.Length == 3 && int.TryParse(p[0], out var s1) && int.TryParse(p[1], out var s2) && int.TryParse(p[2], out var s3)
            ? s1 * 3600 + s2 * 60 + s3 : 0;
    }

    /// <summary>
    /// Kullanici adi ve parola yol parcasi olarak adrese girer; icindeki `%`, bosluk, `#`, `?` ve `/` kacislanir
    /// ki oynatici adresi yanlis bolmesin.
    /// </summary>
    private static string YolParcasi(string ham) => (ham ?? "")
        .Replace("%", "%25").Replace(" ", "%20").Replace("#", "%23").Replace("?", "%3F").Replace("/", "%2F");

    /// <summary>
    /// A stored direct address for this id replaces the address built from the base, credentials
    /// and id.
    /// </summary>
    private string HazirYoksa(string kimlik, string kurulan)
        => _dogrudanAdres.TryGetValue(kimlik, out var h) && h.Length > 0 ? h : kurulan;

    /// <summary>
    /// Live streams default to the ts extension when no extension is passed.
    /// </summary>
    public string CanliAdres(string streamId, string uzanti = "ts")
        => HazirYoksa(streamId, $"{_taban}/live/{YolParcasi(_kaynak.KullaniciAdi)}/{YolParcasi(_kaynak.Parola)}/{streamId}.{uzanti}");

    /// <summary>
    /// A null or empty extension becomes mp4, so "42" with no extension gives
    /// .../movie/user/pass/42.mp4.
    /// </summary>
    public string FilmAdres(string streamId, string uzanti)
        => HazirYoksa(streamId, $"{_taban}/movie/{YolParcasi(_kaynak.KullaniciAdi)}/{YolParcasi(_kaynak.Parola)}/{streamId}.{(string.IsNullOrEmpty(uzanti) ? "mp4" : uzanti)}");

    /// <summary>
    /// Episode ids are looked up in the same dictionary that Ayristir fills with series and stream
    /// ids.
    /// </summary>
    public string BolumAdres(string bolumKimlik, string uzanti)
        => HazirYoksa(bolumKimlik, $"{_taban}/series/{YolParcasi(_kaynak.KullaniciAdi)}/{YolParcasi(_kaynak.Parola)}/{bolumKimlik}.{(string.IsNullOrEmpty(uzanti) ? "mp4" : uzanti)}");
}
