using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CyteNia.Servisler;
using Sunucular;
using Xunit;

namespace CyteNia.Tests;

public class TaniTestleri : IDisposable
{
    private static readonly Type Tur = typeof(TaniServisi);
    private static string Kuyruk => Path.Combine(Gunluk.Klasor, "tani_kuyruk.jsonl");
    private readonly object _sonGonderim = Tur.GetField("_sonGonderim", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    public TaniTestleri()
    {
        // Bildir sends at most once per five seconds and does not return its send; holding the
        // window shut lets the tests send when they choose.
        Alan("_sonGonderim", DateTime.MaxValue);
        // Nothing leaves this machine: a free port with no listener stands for an unreachable centre.
        Ayarlar.MetinYaz("tani_adresi", $"http://127.0.0.1:{Sunucu.BosKapi()}/api/player-hesap/hata");
        // The first line built reads the machine id, whose registry failure here queues a line of its own.
        LisansServisi.EslestirmeAnahtari();
        Temizle();
    }

    public void Dispose()
    {
        Temizle();
        TestOrtami.YerelAdresler();
        Alan("_sonGonderim", _sonGonderim);
    }

    private static void Temizle()
    {
        File.Delete(Kuyruk);
        Ayarlar.Sil("tani_son_gonderilen");
        Ayarlar.Sil("tani_kapali");
        // Only the first refusal in a process is queued.
        Alan("_gonderimHatasiYazildi", false);
    }

    private static void Alan(string ad, object deger) =>
        Tur.GetField(ad, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, deger);

    /// <summary>The send Baslat and Bildir start, awaited here. Private: Baslat names WPF types and
    /// runs once per process, and Bildir starts the send without returning it, at most once in five
    /// seconds, so no public path gives a send a test can wait for.</summary>
    private static Task Gonder() =>
        (Task)Tur.GetMethod("GonderAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    private static string[] Satirlar() => File.Exists(Kuyruk) ? File.ReadAllLines(Kuyruk) : [];

    [Fact]
    public async Task UlasilamayincaKuyruktaBekler_SonraSiraylaGider()
    {
        TaniServisi.Bildir("deneme", "birinci", TaniServisi.SeviyeBilgi);
        TaniServisi.Bildir("deneme", "ikinci");
        await Gonder();
        Assert.Equal(2, Satirlar().Length);

        using var merkez = new TaniSunucusu();
        Ayarlar.MetinYaz("tani_adresi", merkez.Uc);
        await Gonder();
        Assert.Empty(Satirlar());
        var alinan = merkez.Alinanlar.ToArray();
        Assert.Equal(2, alinan.Length);
        Assert.Contains("\"ayrinti\":\"birinci\"", alinan[0]);
        Assert.Contains("\"ayrinti\":\"ikinci\"", alinan[1]);
        // The settings screen lists what went out, newest first.
        var son = TaniServisi.SonGonderilenler();
        Assert.Equal(2, son.Count);
        Assert.Contains("hata · deneme · ikinci", son[0]);
        Assert.Contains("bilgi · deneme · birinci", son[1]);
    }

    [Fact]
    public async Task GonderimSurerkenGelenSatirKuyruktaKalir()
    {
        // A centre that takes the request and never answers holds the send open.
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        Ayarlar.MetinYaz("tani_adresi", $"http://127.0.0.1:{((IPEndPoint)dinleyici.LocalEndpoint).Port}/hata");
        TaniServisi.Bildir("deneme", "once");
        var gonderim = Gonder();
        using (await dinleyici.AcceptTcpClientAsync())
            TaniServisi.Bildir("deneme", "arada");
        dinleyici.Stop();
        await gonderim;
        var satirlar = Satirlar();
        Assert.Equal(2, satirlar.Length);
        Assert.Contains("\"arada\"", satirlar[1]);
    }

    [Fact]
    public async Task Red4xxSatiriAtar_5xxKuyruktaTutar()
    {
        using var merkez = new TaniSunucusu { HataKodu = 400 };
        Ayarlar.MetinYaz("tani_adresi", merkez.Uc);
        TaniServisi.Bildir("deneme", "zehirli-1");
        TaniServisi.Bildir("deneme", "zehirli-2");
        await Gonder();
        // Both refused lines are gone; the refusal itself is queued once.
        Assert.Contains("gonderim http 400", Assert.Single(Satirlar()));

        merkez.HataKodu = 503;
        TaniServisi.Bildir("deneme", "bekleyen");
        await Gonder();
        Assert.Equal(2, Satirlar().Length);

        merkez.HataKodu = 0;
        await Gonder();
        Assert.Empty(Satirlar());
        var alinan = merkez.Alinanlar.ToArray();
        Assert.Equal(2, alinan.Length);
        Assert.Contains("gonderim http 400", alinan[0]);
        Assert.Contains("bekleyen", alinan[1]);
    }

    [Fact]
    public void KuyrukKurallari()
    {
        TaniServisi.Bildir("deneme", "ilk-hata");
        for (var i = 0; i < 30; i++) TaniServisi.Bildir("deneme", "bilgi-" + i, TaniServisi.SeviyeBilgi);
        var satirlar = Satirlar();
        // The cap is 30 lines; the oldest info line goes before any error line.
        Assert.Equal(30, satirlar.Length);
        Assert.Contains("ilk-hata", satirlar[0]);
        Assert.DoesNotContain(satirlar, s => s.Contains("\"bilgi-0\""));
        Assert.Contains("\"bilgi-1\"", satirlar[1]);

        File.Delete(Kuyruk);
        TaniServisi.Bildir("deneme", "yaz ali.veli@ornek.com.tr adresine, bak https://panel.ornek/giris?u=a&p=b");
        Assert.Contains("\"ayrinti\":\"yaz * adresine, bak url\"", Assert.Single(Satirlar()));

        TaniServisi.KapaliYaz(true);
        TaniServisi.Bildir("deneme", "kapaliyken");
        Assert.Single(Satirlar());
    }
}
