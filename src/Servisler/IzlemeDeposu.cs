/*
 * Keeps favourites and watch history as two JSON arrays in the folder given by Gunluk.Klasor,
 * converting each IzlemeKaydi to and from the private flat Satir shape. Read-only callers go
 * through OkuYaDaBos, which turns an unreadable file into an empty list. Each method that rewrites
 * a list goes through Oku and gives up when it returns null, so a failed read is never saved over
 * the stored data as an empty list. When the array will not deserialize, Oku salvages whole
 * objects with JsonKurtarma.Ogeler, backs up the damaged file and rewrites it with the survivors.
 * One static lock is shared by every instance and both files.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using CyteNia.Modeller;

namespace CyteNia.Servisler;

/// <summary>
/// Favoriler ve izleme gecmisi (favoriler.json, izleme.json)
/// </summary>
public class IzlemeDeposu
{
    private const string FavoriDosya = "favoriler.json";
    private const string GecmisDosya = "izleme.json";
    /// <summary>
    /// KonumYaz trims the history to this many newest entries; favourites have no cap.
    /// </summary>
    private const int EnFazlaGecmis = 400;
    /// <summary>
    /// A C# lock is re-entrant on the same thread, so KonumYaz can hold it while Oku and Yaz take
    /// it again without deadlocking.
    /// </summary>
    private static readonly object _kilit = new();

    private readonly string _favoriYol;
    private readonly string _gecmisYol;

    public IzlemeDeposu()
    {
        var klasor = Gunluk.Klasor;
        _favoriYol = Path.Combine(klasor, FavoriDosya);
        _gecmisYol = Path.Combine(klasor, GecmisDosya);
    }

    // ==== Favoriler ====

    public List<IzlemeKaydi> Favoriler(IcerikTuru? tur = null)
    {
        var liste = OkuYaDaBos(_favoriYol);
        // With no filter the list comes back in file order, which is newest first because
        // FavoriDegistir inserts new favourites at index 0.
        return tur is null ? liste : liste.Where(x => x.Tur == tur).ToList();
    }

    /// <summary>
    /// An unreadable file makes this report false rather than throw.
    /// </summary>
    public bool FavoriMi(string anahtar) => OkuYaDaBos(_favoriYol).Any(x => x.Anahtar == anahtar);

    /// <summary>true donerse artik favori</summary>
    public bool FavoriDegistir(IzlemeKaydi kayit)
    {
        var liste = Oku(_favoriYol);
        if (liste is null)
        {
            // okunamadi: bos kabul edip yazmak tum favorileri silebilirdi
            Gunluk.Uyari("Favori yazilmadi: liste okunamadi");
            return false;
        }
        // Matching is by Anahtar only, so toggling an already stored key removes it whatever its
        // other fields hold, and the method returns false.
        var mevcut = liste.FirstOrDefault(x => x.Anahtar == kayit.Anahtar);
        if (mevcut is not null)
        {
            liste.Remove(mevcut);
            Yaz(_favoriYol, liste);
            return false;
        }
        kayit.Zaman = DateTime.UtcNow;
        liste.Insert(0, kayit);
        Yaz(_favoriYol, liste);
        return true;
    }

    // ==== Gecmis (devam izle) ====

    /// <summary>Son izlenenler — izlenen zamanina gore sirali</summary>
    public List<IzlemeKaydi> Gecmis(IcerikTuru? tur = null, bool yalnizYarim = false)
    {
        // Sorting by Zaman makes the result independent of the order entries have in the file.
        var liste = OkuYaDaBos(_gecmisYol).OrderByDescending(x => x.Zaman).ToList();
        if (tur is not null) liste = liste.Where(x => x.Tur == tur).ToList();
        // Keeps only resumable entries: for example KonumSaniye 5 is dropped and 6 is kept, and
        // finished or live entries are always dropped.
        if (yalnizYarim) liste = liste.Where(x => x.Tur != IcerikTuru.Canli && !x.Bitti && x.KonumSaniye > 5).ToList();
        return liste;
    }

    /// <summary>
    /// Returns the first match in file order, or null when the key is absent or the file is
    /// unreadable.
    /// </summary>
    public IzlemeKaydi? Kayit(string anahtar) => OkuYaDaBos(_gecmisYol).FirstOrDefault(x => x.Anahtar == anahtar);

    /// <summary>En son izlenen — kanal acilisinda "kaldigin yerden" sorusu icin</summary>
    public IzlemeKaydi? SonIzlenen(IcerikTuru? tur = null) => Gecmis(tur).FirstOrDefault();

    public void KonumYaz(IzlemeKaydi kayit)
    {
        // The read and the write are one step, so a clear or delete in between is not undone.
        lock (_kilit)
        try
        {
            var liste = Oku(_gecmisYol);
            if (liste is null)
            {
                // okunamadi: bos kabul edip yazmak tum gecmisi silerdi
                Gunluk.Uyari("Konum yazilmadi: gecmis okunamadi");
                if (TaniServisi.BirKez("depo izleme yazim atlandi"))
                    TaniServisi.Bildir("depo", "izleme yazim atlandi", "hata");
                return;
            }
            // Removing the old entry before inserting at the front keeps one entry per key and
            // moves a rewatched item to the top.
            liste.RemoveAll(x => x.Anahtar == kayit.Anahtar);
            kayit.Zaman = DateTime.UtcNow;
            // Live streams are stored with position 0, so they never offer a resume point.
            if (kayit.Tur == IcerikTuru.Canli) kayit.KonumSaniye = 0;
            liste.Insert(0, kayit);
            // Example: with 400 entries and a new key the list reaches 401, and Take keeps the
            // first 400, dropping the oldest at the end; a repeated key leaves the count at 400.
            if (liste.Count > EnFazlaGecmis) liste = liste.Take(EnFazlaGecmis).ToList();
            Yaz(_gecmisYol, liste);
        }
        catch (Exception ex) { Gunluk.Uyari("Konum yazilamadi: " + ex.Message); }
    }

    public void GecmistenSil(string anahtar)
    {
        var liste = Oku(_gecmisYol);
        if (liste is null)
        {
            Gunluk.Uyari("Gecmisten silinmedi: liste okunamadi");
            return;
        }
        var once = liste.Count;
        liste.RemoveAll(x => x.Anahtar == anahtar);
        // The file is rewritten only when something was actually removed.
        if (liste.Count != once) Yaz(_gecmisYol, liste);
    }

    public void GecmisiTemizle()
    {
        try
        {
            // Holding the lock keeps the delete from landing between KonumYaz's read and its
            // write.
            lock (_kilit)
                if (File.Exists(_gecmisYol)) File.Delete(_gecmisYol);
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Gecmis silinemedi: " + ex.Message);
            TaniServisi.Bildir("depo", "izleme sil " + ex.GetType().Name, "hata");
        }
    }

    // ==== Dosya ====

    // okunamayinca bos doner; yazma taraflari bunun yerine Oku kullanir. Null = okunamadi
    private static List<IzlemeKaydi> OkuYaDaBos(string yol) => Oku(yol) ?? new();

    /// <summary>
    /// Returns an empty list for a missing or blank file. Returns null when the file cannot be
    /// read, when nothing can be salvaged, or when conversion fails.
    /// </summary>
    private static List<IzlemeKaydi>? Oku(string yol)
    {
        lock (_kilit)
        {
            var kurtarildi = false;
            string metin;
            List<Satir> satirlar;
            try
            {
                // A missing file counts as empty rather than unreadable, so the first write on a
                // fresh install goes ahead.
                if (!File.Exists(yol)) return new List<IzlemeKaydi>();
                metin = File.ReadAllText(yol);
            }
            catch (Exception ex)
            {
                Gunluk.Uyari($"Okunamadi ({Path.GetFileName(yol)}): {ex.Message}");
                if (TaniServisi.BirKez("depo izleme oku"))
                    TaniServisi.Bildir("depo", "izleme oku " + ex.GetType().Name, "hata");
                return null;
            }
            if (string.IsNullOrWhiteSpace(metin)) return new List<IzlemeKaydi>();
            try
            {
                // A file containing the JSON literal null also yields an empty list here.
                satirlar = JsonSerializer.Deserialize<List<Satir>>(metin) ?? new List<Satir>();
            }
            catch (Exception ex)
            {
                Gunluk.Uyari($"Cozulemedi ({Path.GetFileName(yol)}): {ex.Message}");
                if (TaniServisi.BirKez("depo izleme coz"))
                    TaniServisi.Bildir("depo", "izleme coz " + ex.GetType().Name, "hata");
                satirlar = Kurtar(metin);
                if (satirlar.Count == 0)
                {
                    Gunluk.Uyari($"Kurtarilamadi ({Path.GetFileName(yol)}): saglam kayit yok, dosyaya dokunulmadi");
                    // The damaged file is left in place and null tells writers to skip, so nothing
                    // is overwritten.
                    return null;
                }
                Gunluk.Yaz($"KURTARMA ({Path.GetFileName(yol)}): {satirlar.Count} saglam kayit kurtarildi");
                kurtarildi = true;
            }
            try
            {
                var sonuc = new List<IzlemeKaydi>(satirlar.Count);
                foreach (var satir in satirlar)
                {
                    // The int-to-enum cast does not check the value, and an unparsable zaman falls
                    // back to the current UTC time.
                    sonuc.Add(new IzlemeKaydi
                    {
                        Anahtar = satir.anahtar,
                        KaynakKimlik = satir.kaynak,
                        Tur = (IcerikTuru)satir.tur,
                        Ad = satir.ad,
                        GorselAdres = satir.gorsel,
                        KonumSaniye = satir.konum,
                        ToplamSaniye = satir.toplam,
                        OynatmaAdresi = satir.adres,
                        Zaman = DateTime.TryParse(satir.zaman, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                            ? dt : DateTime.UtcNow
                    });
                }
                // bozuk dosyanin yedegi; saglam kalan kayitlarla temiz dosya yeniden yazilir
                if (kurtarildi)
                {
                    // The damaged original is copied aside before the salvaged entries replace it,
                    // all while the lock is still held.
                    BozugaKopyala(yol);
                    Yaz(yol, sonuc);
                }
                return sonuc;
            }
            catch (Exception ex)
            {
                Gunluk.Uyari($"Cevrilemedi ({Path.GetFileName(yol)}): {ex.Message}");
                if (TaniServisi.BirKez("depo izleme cevir"))
                    TaniServisi.Bildir("depo", "izleme cevir " + ex.GetType().Name, "hata");
                // After the move a later Oku finds no file and returns an empty list, but this
                // call returns null so the caller's pending write is skipped.
                BozugaTasi(yol);
                return null;
            }
        }
    }

    /// <summary>Bozuk dosyadan saglam kayitlari cikarir</summary>
    private static List<Satir> Kurtar(string metin)
    {
        var sonuc = new List<Satir>();
        // Each top-level object is deserialized on its own, so for "[{good},{"anahtar":" only the
        // first object is returned; the unclosed one never reaches depth zero.
        foreach (var parca in JsonKurtarma.Ogeler(metin))
        {
            try
            {
                var kayit = JsonSerializer.Deserialize<Satir>(parca);
                if (kayit is not null) sonuc.Add(kayit);
            }
            catch { /* bu kaydin kendisi bozuk — atla, digerlerini kurtar */ }
        }
        return sonuc;
    }

    /// <summary>
    /// The name has one-second resolution, so two backups within the same second overwrite each
    /// other.
    /// </summary>
    private static string YedekAdi(string yol)
        => yol + ".bozuk." + DateTime.UtcNow.ToString("yyyyMMddHHmmss");

    private static void BozugaKopyala(string yol)
    {
        try { File.Copy(yol, YedekAdi(yol), overwrite: true); }
        catch (Exception ex)
        {
            Gunluk.Uyari("Bozuk dosya yedeklenemedi: " + ex.Message);
            if (TaniServisi.BirKez("depo izleme yedek"))
                TaniServisi.Bildir("depo", "izleme yedek " + ex.GetType().Name, "hata");
        }
    }

    private static void BozugaTasi(string yol)
    {
        try { File.Move(yol, YedekAdi(yol), overwrite: true); }
        catch (Exception ex) { Gunluk.Uyari("Bozuk dosya tasinamadi: " + ex.Message); }
    }

    /// <summary>
    /// Zaman is written in the round-trip "O" format, which Oku parses with RoundtripKind so the
    /// UTC kind survives.
    /// </summary>
    private static void Yaz(string yol, List<IzlemeKaydi> liste)
    {
        try
        {
            var satirlar = new List<Satir>(liste.Count);
            foreach (var k in liste)
            {
                satirlar.Add(new Satir
                {
                    anahtar = k.Anahtar,
                    kaynak = k.KaynakKimlik,
                    tur = (int)k.Tur,
                    ad = k.Ad,
                    gorsel = k.GorselAdres,
                    konum = k.KonumSaniye,
                    toplam = k.ToplamSaniye,
                    adres = k.OynatmaAdresi,
                    zaman = k.Zaman.ToString("O")
                });
            }
            // JSON hazirlik disarida: yalniz dosyaya yazma kilitli
            var metin = JsonSerializer.Serialize(satirlar);
            lock (_kilit)
            {
                // Writing to a ".yeni" file and then moving it over the target means an
                // interrupted write leaves the previous file untouched.
                var gecici = yol + ".yeni";
                File.WriteAllText(gecici, metin);
                File.Move(gecici, yol, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            Gunluk.Uyari($"Yazilamadi ({Path.GetFileName(yol)}): {ex.Message}");
            TaniServisi.Bildir("depo", "izleme yaz " + ex.GetType().Name, "hata");
        }
    }

    /// <summary>
    /// The lowercase property names are the JSON keys on disk. Renaming one makes existing files
    /// load that field as its default, "" or 0.
    /// </summary>
    private class Satir
    {
        public string anahtar { get; set; } = "";
        public string kaynak { get; set; } = "";
        public int tur { get; set; }
        public string ad { get; set; } = "";
        public string gorsel { get; set; } = "";
        public int konum { get; set; }
        public int toplam { get; set; }
        public string adres { get; set; } = "";
        public string zaman { get; set; } = "";
    }
}
