/*
 * Manages this device's account session with a central server: sign-up, password and Google
 * sign-in, pairing by code, account and device removal, and sync of an encrypted resource package
 * whose key is kept locally and can be escrowed on the server. Every server call goes through
 * GonderAsync, which POSTs JSON to MerkezAdresi plus an endpoint name and returns ok, a localized
 * message, the veri object and the server's kod. Session state lives in Ayarlar under the hesap.*
 * keys plus emanet_ozeti, and a stored token is what marks the device as signed in. When the
 * server's key digest differs from the local one, EmanetAlAsync is tried, and otherwise the
 * AnahtarBekliyor flag is raised. Degisti fires after state changes.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyteNia.Modeller;

namespace CyteNia.Servisler;

public static class HesapServisi
{
    /// <summary>
    /// Server base address read from the merkez_adresi setting. GonderAsync appends endpoint names
    /// to it after a slash.
    /// </summary>
    private static string MerkezAdresi => Ayarlar.Metin("merkez_adresi", "https://merkez.example/api/player-hesap");
    /// <summary>
    /// Settings keys for the cached session. YereliTemizle lists every one of these, so a new key
    /// must also be added there to be cleared on sign-out.
    /// </summary>
    private const string AnEposta = "hesap.eposta";
    private const string AnToken = "hesap.token";
    private const string AnAnahtar = "hesap.anahtar";
    private const string AnSurum = "hesap.paket_surum";
    private const string AnAd = "hesap.ad";
    private const string AnSinir = "hesap.sinir";
    private const string AnSayi = "hesap.sayi";
    private const string AnBitis = "hesap.bitis";
    private const string AnKalan = "hesap.kalan";
    private const string AnAnahtarBekliyor = "hesap.anahtar_bekliyor";
    private const string AnSaglayici = "hesap.saglayici";
    private const string AnMusteriKodu = "hesap.musteri_kodu";
    /// <summary>
    /// Digest of the key last confirmed as escrowed. EmanetYukleAsync compares against it to skip
    /// uploading the same key again.
    /// </summary>
    private const string AnEmanetOzeti = "emanet_ozeti";

    /// <summary>
    /// Hesap durumu değiştiğinde – giriş, çıkış, bilgi yenileme – tetiklenir.
    /// </summary>
    public static event Action? Degisti;

    /// <summary>
    /// Signed in just means a stored token is non-empty. Nothing here checks it with the server.
    /// </summary>
    public static bool BagliMi => !string.IsNullOrEmpty(Token);

    /// <summary>Bulut depodaki paket yerel anahtarla açılamıyor; anahtarın yeniden alınması bekleniyor.</summary>
    public static bool AnahtarBekliyor => Ayarlar.Bayrak(AnAnahtarBekliyor);
    public static void AnahtarBekliyorYaz(bool v) => Ayarlar.BayrakYaz(AnAnahtarBekliyor, v);

    /// <summary>Yerel anahtarın SHA-256 özeti (Base64); anahtar yoksa boş.</summary>
    public static string AnahtarOzeti()
    {
        var a = Anahtar();
        // Uses the same Base64 SHA-256 form as the server's anahtarOzeti fields, and every digest
        // comparison in this class depends on that.
        return a == null ? "" : Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(a));
    }

    /// <summary>Google hesabıyla giriş: tarayıcı aracılığıyla alınan Google jetonu
    /// sunucuda doğrulanır.</summary>
    public static async Task<(bool ok, string mesaj)> GirisGoogleAsync(CancellationToken iptal)
    {
        var jeton = await GoogleGirisMasaustu.JetonAlAsync(iptal);
        // A null or empty token returns failure with an empty message, and nothing is sent.
        if (string.IsNullOrEmpty(jeton)) return (false, "");
        var govde = CihazAlanlari();
        govde["idToken"] = jeton;
        var (ok, mesaj, veri, _) = await GonderAsync("giris-google", govde);
        if (!ok || veri == null) return (false, mesaj);
        var h = veri["hesap"] as JsonObject;
        var eposta = h == null ? "" : Metin(h, "eposta");
        var hesapOzeti = h == null ? "" : Metin(h, "anahtarOzeti");
        var yerel = Anahtar();
        var anahtar = yerel;
        var uyusmuyor = false;
        // If the account has no key digest yet, the local key is kept, or a new 32-byte key is
        // made when there is none. If the account has a digest and the local key is missing or
        // hashes differently, no key is written and the mismatch steps below run.
        if (hesapOzeti.Length == 0) anahtar ??= System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        else if (yerel == null
                 || Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(yerel)) != hesapOzeti)
        { anahtar = null; uyusmuyor = true; }
        YerelYaz(eposta, Metin(veri, "cihazToken"), anahtar);
        // YerelYaz skips a null key and would leave the old key stored, so on a mismatch it is
        // removed here explicitly.
        if (uyusmuyor) Ayarlar.Sil(AnAnahtar);
        AnahtarBekliyorYaz(uyusmuyor);
        // On a mismatch the escrowed key is fetched. If that works, EmanetAlAsync clears the
        // waiting flag that was just set.
        if (uyusmuyor) await EmanetAlAsync();
        Ayarlar.MetinYaz(AnSaglayici, "google");
        // Resets the package version to 0, the same reset EmanetAlAsync uses so that all packages
        // sync again.
        PaketSurumuYaz(0);
        OzetYaz(OzetCoz(veri));
        Degisti?.Invoke();
        return (true, mesaj);
    }

    /// <summary>Hesabı sunucuda siler; başarıda bu cihazın yerel hesap bilgileri de
    /// temizlenir. Sunucu reddederse yerel hiçbir şey silinmez.</summary>
    public static async Task<(bool ok, string mesaj)> HesapSilAsync()
    {
        var (ok, mesaj, _, _) = await GonderAsync("hesap-sil", new JsonObject { ["cihazToken"] = Token });
        if (ok) YereliTemizle();
        return (ok, mesaj);
    }

    public static string Eposta => Ayarlar.Metin(AnEposta);
    public static string MusteriKodu => Ayarlar.Metin(AnMusteriKodu);

    /// <summary>6 haneli müşteri kodunu ortasından tireyle ayırarak gösterir;
    /// diğer uzunluklar olduğu gibi kalır.</summary>
    public static string MusteriKoduMetni(string k) =>
        k.Length == 6 ? k[..3] + "-" + k[3..] : k;
    public static string Token => Ayarlar.Metin(AnToken);
    /// <summary>
    /// A missing or non-numeric stored version reads as 0.
    /// </summary>
    public static long PaketSurumu => long.TryParse(Ayarlar.Metin(AnSurum), out var s) ? s : 0;
    public static void PaketSurumuYaz(long s) => Ayarlar.MetinYaz(AnSurum, s.ToString());

    /// <summary>Paketlerin şifrelendiği yerel anahtar; yoksa ya da çözülemezse null.</summary>
    public static byte[]? Anahtar()
    {
        // The key is stored as Base64 text encrypted through Ayarlar.Sifrele, and reading it
        // undoes both layers.
        var sifreli = Ayarlar.Metin(AnAnahtar);
        if (sifreli.Length == 0) return null;
        var veri = Ayarlar.Coz(sifreli);
        // An empty result from Ayarlar.Coz is treated as a key that cannot be decrypted.
        if (veri.Length == 0)
        {
            // The diagnostic is sent only when TaniServisi.BirKez allows it for this text, while
            // null is returned on every such call.
            if (TaniServisi.BirKez("hesap anahtar cozulemedi"))
                TaniServisi.Bildir("hesap", "anahtar cozulemedi", "hata");
            return null;
        }
        try { return Convert.FromBase64String(veri); }
        catch
        {
            if (TaniServisi.BirKez("hesap anahtar bicim"))
                TaniServisi.Bildir("hesap", "anahtar bicim", "hata");
            return null;
        }
    }

    /// <summary>Yerel önbellekten hesap özeti (internet olmasa da gösterilebilsin).</summary>
    public static HesapBilgisi? SonOzet()
    {
        // Without a token there is no cached summary, even if other keys are still stored.
        if (string.IsNullOrEmpty(Token)) return null;
        // OzetYaz stores the end date in round-trip O format, and RoundtripKind parses it back
        // with its DateTimeKind. An empty or invalid value leaves LisansBitis null. Devices and
        // the emanet fields are not cached.
        var bitis = Ayarlar.Metin(AnBitis);
        return new HesapBilgisi
        {
            Eposta = Eposta,
            Ad = Ayarlar.Metin(AnAd),
            MusteriKodu = Ayarlar.Metin(AnMusteriKodu),
            CihazSiniri = Ayarlar.Sayi(AnSinir),
            CihazSayisi = Ayarlar.Sayi(AnSayi),
            LisansBitis = DateTime.TryParse(bitis, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : null,
            KalanGun = Ayarlar.Sayi(AnKalan, -1),
        };
    }

    private static void YerelYaz(string eposta, string token, byte[]? anahtar)
    {
        Ayarlar.MetinYaz(AnEposta, eposta);
        Ayarlar.MetinYaz(AnToken, token);
        // A null key leaves any stored key untouched. Callers that need it gone remove it
        // themselves.
        if (anahtar != null) Ayarlar.MetinYaz(AnAnahtar, Ayarlar.Sifrele(Convert.ToBase64String(anahtar)));
    }

    private static void OzetYaz(HesapBilgisi b)
    {
        Ayarlar.MetinYaz(AnAd, b.Ad);
        // An empty customer code does not overwrite a cached one, unlike the other fields here.
        if (!string.IsNullOrEmpty(b.MusteriKodu)) Ayarlar.MetinYaz(AnMusteriKodu, b.MusteriKodu);
        Ayarlar.SayiYaz(AnSinir, b.CihazSiniri);
        Ayarlar.SayiYaz(AnSayi, b.CihazSayisi);
        // Stored as round-trip O text, or as empty text when there is no end date.
        Ayarlar.MetinYaz(AnBitis, b.LisansBitis?.ToString("O") ?? "");
        Ayarlar.SayiYaz(AnKalan, b.KalanGun);
    }

    /// <summary>Yerel hesap bilgilerini siler ve değişikliği bildirir.</summary>
    public static void YereliTemizle()
    {
        foreach (var k in new[] { AnEposta, AnToken, AnAnahtar, AnSurum, AnAd, AnSinir, AnSayi,
            AnBitis, AnKalan, AnAnahtarBekliyor, AnSaglayici, AnMusteriKodu, AnEmanetOzeti })
            Ayarlar.Sil(k);
        // With AnToken removed, BagliMi becomes false and SonOzet returns null before listeners
        // refresh.
        Degisti?.Invoke();
    }

    /// <summary>
    /// Device identity fields sent with sign-up, sign-in, Google sign-in and pairing start. The
    /// device name falls back to the machine name when YayinAlicisi.CihazAdi is empty.
    /// </summary>
    private static JsonObject CihazAlanlari() => new()
    {
        ["donanimKimligi"] = LisansServisi.DonanimKimligi(),
        ["cihazAdi"] = string.IsNullOrEmpty(YayinAlicisi.CihazAdi) ? Environment.MachineName : YayinAlicisi.CihazAdi,
        ["platform"] = "windows",
        ["eslestirmeAnahtari"] = LisansServisi.EslestirmeAnahtari(),
    };

    public static async Task<(bool ok, string mesaj)> KayitAsync(
        string eposta, string parola, string ad)
    {
        var govde = CihazAlanlari();
        // The email field is trimmed and lower-cased, while HesapSifreleme.Dogrulayici receives
        // the email exactly as it was passed in.
        govde["eposta"] = eposta.Trim().ToLowerInvariant();
        govde["dogrulayici"] = HesapSifreleme.Dogrulayici(eposta, parola);
        govde["ad"] = ad ?? "";
        var (ok, mesaj, veri, _) = await GonderAsync("kayit", govde);
        if (!ok || veri == null) return (false, mesaj);
        GirisiIsle(eposta, parola, veri);
        return (true, mesaj);
    }

    public static async Task<(bool ok, string mesaj)> GirisAsync(string eposta, string parola)
    {
        var govde = CihazAlanlari();
        govde["eposta"] = eposta.Trim().ToLowerInvariant();
        govde["dogrulayici"] = HesapSifreleme.Dogrulayici(eposta, parola);
        var (ok, mesaj, veri, _) = await GonderAsync("giris", govde);
        if (!ok || veri == null) return (false, mesaj);
        GirisiIsle(eposta, parola, veri);
        return (true, mesaj);
    }

    private static void GirisiIsle(string eposta, string parola, JsonObject veri)
    {
        // Unlike Google sign-in, the key comes from HesapSifreleme.VeriAnahtari with no digest
        // comparison, replacing the stored key unless that call returns null.
        YerelYaz(eposta.Trim().ToLowerInvariant(), Metin(veri, "cihazToken"),
            HesapSifreleme.VeriAnahtari(eposta, parola));
        AnahtarBekliyorYaz(false);                   // anahtar paroladan türetildi – bekleyiş biter
        Ayarlar.MetinYaz(AnSaglayici, "eposta");
        OzetYaz(OzetCoz(veri));
        Degisti?.Invoke();
    }

    public static async Task CikisAsync()
    {
        // The token is copied first because YereliTemizle below removes it.
        var token = Token;
        if (token.Length > 0)
        {
            // Removing the device on the server is best effort. GonderAsync catches its own
            // errors, and this catch covers anything else, so the local sign-out always goes
            // ahead.
            try { await GonderAsync("cihaz-sil", new JsonObject { ["cihazToken"] = token }); }
            catch { /* yerelde yine de çıkış yapılır */ }
        }
        YereliTemizle();
        // Bu hesaba ait yerel veri de gider: her kaynağın önbelleği silinir,
        // kaynak listesi boşalır, izleme geçmişi temizlenir. Ayarlar/tercihler kalır.
        try
        {
            // Each source's catalog cache is cleared before the source list is emptied, because
            // the list is needed to find those caches.
            var kaynakDeposu = new KaynakDeposu();
            var onbellek = new KatalogDeposu();
            foreach (var kaynak in kaynakDeposu.Listele()) onbellek.Temizle(kaynak.Kimlik);
            kaynakDeposu.Yaz([]);
            new IzlemeDeposu().GecmisiTemizle();
        }
        catch (Exception e) { TaniServisi.Bildir("hesap", "cikis temizlik " + e.GetType().Name, "hata"); }
    }

    /// <summary>Hesabın güncel özeti. Sunucu oturumu geçersiz sayarsa yerel oturum
    /// temizlenir; ağ hatasında yerel oturum korunur ve null döner.</summary>
    public static async Task<HesapBilgisi?> BilgiAsync()
    {
        var token = Token;
        if (token.Length == 0) return null;
        // Only the server code oturum_gecersiz signs the device out. HTTP and network failures
        // return an empty kod, so they return null and keep the session.
        var (ok, _, veri, kod) = await GonderAsync("bilgi", new JsonObject { ["cihazToken"] = token });
        if (!ok || veri == null)
        {
            if (kod == "oturum_gecersiz")
            {
                TaniServisi.Bildir("hesap", "oturum dustu", "bilgi");
                YereliTemizle();
            }
            return null;
        }
        // A successful response refreshes the cached summary that SonOzet serves offline.
        var ozet = OzetCoz(veri);
        OzetYaz(ozet);
        return ozet;
    }

    /// <summary>Hesaptaki cihazlardan birini siler. Silinen buysa yerel temizlenir.</summary>
    public static async Task<(bool ok, string mesaj)> CihazSilAsync(int cihazId)
    {
        var (ok, mesaj, veri, _) = await GonderAsync("cihaz-sil",
            new JsonObject { ["cihazToken"] = Token, ["cihazId"] = cihazId });
        // The server's kendisi flag marks that the removed device is this one.
        if (ok && veri != null && Bayrak(veri, "kendisi")) YereliTemizle();
        return (ok, mesaj);
    }

    // --- Eşleme: panelde Cihaz Ekle ile üretilen kod ---

    public static async Task<(bool ok, string mesaj)> EslestirmeBaslatAsync(string kod)
    {
        var govde = CihazAlanlari();
        govde["kodOzeti"] = HesapSifreleme.KodOzeti(kod);             // koddan saptanır, açıktan gitmez
        var (ok, mesaj, _, _) = await GonderAsync("eslestirme-baslat", govde);
        return (ok, mesaj);
    }

    /// <summary>Bekleyen eşleme tamamlandı mı? Tamamlandıysa veri anahtarı koddan
    /// türetilen anahtarla açılıp yerel hesaba yazılır.</summary>
    public static async Task<(bool bekliyor, bool gecersiz, string eposta, string neden)> EslestirmeDurumAsync(string kod)
    {
        // Only the hardware id and the code digest are sent, because a device that is still
        // pairing has no token yet.
        var istek = new JsonObject
        {
            ["donanimKimligi"] = LisansServisi.DonanimKimligi(),
            ["kodOzeti"] = HesapSifreleme.KodOzeti(kod),
        };
        var (ok, _, veri, _) = await GonderAsync("eslestirme-durum", istek);
        // A failed request returns false for every flag and empty text.
        if (!ok || veri == null) return (false, false, "", "");
        // Not finished yet: returns false with the server's gecersiz flag and its neden text.
        if (!Bayrak(veri, "tamam")) return (false, Bayrak(veri, "gecersiz"), "", Metin(veri, "neden"));
        // Kodla şifreli veri anahtarı açılır: yalnız kodu bilen cihaz anahtarı alır.
        var anahtarZarfi = HesapSifreleme.Coz(HesapSifreleme.KodAnahtari(kod), Metin(veri, "sifreliAnahtar"));
        // A null or empty decrypt result, or text that is not Base64, is reported and returned as
        // invalid.
        if (string.IsNullOrEmpty(anahtarZarfi))
        { TaniServisi.Bildir("eslestirme", "zarf acilamadi", "hata"); return (false, true, "", ""); }
        byte[] anahtar;
        try { anahtar = Convert.FromBase64String(anahtarZarfi); }
        catch (FormatException) { TaniServisi.Bildir("eslestirme", "zarf bicim", "hata"); return (false, true, "", ""); }
        var eposta = Metin(veri, "eposta");
        // Pairing stores the key without comparing digests and then resets the package version to
        // 0, as the other key changes do.
        YerelYaz(eposta, Metin(veri, "cihazToken"), anahtar);
        AnahtarBekliyorYaz(false);
        PaketSurumuYaz(0);
        Degisti?.Invoke();
        return (true, false, eposta, "");
    }

    /// <summary>Eşlemeyi tamamlar; eklenen cihazın adını döner.</summary>
    public static async Task<(bool ok, string mesaj, string cihazAdi)> EslestirmeTamamlaAsync(string kod)
    {
        var anahtar = Anahtar();
        // Completing needs a local key, because that key is what gets encrypted under the
        // code-derived key and sent.
        if (anahtar == null)
            return (false, DilServisi.M("veri_anahtari_yok"), "");
        var tamamla = new JsonObject {
            ["cihazToken"] = Token,
            ["kodOzeti"] = HesapSifreleme.KodOzeti(kod),
            // Cihazdaki anahtar, koddan türetilen anahtarla şifrelenip gönderilir;
            // anahtar özeti de eklenir.
            ["sifreliAnahtar"] = HesapSifreleme.Sifrele(HesapSifreleme.KodAnahtari(kod), Convert.ToBase64String(anahtar)),
            ["anahtarOzeti"] = AnahtarOzeti(),
        };
        var (ok, mesaj, veri, _) = await GonderAsync("eslestirme-tamamla", tamamla);
        return (ok, mesaj, veri == null ? "" : Metin(veri, "cihazAdi"));
    }

    // --- Paketler ---

    /// <returns>(sunucu paket sürümü, şifreli paket ya da null, sunucu yanıtı alındı mı).
    /// Bulut anahtar özeti yerelinkiyle uyuşmazsa emanet bir kez denenir; yine
    /// uyuşmazsa paket verilmez ve bekleyiş bayrağı kurulur.</returns>
    public static async Task<(long surum, string? sifreliVeri, bool yanitAlindi)> KaynaklariAlAsync(bool emanetDenendi = false)
    {
        // Sends the stored package version, and the surum that comes back is the server's.
        var (ok, _, veri, _) = await GonderAsync("kaynaklar-al",
            new JsonObject { ["cihazToken"] = Token, ["surum"] = PaketSurumu });
        if (!ok || veri == null) return (0, null, false);
        var buluttaki = Metin(veri, "anahtarOzeti");
        // Mismatch case: the server reports a digest, and the local digest differs from it. The
        // local digest is empty when there is no local key.
        if (!string.IsNullOrEmpty(buluttaki) && buluttaki != AnahtarOzeti())
        {
            // EmanetAlAsync runs only on the first attempt. On the retry emanetDenendi is true,
            // and the && skips the call.
            var emanetAlindi = !emanetDenendi && await EmanetAlAsync();
            // Emanet alındı – bir kez daha çekilir; işaret sınırsız özyinelemeyi önler.
            if (emanetAlindi) return await KaynaklariAlAsync(true);
            // The diagnostic and Degisti fire only when the flag was not already set, so repeated
            // fetches stay quiet.
            if (!AnahtarBekliyor)
            {
                TaniServisi.Bildir("eslestirme", "anahtar ozeti", "hata");
                AnahtarBekliyorYaz(true);
                Degisti?.Invoke();
            }
            // Returns the server version with no package and yanitAlindi set to true.
            return (Sayi(veri, "surum"), null, true);
        }
        // The key is offered for escrow only when the server reported a digest and it matched.
        // EmanetYukleAsync itself skips a digest that is already escrowed.
        if (!string.IsNullOrEmpty(buluttaki)) await EmanetYukleAsync();
        var s = Metin(veri, "sifreliVeri");
        return (Sayi(veri, "surum"), string.IsNullOrEmpty(s) ? null : s, true);
    }

    /// <summary>Şifreli paketi gönderir. Dönen: kaydedildi mi, çakışma mı (bulut
    /// daha yeni), sunucu sürümü ve sunucudaki şifreli paket.</summary>
    public static async Task<(bool ok, bool cakisma, long surum, string? sifreliVeri)>
        KaynaklariYazAsync(long tabanSurum, string sifreliVeri)
    {
        var istek = new JsonObject
        {
            ["cihazToken"] = Token,
            ["tabanSurum"] = tabanSurum,
            ["sifreliVeri"] = sifreliVeri,
            ["anahtarOzeti"] = AnahtarOzeti(),
        };
        var (ok, _, veri, _) = await GonderAsync("kaynaklar-yaz", istek);
        if (!ok || veri == null) return (false, false, 0, null);
        // anahtarUyumsuz means the write was refused because the keys differ. The result is a
        // plain failure, not a conflict.
        if (Bayrak(veri, "anahtarUyumsuz"))
        {
            // Cihazdaki anahtar hesabınkiyle eşleşmiyor: emanetten alınmaya çalışılır.
            if (await EmanetAlAsync())
            {
                // Once the escrowed key is stored, a forced download is started.
                KaynakSenkron.IndirAsync(true);
                return (false, false, 0, null);
            }
            if (!AnahtarBekliyor)
            {
                TaniServisi.Bildir("eslestirme", "anahtar ozeti", "hata");
                AnahtarBekliyorYaz(true);
                Degisti?.Invoke();
            }
            return (false, false, 0, null);
        }
        // The key is uploaded for escrow only after a write that did not conflict.
        if (!Bayrak(veri, "cakisma")) await EmanetYukleAsync();
        var s = Metin(veri, "sifreliVeri");
        // On a conflict, the server's version and package are returned together with cakisma set
        // to true.
        return (true, Bayrak(veri, "cakisma"), Sayi(veri, "surum"), string.IsNullOrEmpty(s) ? null : s);
    }

    /// <summary>Paketleri açan anahtarı hesaba emanet eder; aynı anahtarın özeti
    /// zaten emanet edildiyse atlanır.</summary>
    public static async Task EmanetYukleAsync()
    {
        var anahtar = Anahtar();
        var token = Token;
        // Nothing is uploaded without a key and a token, or while the key is waiting to be
        // replaced.
        if (anahtar == null || token.Length == 0 || AnahtarBekliyor) return;
        var ozet = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(anahtar));
        // Skips the request when this exact digest was already recorded as escrowed.
        if (Ayarlar.Metin(AnEmanetOzeti) == ozet) return;

        var istek = new JsonObject
        {
            ["cihazToken"] = token,
            ["anahtar"] = Convert.ToBase64String(anahtar),
            ["anahtarOzeti"] = ozet,
        };
        var (ok, _, veri, hata) = await GonderAsync("anahtar-emaneti-yaz", istek);
        // The digest is recorded only when the server confirms emanetVar.
        if (ok && veri != null && Bayrak(veri, "emanetVar")) { Ayarlar.MetinYaz(AnEmanetOzeti, ozet); TaniServisi.Bildir("hesap", "emanet yuklendi", "bilgi"); }
        // Emanetteki anahtar farklı: tek kez bildirilir.
        else if (hata == "anahtar_uyusmuyor" && TaniServisi.BirKez("emanet-uyusmuyor"))
            TaniServisi.Bildir("hesap", "emanet anahtar uyusmuyor", "bilgi");
    }

    /// <summary>Emanetteki paket anahtarını bu cihaza alır.
    /// Döner: anahtar alınıp yerel olarak yazıldı mı.</summary>
    public static async Task<bool> EmanetAlAsync()
    {
        var token = Token;
        if (token.Length == 0) return false;
        var (ok, _, veri, _) = await GonderAsync("anahtar-emaneti-al", new JsonObject { ["cihazToken"] = token });
        // A failed request, or a response without emanetVar, returns false and changes nothing.
        if (!ok || veri == null || !Bayrak(veri, "emanetVar")) return false;
        byte[] anahtar;
        try { anahtar = Convert.FromBase64String(Metin(veri, "anahtar")); }
        catch { TaniServisi.Bildir("hesap", "emanet bicim", "hata"); return false; }
        // Only a 32-byte key is accepted, the same size this class generates.
        if (anahtar.Length != 32) { TaniServisi.Bildir("hesap", "emanet uzunluk", "hata"); return false; }
        var ozet = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(anahtar));
        var beklenen = Metin(veri, "anahtarOzeti");     // özet uyuşmuyorsa zarf bozuk
        // An empty expected digest skips this check.
        if (beklenen.Length > 0 && beklenen != ozet) { TaniServisi.Bildir("hesap", "emanet ozet", "hata"); return false; }
        // The email and token are written back unchanged, so only the key is replaced.
        YerelYaz(Eposta, token, anahtar);
        Ayarlar.MetinYaz(AnEmanetOzeti, ozet);
        AnahtarBekliyorYaz(false);
        PaketSurumuYaz(0);                              // tüm paketler eşitlensin
        TaniServisi.Bildir("hesap", "emanet alindi", "bilgi");
        Degisti?.Invoke();
        return true;
    }

    /// <summary>Anahtar sıfırlama: yeni anahtar üretir, yerel kaynakları bununla
    /// şifreleyip anahtarla birlikte gönderir. Dönüş: anahtar_sifirla_tamam /
    /// anahtar_sifirla_emanet / anahtar_sifirla_hata. Yerel liste okunamazsa
    /// hiçbir şey gönderilmez.</summary>
    public static async Task<string> AnahtarSifirlaAsync(string eskiOzeti)
    {
        var token = Token;
        if (token.Length == 0) return "anahtar_sifirla_hata";
        // A null list stops the reset before any key is generated, while an empty list is still
        // encrypted and sent.
        var yerel = new KaynakDeposu().ListeleYaDaNull();
        if (yerel == null)
        {
            Gunluk.Uyari("ANAHTAR SIFIRLA atlandi: yerel liste okunamadi");
            return "anahtar_sifirla_hata";
        }
        // New 32-byte key. The package is encrypted with it before the request, and it is stored
        // locally only after the server accepts it.
        var anahtar = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var ozet = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(anahtar));
        // eskiOzeti tells the server which digest is being replaced, and a null argument is sent
        // as empty text.
        var istek = new JsonObject
        {
            ["cihazToken"] = token,
            ["anahtar"] = Convert.ToBase64String(anahtar),
            ["anahtarOzeti"] = ozet,
            ["sifreliVeri"] = KaynakSenkron.SifreliPaket(anahtar, yerel),
            ["eskiOzeti"] = eskiOzeti ?? "",
        };
        var (ok, _, veri, kod) = await GonderAsync("anahtar-sifirla", istek);
        if (ok && veri != null)
        {
            var surum = Sayi(veri, "surum");
            YerelYaz(Eposta, token, anahtar);
            Ayarlar.MetinYaz(AnEmanetOzeti, ozet);        // anahtar emanete de gönderildi
            AnahtarBekliyorYaz(false);
            // Stores the package version the server returned, so later fetches and writes start
            // from it.
            PaketSurumuYaz(surum);
            Gunluk.Yaz($"ANAHTAR SIFIRLANDI surum={surum} kaynak={yerel.Count}");
            Degisti?.Invoke();
            return "anahtar_sifirla_tamam";
        }
        // emanet_var: the account already has an escrowed key, so that key is fetched instead and
        // the package is downloaded again.
        if (kod == "emanet_var")                          // emanette zaten anahtar var
        {
            if (!await EmanetAlAsync()) return "anahtar_sifirla_hata";
            await KaynakSenkron.IndirAsync(true);
            return "anahtar_sifirla_emanet";
        }
        // anahtar_degisti: nothing is stored locally and a forced download follows, but the result
        // is still the error code.
        if (kod == "anahtar_degisti")                     // başka cihaz aynı anda sıfırlamış
            await KaynakSenkron.IndirAsync(true);
        return "anahtar_sifirla_hata";
    }

    /// <summary>
    /// Reads a string value. Other value kinds fall back to their text, so 42 gives "42", and a
    /// missing or null field gives empty text.
    /// </summary>
    private static string Metin(JsonObject o, string ad) =>
        o[ad] is JsonValue v && v.TryGetValue<string>(out var s) ? s : o[ad]?.ToString() ?? "";
    /// <summary>
    /// Only a JSON true counts. A missing field, null or the text "true" gives false.
    /// </summary>
    private static bool Bayrak(JsonObject o, string ad) =>
        o[ad] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    /// <summary>
    /// Only a number that fits in a long counts. Strings, fractions such as 1.5 and missing fields
    /// give 0.
    /// </summary>
    private static long Sayi(JsonObject o, string ad) =>
        o[ad] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;

    private static HesapBilgisi OzetCoz(JsonObject veri)
    {
        var b = new HesapBilgisi();
        if (veri["hesap"] is JsonObject h)
        {
            b.Eposta = Metin(h, "eposta");
            b.Ad = Metin(h, "ad");
            b.MusteriKodu = Metin(h, "musteriKodu");
            b.Durum = (int)Sayi(h, "durum");
            b.CihazSiniri = (int)Sayi(h, "cihazSiniri");
            b.CihazSayisi = (int)Sayi(h, "cihazSayisi");
            b.KalanGun = h["kalanGun"] == null ? -1 : (int)Sayi(h, "kalanGun");   // alan yoksa gün sayısı da yok
            b.EmanetVar = Bayrak(h, "emanetVar");
            b.EmanetBilinir = h["emanetVar"] is JsonValue;     // alan yoksa emanet durumu bilinmiyor
            b.AnahtarOzeti = Metin(h, "anahtarOzeti");
            // The license end date is converted to local time, while the device last-seen times
            // below are kept in UTC.
            var bitis = Metin(h, "lisansBitis");
            if (!string.IsNullOrEmpty(bitis) && DateTimeOffset.TryParse(bitis, out var t))
                b.LisansBitis = t.LocalDateTime;
        }
        // Array items that are not objects are skipped.
        if (veri["cihazlar"] is JsonArray ca)
            foreach (var c in ca)
                if (c is JsonObject o)
                {
                    var cihaz = new HesapCihazi
                    {
                        Id = (int)Sayi(o, "id"),
                        Ad = Metin(o, "ad"),
                        Platform = Metin(o, "platform"),
                        BuCihaz = Bayrak(o, "buCihaz"),
                    };
                    var gorulme = Metin(o, "sonGorulme");
                    if (!string.IsNullOrEmpty(gorulme) && DateTimeOffset.TryParse(gorulme, out var t))
                        cihaz.SonGorulme = t.UtcDateTime;
                    b.Cihazlar.Add(cihaz);
                }
        return b;
    }

    /// <summary>
    /// HTTP errors and exceptions give ok false, a localized message, null veri and an empty kod.
    /// Otherwise ok is the body's ok flag and kod is the server's code, which callers compare
    /// against values such as oturum_gecersiz or emanet_var.
    /// </summary>
    internal static async Task<(bool ok, string mesaj, JsonObject? veri, string kod)> GonderAsync(string uc, JsonObject govde)
    {
        try
        {
            // Each call gets its own client with a 25-second timeout and a User-Agent that carries
            // the app version.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("CyteNia/" + GuncellemeServisi.MevcutSurum() + " (Windows)");
            using var icerik = new StringContent(govde.ToJsonString(), Encoding.UTF8, "application/json");
            using var yanit = await http.PostAsync(MerkezAdresi + "/" + uc, icerik);
            // The body is read before the status check but is only used on success.
            var metin = await yanit.Content.ReadAsStringAsync();
            if (!yanit.IsSuccessStatusCode)
            {
                Gunluk.Uyari($"HESAP {uc}: HTTP {(int)yanit.StatusCode}");
                // HTTP failures are always logged, but they are reported through TaniServisi only
                // when BirKez allows it for this endpoint and status.
                if (TaniServisi.BirKez("hesap " + uc + " http " + ((int)yanit.StatusCode)))
                    TaniServisi.Bildir("hesap", uc + " http " + (int)yanit.StatusCode, "hata");
                return (false, DilServisi.M("merkeze_ulasilamadi"), null, "");
            }
            // Valid JSON that is not an object is reported as a format error, while text that does
            // not parse throws and lands in the catch.
            if (JsonNode.Parse(metin) is not JsonObject o)
            { TaniServisi.Bildir("hesap", uc + " bicim", "hata"); return (false, DilServisi.M("merkez_bicim_hatasi"), null, ""); }
            var kod = Metin(o, "kod");
            // DilServisi.SunucuMetni builds the localized message from the server's kod and its
            // mesaj text.
            return (Bayrak(o, "ok"), DilServisi.SunucuMetni(kod, Metin(o, "mesaj")), o["veri"] as JsonObject, kod);
        }
        catch (Exception e)
        {
            Gunluk.Uyari($"HESAP {uc}: {e.GetType().Name} {e.Message}");
            // Bozuk yanıt (JSON hatası) ağ hatası sayılmaz, bilgi düzeyinde bildirilir.
            var seviye = e is System.Text.Json.JsonException ? "bilgi" : TaniServisi.SeviyeSec(e);
            if (TaniServisi.BirKez("hesap " + uc + " " + e.GetType().Name)) TaniServisi.Bildir("hesap", uc + " " + e.GetType().Name, seviye);
            return (false, DilServisi.M("ag_hatasi"), null, "");
        }
    }
}
