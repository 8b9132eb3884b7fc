// Stands in for the diagnostics endpoint that TaniServisi posts its queued lines to, one JSON
// object per request (/api/player-hesap/hata).
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;

namespace Sunucular;

public sealed class TaniSunucusu : Sunucu
{
    public TaniSunucusu(int kapi = 0) : base(kapi) { }

    public string Uc => Kok + "/api/player-hesap/hata";

    /// <summary>The lines accepted so far, in the order they came.</summary>
    public ConcurrentQueue<string> Alinanlar { get; } = new();

    /// <summary>0 accepts; a 4xx refuses each line, a 5xx fails each request.</summary>
    public int HataKodu { get; set; }

    protected override async Task YanitlaAsync(HttpListenerContext baglam)
    {
        var istek = baglam.Request;
        if (istek.HttpMethod != "POST" || istek.Url!.AbsolutePath != "/api/player-hesap/hata")
        {
            await YazAsync(baglam.Response, 404, "{}");
            return;
        }
        var govde = await GovdeAsync(istek);
        if (HataKodu != 0)
        {
            await YazAsync(baglam.Response, HataKodu, "{\"mesaj\":\"reddedildi\"}");
            return;
        }
        // A line that is not a JSON object with an event is refused, as a real endpoint would.
        JsonNode? satir = null;
        try { satir = JsonNode.Parse(govde); } catch { }
        if (satir is not JsonObject j || j["olay"] is null)
        {
            await YazAsync(baglam.Response, 400, "{\"mesaj\":\"gecersiz kayit\"}");
            return;
        }
        Alinanlar.Enqueue(govde);
        await YazAsync(baglam.Response, 200, "{\"tamam\":true}");
    }

    public static void Calistir(int kapi) => Calistir(new TaniSunucusu(kapi), "tani");
}
