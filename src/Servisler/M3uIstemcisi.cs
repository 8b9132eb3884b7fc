/*
 * Downloads an M3U playlist once and parses it into a cached list of Icerik entries, which the
 * category and content queries then filter by kind and group. GirdilerAsync guards the single
 * download with a semaphore and a second check, so concurrent first callers share one request and
 * later calls use the cached list. Ayristir walks the lines in order: each #EXTINF line sets the
 * name, group, logo and tvg-name for the next non-comment line, which becomes one entry. That
 * entry's stream address is also its id, so the address methods return the id unchanged, and
 * seasons are always empty.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using CyteNia.Modeller;

namespace CyteNia.Servisler;

public class M3uIstemcisi : IIcerikIstemcisi
{
    private const string KullaniciAjani = "VLC/3.0.20 LibVLC/3.0.20";
    private const string VarsayilanGrup = "Genel";
    /// <summary>
    /// Normalised once in the constructor; every download uses this value.
    /// </summary>
    private readonly string _adres;
    private readonly SemaphoreSlim _kilit = new(1, 1);
    /// <summary>
    /// Null until a download and parse succeed; if either throws it stays null, so the next call
    /// tries again.
    /// </summary>
    private List<Icerik>? _girdiler;

    public M3uIstemcisi(Kaynak kaynak)
    {
        _adres = KaynakDogrulayici.AdresiDuzelt(kaynak.Adres);
    }

    private static HttpClient YeniIstemci()
    {
        // A registered shared factory builds the client from the user-agent string; otherwise a
        // local handler-based client is created.
        if (AgKabugu.IstemciUreteci is { } uretec)
        {
            return uretec(KullaniciAjani);
        }

        return YeniIstemciYerel();
    }

    private static HttpClient YeniIstemciYerel()
    {
        // Follows redirects and decompresses any supported encoding, with a 60-second timeout.
        var isleyici = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All,
        };
        return new HttpClient(isleyici) { Timeout = TimeSpan.FromSeconds(60) };
    }

    private async Task<List<Icerik>> GirdilerAsync()
    {
        // Fast path without the lock once the list exists.
        if (_girdiler is not null)
        {
            return _girdiler;
        }

        await _kilit.WaitAsync();
        try
        {
            // Checked again inside the lock so a caller that waited while another finished the
            // download returns that result instead of downloading twice.
            if (_girdiler is not null)
            {
                return _girdiler;
            }

            using var istemci = YeniIstemci();
            istemci.DefaultRequestHeaders.UserAgent.ParseAdd(KullaniciAjani);
            // ResponseHeadersRead lets the body be read as a stream rather than buffered whole
            // first.
            using var yanit = await istemci.GetAsync(_adres, HttpCompletionOption.ResponseHeadersRead);
            yanit.EnsureSuccessStatusCode();
            using var akis = await yanit.Content.ReadAsStreamAsync();
            using var okuyucu = new StreamReader(akis);
            // Parsing runs on the thread pool, and SatirlariOku yields lines lazily, so lines are
            // parsed as the body is read.
            _girdiler = await Task.Run(() => Ayristir(SatirlariOku(okuyucu)));
            Gunluk.Yaz($"M3U ayristirildi: girdi={_girdiler.Count}");
            return _girdiler;
        }
        finally
        {
            _kilit.Release();
        }
    }

    // Listeyi tek metin olarak tutmak yerine satır satır akıtır.
    private static IEnumerable<string> SatirlariOku(StreamReader okuyucu)
    {
        while (okuyucu.ReadLine() is { } satir)
        {
            yield return satir;
        }
    }

    /// <summary>
    /// Matches key="value" pairs anywhere in the line; a value cannot contain a double quote.
    /// </summary>
    private static readonly Regex Oznitelik = new(
        "([A-Za-z0-9_-]+)=\"([^\"]*)\"", RegexOptions.Compiled);

    private static readonly string[] FilmUzantilari =
        ["mp4", "mkv", "avi", "mov", "m4v", "webm", "wmv", "flv"];

    private static readonly string[] CanliUzantilari = ["m3u8", "ts", "mpd"];

    /// <summary>
    /// Splitting on '\n' leaves any '\r', which the per-line Trim removes.
    /// </summary>
    public static List<Icerik> Ayristir(string metin) => Ayristir(metin.Split('\n'));

    public static List<Icerik> Ayristir(IEnumerable<string> satirlar)
    {
        var sonuc = new List<Icerik>();
        string? ad = null;
        // State from the latest #EXTINF line; ad stays null until one is seen, so address lines
        // before any #EXTINF are skipped.
        string grup = VarsayilanGrup;
        string gorsel = "";
        string tvgAdi = "";

        foreach (string ham in satirlar)
        {
            string satir = ham.Trim();
            if (satir.Length == 0)
            {
                continue;
            }

            if (satir.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                // Reset so attributes from the previous entry never carry over.
                grup = VarsayilanGrup;
                gorsel = "";
                tvgAdi = "";
                int oznitelikSonu = "#EXTINF:".Length;
                foreach (Match eslesme in Oznitelik.Matches(satir))
                {
                    string anahtar = eslesme.Groups[1].Value.ToLowerInvariant();
                    string deger = eslesme.Groups[2].Value.Trim();
                    if (anahtar == "group-title" && deger.Length > 0)
                    {
                        grup = deger;
                    }
                    else if (anahtar == "tvg-logo")
                    {
                        gorsel = deger;
                    }
                    else if (anahtar == "tvg-name")
                    {
                        tvgAdi = deger;
                    }

                    // Tracks where the last attribute ends so the title comma is searched after
                    // it, skipping commas inside quoted values: for #EXTINF:-1 group-title="A,
                    // B",News the search starts at the comma after the closing quote and the name
                    // is News.
                    oznitelikSonu = Math.Max(oznitelikSonu, eslesme.Index + eslesme.Length);
                }

                int virgul = satir.IndexOf(',', Math.Min(oznitelikSonu, satir.Length));
                // No comma, or a comma as the last character, falls back to tvg-name, as does an
                // empty trimmed name; if both are empty the entry's name becomes its address.
                ad = virgul >= 0 && virgul < satir.Length - 1 ? satir[(virgul + 1)..].Trim() : tvgAdi;
                if (string.IsNullOrEmpty(ad))
                {
                    ad = tvgAdi;
                }
            }
            else if (!satir.StartsWith('#') && ad is not null)
            {
                string uzanti = UzantiBul(satir);
                // Live extensions always win; otherwise a known film extension or a film-like
                // group makes a film. For example, .mkv in group News is a film, .m3u8 in group
                // Movies is live, and no extension in group VOD is a film.
                bool film = !CanliUzantilari.Contains(uzanti)
                            && (FilmUzantilari.Contains(uzanti) || FilmGrubuMu(grup));
                sonuc.Add(new Icerik
                {
                    Kimlik = satir,
                    Ad = ad.Length > 0 ? ad : satir,
                    Tur = film ? IcerikTuru.Film : IcerikTuru.Canli,
                    KategoriKimlik = grup,
                    GorselAdres = gorsel,
                    Uzanti = uzanti,
                });
                ad = null;
            }
        }

        return sonuc;
    }

    private static bool FilmGrubuMu(string grup)
    {
        string temiz = grup.ToLowerInvariant();
        // Substring test on the lower-cased group, so a group such as Yeni Filmler matches film.
        return temiz.Contains("film") || temiz.Contains("movie") || temiz.Contains("vod")
               || temiz.Contains("sinema") || temiz.Contains("cinema");
    }

    private static string UzantiBul(string adres)
    {
        try
        {
            // Only the path is used, so query strings are ignored; a relative or malformed address
            // throws and gives an empty extension.
            string yol = new Uri(adres).AbsolutePath;
            int nokta = yol.LastIndexOf('.');
            if (nokta < 0 || nokta == yol.Length - 1)
            {
                return "";
            }

            string uz = yol[(nokta + 1)..].ToLowerInvariant();
            // Longer suffixes count as no extension; for example, /watch.stream123 gives an empty
            // string.
            return uz.Length <= 5 ? uz : "";
        }
        catch
        {
            return "";
        }
    }

    public async Task<List<Kategori>> KategorilerAsync(IcerikTuru tur)
    {
        var girdiler = await GirdilerAsync();
        // Categories are the distinct group names of entries of that kind, each used as both the
        // id and the display name.
        return girdiler.Where(x => x.Tur == tur).Select(x => x.KategoriKimlik).Distinct()
            .Select(k => new Kategori { Kimlik = k, Ad = k, Tur = tur }).ToList();
    }

    public async Task<List<Icerik>> IceriklerAsync(IcerikTuru tur, string? kategoriKimlik = null)
    {
        var girdiler = await GirdilerAsync();
        return girdiler.Where(x => x.Tur == tur && (kategoriKimlik is null || x.KategoriKimlik == kategoriKimlik))
            .ToList();
    }

    public Task<List<Sezon>> SezonlarAsync(string diziKimlik) => Task.FromResult(new List<Sezon>());

    /// <summary>
    /// Entries already hold full stream addresses as ids, so the address is the id itself.
    /// </summary>
    public string CanliAdres(string streamId, string uzanti = "ts") => streamId;

    public string FilmAdres(string streamId, string uzanti)
    {
        return streamId;
    }

    public string BolumAdres(string bolumKimlik, string uzanti)
    {
        return bolumKimlik;
    }
}
