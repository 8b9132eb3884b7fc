using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CyteNia.Gorunumler;
using CyteNia.Modeller;

namespace CyteNia.Servisler;

/// <summary>Bu programı bir telefon ya da başka bir kopyası için TV yapar.</summary>
/// <remarks>
/// HesapServisi reads CihazAdi where WPF is not loaded, so no static field and nothing on that
/// path names a WPF type; the player is reached only from the methods below Baslat.
/// </remarks>
public static class YayinAlicisi
{
    /// <summary>Public fields of the protocol types, written under the names YayinKomutu reads.</summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        IncludeFields = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private static bool _basladi;

    public static string? CihazAdi => Environment.MachineName;

    public static void Baslat()
    {
        // A second call keeps the listeners of the first.
        if (_basladi) return;
        _basladi = true;
        _ = Task.Run(KesfeCevapVerAsync);
        _ = Task.Run(KomutlariDinleAsync);
    }

    private static async Task KesfeCevapVerAsync()
    {
        try
        {
            using var udp = new UdpClient(YayinProtokolu.KesifKapisi);
            var soru = Encoding.UTF8.GetBytes(YayinProtokolu.KesifSorusu);
            var cevap = Encoding.UTF8.GetBytes(YayinProtokolu.KesifCevabi);
            while (true)
            {
                UdpReceiveResult gelen;
                try { gelen = await udp.ReceiveAsync(); }
                // Windows reports an earlier answer's ICMP "port unreachable" on the next receive.
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                if (gelen.Buffer.AsSpan().SequenceEqual(soru))
                    await udp.SendAsync(cevap, gelen.RemoteEndPoint);
            }
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("YAYIN kesif: " + ex.Message);
            TaniServisi.Bildir("yayin-alici", ex, TaniServisi.SeviyeBilgi);
        }
    }

    /// <summary>
    /// A TcpListener on all addresses needs no URL reservation on Windows, unlike HttpListener;
    /// each connection carries one request and is closed after the answer.
    /// </summary>
    private static async Task KomutlariDinleAsync()
    {
        try
        {
            var dinleyici = new TcpListener(IPAddress.Any, YayinProtokolu.KomutKapisi);
            dinleyici.Start();
            while (true)
            {
                var istemci = await dinleyici.AcceptTcpClientAsync();
                _ = Task.Run(() => BaglantiAsync(istemci));
            }
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("YAYIN komut: " + ex.Message);
            TaniServisi.Bildir("yayin-alici", ex, TaniServisi.SeviyeBilgi);
        }
    }

    private static async Task BaglantiAsync(TcpClient istemci)
    {
        using var _ = istemci;
        try
        {
            var akis = istemci.GetStream();
            using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var (satir, govde) = await OkuAsync(akis, sure.Token);
            int kod;
            string cevap;
            try
            {
                (kod, cevap) = Isle(satir, govde);
            }
            catch (Exception ex)
            {
                if (TaniServisi.BirKez("yayin-alici " + satir + " " + ex.GetType().Name))
                    TaniServisi.Bildir("yayin-alici", ex);
                (kod, cevap) = (500, "{}");
            }
            var bayt = Encoding.UTF8.GetBytes(cevap);
            var bas = Encoding.ASCII.GetBytes($"HTTP/1.1 {kod} {(HttpStatusCode)kod}\r\n"
                + "Content-Type: application/json; charset=utf-8\r\n"
                + $"Content-Length: {bayt.Length}\r\nConnection: close\r\n\r\n");
            await akis.WriteAsync(bas, sure.Token);
            await akis.WriteAsync(bayt, sure.Token);
        }
        catch (Exception ex)
        {
            // A client that drops or sends a broken request only loses its own answer.
            Gunluk.Yaz("YAYIN istek: " + ex.Message);
        }
    }

    /// <summary>Reads the request line and a Content-Length body: all that YayinKomutu sends.</summary>
    private static async Task<(string satir, string govde)> OkuAsync(NetworkStream akis, CancellationToken iptal)
    {
        var tampon = new byte[64 * 1024];
        int dolu = 0, son;
        while ((son = tampon.AsSpan(0, dolu).IndexOf("\r\n\r\n"u8)) < 0)
            dolu += await ParcaOkuAsync(akis, tampon.AsMemory(dolu), iptal);
        var basliklar = Encoding.ASCII.GetString(tampon, 0, son).Split("\r\n");
        var uzunluk = 0;
        foreach (var b in basliklar)
            if (b.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                uzunluk = int.Parse(b["Content-Length:".Length..].Trim());
        var bitis = son + 4 + uzunluk;
        if (uzunluk < 0 || bitis > tampon.Length) throw new InvalidDataException("govde cok buyuk");
        while (dolu < bitis)
            dolu += await ParcaOkuAsync(akis, tampon.AsMemory(dolu, bitis - dolu), iptal);
        return (basliklar[0], Encoding.UTF8.GetString(tampon, son + 4, uzunluk));
    }

    private static async Task<int> ParcaOkuAsync(NetworkStream akis, Memory<byte> yer, CancellationToken iptal)
    {
        if (yer.Length == 0) throw new InvalidDataException("baslik cok buyuk");
        var n = await akis.ReadAsync(yer, iptal);
        return n > 0 ? n : throw new EndOfStreamException();
    }

    /// <summary>
    /// Each endpoint is the player's own action on the UI thread. With nothing playing, a command
    /// has no effect and the state has no content (IcerikVar false), so the sender still sees the
    /// device as reachable.
    /// </summary>
    private static (int kod, string cevap) Isle(string satir, string govde)
    {
        var parca = satir.Split(' ');
        var yol = parca[0] + " " + (parca.Length > 1 ? parca[1].Split('?')[0] : "");
        using var belge = JsonDocument.Parse(string.IsNullOrWhiteSpace(govde) ? "{}" : govde);
        var j = belge.RootElement;
        // The player has no hold on the system volume: a "sistem" target changes nothing.
        var sistem = KaynakDogrulayici.Metin(j, "hedef") == "sistem";
        switch (yol)
        {
            case "GET /durum":
                var durum = Arayuzde(() => AnaPencere.Oynatim?.Durum()) ?? new YayinProtokolu.Durum();
                durum.CihazAdi = CihazAdi ?? "";
                return (200, JsonSerializer.Serialize(durum, _json));
            case "GET /izler":
                var izler = Arayuzde(() => AnaPencere.Oynatim?.Izler()) ?? new YayinProtokolu.Izler();
                return (200, JsonSerializer.Serialize(izler, _json));
            case "POST /oynat":
                var istek = new OynatmaIstegi
                {
                    Tur = (IcerikTuru)Sayi(j, "tur"),
                    Ad = KaynakDogrulayici.Metin(j, "ad"),
                    Adres = KaynakDogrulayici.Metin(j, "adres"),
                    Anahtar = KaynakDogrulayici.Metin(j, "anahtar"),
                    KaynakKimlik = KaynakDogrulayici.Metin(j, "kaynak"),
                    GorselAdres = KaynakDogrulayici.Metin(j, "gorsel"),
                    Kunye = KaynakDogrulayici.Metin(j, "kunye"),
                    ToplamSaniye = Sayi(j, "toplam"),
                    BaslangicSaniye = Sayi(j, "konum"),
                };
                if (istek.Adres.Length == 0) return (400, "{}");
                Oynat(istek);
                break;
            case "POST /dur": Kapat(); break;
            case "POST /duraklat-devam": Oynaticida(o => o.DuraklatDevam()); break;
            case "POST /enboy": Oynaticida(o => o.EnBoyDegistir()); break;
            case "POST /konum": Oynaticida(o => o.Konumla(Sayi(j, "saniye"))); break;
            case "POST /atla": Oynaticida(o => o.Atla(Sayi(j, "saniye"))); break;
            case "POST /iz-sec":
                var tur = KaynakDogrulayici.Metin(j, "tur");
                var dil = KaynakDogrulayici.Metin(j, "dil");
                var kapat = KaynakDogrulayici.Metin(j, "kapat") == "true";
                Oynaticida(o => o.IzSec(tur, dil, kapat));
                break;
            case "POST /sessiz":
                if (!sistem) Oynaticida(o => o.SessizDegistir());
                break;
            case "POST /ses":
                var adim = Sayi(j, "adim");
                var yuzde = Sayi(j, "yuzde", -1);
                if (!sistem) Oynaticida(o => o.SesAyarla(adim, yuzde));
                break;
            default:
                return (404, "{}");
        }
        return (200, "{}");
    }

    private static int Sayi(JsonElement j, string ad, int varsayilan = 0)
        => int.TryParse(KaynakDogrulayici.Metin(j, ad), out var n) ? n : varsayilan;

    private static T Arayuzde<T>(Func<T> islem)
        => System.Windows.Application.Current.Dispatcher.Invoke(islem);

    private static void Oynaticida(Action<OynatimEkrani> eylem)
        => System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (AnaPencere.Oynatim is { } oynatim) eylem(oynatim);
        });

    /// <summary>The remote kind of start: the request came from a phone or another copy.</summary>
    private static void Oynat(OynatmaIstegi istek)
        => System.Windows.Application.Current.Dispatcher.Invoke(() => OynatimEkrani.Ac(istek, true));

    private static void Kapat()
        => System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (AnaPencere.Oynatim is not null) AnaPencere.OynatimKapat();
        });
}
