/*
 * Keeps the source list in a JSON file under Gunluk.Klasor and tracks which entry is selected.
 * Each change method reads the whole list through Oku, edits it in memory and writes it back whole
 * through Yaz. If the read fails, the method logs and returns without writing, so an unreadable
 * file is not replaced by an empty list. Oku separates a missing file (empty list) from a read or
 * parse failure (null), recovers intact elements from a damaged file and merges duplicate
 * accounts. Yaz maps entries to Satir rows, swaps in a temporary file and then notifies
 * KaynakSenkron.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using CyteNia.Modeller;

namespace CyteNia.Servisler;

/// <summary>Kaynak listesini tutar ve seçili olanı yönetir.</summary>
public class KaynakDeposu
{
    private const string DosyaAdi = "kaynaklar.json";
    private readonly string _yol = Path.Combine(Gunluk.Klasor, DosyaAdi);
    /// <summary>
    /// Static, so every KaynakDeposu instance shares one lock. C# locks are reentrant, so Oku can
    /// call Yaz while already holding it on the same thread.
    /// </summary>
    private static readonly object _kilit = new();

    /// <summary>
    /// This is the on-disk row shape, and the lowercase property names become the JSON keys under
    /// the default serializer options. tur holds the KaynakTuru value as an int, dates are
    /// round-trip "O" strings, and parola holds whatever Ayarlar.Sifrele returned.
    /// </summary>
    private class Satir
    {
        public string kimlik { get; set; } = "";
        public string ad { get; set; } = "";
        public int tur { get; set; }
        public string adres { get; set; } = "";
        public string kullanici { get; set; } = "";
        public string parola { get; set; } = "";
        public string eklenme { get; set; } = "";
        public string? sonkullanim { get; set; }
        public string durum { get; set; } = "";
        public bool secili { get; set; }
    }

    public List<Kaynak> Listele()
    {
        // A failed read also comes back as an empty list here, so callers cannot tell it from a
        // truly empty store.
        return Oku() ?? new();
    }

    /// <summary>
    /// Dosya YOKSA <c>[]</c> (boş ve geçerli), okuma/çözme hatasında <c>null</c> döner —
    /// çağıran hatalı okumayı "boş liste" sanmasın.
    /// </summary>
    public List<Kaynak>? ListeleYaDaNull()
    {
        return Oku();
    }

    private List<Kaynak>? Oku()
    {
        lock (_kilit)
        {
            // Okuma hatası (null) ile "dosya yok" (boş liste) ayrılır.
            string metin;
            try
            {
                if (!File.Exists(_yol)) return new List<Kaynak>();
                metin = File.ReadAllText(_yol);
            }
            catch (Exception ex)
            {
                Gunluk.Uyari("Kaynak listesi okunamadi: " + ex.Message);
                if (TaniServisi.BirKez("depo kaynak oku"))
                    TaniServisi.Bildir("depo", "kaynak oku " + ex.GetType().Name, "hata");
                return null;
            }
            // A file holding only whitespace is treated the same as a missing file.
            if (string.IsNullOrWhiteSpace(metin)) return new List<Kaynak>();

            // Önce bütün listeyi çözmeyi dene; çözülemezse elemanlar tek tek çözülür —
            // bozuk olanlar atlanır, sağlamlar saklanır.
            bool kurtarildi = false;
            List<Satir> satirlar;
            try
            {
                // A file containing the JSON literal null also yields an empty list.
                satirlar = JsonSerializer.Deserialize<List<Satir>>(metin) ?? new();
            }
            catch (Exception ex)
            {
                Gunluk.Uyari("Kaynak listesi cozulemedi: " + ex.GetType().Name);
                if (TaniServisi.BirKez("depo kaynak coz"))
                    TaniServisi.Bildir("depo", "kaynak coz " + ex.GetType().Name, "hata");
                satirlar = Kurtar(metin);
                if (satirlar.Count == 0)
                {
                    Gunluk.Uyari("Kaynak listesi kurtarilamadi: saglam kayit yok, dosyaya dokunulmadi");
                    // Returning null makes every change method stop, so the damaged file stays as
                    // it is.
                    return null;
                }
                Gunluk.Yaz($"KURTARMA (kaynaklar): {satirlar.Count} saglam kayit kurtarildi");
                kurtarildi = true;
            }
            try
            {
                // An entry with no kimlik gets a fresh GUID. Unless the list is rewritten below,
                // that GUID is generated again on every read.
                var liste = satirlar.Select(s => new Kaynak
                {
                    Kimlik = string.IsNullOrEmpty(s.kimlik) ? Guid.NewGuid().ToString("N") : s.kimlik,
                    Ad = s.ad,
                    Tur = (KaynakTuru)s.tur,
                    Adres = s.adres,
                    KullaniciAdi = s.kullanici,
                    Parola = Ayarlar.Coz(s.parola),
                    EklenmeTarihi = TarihCoz(s.eklenme),
                    SonKullanim = string.IsNullOrEmpty(s.sonkullanim) ? (DateTime?)null : TarihCoz(s.sonkullanim),
                    SonDurumOzeti = s.durum,
                    Secili = s.secili
                }).ToList();

                // Aynı hesap iki kez eklenmiş olsa açılışta tekilleştir.
                liste = Tekle(liste, out bool degisti);
                // The damaged file is backed up before the recovered entries replace it, so its
                // original bytes survive.
                if (kurtarildi)
                {
                    // Bozuk dosya yedeklenir, kurtarılanlar yeniden yazılır.
                    JsonKurtarma.Yedekle(_yol, "kaynak");
                    Yaz(liste);
                }
                else if (degisti) Yaz(liste);
                return liste;
            }
            catch (Exception ex)
            {
                Gunluk.Uyari("Kaynak listesi cevrilemedi: " + ex.GetType().Name);
                if (TaniServisi.BirKez("depo kaynak cevir"))
                    TaniServisi.Bildir("depo", "kaynak cevir " + ex.GetType().Name, "hata");
                // Yaz handles its own exceptions, so this catch covers failures in the mapping, in
                // Ayarlar.Coz and in Tekle.
                return null;
            }
        }
    }

    /// <summary>Bozuk metinden her sağlam eleman ayrı ayrı okunur.</summary>
    private static List<Satir> Kurtar(string metin)
    {
        var cikan = new List<Satir>();
        // Each element text from JsonKurtarma.Ogeler is parsed on its own, and an element that
        // fails is silently dropped.
        foreach (string oge in JsonKurtarma.Ogeler(metin))
        {
            try
            {
                var s = JsonSerializer.Deserialize<Satir>(oge);
                if (s != null) cikan.Add(s);
            }
            catch { }
        }
        return cikan;
    }

        /// <summary>
        /// Returns false when the write fails. The change methods in this class ignore this result.
        /// </summary>
        public bool Yaz(List<Kaynak> kaynaklar)
    {
        try
        {
            var satirlar = new List<Satir>(kaynaklar.Count);
            foreach (var k in kaynaklar)
            {
                satirlar.Add(new Satir
                {
                    kimlik = k.Kimlik,
                    ad = k.Ad,
                    tur = (int)k.Tur,
                    adres = k.Adres,
                    kullanici = k.KullaniciAdi,
                    parola = Ayarlar.Sifrele(k.Parola),
                    eklenme = k.EklenmeTarihi.ToString("O"),
                    sonkullanim = k.SonKullanim?.ToString("O"),
                    durum = k.SonDurumOzeti,
                    secili = k.Secili
                });
            }
            // Serialization runs before taking the lock, so only the file swap is held under it.
            var json = JsonSerializer.Serialize(satirlar, new JsonSerializerOptions { WriteIndented = true });
            lock (_kilit)
            {
                // Geçici + taşı: eşzamanlı bir Yaz başka dosya parçasını ezemez,
                // çökme/elektrik kesintisi yarım dosya bırakmaz.
                string gecici = _yol + ".yeni";
                File.WriteAllText(gecici, json);
                File.Move(gecici, _yol, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Kaynak listesi yazilamadi: " + ex.Message);
            TaniServisi.Bildir("depo", "kaynak yaz " + ex.GetType().Name, "hata");
            return false;
        }
        // Sync is notified only after a successful write, and a sync failure does not turn the
        // result into false.
        try { KaynakSenkron.YerelDegisti(); }
        catch (Exception ex) { TaniServisi.Bildir("senkron", "yerel-degisti " + ex.GetType().Name, "hata"); }
        return true;
    }

    public void Ekle(Kaynak kaynak)
    {
        var liste = Oku();
        if (liste == null)
        {
            Gunluk.Uyari("Kaynak eklenmedi: liste okunamadi");
            return;
        }
        // Aynı hesap zaten var mı? Varsa çoğaltmak yerine onu günceller ve seçili yapar;
        // kimliği korunur.
        var mevcut = liste.FirstOrDefault(k => AyniHesap(k, kaynak));
        if (mevcut != null)
        {
            mevcut.Ad = kaynak.Ad;
            mevcut.Parola = kaynak.Parola;
            mevcut.SonDurumOzeti = kaynak.SonDurumOzeti;
            mevcut.SonKullanim = DateTime.UtcNow;
            foreach (var k in liste) k.Secili = (k == mevcut);
            kaynak.Kimlik = mevcut.Kimlik;
            Yaz(liste);
            return;
        }
        // Only the first source added to an empty list is selected automatically. Otherwise the
        // caller's Secili value is stored as given.
        if (liste.Count == 0) kaynak.Secili = true;
        liste.Add(kaynak);
        Yaz(liste);
    }

    /// <summary>Aynı tür, aynı sunucu ve aynı kullanıcı mı: adresler düzeltilip büyük/küçük
    /// harf duyarsız, kullanıcı adları ise kırpılıp birebir karşılaştırılır.</summary>
    private static bool AyniHesap(Kaynak a, Kaynak b)
    {
        // For example, usernames " ali " and "ali" match after trimming, but "Ali" and "ali" do
        // not.
        return a.Tur == b.Tur
               && string.Equals(KaynakDogrulayici.AdresiDuzelt(a.Adres),
                                KaynakDogrulayici.AdresiDuzelt(b.Adres),
                                StringComparison.OrdinalIgnoreCase)
               && string.Equals(a.KullaniciAdi.Trim(), b.KullaniciAdi.Trim(), StringComparison.Ordinal);
    }

    /// <summary>Listedeki aynı hesapları tekler (seçili olan önceliklidir, sıra korunur).
    /// Geriye değişip değişmediğini de döndürür.</summary>
    private static List<Kaynak> Tekle(List<Kaynak> liste, out bool degisti)
    {
        degisti = false;
        var sonuc = new List<Kaynak>(liste.Count);
        // OrderByDescending is a stable sort that puts selected entries first, so the selected
        // copy of a duplicate is the one kept. For [A, A'*], where A' is selected, A' survives and
        // A is dropped.
        foreach (var k in liste.OrderByDescending(x => x.Secili))
        {
            if (sonuc.Any(s => AyniHesap(s, k))) { degisti = true; continue; }
            sonuc.Add(k);
        }
        if (degisti)
            sonuc.Sort((x, y) => liste.IndexOf(x).CompareTo(liste.IndexOf(y)));
        // When nothing was removed, the original list instance is returned.
        return degisti ? sonuc : liste;
    }

    public void Guncelle(Kaynak kaynak)
    {
        var liste = Oku();
        if (liste == null)
        {
            Gunluk.Uyari("Kaynak guncellenmedi: liste okunamadi");
            return;
        }
        int i = liste.FindIndex(x => x.Kimlik == kaynak.Kimlik);
        // This is an upsert: the stored object is replaced whole and an unknown id is appended.
        // Nothing is deduplicated and other entries' Secili flags are left as they are.
        if (i >= 0) liste[i] = kaynak;
        else liste.Add(kaynak);
        Yaz(liste);
    }

    public void Sil(string kimlik)
    {
        var liste = Oku();
        if (liste == null)
        {
            Gunluk.Uyari("Kaynak silinmedi: liste okunamadi");
            return;
        }
        var silinen = liste.FirstOrDefault(x => x.Kimlik == kimlik);
        // If the removed entry was selected, the first remaining entry becomes selected.
        liste.RemoveAll(x => x.Kimlik == kimlik);
        if (silinen?.Secili == true && liste.Count > 0)
            liste[0].Secili = true;
        Yaz(liste);
    }

    public void Sec(string kimlik)
    {
        var liste = Oku();
        if (liste == null)
        {
            Gunluk.Uyari("Kaynak secilmedi: liste okunamadi");
            return;
        }
        // An unknown id leaves no entry selected, and SeciliOlan then falls back to the first
        // entry.
        foreach (var k in liste) k.Secili = (k.Kimlik == kimlik);
        var secilen = liste.FirstOrDefault(x => x.Kimlik == kimlik);
        if (secilen != null) secilen.SonKullanim = DateTime.UtcNow;
        Yaz(liste);
    }

    public Kaynak? SeciliOlan()
    {
        var liste = Listele();
        // With nothing flagged, the first entry is returned, and an empty list returns null.
        return liste.FirstOrDefault(x => x.Secili) ?? liste.FirstOrDefault();
    }

    private static DateTime TarihCoz(string metin)
    {
        // RoundtripKind keeps the DateTimeKind written by "O". Unparseable text, such as an empty
        // eklenme, becomes the current UTC time.
        return DateTime.TryParse(metin, null, DateTimeStyles.RoundtripKind, out var t)
            ? t : DateTime.UtcNow;
    }
}
