/*
 * Tests the recording engine, scheduler and store against a local panel server. Each test settles
 * the licence decision, starts or schedules a recording by address, and polls the store until the
 * row reaches Tamam or Hata. It then checks the written file's bytes or packet labels against what
 * the server serves. The store and engine are process-wide static state. The constructor deletes
 * the catalogue, and Dispose stops each listed recording, waits until none is active, deletes the
 * rows and then the catalogue, so every test begins with an empty store.
 */
using System.Text;
using System.Text.Json;
using CyteNia.Modeller;
using CyteNia.Servisler;
using Sunucular;
using Xunit;

namespace CyteNia.Tests;

/// <summary>KayitMotoru, KayitPlanlayici and KayitDeposu against the panel stand-in's stream addresses.</summary>
public sealed class KayitTestleri : IDisposable
{
    /// <summary>
    /// Each test instance gets its own panel server with a fresh catalogue, and Istek builds
    /// addresses on its Kok unless another panel is passed.
    /// </summary>
    private readonly PanelSunucusu _panel = new(new PanelKatalogu());
    private static string Katalog => Path.Combine(Gunluk.Klasor, "kayitlar.json");

    public KayitTestleri() => KatalogSil();

    public void Dispose()
    {
        // Recordings are stopped and their rows and files removed, so the store is empty again.
        foreach (var k in KayitDeposu.Listele()) KayitMotoru.Durdur(k.Kimlik);
        // Blocks the synchronous Dispose until the engine reports no active recording (at most 10
        // s, after which Bekle's assertion throws), so rows are deleted only once nothing is still
        // running.
        Bekle(() => KayitMotoru.AktifSayisi == 0).Wait();
        foreach (var k in KayitDeposu.Listele()) KayitDeposu.Sil(k.Kimlik);
        KatalogSil();
        _panel.Dispose();
    }

    private static void KatalogSil()
    {
        // The trailing wildcard also removes backups such as kayitlar.json.bozuk.* that the
        // recovery test leaves behind.
        foreach (var f in Directory.GetFiles(Gunluk.Klasor, "kayitlar.json*")) File.Delete(f);
    }

    /// <summary>
    /// For "/live/u/p/101.ts" this gives the name "Deneme /live/u/p/101.ts" and the panel root
    /// followed by that path, as live content unless another type is given.
    /// </summary>
    private KayitIstegi Istek(string yol, IcerikTuru tur = IcerikTuru.Canli, PanelSunucusu? panel = null)
        => new() { Ad = "Deneme " + yol, Adres = (panel ?? _panel).Kok + yol, Tur = tur };

    private static async Task Bekle(Func<bool> kosul, int ms = 10000)
    {
        // The condition is tested before the deadline, so a condition that already holds returns
        // at once, while a false one is retried every 20 ms until DateTime.Now passes the limit
        // and the assertion fails with "zaman asimi".
        var son = DateTime.Now.AddMilliseconds(ms);
        while (!kosul())
        {
            Assert.True(DateTime.Now < son, "zaman asimi");
            await Task.Delay(20);
        }
    }

    /// <summary>Waits for the row to reach a final state and returns it.</summary>
    private static async Task<KayitKaydi> Bitmis(string? kimlik, int ms = 10000, Action? her = null)
    {
        Assert.NotNull(kimlik);
        // her runs before every check, which lets a caller drive the scheduler from this loop; a
        // row not yet found gives a null state and keeps the wait going.
        await Bekle(() => { her?.Invoke(); return KayitDeposu.Bul(kimlik)?.Durum is KayitDurumu.Tamam or KayitDurumu.Hata; }, ms);
        return KayitDeposu.Bul(kimlik)!;
    }

    /// <summary>As the splash screen: the engine refuses before a licence decision exists, then the real one is taken.</summary>
    private async Task LisansKarari()
    {
        // Only the first caller in the process sees no decision: it checks that both Baslat and
        // Planla refuse with kayit_lisans_gerekli and add no row, then takes the decision, which
        // later tests find already set.
        if (LisansServisi.SonDurum is null)
        {
            var plan = Istek("/live/u/p/1.ts");
            plan.PlanBaslangic = DateTime.Now.AddHours(1);
            plan.PlanBitis = DateTime.Now.AddHours(2);
            Assert.Equal("kayit_lisans_gerekli", KayitMotoru.Baslat(Istek("/live/u/p/1.ts")).hata);
            Assert.Equal("kayit_lisans_gerekli", KayitMotoru.Planla(plan).hata);
            Assert.Empty(KayitDeposu.Listele());
            await LisansServisi.DenetleAsync();
        }
        // Every test that records needs the decision to be full mode, not restricted.
        Assert.False(LisansServisi.SinirliKip);
    }

    /// <summary>The labels of the stand-in's HLS packets, in file order.</summary>
    private static List<string> Etiketler(byte[] dosya) => dosya.Chunk(188)
        .Select(p => { Assert.Equal(0x47, p[0]); return Encoding.Latin1.GetString(p, 1, 187).TrimEnd('\u00FF'); }).ToList();

    /// <summary>
    /// Byte i of the recording must equal the server's byte at bas + i, so bas is where in the
    /// served file the recording should begin; an empty array passes.
    /// </summary>
    private static bool DosyaBaytlari(byte[] dosya, long bas)
        => dosya.Select((b, i) => b == PanelSunucusu.DosyaBayti(bas + i)).All(x => x);

    [Fact]
    public async Task CanliTsDurdurulanaKadarKaydedilir()
    {
        await LisansKarari();
        var ilerleme = new List<(string, long)>();
        var durumlar = new List<(string, KayitDurumu)>();
        // Both handlers and the test's reads lock the lists, because the events may be raised on
        // another thread than the test's.
        Action<string, long, int> ilerledi = (k, b, _) => { lock (ilerleme) ilerleme.Add((k, b)); };
        Action<string, KayitDurumu> durumDegisti = (k, s) => { lock (durumlar) durumlar.Add((k, s)); };
        KayitMotoru.Ilerleme += ilerledi;
        KayitMotoru.DurumDegisti += durumDegisti;
        try
        {
            var (kimlik, hata) = KayitMotoru.Baslat(Istek("/live/u/p/101.ts"));
            Assert.Null(hata);
            Assert.True(KayitMotoru.AktifMi(kimlik!));
            // Durdur is called only once the active entry shows at least one second and some
            // bytes; while AktifKimlikle returns null the pattern does not match and the wait goes
            // on.
            await Bekle(() => KayitMotoru.AktifKimlikle(kimlik!) is { Saniye: >= 1, Bayt: > 0 });
            KayitMotoru.Durdur(kimlik!);
            // The wait is on the event rather than the row, so the order check below also sees the
            // final state raised.
            await Bekle(() => { lock (durumlar) return durumlar.Contains((kimlik!, KayitDurumu.Tamam)); });

            var k = KayitDeposu.Bul(kimlik!)!;
            Assert.Equal(KayitDurumu.Tamam, k.Durum);
            Assert.True(k.SureSaniye >= 1);
            Assert.Equal(KayitDeposu.KayitKlasoru, Path.GetDirectoryName(k.DosyaYolu));
            var dosya = File.ReadAllBytes(k.DosyaYolu);
            Assert.Equal(dosya.Length, k.BoyutBayt);
            // The endless stream is stored whole and in order, and the finished row keeps no address.
            Assert.True(dosya.Length > 188 && DosyaBaytlari(dosya, 0));
            Assert.Empty(k.Adres);
            Assert.False(KayitMotoru.AktifMi(kimlik!));
            // At least one progress event must carry this id with a byte count above zero.
            lock (ilerleme) Assert.Contains(ilerleme, x => x.Item1 == kimlik && x.Item2 > 0);
            // The states raised for this id must be exactly Kaydediliyor and then Tamam, with
            // nothing in between or after.
            lock (durumlar)
                Assert.Equal(new[] { KayitDurumu.Kaydediliyor, KayitDurumu.Tamam },
                    durumlar.Where(x => x.Item1 == kimlik).Select(x => x.Item2));
        }
        finally
        {
            // The events are static, so handlers are removed in finally to keep them from
            // outliving the test.
            KayitMotoru.Ilerleme -= ilerledi;
            KayitMotoru.DurumDegisti -= durumDegisti;
        }
    }

    [Fact]
    public async Task HlsEnYuksekBantSiraylaVeBaslatmaBirKezYazilir()
    {
        await LisansKarari();
        // VOD: the master playlist gives way to its 2.5 Mb/s variant, and ENDLIST ends the recording.
        var vod = await Bitmis(KayitMotoru.Baslat(Istek("/movie/u/p/201.m3u8", IcerikTuru.Film)).kimlik);
        Assert.Equal(KayitDurumu.Tamam, vod.Durum);
        // Each label reads "bandwidth/segment": the file holds only the 2500000 variant's segments
        // 0 to 3, in order.
        Assert.Equal(new[] { "2500000/0", "2500000/1", "2500000/2", "2500000/3" }, Etiketler(File.ReadAllBytes(vod.DosyaYolu)));
        Assert.Equal(4, vod.SureSaniye);

        // Live with #EXT-X-MAP: new segments follow after a refresh, the init segment only once.
        using var canli = new PanelSunucusu(new PanelKatalogu()) { HlsHaritasi = true };
        var (kimlik, _) = KayitMotoru.Baslat(Istek("/live/u/p/102.m3u8", panel: canli));
        // Four 188-byte packets must be written before the recording is stopped.
        await Bekle(() => KayitMotoru.AktifKimlikle(kimlik!) is { Bayt: >= 4 * 188 });
        KayitMotoru.Durdur(kimlik!);
        var k = await Bitmis(kimlik);
        Assert.Equal(KayitDurumu.Tamam, k.Durum);
        var etiketler = Etiketler(File.ReadAllBytes(k.DosyaYolu));
        Assert.Equal("2500000/init", etiketler[0]);
        // After the init label the segment numbers run from 0 with no gap or repeat; for five
        // labels that is init, 0, 1, 2, 3.
        Assert.Equal(Enumerable.Range(0, etiketler.Count - 1).Select(n => "2500000/" + n), etiketler.Skip(1));

        // A live list longer than 64 segments: a refresh that still lists the first ones adds none twice.
        using var uzun = new PanelSunucusu(new PanelKatalogu()) { CanliPencere = 70, Acilis = DateTime.UtcNow.AddSeconds(-100) };
        (kimlik, _) = KayitMotoru.Baslat(Istek("/live/u/p/103.m3u8", panel: uzun));
        // 72 packets is more than the 70-segment window, so the recording lasts past at least one
        // playlist refresh.
        await Bekle(() => KayitMotoru.AktifKimlikle(kimlik!) is { Bayt: >= 72 * 188 });
        KayitMotoru.Durdur(kimlik!);
        etiketler = Etiketler(File.ReadAllBytes((await Bitmis(kimlik)).DosyaYolu));
        // Recording need not begin at segment 0: the first number read sets the start, and the
        // rest must follow it one by one.
        var ilk = int.Parse(etiketler[0].Split('/')[1]);
        Assert.Equal(Enumerable.Range(ilk, etiketler.Count).Select(n => "2500000/" + n), etiketler);
    }

    [Fact]
    public async Task FilmSureHedefiTsteAraliklaKesilirMp4teKesilemez()
    {
        await LisansKarari();
        var ts = Istek("/movie/u/p/201.ts", IcerikTuru.Film);
        (ts.ToplamSaniye, ts.BaslangicSaniye, ts.HedefSaniye) = (100, 20, 10);
        // A .ts film of known length accepts both a duration and a start offset.
        Assert.True(KayitMotoru.SureSecilebilir(ts.Adres, 100) && KayitMotoru.AralikSecilebilir(ts.Adres, false));
        var k = await Bitmis(KayitMotoru.Baslat(ts).kimlik);
        Assert.Equal(KayitDurumu.Tamam, k.Durum);
        Assert.Equal(10, k.SureSaniye);
        // Seconds 20..30 of a 100 s file are its bytes 20 %..30 %.
        var dosya = File.ReadAllBytes(k.DosyaYolu);
        // For example, with a 1000-byte served file the recording must be 100 bytes long and start
        // at offset 200.
        Assert.Equal(_panel.DosyaBoyu / 10, dosya.Length);
        Assert.True(DosyaBaytlari(dosya, _panel.DosyaBoyu / 5));

        var mp4 = Istek("/movie/u/p/202.mp4", IcerikTuru.Film);
        mp4.PlanBaslangic = DateTime.Now.AddHours(1);
        mp4.PlanBitis = DateTime.Now.AddHours(2);
        Assert.False(KayitMotoru.SureSecilebilir(mp4.Adres, 100));
        Assert.False(KayitMotoru.AralikSecilebilir(mp4.Adres, false));
        // Planla refuses the mp4 with kayit_hatasi, and the single row left is the .ts one, so the
        // refusal stored nothing.
        Assert.Equal("kayit_hatasi", KayitMotoru.Planla(mp4).hata);
        Assert.Single(KayitDeposu.Listele());
    }

    [Fact]
    public async Task Hata404HemenBosGovdeDosyasizBiter()
    {
        await LisansKarari();
        // A 404 (a channel the panel does not hold) is not retried: well within the 5 s retry pause.
        var yok = await Bitmis(KayitMotoru.Baslat(Istek("/live/u/p/999.ts")).kimlik, 3000);
        // The deadline of 3000 ms shows the 404 ends the recording without a retry pause.
        Assert.Equal((KayitDurumu.Hata, "http 404"), (yok.Durum, yok.HataAyrinti));

        _panel.BosGovde = true;
        var (kimlik, _) = KayitMotoru.Baslat(Istek("/movie/u/p/202.mkv", IcerikTuru.Film));
        // The path is read before the recording ends, because the finished row's Dosya is empty
        // and the file itself must be gone.
        var yol = KayitDeposu.Bul(kimlik!)!.DosyaYolu;
        var bos = await Bitmis(kimlik, 3000);
        Assert.Equal((KayitDurumu.Hata, "bos", ""), (bos.Durum, bos.HataAyrinti, bos.Dosya));
        Assert.False(File.Exists(yol));
    }

    [Fact]
    public async Task PlanZamanindaBaslarBitisteDurur()
    {
        await LisansKarari();
        var istek = Istek("/live/u/p/101.ts");
        (istek.PlanBaslangic, istek.PlanBitis) = (DateTime.Now.AddSeconds(0.5), DateTime.Now.AddSeconds(1.8));
        var (kimlik, hata) = KayitMotoru.Planla(istek);
        Assert.Null(hata);
        Assert.Equal(KayitDurumu.Planli, KayitDeposu.Bul(kimlik!)!.Durum);
        Assert.False(KayitMotoru.AktifMi(kimlik!));
        // The scheduler acts only when Denetle is called, so each poll calls it until the plan
        // becomes active.
        await Bekle(() => { KayitPlanlayici.Denetle(); return KayitMotoru.AktifMi(kimlik!); });
        Assert.True(DateTime.Now >= istek.PlanBaslangic);
        // Denetle keeps being called while waiting, so the scheduler also handles the plan's end.
        var k = await Bitmis(kimlik, 5000, KayitPlanlayici.Denetle);
        Assert.Equal(KayitDurumu.Tamam, k.Durum);
        // The end comes from a timer, which may fire a few milliseconds before the wall clock.
        Assert.True(k.BoyutBayt > 0 && k.Bitis > istek.PlanBitis.Value.AddMilliseconds(-100));

        // A window that has passed is missed; a plan not yet started is removed by Durdur.
        var gecmis = Istek("/live/u/p/102.ts");
        (gecmis.PlanBaslangic, gecmis.PlanBitis) = (DateTime.Now.AddHours(-2), DateTime.Now.AddHours(-1));
        // A window already over gives an id whose row is Hata with "kacirildi" right away.
        var kacan = KayitDeposu.Bul(KayitMotoru.Planla(gecmis).kimlik!)!;
        Assert.Equal((KayitDurumu.Hata, "kacirildi"), (kacan.Durum, kacan.HataAyrinti));
        var sonra = Istek("/live/u/p/103.ts");
        (sonra.PlanBaslangic, sonra.PlanBitis) = (DateTime.Now.AddHours(1), DateTime.Now.AddHours(2));
        var plan = KayitMotoru.Planla(sonra).kimlik!;
        KayitMotoru.Durdur(plan);
        // Stopping a plan that has not started removes its row entirely instead of marking it.
        Assert.Null(KayitDeposu.Bul(plan));
    }

    [Fact]
    public void DepoBozukKataloguKurtarirVeKesikKaydiIsaretler()
    {
        // Unreadable throughout: nothing is written over it.
        File.WriteAllText(Katalog, "bozuk{");
        KayitDeposu.Kaydet(new KayitKaydi { Kimlik = "x", Durum = KayitDurumu.Tamam });
        // With an unreadable catalogue, Kaydet leaves the file's text unchanged.
        Assert.Equal("bozuk{", File.ReadAllText(Katalog));

        File.WriteAllText(Katalog, """
            [{"kimlik":"a","ad":"Haber","durum":"tamam","boyut":5},
             {"kimlik":"b","ad":"Mac","durum":"kaydediliyor","adres":"http://127.0.0.1:1/live/u/p/1.ts"},
             {"kimlik":"c","sure":"bozuk"},{"kimlik":"d","ad
            """);
        // Rows a and b survive; c, whose duration is not a number, and the cut-off d are dropped,
        // and Order() makes the check independent of row order.
        Assert.Equal(new[] { "a", "b" }, KayitDeposu.Listele().Select(k => k.Kimlik).Order());
        // The damaged file is backed up and replaced by the recovered rows.
        Assert.Single(Directory.GetFiles(Gunluk.Klasor, "kayitlar.json.bozuk.*"));
        Assert.Equal(2, JsonDocument.Parse(File.ReadAllText(Katalog)).RootElement.GetArrayLength());

        // Row b was still Kaydediliyor, so startup cleanup marks it Hata with "kesildi", clears
        // its address and sets its end time, while the finished row a stays Tamam.
        KayitDeposu.AcilisTemizligi();
        var b = KayitDeposu.Bul("b")!;
        Assert.Equal((KayitDurumu.Hata, "kesildi", ""), (b.Durum, b.HataAyrinti, b.Adres));
        Assert.NotNull(b.Bitis);
        Assert.Equal(KayitDurumu.Tamam, KayitDeposu.Bul("a")!.Durum);
    }
}
