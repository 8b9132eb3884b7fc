/*
 * Tests IzlemeDeposu's favourites and watch history, which it keeps in JSON files in
 * Gunluk.Klasor. The constructor and Dispose both delete every such file whose name mentions
 * izleme or favoriler, so each test starts with no records and leaves none. Diagnostics are turned
 * off for the test and put back as they were found.
 */
using CyteNia.Modeller;
using CyteNia.Servisler;
using Xunit;

namespace CyteNia.Tests;

/// <summary>Favourites and watch history (IzlemeDeposu).</summary>
public class IzlemeTestleri : IDisposable
{
    private readonly bool _taniKapali = TaniServisi.Kapali;
    private readonly IzlemeDeposu _depo = new();
    private readonly string _gecmis = Path.Combine(Gunluk.Klasor, "izleme.json");

    public IzlemeTestleri()
    {
        TaniServisi.KapaliYaz(true);
        Temizle();
    }

    public void Dispose()
    {
        Temizle();
        TaniServisi.KapaliYaz(_taniKapali);
    }

    private void Temizle()
    {
        // The "*.json*" pattern also matches the izleme.json.bozuk.* copies made by the
        // damaged-file test.
        foreach (var f in Directory.GetFiles(Gunluk.Klasor, "*.json*").Where(f => f.Contains("izleme") || f.Contains("favoriler")))
            File.Delete(f);
    }

    /// <summary>
    /// The name is the key itself, and the length defaults to 3600 seconds.
    /// </summary>
    private static IzlemeKaydi Kayit(string anahtar, IcerikTuru tur, int konum, int toplam = 3600) =>
        new() { Anahtar = anahtar, Tur = tur, Ad = anahtar, KonumSaniye = konum, ToplamSaniye = toplam };

    [Fact]
    public void FavoriDegistirEklerVeCikarir()
    {
        // FavoriDegistir gives true when it adds a record and false when it removes one.
        Assert.True(_depo.FavoriDegistir(Kayit("k|1|201", IcerikTuru.Film, 0)));
        Assert.True(_depo.FavoriDegistir(Kayit("k|0|101", IcerikTuru.Canli, 0)));
        Assert.True(_depo.FavoriMi("k|1|201"));
        // Given a type, Favoriler lists only favourites of that type. Without one it lists all of
        // them.
        Assert.Equal(new[] { "k|1|201" }, _depo.Favoriler(IcerikTuru.Film).Select(x => x.Anahtar));

        Assert.False(_depo.FavoriDegistir(Kayit("k|1|201", IcerikTuru.Film, 0)));
        Assert.False(_depo.FavoriMi("k|1|201"));
        Assert.Equal(new[] { "k|0|101" }, _depo.Favoriler().Select(x => x.Anahtar));
    }

    [Fact]
    public void SonOtuzSaniyeBitmisSayilir()
    {
        // With a length of 3600, position 3570 is exactly 30 seconds from the end and counts as
        // finished. Position 3569 is 31 seconds away and does not.
        _depo.KonumYaz(Kayit("bitti", IcerikTuru.Film, 3570));
        _depo.KonumYaz(Kayit("yarim", IcerikTuru.Film, 3569));
        _depo.KonumYaz(Kayit("baslamadi", IcerikTuru.Dizi, 5));
        // A live channel's position is not kept.
        _depo.KonumYaz(Kayit("canli", IcerikTuru.Canli, 600));

        Assert.True(_depo.Kayit("bitti")!.Bitti);
        Assert.False(_depo.Kayit("yarim")!.Bitti);
        // The live record is still stored; only its position is zero.
        Assert.Equal(0, _depo.Kayit("canli")!.KonumSaniye);
        // Of the four records, only "yarim" is listed. The finished film, the 5-second episode and
        // the live channel are all left out.
        Assert.Equal(new[] { "yarim" }, _depo.Gecmis(yalnizYarim: true).Select(x => x.Anahtar));
        // Newest first; writing a record again moves it to the front.
        _depo.KonumYaz(Kayit("bitti", IcerikTuru.Film, 100));
        Assert.Equal("bitti", _depo.SonIzlenen()!.Anahtar);
        // The count stays at four, so writing a key again replaces its record rather than adding
        // one.
        Assert.Equal(4, _depo.Gecmis().Count);
    }

    [Fact]
    public void BozukDosyadanSaglamKayitlarKurtarilir()
    {
        // One whole record, then a cut-off one.
        File.WriteAllText(_gecmis, "[{\"anahtar\":\"a\",\"tur\":1,\"konum\":40,\"toplam\":100},{\"anahtar\":\"b\",\"konum\":");
        Assert.Equal(40, _depo.Kayit("a")!.KonumSaniye);
        Assert.Single(_depo.Gecmis());
        // The damaged file is kept aside and the rescued records rewritten.
        Assert.Single(Directory.GetFiles(Gunluk.Klasor, "izleme.json.bozuk.*"));
        // The rewritten file is a JSON array again.
        Assert.StartsWith("[{", File.ReadAllText(_gecmis));

        // Nothing to rescue: the file is left as it is and no write replaces it.
        File.WriteAllText(_gecmis, "bozuk");
        Assert.Empty(_depo.Gecmis());
        _depo.KonumYaz(Kayit("c", IcerikTuru.Film, 10));
        // The write adds no record to the file and leaves the unreadable content in place.
        Assert.Equal("bozuk", File.ReadAllText(_gecmis));
    }
}
