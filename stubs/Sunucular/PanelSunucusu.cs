// Stands in for an IPTV provider's Xtream Codes panel: player_api.php (the account, the categories,
// the lists and a series' episodes) and get.php (the same catalogue as an M3U playlist), all computed
// from the PanelKatalogu it is given. The stream addresses are in PanelAkislari.cs.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Sunucular;

public sealed partial class PanelSunucusu : Sunucu
{
    public PanelKatalogu Katalog { get; }

    public PanelSunucusu(PanelKatalogu katalog, int kapi = 0) : base(kapi) => Katalog = katalog;

    public static void Calistir(int kapi)
    {
        var katalog = new PanelKatalogu();
        Console.WriteLine($"kullanici: {katalog.Kullanici}  parola: {katalog.Parola}");
        Calistir(new PanelSunucusu(katalog, kapi), "panel");
    }

    protected override async Task YanitlaAsync(HttpListenerContext baglam)
    {
        // Stream paths are answered before any credential check, so the user and password in a
        // /live, /movie or /series address are never compared with the account; a real panel
        // refuses wrong ones.
        if (await AkisYanitlaAsync(baglam)) return;
        var istek = baglam.Request;
        var yol = istek.Url!.AbsolutePath.ToLowerInvariant();
        if (yol != "/player_api.php" && yol != "/get.php")
        {
            await YazAsync(baglam.Response, 404, "", "text/plain");
            return;
        }
        bool kimlikDogru = istek.QueryString["username"] == Katalog.Kullanici && istek.QueryString["password"] == Katalog.Parola;
        if (yol == "/get.php")
        {
            // The playlist download answers wrong credentials with 401, as panels do.
            if (!kimlikDogru) await YazAsync(baglam.Response, 401, "", "text/plain");
            else await YazAsync(baglam.Response, 200, OynatmaListesi(istek.QueryString["output"]), "audio/x-mpegurl; charset=utf-8");
            return;
        }
        // The API answers wrong credentials with 200 and auth 0, for every action.
        object yanit = !kimlikDogru ? new { user_info = new { auth = 0 } } : Eylem(istek.QueryString);
        await YazAsync(baglam.Response, 200, JsonSerializer.Serialize(yanit));
    }

    /// <summary>player_api.php's answer to one action; no action is the login (user_info, server_info).</summary>
    private object Eylem(System.Collections.Specialized.NameValueCollection sorgu)
    {
        var katalog = Katalog;
        var kategori = sorgu["category_id"];
        bool Uyar(string kimlik) => string.IsNullOrEmpty(kategori) || kimlik == kategori;
        switch (sorgu["action"])
        {
            case null or "":
                // active_cons is always "0" and max_connections only reports BaglantiSiniri: the
                // stub never counts or limits open streams, where a panel enforces that limit.
                return new
                {
                    user_info = new
                    {
                        username = katalog.Kullanici, password = katalog.Parola, message = "", auth = 1, status = katalog.Durum,
                        exp_date = katalog.Bitis > 0 ? katalog.Bitis.ToString() : null, is_trial = "0", active_cons = "0",
                        max_connections = katalog.BaglantiSiniri.ToString(), allowed_output_formats = new[] { "m3u8", "ts" },
                    },
                    server_info = new
                    {
                        url = "127.0.0.1", port = Kapi.ToString(), server_protocol = "http",
                        timezone = "UTC", timestamp_now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    },
                };
            case "get_live_categories": return Kategoriler(PanelKatalogu.Tur.Canli);
            case "get_vod_categories": return Kategoriler(PanelKatalogu.Tur.Film);
            case "get_series_categories": return Kategoriler(PanelKatalogu.Tur.Dizi);
            case "get_live_streams":
                return katalog.Kanallar.Where(x => Uyar(x.KategoriKimlik)).Select((x, i) => new
                {
                    num = i + 1, name = x.Ad, stream_type = "live", stream_id = x.Kimlik, stream_icon = x.Gorsel,
                    epg_channel_id = (string?)null, category_id = x.KategoriKimlik, tv_archive = 0, direct_source = x.DogrudanKaynak,
                }).ToList();
            case "get_vod_streams":
                return katalog.Filmler.Where(x => Uyar(x.KategoriKimlik)).Select((x, i) => new
                {
                    num = i + 1, name = x.Ad, stream_type = "movie", stream_id = x.Kimlik, stream_icon = x.Gorsel,
                    rating = x.Puan, year = x.Yil, plot = x.Konu, genre = x.TurAdi, cast = x.Oyuncular, director = x.Yonetmen,
                    category_id = x.KategoriKimlik, container_extension = x.Uzanti, direct_source = x.DogrudanKaynak,
                }).ToList();
            case "get_series":
                return katalog.Diziler.Where(x => Uyar(x.KategoriKimlik)).Select((x, i) => new
                {
                    num = i + 1, name = x.Ad, series_id = x.Kimlik, cover = x.Gorsel, plot = x.Konu, genre = x.TurAdi,
                    releaseDate = x.Yil.Length > 0 ? x.Yil + "-01-01" : "", rating = x.Puan, backdrop_path = Array.Empty<string>(),
                    episode_run_time = x.Bolumler.Count > 0 ? (x.Bolumler[0].Saniye / 60).ToString() : "", category_id = x.KategoriKimlik,
                }).ToList();
            case "get_series_info":
                var dizi = katalog.Diziler.FirstOrDefault(x => x.Kimlik.ToString() == sorgu["series_id"]);
                // An unknown series gets empty parts, as panels answer.
                if (dizi == null) return new { seasons = Array.Empty<object>(), info = Array.Empty<object>(), episodes = Array.Empty<object>() };
                var sezonlar = dizi.Bolumler.GroupBy(b => b.Sezon).ToList();
                return new
                {
                    seasons = sezonlar.Select(g => new { season_number = g.Key, name = "Season " + g.Key, episode_count = g.Count() }),
                    info = new { name = dizi.Ad, cover = dizi.Gorsel, plot = dizi.Konu, genre = dizi.TurAdi, category_id = dizi.KategoriKimlik },
                    episodes = sezonlar.ToDictionary(g => g.Key.ToString(), g => g.Select(b => new
                    {
                        id = b.Kimlik.ToString(), episode_num = b.No, title = b.Ad, container_extension = b.Uzanti, season = b.Sezon,
                        info = new { duration_secs = b.Saniye, duration = TimeSpan.FromSeconds(b.Saniye).ToString(@"hh\:mm\:ss") },
                    })),
                };
            default:
                return Array.Empty<object>();
        }
    }

    private List<object> Kategoriler(PanelKatalogu.Tur tur) => Katalog.Kategoriler.Where(x => x.Tur == tur)
        .Select(x => (object)new { category_id = x.Kimlik, category_name = x.Ad, parent_id = 0 }).ToList();

    /// <summary>get.php's m3u_plus list: channels, films and episodes, addressed as the panel serves them.</summary>
    private string OynatmaListesi(string? cikis)
    {
        var katalog = Katalog;
        var kimlik = $"{Uri.EscapeDataString(katalog.Kullanici)}/{Uri.EscapeDataString(katalog.Parola)}";
        // Only output is read. get.php's type argument is ignored, and the list is always written
        // in m3u_plus form with an empty tvg-id.
        var canliUzanti = cikis is "m3u8" or "hls" ? "m3u8" : "ts";
        string Grup(string kategori) => katalog.Kategoriler.FirstOrDefault(x => x.Kimlik == kategori)?.Ad ?? "";
        var m = new StringBuilder("#EXTM3U\n");
        void Satir(string ad, string gorsel, string grup, string adres) =>
            m.Append($"#EXTINF:-1 tvg-id=\"\" tvg-name=\"{ad}\" tvg-logo=\"{gorsel}\" group-title=\"{grup}\",{ad}\n{Kok}/{adres}\n");
        foreach (var x in katalog.Kanallar) Satir(x.Ad, x.Gorsel, Grup(x.KategoriKimlik), $"live/{kimlik}/{x.Kimlik}.{canliUzanti}");
        foreach (var x in katalog.Filmler) Satir(x.Ad, x.Gorsel, Grup(x.KategoriKimlik), $"movie/{kimlik}/{x.Kimlik}.{x.Uzanti}");
        foreach (var d in katalog.Diziler)
            foreach (var b in d.Bolumler)
                Satir($"{d.Ad} S{b.Sezon:00} E{b.No:00}", d.Gorsel, Grup(d.KategoriKimlik), $"series/{kimlik}/{b.Kimlik}.{b.Uzanti}");
        return m.ToString();
    }

    /// <summary>Serves the stream addresses (/live, /movie, /series, HLS); false when the path is not one (PanelAkislari.cs).</summary>
    private partial Task<bool> AkisYanitlaAsync(HttpListenerContext baglam);
}

/// <summary>The catalogue the panel serves; a new one holds a small sample and the account demo/demo.</summary>
public sealed class PanelKatalogu
{
    public enum Tur { Canli, Film, Dizi }

    public sealed record Kategori(string Kimlik, string Ad, Tur Tur);

    /// <summary>A live channel or a film.</summary>
    public sealed class Oge
    {
        public int Kimlik;
        public string Ad = "", KategoriKimlik = "", Gorsel = "", Uzanti = "mp4", DogrudanKaynak = "";
        public string Konu = "", Yil = "", Puan = "", TurAdi = "", Oyuncular = "", Yonetmen = "";
    }

    public sealed class Dizi
    {
        public int Kimlik;
        public string Ad = "", KategoriKimlik = "", Gorsel = "", Konu = "", Yil = "", Puan = "", TurAdi = "";
        public List<Bolum> Bolumler = new();
    }

    public sealed class Bolum
    {
        public int Kimlik, Sezon, No, Saniye = 2700;
        public string Ad = "", Uzanti = "mp4";
    }

    public string Kullanici = "demo", Parola = "demo", Durum = "Active";
    /// <summary>exp_date in Unix seconds; 0 = no end.</summary>
    public long Bitis = DateTimeOffset.UtcNow.AddYears(1).ToUnixTimeSeconds();
    public int BaglantiSiniri = 2;

    public List<Kategori> Kategoriler = new()
    {
        new("1", "Haber", Tur.Canli), new("2", "Spor", Tur.Canli),
        new("10", "Aksiyon", Tur.Film), new("11", "Komedi", Tur.Film),
        new("20", "Dram", Tur.Dizi),
    };

    public List<Oge> Kanallar = new()
    {
        new() { Kimlik = 101, Ad = "Haber 24", KategoriKimlik = "1", Uzanti = "ts" },
        new() { Kimlik = 102, Ad = "Dünya Haber", KategoriKimlik = "1", Uzanti = "ts" },
        new() { Kimlik = 103, Ad = "Spor Arena", KategoriKimlik = "2", Uzanti = "ts" },
    };

    public List<Oge> Filmler = new()
    {
        new() { Kimlik = 201, Ad = "Kara Şimşek", KategoriKimlik = "10", Yil = "2021", Puan = "7.4", TurAdi = "Aksiyon",
            Konu = "Bir kurye şehri baştan başa geçer.", Oyuncular = "Ayşe Demir, Can Kaya", Yonetmen = "Ece Yıldız" },
        new() { Kimlik = 202, Ad = "Gülünç Yaz", KategoriKimlik = "11", Uzanti = "mkv", Yil = "2019", Puan = "6.1", TurAdi = "Komedi" },
    };

    public List<Dizi> Diziler = new()
    {
        new()
        {
            Kimlik = 301, Ad = "Kıyı Kasabası", KategoriKimlik = "20", Yil = "2020", Puan = "8.0", TurAdi = "Dram",
            Bolumler =
            {
                new() { Kimlik = 3011, Sezon = 1, No = 1, Ad = "Dönüş" }, new() { Kimlik = 3012, Sezon = 1, No = 2, Ad = "Fırtına" },
                new() { Kimlik = 3021, Sezon = 2, No = 1, Ad = "Yeni Yıl" },
            },
        },
    };
}
