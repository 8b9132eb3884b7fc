/*
 * Tests TV discovery and remote commands against a local TV server. YayinBulucu broadcasts a
 * question, raises Degisti with the TVs that answer, and stops asking after Dispose. YayinKomutu
 * sends each command to a device's address and port and reads the TV's state back through
 * DurumAsync and IzlerAsync. A device with nothing listening yields null or false rather than an
 * exception.
 */
using CyteNia.Servisler;
using Sunucular;
using Xunit;

namespace CyteNia.Tests;

/// <summary>Finding and commanding a TV, against the TV stand-in on the program's fixed ports.</summary>
public class YayinTestleri
{
    private static readonly YayinProtokolu.Cihaz Tv = new() { Ad = "tv", Adres = "127.0.0.1" };

    [Fact]
    public async Task KesifTvyiAdiylaBulurVeDisposeIleDurur()
    {
        // The broadcast address is "yayin_kesif_adresi", which TestOrtami points at 127.0.0.1.
        using var tv = new TvSunucusu("Salon TV");
        var bulundu = new TaskCompletionSource<List<YayinProtokolu.Cihaz>>();
        using var bulucu = new YayinBulucu();
        // Degisti may fire more than once; TrySetResult keeps only the first list.
        bulucu.Degisti += l => bulundu.TrySetResult(l);
        bulucu.Baslat();
        // WaitAsync throws a TimeoutException if nothing is found within 10 s.
        var liste = await bulundu.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var cihaz = Assert.Single(liste);
        Assert.Equal(("Salon TV", "127.0.0.1", YayinProtokolu.KomutKapisi), (cihaz.Ad, cihaz.Adres, cihaz.Kapi));

        // The question repeats every second while the finder lives, and not after Dispose. A question
        // sent just before Dispose may still be on its way: the count is taken once it has landed.
        bulucu.Dispose();
        await Task.Delay(300);
        var soruSayisi = tv.SoruSayisi;
        await Task.Delay(1200);
        Assert.Equal(soruSayisi, tv.SoruSayisi);
    }

    [Fact]
    public async Task KomutlarTvninDurumunuDegistirir()
    {
        using var tv = new TvSunucusu("Salon TV");
        Assert.False((await YayinKomutu.DurumAsync(Tv))!.IcerikVar);

        Assert.True(await YayinKomutu.OynatAsync(Tv, new YayinProtokolu.Istek
        {
            Tur = 1, Ad = "Film", Adres = "http://127.0.0.1/film.mp4", Toplam = 3600, Konum = 100,
        }));
        var d = (await YayinKomutu.DurumAsync(Tv))!;
        Assert.True(d.IcerikVar && d.Oynuyor && !d.Canli);
        Assert.Equal(("Film", 3600, -1), (d.Ad, d.Sure, d.SistemSesYuzde));
        // The range allows playback to advance up to two seconds past the start position of 100
        // between the two commands.
        Assert.InRange(d.Konum, 100, 102);

        // Paused, the position stays where seek and skip put it.
        Assert.True(await YayinKomutu.DuraklatDevamAsync(Tv));
        Assert.True(await YayinKomutu.KonumaAsync(Tv, 600));
        Assert.True(await YayinKomutu.AtlaAsync(Tv, -30));
        d = (await YayinKomutu.DurumAsync(Tv))!;
        // Seeking to 600 and skipping -30 gives 570, and because playback is paused the position
        // stays there.
        Assert.Equal((false, 570), (d.Oynuyor, d.Konum));

        var ses = d.SesYuzde;
        Assert.True(await YayinKomutu.SesAsync(Tv, 5));
        // SesAsync with 5 raises the volume by five points from the value read just before.
        Assert.Equal(ses + 5, (await YayinKomutu.DurumAsync(Tv))!.SesYuzde);
        // With the third argument the volume is set directly to 20, as the check below shows,
        // rather than changed by a step.
        Assert.True(await YayinKomutu.SesAsync(Tv, 0, 20));
        Assert.True(await YayinKomutu.SessizAsync(Tv));
        Assert.True(await YayinKomutu.EnBoyAsync(Tv));
        d = (await YayinKomutu.DurumAsync(Tv))!;
        Assert.Equal((20, true), (d.SesYuzde, d.Sessiz));
        Assert.NotEqual("", d.EnBoy);

        var izler = (await YayinKomutu.IzlerAsync(Tv))!;
        Assert.True(izler.AltyaziKapali);
        Assert.True(await YayinKomutu.IzSecAsync(Tv, "ses", "en"));
        Assert.True(await YayinKomutu.IzSecAsync(Tv, "altyazi", "tur"));
        izler = (await YayinKomutu.IzlerAsync(Tv))!;
        Assert.False(izler.AltyaziKapali);
        Assert.Equal("en", Assert.Single(izler.Ses, i => i.Secili).Dil);
        Assert.Equal("tur", Assert.Single(izler.Altyazi, i => i.Secili).Dil);
        // kapat set to true with an empty language turns subtitles off.
        Assert.True(await YayinKomutu.IzSecAsync(Tv, "altyazi", "", kapat: true));
        Assert.True((await YayinKomutu.IzlerAsync(Tv))!.AltyaziKapali);

        Assert.True(await YayinKomutu.DurAsync(Tv));
        Assert.False((await YayinKomutu.DurumAsync(Tv))!.IcerikVar);
    }

    [Fact]
    public async Task UlasilamayanCihazBosYaDaYanlisVerir()
    {
        // A free port with no listener: state and track queries give null and a command gives
        // false.
        var yok = new YayinProtokolu.Cihaz { Ad = "yok", Adres = "127.0.0.1", Kapi = Sunucu.BosKapi() };
        Assert.Null(await YayinKomutu.DurumAsync(yok));
        Assert.Null(await YayinKomutu.IzlerAsync(yok));
        Assert.False(await YayinKomutu.DuraklatDevamAsync(yok));
    }
}
