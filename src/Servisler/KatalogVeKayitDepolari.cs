/*
 * Two disk stores live under the log folder. KatalogDeposu keeps one JSON catalog per source and
 * content type, with a .zaman sidecar holding the write time and a .iz sidecar holding the
 * fingerprint. Its Yaz reads the old catalog through Oku and skips rewriting when nothing changed,
 * but it still refreshes the timestamp and fingerprint. KayitDeposu keeps every recording row in
 * one file behind a static lock. Its Oku returns null for an unreadable file, so Kaydet, Sil and
 * AcilisTemizligi stop instead of overwriting history. Damaged JSON is salvaged element by
 * element, backed up and rewritten. Both stores write to a ".yeni" temp file and then move it over
 * the real file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyteNia.Modeller;

namespace CyteNia.Servisler
{
    // Kaynak ve ture gore diskte tutulan katalog, zaman damgasi ve parmak izi.
    public class KatalogDeposu
    {
        /// <summary>
        /// Bos turns empty optional strings into null, so this option leaves them out of the file.
        /// Oku maps the missing keys back to "".
        /// </summary>
        private static readonly JsonSerializerOptions _secenek = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        private readonly string _kok;

        public KatalogDeposu()
        {
            // The folder is created once here, so the later writes assume it exists.
            _kok = Path.Combine(Gunluk.Klasor, "katalog");
            Directory.CreateDirectory(_kok);
        }

        /// <summary>
        /// The name comes from the source id and the enum's integer value. For example, source "a1"
        /// with a type whose value is 1 gives katalog_a1_1.json.
        /// </summary>
        private string Yol(string kaynakKimlik, IcerikTuru tur) => Path.Combine(_kok, $"katalog_{kaynakKimlik}_{(int)tur}.json");
        private string ZamanYolu(string kaynakKimlik, IcerikTuru tur) => Path.Combine(_kok, $"katalog_{kaynakKimlik}_{(int)tur}.zaman");

        /// <summary>
        /// The fingerprint path is the catalog path plus ".iz". Temizle builds it the same way, but
        /// it does not delete the .zaman file. Tazelik ignores a leftover .zaman once the .json is
        /// gone.
        /// </summary>
        private string IzYolu(string kaynakKimlik, IcerikTuru tur) => Yol(kaynakKimlik, tur) + ".iz";

        /// <summary>
        /// Returns the trimmed fingerprint, or null when the file is absent or cannot be read.
        /// </summary>
        public string? ParmakIzi(string kaynakKimlik, IcerikTuru tur)
        {
            try
            {
                string yol = IzYolu(kaynakKimlik, tur);
                return File.Exists(yol) ? File.ReadAllText(yol).Trim() : null;
            }
            catch { return null; }
        }

        private void IzYaz(string kaynakKimlik, IcerikTuru tur, string? iz)
        {
            try
            {
                string yol = IzYolu(kaynakKimlik, tur);
                // A null or empty fingerprint deletes the stored one, so a catalog written without
                // a fingerprint never keeps an older one.
                if (string.IsNullOrEmpty(iz)) { if (File.Exists(yol)) File.Delete(yol); return; }
                File.WriteAllText(yol, iz);
            }
            catch { }
        }

        /// <summary>
        /// Has an effect only when the catalog file exists, because ZamaniTazele checks for it.
        /// </summary>
        public void Dokun(string kaynakKimlik, IcerikTuru tur) => ZamaniTazele(kaynakKimlik, tur);

        // Zaman damgasi, yoksa dosya tarihi yedek saat.
        public (bool VarMi, TimeSpan Yas) Tazelik(string kaynakKimlik, IcerikTuru tur)
        {
            try
            {
                string dosya = Yol(kaynakKimlik, tur);
                // With no catalog the age is TimeSpan.MaxValue, so any age limit a caller compares
                // against counts it as stale.
                if (!File.Exists(dosya)) return (false, TimeSpan.MaxValue);
                string zamanYolu = ZamanYolu(kaynakKimlik, tur);
                DateTime zt;
                // RoundtripKind keeps the UTC marker of the "O" text, so the subtraction from
                // UtcNow is correct. For example, written at 10:00Z and read at 10:30Z gives an
                // age of 30 minutes.
                if (File.Exists(zamanYolu) && DateTime.TryParse(File.ReadAllText(zamanYolu).Trim(), null, System.Globalization.DateTimeStyles.RoundtripKind, out zt))
                    return (true, DateTime.UtcNow - zt);
                // Falls back to the catalog file's last write time when the .zaman file is missing
                // or unparsable.
                return (true, DateTime.UtcNow - File.GetLastWriteTimeUtc(dosya));
            }
            catch { return (false, TimeSpan.MaxValue); }
        }

        public Katalog Oku(string kaynakKimlik, IcerikTuru tur)
        {
            // A missing file, a null result and any failure all return this empty catalog with
            // DateTime.MinValue, so callers never receive null.
            var bos = new Katalog(new List<Kategori>(), new List<Icerik>(), DateTime.MinValue);
            try
            {
                string yol = Yol(kaynakKimlik, tur);
                if (!File.Exists(yol)) return bos;
                KDosya? dosya = JsonSerializer.Deserialize<KDosya>(File.ReadAllText(yol));
                if (dosya == null) return bos;
                // An unparsable stored time becomes DateTime.MinValue.
                DateTime zaman = DateTime.TryParse(dosya.zaman, null, System.Globalization.DateTimeStyles.RoundtripKind, out var z) ? z : DateTime.MinValue;
                var kats = new List<Kategori>(dosya.kategoriler.Count);
                // Type is not stored per entry. Every category and item takes the tur argument,
                // which also chose the file name.
                foreach (KKat x in dosya.kategoriler) kats.Add(new Kategori { Kimlik = x.k, Ad = x.a, Tur = tur });
                var icerikler = new List<Icerik>(dosya.icerikler.Count);
                foreach (KIcerik x in dosya.icerikler)
                    icerikler.Add(new Icerik
                    {
                        Kimlik = x.k,
                        Ad = x.a,
                        Tur = tur,
                        KategoriKimlik = x.kt,
                        GorselAdres = x.g,
                        Uzanti = x.u,
                        ToplamSaniye = x.s,
                        Ozet = x.o ?? "",
                        Puan = x.p ?? "",
                        Yil = x.y ?? "",
                        TurAdi = x.t ?? "",
                        Oyuncular = x.oy ?? "",
                        Yonetmen = x.yo ?? "",
                        ArkaGorsel = x.ag ?? "",
                    });
                return new Katalog(kats, icerikler, zaman);
            }
            catch (Exception ex)
            {
                Gunluk.Uyari($"Katalog okunamadi ({tur}): {ex.Message}");
                // The warning is logged on every failure. The diagnostic report goes out only when
                // BirKez allows it for this key.
                if (TaniServisi.BirKez("depo katalog oku " + tur.ToString()))
                    TaniServisi.Bildir("depo", "katalog oku " + tur.ToString() + " " + ex.GetType().Name, "hata");
                return bos;
            }
        }

        // Degisim yoksa dosyaya dokunmaz, zaman damgasini tazeler; true = gercekten yazildi.
        public bool Yaz(string kaynakKimlik, IcerikTuru tur, List<Kategori> kategoriler, List<Icerik> icerikler, string? iz = null, bool karsilastir = true)
        {
            try
            {
                // Passing karsilastir = false skips reading the old file and always rewrites.
                if (karsilastir)
                {
                    // A missing file reads as an empty catalog. Writing empty lists for a source
                    // with no file therefore counts as unchanged, and no .json is created; only
                    // the fingerprint is stored.
                    Katalog eski = Oku(kaynakKimlik, tur);
                    // Categories are compared by id and name, in order, so a renamed or replaced
                    // category is written even when the count and the items stay the same.
                    if (!Degisti(eski.Icerikler, icerikler)
                        && eski.Kategoriler.Select(x => (x.Kimlik, x.Ad)).SequenceEqual(kategoriler.Select(x => (x.Kimlik, x.Ad))))
                    {
                        // Refreshing the timestamp makes Tazelik report the unchanged catalog as
                        // fresh. The false return means the file was not rewritten.
                        ZamaniTazele(kaynakKimlik, tur);
                        IzYaz(kaynakKimlik, tur, iz);
                        return false;
                    }
                }
                // The "O" format of UtcNow round-trips through the RoundtripKind parsing in Oku
                // and Tazelik.
                var dosya = new KDosya { zaman = DateTime.UtcNow.ToString("O") };
                foreach (Kategori x in kategoriler) dosya.kategoriler.Add(new KKat { k = x.Kimlik, a = x.Ad });
                foreach (Icerik x in icerikler)
                    dosya.icerikler.Add(new KIcerik
                    {
                        k = x.Kimlik,
                        a = x.Ad,
                        kt = x.KategoriKimlik,
                        g = x.GorselAdres,
                        u = x.Uzanti,
                        s = x.ToplamSaniye,
                        o = Bos(x.Ozet),
                        p = Bos(x.Puan),
                        y = Bos(x.Yil),
                        t = Bos(x.TurAdi),
                        oy = Bos(x.Oyuncular),
                        yo = Bos(x.Yonetmen),
                        ag = Bos(x.ArkaGorsel),
                    });
                string yol = Yol(kaynakKimlik, tur);
                // The new content goes to a temp file and then replaces the old one. If the write
                // fails, the previous catalog stays in place.
                string gecici = yol + ".yeni";
                File.WriteAllText(gecici, JsonSerializer.Serialize(dosya, _secenek));
                File.Move(gecici, yol, true);
                // A failed timestamp write is ignored because Tazelik then uses the file's write
                // time.
                try { File.WriteAllText(ZamanYolu(kaynakKimlik, tur), DateTime.UtcNow.ToString("O")); } catch { }
                // The fingerprint is stored only after the catalog itself was replaced.
                IzYaz(kaynakKimlik, tur, iz);
                Gunluk.Yaz($"KATALOG yazildi tur={tur} kategori={kategoriler.Count} icerik={icerikler.Count}");
                return true;
            }
            catch (Exception ex) { Gunluk.Uyari($"Katalog yazilamadi ({tur}): {ex.Message}"); TaniServisi.Bildir("depo", "katalog yaz " + tur.ToString() + " " + ex.GetType().Name, "hata"); return false; }
        }

        /// <summary>
        /// Maps null or empty text to null so the serializer omits the field.
        /// </summary>
        private static string? Bos(string s) => string.IsNullOrEmpty(s) ? null : s;

        private void ZamaniTazele(string kaynakKimlik, IcerikTuru tur)
        {
            try
            {
                // Only refreshes when the catalog exists, so a .zaman file is not created for a
                // catalog that was never written.
                if (!File.Exists(Yol(kaynakKimlik, tur))) return;
                File.WriteAllText(ZamanYolu(kaynakKimlik, tur), DateTime.UtcNow.ToString("O"));
            }
            catch (Exception ex)
            {
                if (TaniServisi.BirKez("depo katalog zaman " + tur.ToString()))
                    TaniServisi.Bildir("depo", "katalog zaman " + ex.GetType().Name, "bilgi");
            }
        }

        private static bool Degisti(List<Icerik> eski, List<Icerik> yeni)
        {
            // Comparing counts first skips hashing when the lengths differ. Every stored field takes
            // part, so a changed image, rating, year, summary or cast counts as a change.
            return eski.Count != yeni.Count || Ozet(eski) != Ozet(yeni);
        }

        /// <summary>
        /// Sums one hash per item, so only the set of items matters and their order does not. For
        /// example, [A, B] and [B, A] give equal sums and count as unchanged.
        /// </summary>
        private static long Ozet(List<Icerik> liste)
        {
            long ozet = 0;
            foreach (Icerik i in liste)
            {
                long h = 1469598103934665603L;
                // The fields are joined with "|", including ToplamSaniye as text. A null field
                // joins as an empty string.
                foreach (byte b in System.Text.Encoding.UTF8.GetBytes(string.Join("|", i.Kimlik, i.Ad, i.KategoriKimlik, i.GorselAdres, i.Uzanti,
                    i.ToplamSaniye, i.Ozet, i.Puan, i.Yil, i.TurAdi, i.Oyuncular, i.Yonetmen, i.ArkaGorsel))) { h ^= b; h *= 1099511628211L; }
                ozet += h;
            }
            return ozet;
        }

        public void Temizle(string kaynakKimlik)
        {
            // Walks every enum value so all content types of the source are removed. An error on
            // one type does not stop the others.
            foreach (IcerikTuru tur in Enum.GetValues(typeof(IcerikTuru)))
                try
                {
                    string y = Yol(kaynakKimlik, tur);
                    if (File.Exists(y)) File.Delete(y);
                    if (File.Exists(y + ".iz")) File.Delete(y + ".iz");
                }
                catch { }
        }

        /// <summary>
        /// On-disk shape of a catalog file. The property names are the JSON keys, so renaming one
        /// stops existing files from reading that field.
        /// </summary>
        private class KDosya
        {
            public string zaman { get; set; } = "";
            public List<KKat> kategoriler { get; set; } = new List<KKat>();
            public List<KIcerik> icerikler { get; set; } = new List<KIcerik>();
        }
        private class KKat
        {
            public string k { get; set; } = "";
            public string a { get; set; } = "";
        }
        /// <summary>
        /// The optional text fields are nullable so WhenWritingNull can leave them out. The
        /// required fields are always written.
        /// </summary>
        private class KIcerik
        {
            public string k { get; set; } = "";
            public string a { get; set; } = "";
            public string kt { get; set; } = "";
            public string g { get; set; } = "";
            public string u { get; set; } = "";
            public int s { get; set; }
            public string? o { get; set; }
            public string? p { get; set; }
            public string? y { get; set; }
            public string? t { get; set; }
            public string? oy { get; set; }
            public string? yo { get; set; }
            public string? ag { get; set; }
        }
    }

    // ============ KayitDeposu ============
    public class KayitKaydi
    {
        public string Kimlik { get; set; } = "";
        public string Ad { get; set; } = "";
        public IcerikTuru Tur { get; set; }
        public string KaynakKimlik { get; set; } = "";  // kullanici degistirilince kayit baska listede kalmasin
        public string GorselAdres { get; set; } = "";
        public string Kunye { get; set; } = "";   // nereden: "xtream · kanallar · Cinestar"
        public string Adres { get; set; } = "";   // sadece planli/kaydediliyor satirlarinda dolu (gizli alan)
        public string Dosya { get; set; } = "";   // yalniz dosya adi

        public DateTime Baslangic { get; set; }
        public DateTime? Bitis { get; set; }
        public int SureSaniye { get; set; }
        public long BoyutBayt { get; set; }
        public KayitDurumu Durum { get; set; }
        public DateTime? PlanBaslangic { get; set; }
        public DateTime? PlanBitis { get; set; }
        public string HataAyrinti { get; set; } = "";

        /// <summary>
        /// Combines the recordings folder with the bare file name. It is empty when no file name is
        /// set.
        /// </summary>
        public string DosyaYolu => !string.IsNullOrEmpty(Dosya) ? Path.Combine(KayitDeposu.KayitKlasoru, Dosya) : "";
        public bool OynatilabilirMi
        {
            get
            {
                // Planned, in-progress and cancelled rows are never playable. A Hata row with a
                // non-empty file is playable, which includes the interrupted rows that
                // AcilisTemizligi marks.
                if (Durum is KayitDurumu.Planli or KayitDurumu.Kaydediliyor or KayitDurumu.Iptal) return false;
                try { var fi = Dosya.Length > 0 ? new System.IO.FileInfo(DosyaYolu) : null; return fi != null && fi.Exists && fi.Length > 0; }
                catch { return false; }
            }
        }
        /// <summary>
        /// Builds a key from the "kayit:" prefix and the row id.
        /// </summary>
        public string Anahtar => KayitDeposu.AnahtarOneki + Kimlik;
    }

    public static class KayitDeposu
    {
        private const string DosyaAdi = "kayitlar.json";
        /// <summary>
        /// Guards every read-modify-write. Monitor locks are reentrant, so Oku and Yaz can lock
        /// again inside Kaydet, Sil and AcilisTemizligi.
        /// </summary>
        private static readonly object _kilit = new();
        /// <summary>
        /// Caches the recordings folder after the first successful lookup.
        /// </summary>
        private static string? _klasor;

        private static string Yol => Path.Combine(Gunluk.Klasor, DosyaAdi);

        public const string AnahtarOneki = "kayit:";

        public static string KayitKlasoru
        {
            get
            {
                if (_klasor != null) return _klasor;
                string hedefKlasor;
                try
                {
                    // Uses a CyteNia folder under the user's Videos folder. If that path is empty
                    // or cannot be created, it uses Kayitlar under the log folder.
                    string klasor = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                    hedefKlasor = string.IsNullOrEmpty(klasor) ? Path.Combine(Gunluk.Klasor, "Kayitlar") : Path.Combine(klasor, "CyteNia");
                    Directory.CreateDirectory(hedefKlasor);
                }
                catch
                {
                    hedefKlasor = Path.Combine(Gunluk.Klasor, "Kayitlar");
                    try { Directory.CreateDirectory(hedefKlasor); } catch { }
                }
                return _klasor = hedefKlasor;
            }
        }

        /// <summary>
        /// The array index is the KayitDurumu integer value, both for writing and for reading back.
        /// This order must therefore match the enum.
        /// </summary>
        private static readonly string[] DurumAdlari = { "planli", "kaydediliyor", "tamam", "hata", "iptal" };
        private static string DurumYaz(KayitDurumu d) => DurumAdlari[(int)d];
        private static KayitDurumu DurumOku(string s)
        {
            int i = Array.IndexOf(DurumAdlari, s);
            // An unknown or empty status text reads as Hata.
            return i < 0 ? KayitDurumu.Hata : (KayitDurumu)i;
        }
        /// <summary>
        /// A null time is stored as an empty string, which ZamanOku turns back into null.
        /// </summary>
        private static string ZamanYaz(DateTime? z) => z?.ToString("O") ?? "";
        /// <summary>
        /// Parses with RoundtripKind, then converts to local time, so values written with the "O"
        /// format come back in local time.
        /// </summary>
        private static DateTime? ZamanOku(string s) => DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime d) ? d.ToLocalTime() : null;

        /// <summary>
        /// JSON row shape of the recordings file. The property names are the keys on disk.
        /// </summary>
        private class Satir
        {
            public string kimlik { get; set; } = "";
            public string ad { get; set; } = "";
            public int tur { get; set; }
            public string kaynak { get; set; } = "";
            public string gorsel { get; set; } = "";
            public string kunye { get; set; } = "";
            public string adres { get; set; } = "";
            public string dosya { get; set; } = "";
            public string baslangic { get; set; } = "";
            public string bitis { get; set; } = "";
            public int sure { get; set; }
            public long boyut { get; set; }
            public string durum { get; set; } = "";
            public string planBaslangic { get; set; } = "";
            public string planBitis { get; set; } = "";
            public string hata { get; set; } = "";
        }

        /// <summary>
        /// Planned rows sort by their planned start, or by Baslangic if that is missing. Other rows
        /// sort by Baslangic. Newest comes first. An unreadable file gives an empty list.
        /// </summary>
        public static List<KayitKaydi> Listele() => OkuYaDaBos().OrderByDescending(k => k.Durum == KayitDurumu.Planli ? k.PlanBaslangic ?? k.Baslangic : k.Baslangic).ToList();

        /// <summary>
        /// Returns null both for an unknown id and for an unreadable file.
        /// </summary>
        public static KayitKaydi? Bul(string kimlik) => OkuYaDaBos().FirstOrDefault(k => k.Kimlik == kimlik);

        public static void Kaydet(KayitKaydi kayit)
        {
            lock (_kilit)
            {
                // Clears the address on the caller's own object before storing it.
                AdresiBosalt(kayit);
                List<KayitKaydi>? liste = Oku();
                // Okunamayan katalogun ustune yazilmaz; aksi halde tum gecmis silinirdi.
                if (liste == null) { Gunluk.Uyari("Kayit satiri yazilmadi: katalog okunamadi"); return; }
                // An existing id is replaced in place and keeps its position. A new id goes to the
                // front.
                int sira = liste.FindIndex(k => k.Kimlik == kayit.Kimlik);
                if (sira >= 0) liste[sira] = kayit;
                else liste.Insert(0, kayit);
                Yaz(liste);
            }
        }

        // Biten, hatali ya da iptal edilen satirlarin adresi diske yazilmaz.
        private static void AdresiBosalt(KayitKaydi kayit)
        {
            if (kayit.Durum is KayitDurumu.Tamam or KayitDurumu.Hata or KayitDurumu.Iptal)
                kayit.Adres = "";
        }

        public static bool Sil(string kimlik)
        {
            lock (_kilit)
            {
                List<KayitKaydi>? liste = Oku();
                // Okunamazsa dokunma; silinemedi != silindi.
                if (liste == null) { Gunluk.Uyari("Kayit silinmedi: katalog okunamadi"); return false; }
                KayitKaydi? kayit = liste.FirstOrDefault(x => x.Kimlik == kimlik);
                // An id that is not present counts as already deleted.
                if (kayit == null) return true;
                try
                {
                    // The file is deleted before the row is removed. If the delete fails, the row
                    // stays, so the list never loses track of a file that still exists.
                    if (kayit.Dosya.Length > 0 && File.Exists(kayit.DosyaYolu)) File.Delete(kayit.DosyaYolu);
                }
                catch (Exception ex)
                {
                    Gunluk.Uyari("Kayit dosyasi silinemedi: " + ex.GetType().Name);
                    TaniServisi.Bildir("kayit", "sil " + ex.GetType().Name, "hata");
                    return false;
                }
                liste.Remove(kayit);
                Yaz(liste);
                return true;
            }
        }

        public static void AcilisTemizligi()
        {
            lock (_kilit)
            {
                List<KayitKaydi>? liste = Oku();
                // Katalog okunamazsa hic dokunulmaz.
                if (liste == null) { Gunluk.Uyari("Acilis temizligi atlandi: katalog okunamadi"); return; }
                bool degisti = false;
                // Every row still in Kaydediliyor becomes Hata with "kesildi". Its address is
                // cleared, and its size is refreshed from the file when the file exists.
                foreach (KayitKaydi kayit in liste.Where(x => x.Durum == KayitDurumu.Kaydediliyor))
                {
                    kayit.Durum = KayitDurumu.Hata;
                    kayit.HataAyrinti = "kesildi";
                    // Keeps an existing end time and fills in the current time only when none was
                    // set.
                    kayit.Bitis ??= DateTime.Now;
                    AdresiBosalt(kayit);
                    try { if (kayit.Dosya.Length > 0 && File.Exists(kayit.DosyaYolu)) kayit.BoyutBayt = new FileInfo(kayit.DosyaYolu).Length; } catch { }
                    degisti = true;
                }
                // Rewrites the file only when at least one row changed.
                if (degisti) Yaz(liste);
            }
        }

        private static List<KayitKaydi> OkuYaDaBos() => Oku() ?? new List<KayitKaydi>();

        /// <summary>
        /// Results: a missing or blank file gives an empty list. A read error gives null. Broken
        /// JSON is salvaged per element, and if nothing survives the result is null. A salvaged
        /// list is backed up and rewritten before it is returned.
        /// </summary>
        private static List<KayitKaydi>? Oku()
        {
            lock (_kilit)
            {
                string metin;
                try
                {
                    if (!File.Exists(Yol)) return new List<KayitKaydi>();
                    metin = File.ReadAllText(Yol);
                }
                catch (Exception ex)
                {
                    Gunluk.Uyari("Kayit katalogu okunamadi: " + ex.GetType().Name);
                    if (TaniServisi.BirKez("kayit katalog oku"))
                        TaniServisi.Bildir("kayit", "katalog oku " + ex.GetType().Name, "hata");
                    return null;
                }
                if (string.IsNullOrWhiteSpace(metin)) return new List<KayitKaydi>();
                bool kurtarildi = false;
                List<Satir>? ham;
                try { ham = JsonSerializer.Deserialize<List<Satir>>(metin) ?? new List<Satir>(); }
                catch (Exception ex)
                {
                    Gunluk.Uyari("Kayit katalogu cozulemedi: " + ex.GetType().Name);
                    if (TaniServisi.BirKez("kayit katalog coz"))
                        TaniServisi.Bildir("kayit", "katalog coz " + ex.GetType().Name, "hata");
                    ham = Kurtar(metin);
                    // Hicbir nesne kurtarilamadiysa sonuc null (bozuk), bos liste degil.
                    if (ham.Count == 0) { Gunluk.Uyari("Kayit katalogu kurtarilamadi: saglam kayit yok, dosyaya dokunulmadi"); return null; }
                    Gunluk.Yaz($"KURTARMA (kayitlar): {ham.Count} saglam kayit kurtarildi");
                    kurtarildi = true;
                }
                try
                {
                    var sonuc = new List<KayitKaydi>(ham.Count);
                    foreach (Satir s in ham) sonuc.Add(new KayitKaydi
                    {
                        Kimlik = s.kimlik,
                        Ad = s.ad,
                        Tur = (IcerikTuru)s.tur,
                        KaynakKimlik = s.kaynak,
                        GorselAdres = s.gorsel,
                        Kunye = s.kunye,
                        Adres = s.adres,
                        Dosya = s.dosya,
                        Baslangic = ZamanOku(s.baslangic) ?? DateTime.Now,
                        Bitis = ZamanOku(s.bitis),
                        SureSaniye = s.sure,
                        BoyutBayt = s.boyut,
                        Durum = DurumOku(s.durum),
                        PlanBaslangic = ZamanOku(s.planBaslangic),
                        PlanBitis = ZamanOku(s.planBitis),
                        HataAyrinti = s.hata
                    });
                    // Yaz is called while the lock is held here. This works because the lock is
                    // reentrant.
                    if (kurtarildi) { JsonKurtarma.Yedekle(Yol, "kayit katalog"); Yaz(sonuc); }
                    return sonuc;
                }
                catch (Exception ex)
                {
                    Gunluk.Uyari("Kayit katalogu cevrilemedi: " + ex.GetType().Name);
                    if (TaniServisi.BirKez("kayit katalog cevir"))
                        TaniServisi.Bildir("kayit", "katalog cevir " + ex.GetType().Name, "hata");
                    return null;
                }
            }
        }

        // Tek bozuk satir tum listeyi silmesin.
        private static List<Satir> Kurtar(string metin)
        {
            var sonuc = new List<Satir>();
            foreach (string parca in JsonKurtarma.Ogeler(metin))
                try { var s = JsonSerializer.Deserialize<Satir>(parca); if (s != null) sonuc.Add(s); } catch { }
            return sonuc;
        }

        private static void Yaz(List<KayitKaydi> liste)
        {
            try
            {
                // Mirrors the mapping in Oku field by field. A new field has to be added in both
                // places.
                var ham = liste.Select(k => new Satir
                {
                    kimlik = k.Kimlik,
                    ad = k.Ad,
                    tur = (int)k.Tur,
                    kaynak = k.KaynakKimlik,
                    gorsel = k.GorselAdres,
                    kunye = k.Kunye,
                    adres = k.Adres,
                    dosya = k.Dosya,
                    baslangic = ZamanYaz(k.Baslangic),
                    bitis = ZamanYaz(k.Bitis),
                    sure = k.SureSaniye,
                    boyut = k.BoyutBayt,
                    durum = DurumYaz(k.Durum),
                    planBaslangic = ZamanYaz(k.PlanBaslangic),
                    planBitis = ZamanYaz(k.PlanBitis),
                    hata = k.HataAyrinti,
                }).ToList();
                // Serialization happens before the lock is taken. Only the file swap runs under
                // it.
                string metin = JsonSerializer.Serialize(ham);
                // Okuyucu da _kilit aldigindan yazma sirasinda dosya yarim okunmaz.
                lock (_kilit)
                {
                    // Writes a temp file, then moves it over the real one. If the write fails, the
                    // previous list stays on disk.
                    string gec = Yol + ".yeni";
                    File.WriteAllText(gec, metin);
                    File.Move(gec, Yol, true);
                }
            }
            catch (Exception ex) { Gunluk.Uyari("Kayit katalogu yazilamadi: " + ex.GetType().Name); TaniServisi.Bildir("kayit", "katalog yaz " + ex.GetType().Name, "hata"); }
        }
    }

    /// <summary>
    /// Mutable set of inputs for a recording request. The seconds fields default to 0 and the plan
    /// times to null.
    /// </summary>
    public class KayitIstegi
    {
        public string Ad = "";
        public string Adres = "";
        public string KaynakKimlik = "";
        public string GorselAdres = "";
        public string Kunye = "";
        public IcerikTuru Tur;
        public DateTime? PlanBaslangic;
        public DateTime? PlanBitis;
        public int BaslangicSaniye;
        public int HedefSaniye;
        public int ToplamSaniye;
    }
}
