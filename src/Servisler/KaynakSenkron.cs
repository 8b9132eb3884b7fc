/*
 * Keeps the source list in step across devices. The local list is serialized to a versioned JSON
 * package, encrypted with the account key and uploaded with the last known server version. Server
 * packages are downloaded, decrypted and applied to the local store, and local identity, selection
 * and dates are kept for matching accounts. Static flags hold the shared state: one stops writes
 * made while applying from triggering an upload, two run uploads one at a time and queue one more,
 * and a timestamp limits downloads to one per interval unless forced. Degisti is raised after a
 * download or conflict merge changes the local list, so the interface can reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CyteNia.Modeller;

namespace CyteNia.Servisler
{
    /// <summary>
    /// Kaynak listesinin hesap bazli senkronu: liste sifreli paket olarak
    /// sunucuya yuklenir, sunucudaki paket indirilip yerel listeye uygulanir.
    /// </summary>
    public static class KaynakSenkron
    {
        /// <summary>
        /// Raised after a download or a conflict merge has written a new local list.
        /// </summary>
        public static event Action? Degisti;

        /// <summary>
        /// Only account data is packaged. Kimlik, Secili and the dates stay local and are restored
        /// from the matching local entry when a package is applied.
        /// </summary>
        private static string Paketle(List<Kaynak> liste)
        {
            var arr = new JsonArray();
            foreach (var k in liste)
                arr.Add(new JsonObject
                {
                    ["ad"] = k.Ad,
                    ["tur"] = (int)k.Tur,
                    ["adres"] = k.Adres,
                    ["kullanici"] = k.KullaniciAdi,
                    ["parola"] = k.Parola,
                    ["durum"] = k.SonDurumOzeti
                });
            // The "v" field is written as 1 but is not checked when a package is parsed.
            return new JsonObject { ["v"] = 1, ["kaynaklar"] = arr }.ToJsonString();
        }

        public static string? SifreliPaket(byte[] anahtar, List<Kaynak> liste)
        {
            return HesapSifreleme.Sifrele(anahtar, Paketle(liste));
        }

        private static List<Kaynak>? Coz(string metin)
        {
            var liste = new List<Kaynak>();
            try
            {
                // A package that is not a JSON object, or has no "kaynaklar" array, gives null so
                // that callers leave the local list alone.
                if (JsonNode.Parse(metin) is not JsonObject paket ||
                    paket["kaynaklar"] is not JsonArray arr)
                {
                    TaniServisi.Bildir("senkron", "paket bicim", "hata");
                    return null;
                }
                foreach (var n in arr)
                {
                    // Non-object array items are skipped and do not fail the whole package.
                    if (n is not JsonObject o) continue;
                    liste.Add(new Kaynak
                    {
                        Ad = Metin(o, "ad"),
                        Tur = (KaynakTuru)(int)(o["tur"]?.GetValue<long>() ?? 0),
                        Adres = Metin(o, "adres"),
                        KullaniciAdi = Metin(o, "kullanici"),
                        Parola = Metin(o, "parola"),
                        SonDurumOzeti = Metin(o, "durum")
                    });
                }
            }
            catch (System.Exception ex)
            {
                Gunluk.Uyari("Paket cozulemedi: " + ex.Message);
                TaniServisi.Bildir("senkron", "paket bicim " + ex.GetType().Name, "hata");
                return null;
            }
            return liste;
        }

        /// <summary>
        /// A missing or null field gives "", but a non-string value throws, and Coz then returns
        /// null for the whole package.
        /// </summary>
        private static string Metin(JsonObject o, string ad) => o[ad]?.GetValue<string>() ?? "";

        /// <summary>Ayni hesap: tur + adres + kullanici adi. Parola degismis olabilir.</summary>
        private static bool AyniHesap(Kaynak a, Kaynak b)
        {
            return a.Tur == b.Tur
                && string.Equals(KaynakDogrulayici.AdresiDuzelt(a.Adres),
                                 KaynakDogrulayici.AdresiDuzelt(b.Adres),
                                 System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.KullaniciAdi.Trim(), b.KullaniciAdi.Trim(),
                                 System.StringComparison.Ordinal);
        }

        // Uygulama sirasindaki yerel yazma yeniden yuklemeyi tetiklemesin.
        private static bool _uygulaniyor;

        /// <summary>
        /// Set while an upload is running. A call that arrives in that time only raises
        /// _bekleyenYukleme.
        /// </summary>
        private static bool _yukluyor;
        private static bool _bekleyenYukleme;

        /// <summary>
        /// Yerel liste degistiginde, hesap bagliysa paketi sunucuya yukler.
        /// </summary>
        public static void YerelDegisti()
        {
            // Calls made while Uygula is writing the store are ignored, so an applied list is not
            // uploaded straight back.
            if (_uygulaniyor) return;
            if (!HesapServisi.BagliMi) return;
            _ = YukleAsync();
        }

        /// <summary>
        /// Gelen listeyi yerele uygular. True = yerel liste degisti (arayuzu yenile).
        /// Eslesen kaynagin kimligi, secimi ve tarihleri yerelden alinir.
        /// </summary>
        private static bool Uygula(List<Kaynak> gelen, out bool yazildi)
        {
            // Starting as true means the "no difference" case still lets the caller store the
            // server version.
            yazildi = true;
            var depo = new KaynakDeposu();
            // Null: okunamadi, yerel dosya degistirilmeyecek.
            var yerel = depo.ListeleYaDaNull();
            if (yerel == null) { yazildi = false; return false; }

            var birlesik = new List<Kaynak>();
            // The result follows the incoming list and its order. Local-only entries are not kept
            // here, so any merging must happen before this call.
            foreach (var g in gelen)
            {
                var eslesen = yerel.FirstOrDefault(y => AyniHesap(y, g));
                if (eslesen != null)
                {
                    g.Kimlik = eslesen.Kimlik;
                    g.Secili = eslesen.Secili;
                    g.EklenmeTarihi = eslesen.EklenmeTarihi;
                    g.SonKullanim = eslesen.SonKullanim;
                }
                birlesik.Add(g);
            }
            // Secili yoksa ilki secilir.
            if (birlesik.Count > 0 && !birlesik.Any(x => x.Secili))
                birlesik[0].Secili = true;

            // Changes count only when the entry count differs or some incoming entry has no local
            // entry with the same account, password and name. Other differences, such as
            // selection, do not cause a write.
            if (birlesik.Count == yerel.Count &&
                !birlesik.Any(y => !yerel.Any(e => AyniHesap(e, y) && e.Parola == y.Parola && e.Ad == y.Ad)))
                return false; // fark yok
            // The flag is cleared in finally so that a failing write cannot leave uploads
            // suppressed.
            _uygulaniyor = true;
            try { yazildi = depo.Yaz(birlesik); }
            finally { _uygulaniyor = false; }
            return true;
        }

        /// <summary>
        /// Entries from a come first and win. An entry from b is added only when no account in the
        /// growing list matches it, so duplicates within b are also dropped.
        /// </summary>
        private static List<Kaynak> Birlestir(List<Kaynak> a, List<Kaynak> b)
        {
            var birlesik = new List<Kaynak>(a);
            foreach (var y in b)
                if (!birlesik.Any(x => AyniHesap(x, y)))
                    birlesik.Add(y);
            return birlesik;
        }

        public static async Task<bool> IndirAsync(bool zorla = false)
        {
            if (!HesapServisi.BagliMi) return false;
            // Zorlanmadikca indirmeler arasinda en az Aralik kadar beklenir.
            if (!zorla && DateTime.UtcNow - _sonIndirme < Aralik) return false;
            _sonIndirme = DateTime.UtcNow;
            var anahtar = HesapServisi.Anahtar();
            // With no key yet, one fetch is made and its result discarded, and then the key is
            // read again. If there is still no key, the download stops.
            if (anahtar == null)
            {
                await HesapServisi.KaynaklariAlAsync();
                anahtar = HesapServisi.Anahtar();
                if (anahtar == null) return false;
            }
            var (surum, paket, ok) = await HesapServisi.KaynaklariAlAsync();
            if (!ok) return false;
            if (paket == null)
            {
                // Sunucuda henuz paket yok: yerel liste doluysa yukle.
                if (surum == 0 && new KaynakDeposu().Listele().Count > 0) await YukleAsync();
                return false;
            }

            // KaynaklariAlAsync may have replaced a stale key with the escrowed one, so it is read again.
            var duz = HesapSifreleme.Coz(HesapServisi.Anahtar() ?? anahtar, paket);
            if (duz == null)
            {
                Gunluk.Uyari("SENKRON paket acilamadi (anahtar uyumsuz)");
                if (TaniServisi.BirKez("senkron paket anahtar")) TaniServisi.Bildir("senkron", "paket anahtar", "hata");
                return false;
            }
            var gelen = Coz(duz);
            if (gelen == null) return false;
            bool degisti = Uygula(gelen, out bool yazildi);
            // Yazilmadiysa surum kaydedilmez.
            if (!yazildi) return false;
            HesapServisi.PaketSurumuYaz(surum);
            Gunluk.Yaz($"SENKRON paket indirildi surum={surum} degisti={degisti}");
            if (degisti)
            {
                Degisti?.Invoke();
                // A changed list forces the next sync run immediately.
                SenkronServisi.Baslat(zorla: true);
            }
            // Returns true only when the local list was changed and written.
            return degisti;
        }

        public static async Task YukleAsync()
        {
            // Eszamanli yuklemeler: bir yukleme surerken gelen istek sonraya birakilir.
            if (_yukluyor) { _bekleyenYukleme = true; return; }
            _yukluyor = true;
            try
            {
            // Without a key nothing can be encrypted, so the upload is dropped. The finally block
            // still runs any queued upload.
            var anahtar = HesapServisi.Anahtar();
            if (anahtar == null) return;

            // A second pass uploads the list merged after a conflict, using the newly stored
            // version. A conflict on that pass ends the loop without a further upload.
            for (int deneme = 0; deneme < 2; deneme++)
            {
                // null = okunamadi, yuklenmez.
                var yerel = new KaynakDeposu().ListeleYaDaNull();
                if (yerel == null) {
                    Gunluk.Uyari("SENKRON yukleme atlandi: yerel liste okunamadi");
                    return;
                }
                var paket = SifreliPaket(anahtar, yerel);
                // The version sent is the last one stored, and the server reports a conflict when
                // its copy is newer.
                var (yazildi, cakisma, yeniSurum, sunucuPaket) = await HesapServisi.KaynaklariYazAsync(HesapServisi.PaketSurumu, paket);
                // A failed server write ends the attempt with no version change.
                if (!yazildi) return;
                if (!cakisma)
                {
                    HesapServisi.PaketSurumuYaz(yeniSurum);
                    Gunluk.Yaz($"SENKRON paket yuklendi surum={yeniSurum} kaynak={yerel.Count}");
                    return;
                }
                // Cakisma: sunucu paketi acilirsa yerelle birlestirilir, acilmazsa yerel uygulanir.
                var duz = sunucuPaket == null ? null : HesapSifreleme.Coz(anahtar, sunucuPaket);
                List<Kaynak>? sunucu = duz == null ? null : Coz(duz);
                // Server entries come first in the merge, so for a matching account the server's
                // name and password replace the local ones.
                Uygula(sunucu == null ? yerel : Birlestir(sunucu, yerel), out bool yerelYazildi);
                // Yazilmadi (disk hatasi): surum guncellenmez.
                if (!yerelYazildi) return;
                HesapServisi.PaketSurumuYaz(yeniSurum);
                Degisti?.Invoke();
                Gunluk.Yaz($"SENKRON cakisma cozuldu surum={yeniSurum}");
            }
            }
            catch (System.Exception ex)
            {
                Gunluk.Uyari("SENKRON yukleme: " + ex.Message);
                TaniServisi.Bildir("senkron", "yukleme " + ex.GetType().Name, "hata");
            }
            finally
            {
                // The queued upload is run once at the end. Any requests that arrived during this
                // upload are covered by that single run, because it reads the local list afresh.
                _yukluyor = false;
                if (_bekleyenYukleme) { _bekleyenYukleme = false; _ = YukleAsync(); }
            }
        }
        /// <summary>
        /// MinValue makes the first download pass the interval check.
        /// </summary>
        private static System.DateTime _sonIndirme = System.DateTime.MinValue;
        private static readonly System.TimeSpan Aralik = System.TimeSpan.FromMinutes(5);
    }
}
