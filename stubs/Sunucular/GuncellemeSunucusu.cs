// Stands in for the update repository that GuncellemeServisi asks
// (/api/repo/guncelle?uygulama=&platform=&mevcut=) and downloads the new executable from.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sunucular;

public sealed class GuncellemeSunucusu : Sunucu
{
    public GuncellemeSunucusu(int kapi = 0) : base(kapi) { }

    public string Uygulama { get; set; } = "cytenia-windows";
    public string Platform { get; set; } = "win-x64";
    public long VersiyonKodu { get; set; } = 10001;
    public string VersiyonAdi { get; set; } = "1.0.1";

    /// <summary>The executable the repository holds; its sha256 is announced with the offer.</summary>
    public byte[] Dosya { get; set; } = RandomNumberGenerator.GetBytes(1_200_000);

    /// <summary>Serves the file with one byte changed, as a download damaged on the way.</summary>
    public bool Bozuk { get; set; }

    protected override async Task YanitlaAsync(HttpListenerContext baglam)
    {
        var istek = baglam.Request;
        var yol = istek.Url!.AbsolutePath;
        if (yol == "/api/repo/guncelle")
        {
            // Only the package held for this application and platform is offered.
            if (istek.QueryString["uygulama"] != Uygulama || istek.QueryString["platform"] != Platform)
            {
                await YazAsync(baglam.Response, 404, "{\"mesaj\":\"paket yok\"}");
                return;
            }
            if (!long.TryParse(istek.QueryString["mevcut"], out var mevcut))
            {
                await YazAsync(baglam.Response, 400, "{\"mesaj\":\"mevcut gecersiz\"}");
                return;
            }
            await YazAsync(baglam.Response, 200, JsonSerializer.Serialize(new
            {
                guncellemeVar = VersiyonKodu > mevcut,
                versiyonKodu = VersiyonKodu,
                versiyonAdi = VersiyonAdi,
                indirmeUrl = $"{Kok}/indir/CyteNia-{VersiyonKodu}.exe",
                sha256 = Convert.ToHexString(SHA256.HashData(Dosya)).ToLowerInvariant()
            }));
            return;
        }
        if (yol == $"/indir/CyteNia-{VersiyonKodu}.exe")
        {
            var bayt = (byte[])Dosya.Clone();
            if (Bozuk && bayt.Length > 0) bayt[bayt.Length / 2] ^= 0xFF;
            await YazAsync(baglam.Response, 200, bayt, "application/octet-stream");
            return;
        }
        await YazAsync(baglam.Response, 404, "{}");
    }

    public static void Calistir(int kapi) => Calistir(new GuncellemeSunucusu(kapi), "guncelleme");
}
