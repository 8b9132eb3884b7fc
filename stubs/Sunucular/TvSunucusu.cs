// Stands in for a TV running the program's receiver (YayinAlicisi): it answers the discovery
// question by UDP and the endpoints YayinKomutu calls, holding the state those commands change.
// The program finds devices on the fixed ports 8787 (commands) and 8788 (discovery).
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Sunucular;

public sealed class TvSunucusu : Sunucu
{
    // YayinProtokolu.KesifSorusu and KesifCevabi, byte for byte.
    private static readonly byte[] Soru = "NOXPLAYER-KESIF-1"u8.ToArray();
    private static readonly byte[] Cevap = "NOXPLAYER-CIHAZ-1"u8.ToArray();
    private static readonly string[] EnBoylar = ["", "16:9", "4:3", "21:9"];
    // The tracks each item carries on this TV.
    private static readonly string[] Diller = ["tur", "en"];

    private readonly UdpClient _kesif;
    private readonly string _ad;
    private readonly object _kilit = new();
    private int _soruSayisi;

    private JsonObject? _oge;        // the /oynat body of the playing item
    private int _konum;              // position at _an
    private DateTime _an;
    private bool _oynuyor;
    private int _ses = 50;
    private bool _sessiz;
    private string _sesDili = "";
    private string _altyaziDili = ""; // "" = subtitles off
    private int _enBoy;

    public TvSunucusu(string ad, int kapi = 8787, int kesifKapisi = 8788) : base(kapi)
    {
        _ad = ad;
        _kesif = new UdpClient(new IPEndPoint(IPAddress.Loopback, kesifKapisi));
        _ = Task.Run(KesfeCevapVerAsync);
    }

    /// <summary>Discovery questions answered so far.</summary>
    public int SoruSayisi => Volatile.Read(ref _soruSayisi);

    public static void Calistir(int kapi) => Calistir(new TvSunucusu("Stand-in TV", kapi > 0 ? kapi : 8787), "tv");

    public override void Dispose()
    {
        base.Dispose();
        _kesif.Dispose();
    }

    private async Task KesfeCevapVerAsync()
    {
        while (true)
        {
            UdpReceiveResult gelen;
            try { gelen = await _kesif.ReceiveAsync(); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch { return; }
            if (!gelen.Buffer.AsSpan().SequenceEqual(Soru)) continue;
            Interlocked.Increment(ref _soruSayisi);
            try { await _kesif.SendAsync(Cevap, gelen.RemoteEndPoint); } catch { }
        }
    }

    protected override async Task YanitlaAsync(HttpListenerContext baglam)
    {
        var govde = await GovdeAsync(baglam.Request);
        var j = govde.Length > 0 ? JsonNode.Parse(govde)!.AsObject() : [];
        string? cevap;
        lock (_kilit) cevap = Isle(baglam.Request.HttpMethod + " " + baglam.Request.Url!.AbsolutePath, j);
        await YazAsync(baglam.Response, cevap is null ? 404 : 200, cevap ?? "{}");
    }

    private string? Isle(string yol, JsonObject j)
    {
        switch (yol)
        {
            case "GET /durum": return Durum();
            case "GET /izler": return Izler();
            case "POST /oynat":
                _oge = j;
                (_konum, _an, _oynuyor, _sesDili, _altyaziDili) = (Sayi(j, "konum"), DateTime.UtcNow, true, Diller[0], "");
                break;
            case "POST /dur": (_oge, _oynuyor) = (null, false); break;
            case "POST /duraklat-devam" when _oge is not null:
                (_konum, _an, _oynuyor) = (Konum(), DateTime.UtcNow, !_oynuyor);
                break;
            case "POST /konum" when _oge is not null:
                (_konum, _an) = (Sayi(j, "saniye"), DateTime.UtcNow);
                break;
            case "POST /atla" when _oge is not null:
                (_konum, _an) = (Math.Max(0, Konum() + Sayi(j, "saniye")), DateTime.UtcNow);
                break;
            case "POST /enboy": _enBoy = (_enBoy + 1) % EnBoylar.Length; break;
            case "POST /iz-sec" when _oge is not null:
                var dil = Metin(j, "dil");
                var kapat = j["kapat"]?.GetValue<bool>() == true;
                if (Metin(j, "tur") == "ses" && Diller.Contains(dil)) _sesDili = dil;
                else if (Metin(j, "tur") == "altyazi" && (kapat || Diller.Contains(dil))) _altyaziDili = kapat ? "" : dil;
                break;
            // Like the receiver, this TV has no hold on the system volume.
            case "POST /sessiz":
                if (Metin(j, "hedef") != "sistem") _sessiz = !_sessiz;
                break;
            case "POST /ses":
                if (Metin(j, "hedef") != "sistem")
                    _ses = Math.Clamp(Sayi(j, "yuzde") >= 0 ? Sayi(j, "yuzde") : _ses + Sayi(j, "adim"), 0, 100);
                break;
            case "POST /duraklat-devam" or "POST /konum" or "POST /atla" or "POST /iz-sec": break;
            default: return null;
        }
        return "{}";
    }

    /// <summary>The position runs on while playing, up to the length when it is known.</summary>
    private int Konum()
    {
        var konum = _oynuyor ? _konum + (int)(DateTime.UtcNow - _an).TotalSeconds : _konum;
        var toplam = Sayi(_oge, "toplam");
        return toplam > 0 ? Math.Min(konum, toplam) : konum;
    }

    private string Durum() => new JsonObject
    {
        ["cihazAdi"] = _ad,
        ["icerikVar"] = _oge is not null,
        ["oynuyor"] = _oynuyor,
        ["ad"] = Metin(_oge, "ad"),
        ["konum"] = _oge is null ? 0 : Konum(),
        ["sure"] = Sayi(_oge, "toplam"),
        ["canli"] = _oge is not null && Sayi(_oge, "tur") == 0,
        ["enBoy"] = EnBoylar[_enBoy],
        ["gorsel"] = Metin(_oge, "gorsel"),
        ["kunye"] = Metin(_oge, "kunye"),
        ["sesYuzde"] = _ses,
        ["sessiz"] = _sessiz,
        ["sistemSesYuzde"] = -1,
    }.ToJsonString();

    private string Izler() => new JsonObject
    {
        ["altyaziKapali"] = _altyaziDili.Length == 0,
        ["ses"] = IzListesi(_sesDili),
        ["altyazi"] = IzListesi(_altyaziDili),
    }.ToJsonString();

    private JsonArray IzListesi(string secili) => _oge is null ? [] :
        [.. Diller.Select(d => new JsonObject { ["dil"] = d, ["etiket"] = d.ToUpperInvariant(), ["secili"] = d == secili })];

    private static string Metin(JsonObject? j, string ad) => j?[ad]?.GetValue<string>() ?? "";
    private static int Sayi(JsonObject? j, string ad) => j?[ad]?.GetValue<int>() ?? 0;
}
