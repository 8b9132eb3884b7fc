// Stands in for an IPTV panel's stream addresses, as XtreamIstemcisi builds them and KayitMotoru reads them:
//   /live/u/p/ID.ts           endless MPEG-TS (188-byte packets, sync byte 0x47), paced
//   /movie|series/u/p/ID.ext  a file of DosyaBoyu bytes with byte ranges (Range, 206, Content-Range)
//   /KIND/u/p/ID.m3u8         HLS master playlist; its variants ID/BANDWIDTH.m3u8 are media playlists
//                             with one-packet segments ID/BANDWIDTH/N.ts: live under /live (a sliding
//                             window of CanliPencere, one new segment a second, no ENDLIST), VOD otherwise (#EXT-X-ENDLIST)
// An id the catalogue does not hold answers 404; the switches BosGovde and HlsHaritasi give an empty
// body and add #EXT-X-MAP.
// All content is computed: file byte i is DosyaBayti(i); an HLS packet carries its label ("2500000/3", "2500000/init").
using System.Net;
using System.Text;

namespace Sunucular;

public sealed partial class PanelSunucusu
{
    /// <summary>Length of every /movie and /series file.</summary>
    public long DosyaBoyu { get; set; } = 1_880_000;

    /// <summary>Segments of a VOD media playlist, each <see cref="ParcaSuresi"/> seconds.</summary>
    public int VodParcaSayisi { get; set; } = 4;

    /// <summary>Every stream answers 200 with an empty body.</summary>
    public bool BosGovde { get; set; }

    /// <summary>Media playlists carry an #EXT-X-MAP init segment.</summary>
    public bool HlsHaritasi { get; set; }

    /// <summary>Segments a live media playlist shows at once.</summary>
    public int CanliPencere { get; set; } = 5;

    /// <summary>When live segment 0 began; live segment N exists from second N after it.</summary>
    public DateTime Acilis { get; set; } = DateTime.UtcNow;

    public const int ParcaSuresi = 1;
    public static readonly int[] Bantlar = { 800_000, 2_500_000, 1_200_000 };

    /// <summary>Byte i of a file: TS packets whose sync byte is followed by the packet number.</summary>
    public static byte DosyaBayti(long i) => i % 188 == 0 ? (byte)0x47 : (byte)(i / 188 + i % 188);

    /// <summary>One TS packet carrying an ASCII label after the sync byte, padded with 0xFF.</summary>
    public static byte[] Paket(string etiket)
    {
        var p = Enumerable.Repeat((byte)0xFF, 188).ToArray();
        p[0] = 0x47;
        Encoding.ASCII.GetBytes(etiket).CopyTo(p, 1);
        return p;
    }

    private partial async Task<bool> AkisYanitlaAsync(HttpListenerContext baglam)
    {
        var parca = baglam.Request.Url!.AbsolutePath.Trim('/').Split('/');
        if (parca.Length < 4 || parca[0] is not ("live" or "movie" or "series")) return false;
        var canli = parca[0] == "live";
        var yanit = baglam.Response;
        var kimlik = parca[3].Split('.')[0];
        if (!Tutar(parca[0], kimlik)) { await YazAsync(yanit, 404, "", "text/plain"); return true; }
        if (BosGovde) { await YazAsync(yanit, 200, "", "video/mp2t"); return true; }
        var son = parca[^1];
        if (son.EndsWith(".m3u8"))
        {
            // ID.m3u8 is the master playlist, ID/BANDWIDTH.m3u8 a variant's media playlist.
            var liste = parca.Length == 4 ? AnaListe(kimlik) : MedyaListesi(canli, HlsHaritasi, son[..^5]);
            await YazAsync(yanit, 200, liste, "application/vnd.apple.mpegurl");
        }
        else if (parca.Length == 6)
            await YazAsync(yanit, 200, Paket(parca[4] + "/" + son.Split('.')[0]), "video/mp2t");
        else if (canli) await CanliAkisAsync(yanit);
        else await DosyaAsync(baglam);
        return true;
    }

    /// <summary>Whether the catalogue holds the id among the address's kind: channels, films or episodes.</summary>
    private bool Tutar(string tur, string kimlik) => (tur switch
    {
        "live" => Katalog.Kanallar.Select(x => x.Kimlik),
        "movie" => Katalog.Filmler.Select(x => x.Kimlik),
        _ => Katalog.Diziler.SelectMany(d => d.Bolumler).Select(b => b.Kimlik),
    }).Any(x => x.ToString() == kimlik);

    private static string AnaListe(string kimlik) => "#EXTM3U\n" + string.Concat(Bantlar.Select(b =>
        $"#EXT-X-STREAM-INF:BANDWIDTH={b},CODECS=\"avc1.64001f,mp4a.40.2\",RESOLUTION=1280x720\n{kimlik}/{b}.m3u8\n"));

    private string MedyaListesi(bool canli, bool harita, string bant)
    {
        // Live: segment N exists from second N after Acilis; the list shows the last CanliPencere.
        var sonParca = canli ? (int)(DateTime.UtcNow - Acilis).TotalSeconds : VodParcaSayisi - 1;
        var ilk = canli ? Math.Max(0, sonParca - CanliPencere + 1) : 0;
        var s = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:7\n#EXT-X-TARGETDURATION:{ParcaSuresi}\n#EXT-X-MEDIA-SEQUENCE:{ilk}\n");
        if (harita) s.Append($"#EXT-X-MAP:URI=\"{bant}/init.mp4\"\n");
        for (var n = ilk; n <= sonParca; n++) s.Append($"#EXTINF:{ParcaSuresi}.0,\n{bant}/{n}.ts\n");
        if (!canli) s.Append("#EXT-X-ENDLIST\n");
        return s.ToString();
    }

    /// <summary>Ten packets every 10 ms (about 190 KB/s) until the client goes away.</summary>
    private static async Task CanliAkisAsync(HttpListenerResponse yanit)
    {
        yanit.ContentType = "video/mp2t";
        yanit.SendChunked = true;
        var tampon = new byte[188 * 10];
        try
        {
            for (long n = 0; ; n++)
            {
                for (var i = 0; i < tampon.Length; i++) tampon[i] = DosyaBayti(n * tampon.Length + i);
                await yanit.OutputStream.WriteAsync(tampon);
                await Task.Delay(10);
            }
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
        finally { try { yanit.Abort(); } catch { } }
    }

    private async Task DosyaAsync(HttpListenerContext baglam)
    {
        var yanit = baglam.Response;
        long bas = 0, bit = DosyaBoyu - 1;
        yanit.Headers["Accept-Ranges"] = "bytes";
        var aralik = baglam.Request.Headers["Range"];
        if (aralik is { } r && r.StartsWith("bytes="))
        {
            var ikili = r[6..].Split('-');
            bas = long.Parse(ikili[0]);
            if (ikili[1].Length > 0) bit = Math.Min(bit, long.Parse(ikili[1]));
            if (bas > bit)
            {
                yanit.Headers["Content-Range"] = $"bytes */{DosyaBoyu}";
                await YazAsync(yanit, 416, "", "text/plain");
                return;
            }
            yanit.StatusCode = 206;
            yanit.Headers["Content-Range"] = $"bytes {bas}-{bit}/{DosyaBoyu}";
        }
        yanit.ContentType = "video/mp2t";
        yanit.ContentLength64 = bit - bas + 1;
        var tampon = new byte[64 * 1024];
        try
        {
            for (var konum = bas; konum <= bit;)
            {
                var n = (int)Math.Min(tampon.Length, bit - konum + 1);
                for (var i = 0; i < n; i++) tampon[i] = DosyaBayti(konum + i);
                await yanit.OutputStream.WriteAsync(tampon.AsMemory(0, n));
                konum += n;
            }
            yanit.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { yanit.Abort(); }
    }
}
