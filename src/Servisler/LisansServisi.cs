/*
 * Decides whether the app may run by posting a heartbeat to a license server, checking HMAC-SHA256
 * signatures on the reply, and caching the verified decision both in memory and in an encrypted
 * file. DenetleAsync builds the request from a hash of the machine and a fresh nonce. A
 * non-success status, a bad base signature or any exception routes to CevrimdisiKararUret, which
 * replays the last stored decision while an offline minute budget lasts. Static state (_bellek,
 * _sonSorgu, _donanim, _sinirliBaslangicMs) is shared by every caller. SinirliKip, TamKilit and
 * SinirliKalanMs read whatever decision was stored last, and TazeleAsync throttles DenetleAsync by
 * a caller-given period.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyteNia.Servisler;

/// <summary>Uzaktan lisans denetiminin sonucu.</summary>
public record LisansDurumu(
    bool Izin,
    int Durum,
    string Mesaj,
    DateTime? BitisTarihi,
    int KalanGun,
    bool Cevrimdisi
)
{
    /// <summary>
    /// Trial when allowed and either the signed server flag is set or, without a verified imza2,
    /// the remaining days fall in 0..7; for example, Izin true, SunucuBildirdi false and KalanGun 5
    /// gives true, while the default KalanGun of -1 gives false.
    /// </summary>
    public bool DenemeMi => Izin && (Deneme || (!SunucuBildirdi && KalanGun >= 0 && KalanGun <= 7));
    /// <summary>
    /// A null end date never counts as expired; otherwise the check compares against the local
    /// clock.
    /// </summary>
    public bool SuresiGecti => BitisTarihi.HasValue && BitisTarihi.Value <= DateTime.Now;

    /// <summary>Sunucunun bildirdigi deneme bayragi.</summary>
    public bool Deneme { get; init; }
    /// <summary>Sunucu imza2 ile dogrulanan cevap gonderdiyse true.</summary>
    public bool SunucuBildirdi { get; init; }
    /// <summary>Sinirli kipte kac dakika sonra kapanilacagi. Varsayilan 10.</summary>
    public int SinirliDakika { get; init; } = LisansServisi.SinirliDakikaVarsayilan;
    /// <summary>Sunucu sinirli dakikayi imza3 ile bildirdiyse true.</summary>
    public bool SunucuDakikaBildirdi { get; init; }
    /// <summary>Kullanim sinirli kipin durum kodu; bu durumda izin yoksa da menu acilir.</summary>
    public const int KullanimLimiti = 3;
    /// <summary>Izin ya da kullanim sinirli kip: menu acilir (sinirli surenin sonu ayrica denetlenir).</summary>
    public bool MenuAcilir => Izin || Durum == KullanimLimiti;
}

public static class LisansServisi
{
    private const string MerkezAdresi = "https://lisans.example";
    private const string UygulamaKodu = "CYTENIA";
    private const string ImzaAnahtari = "<LISANS_IMZA_ANAHTARI>";
    private const string KayitDosyasi = "lisans.dat";
    /// <summary>
    /// The 32 letters and digits leave out I, O, 0 and 1, so a byte modulo 32 picks a character
    /// from its low five bits.
    /// </summary>
    private const string Alfabe = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Last decision from either the online or the offline path; null until the first check
    /// completes.
    /// </summary>
    private static LisansDurumu? _bellek;
    /// <summary>
    /// Starting at MinValue makes the first TazeleAsync call always send a heartbeat.
    /// </summary>
    private static DateTime _sonSorgu = DateTime.MinValue;
    /// <summary>
    /// Machine hash cached for the process lifetime, including the "bilinmiyor" fallback, so
    /// failures are not retried.
    /// </summary>
    private static string? _donanim;

    /// <summary>Son denetim sonucu (yoksa null = henuz denenmedi).</summary>
    public static LisansDurumu? SonDurum => _bellek;

    /// <summary>Sinirli kip aktif mi? Sonuc yoksa, izin yok ve durum 3 ise veya izinli surenin bitisi gectiyse true.</summary>
    public static bool SinirliKip => _bellek is null ||
        (!_bellek.Izin && _bellek.Durum == 3) ||
        (_bellek.Izin && _bellek.SuresiGecti);

    /// <summary>Tam engel mi? Izin yok + durum 2 veya 4.</summary>
    public static bool TamKilit => _bellek is { Izin: false, Durum: 2 or 4 };

    /// <summary>Sinirli kip icin varsayilan dakika.</summary>
    public const int SinirliDakikaVarsayilan = 10;
    /// <summary>Sinirli dakikanin alt siniri.</summary>
    public const int SinirliDakikaEnAz = 0;
    /// <summary>Sinirli dakikanin ust siniri.</summary>
    public const int SinirliDakikaEnCok = 240;

    /// <summary>Sinirli kip geri sayiminin baslangici (TickCount64, 0 = baslamadi).</summary>
    private static long _sinirliBaslangicMs;

    // ---- donanim kimligi ----

    /// <summary>Bu makinenin sabit kimligi (hash'lenmis).</summary>
    public static string DonanimKimligi()
    {
        // A cached value returns at once, so diagnostics below are reported at most once per
        // process.
        if (_donanim != null) return _donanim;
        // SHA256(MachineGuid|MachineName|windows), kucuk harf hex (64 karakter).
        // Kayit defteri okunamazsa tani olarak raporlanir.
        bool kayitDefteriHata = false;
        try
        {
            // A missing key or value leaves this empty, and the hash is then built from the
            // machine name alone.
            var makineId = "";
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                makineId = k?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch { kayitDefteriHata = true; }
            var ham = makineId + "|" + Environment.MachineName + "|windows";
            // Produces 64 lowercase hex characters; the same input on the same machine always
            // gives the same identity.
            _donanim = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ham))).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Donanim kimligi alinamadi: " + ex.Message);
            _donanim = "bilinmiyor";
            // Donanim kimligi "bilinmiyor" kaldi; tani hatasi olarak raporla.
            TaniServisi.Bildir("lisans", "donanim " + ex.GetType().Name, "hata");
            return _donanim;
        }
        // A registry failure is not fatal: a hash was still produced, and it is only reported
        // afterwards.
        if (kayitDefteriHata) TaniServisi.Bildir("lisans", "donanim kayit-defteri", "hata");
        return _donanim;
    }

    /// <summary>SHA256(donanim kimligi) ilk 12 byte'indan alfabetik NXP-XXXX-XXXX-XXXX bicimli anahtar.</summary>
    public static string EslestirmeAnahtari()
    {
        // Derived from the machine hash, so the pairing key stays stable on a machine as long as
        // the hash does.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(DonanimKimligi()));
        var sb = new StringBuilder("NXP");
        for (var i = 0; i < 12; i++)
        {
            // A dash goes before indices 0, 4 and 8, giving "NXP-XXXX-XXXX-XXXX" (18 characters);
            // a hash byte of 65 maps to 65 % 32 = 1, which is 'B'.
            if (i % 4 == 0) sb.Append('-');
            sb.Append(Alfabe[hash[i] % Alfabe.Length]);
        }
        return sb.ToString();
    }

    // ---- uzak denetim ----

    /// <summary>Merkeze nabiz gonderir, imzali cevabi dogrular, sonucu kaydeder ve bellege alir.</summary>
    public static async Task<LisansDurumu> DenetleAsync()
    {
        var anahtar = EslestirmeAnahtari();
        // nonce imzali cevabi bu istege bagliyor (tekrar oynatma korumasi)
        var nonce = Guid.NewGuid().ToString("N");
        try
        {
            var istek = new Dictionary<string, object?>
            {
                ["uygulamaKodu"] = UygulamaKodu,
                ["eslestirmeAnahtari"] = anahtar,
                ["donanimKimligi"] = DonanimKimligi(),
                ["bilgisayarAdi"] = Environment.MachineName,
                ["kullaniciAdi"] = Environment.UserName,
                ["isletimSistemi"] = "Windows " + Environment.OSVersion.Version,
                ["surum"] = GuncellemeServisi.MevcutSurum(),
                ["nonce"] = nonce
            };
            // A new client is created per call; a timeout throws and is handled by the outer catch
            // as an offline decision.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("CyteNia/" + GuncellemeServisi.MevcutSurum() + " (Windows)");
            using var govde = new StringContent(JsonSerializer.Serialize(istek), Encoding.UTF8, "application/json");
            using var yanit = await http.PostAsync(MerkezAdresi + "/api/uygulama-lisans/nabiz", govde);
            if (!yanit.IsSuccessStatusCode) {
                // Merkez basarisiz durum dondurdu: tani olarak bir kez raporla, cevrimdisi karara dus.
                if (TaniServisi.BirKez("lisans nabiz http " + ((int)yanit.StatusCode))) TaniServisi.Bildir("lisans", "nabiz http " + ((int)yanit.StatusCode), "hata");
                // TaniServisi.BirKez gates the report per status code, but the offline fallback
                // runs on every failure.
                return CevrimdisiKarar($"Merkez yanıt vermedi ({(int)yanit.StatusCode}).");
            }
            var ham = await yanit.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(ham);
            var kok = doc.RootElement;
            var izin = Bayrak(kok, "izin");
            var durum = Sayi(kok, "durum");
            var mesaj = KaynakDogrulayici.Metin(kok, "mesaj");
            var bitisTick = 0L;
            DateTime? bitis = null;
            // When the date is missing or unparseable, bitisTick stays 0, and the server signature
            // must then have been computed with 0.
            if (DateTimeOffset.TryParse(KaynakDogrulayici.Metin(kok, "bitisTarihi"), out var b))
            {
                bitis = b.DateTime;
                bitisTick = b.DateTime.Ticks;
            }
            // Absent kalanGun becomes -1; it is not covered by the base signature, only by imza2
            // and imza3.
            var kalanGun = Sayi(kok, "kalanGun", -1);
            var cevrimdisiSaat = Sayi(kok, "cevrimdisiSaat");

            // The base signature covers izin, durum, bitisTick and cevrimdisiSaat; the message
            // text is not signed, and a mismatch discards the whole reply.
            if (!ImzaDogru(nonce, anahtar, izin, durum, bitisTick, cevrimdisiSaat, KaynakDogrulayici.Metin(kok, "imza")))
            {
                Gunluk.Uyari("LISANS imzasi dogrulanamadi - cevap yok sayildi");
                TaniServisi.Bildir("lisans", "nabiz imza", "hata");
                return CevrimdisiKarar("Merkez cevabı doğrulanamadı.");
            }

            // imza2 (denemeMi): bossa veya dogrulanamazsa deneme ve sunucu bayraklari yok sayilir.
            var denemeMi = Bayrak(kok, "denemeMi");
            var imza2 = KaynakDogrulayici.Metin(kok, "imza2");
            // A non-empty imza2 that fails verification clears both the server-reported flag and
            // the trial flag before they reach the result.
            var sunucuBildirdi = imza2.Length > 0;
            if (sunucuBildirdi && !Imza2Dogru(nonce, anahtar, izin, durum, bitisTick, cevrimdisiSaat, kalanGun, denemeMi, imza2))
            {
                TaniServisi.Bildir("lisans", "nabiz imza2", "hata");
                sunucuBildirdi = false;
                denemeMi = false;
            }

            // imza3 (sinirliDakika): alan veya imza yoksa ya da dogrulanamazsa varsayilan dakika kullanilir.
            var sinirliAlanDakika = Sayi(kok, "sinirliDakika");
            var imza3 = KaynakDogrulayici.Metin(kok, "imza3");
            // Both the field and a non-empty imza3 are required; otherwise the default of 10
            // minutes is used below.
            var sinirliDakikaBildirdi = AlanVar(kok, "sinirliDakika") && imza3.Length > 0;
            if (sinirliDakikaBildirdi && !Imza3Dogru(nonce, anahtar, izin, durum, bitisTick, cevrimdisiSaat, kalanGun, denemeMi, sinirliAlanDakika, imza3))
            {
                if (TaniServisi.BirKez("lisans nabiz imza3"))
                    TaniServisi.Bildir("lisans", "nabiz imza3", "hata");
                sinirliDakikaBildirdi = false;
            }
            // Clamping keeps a signed value in 0..240; for example, 500 becomes 240 and -5 becomes
            // 0.
            var sinirliDakika = sinirliDakikaBildirdi
                ? SinirliDakikaKelepce(sinirliAlanDakika)
                : SinirliDakikaVarsayilan;

            var sonuc = new LisansDurumu(izin, durum, mesaj, bitis, kalanGun, false)
            {
                Deneme = denemeMi,
                SunucuBildirdi = sunucuBildirdi,
                SinirliDakika = sinirliDakika,
                SunucuDakikaBildirdi = sinirliDakikaBildirdi
            };
            // Persists the verified decision with the server's offline hour budget, which resets
            // the spent-minute counter to zero.
            KayitYaz(sonuc, cevrimdisiSaat);
            _bellek = sonuc;
            Gunluk.Yaz($"LISANS durum={durum} izin={izin} kalanGun={kalanGun} sinirliDk={sinirliDakika}");
            return sonuc;
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("LISANS nabiz hatasi: " + ex.Message);
            TaniServisi.Bildir("lisans", ex, TaniServisi.SeviyeSec(ex));
            return CevrimdisiKarar("Merkeze ulaşılamadı.");
        }
    }

    /// <summary>
    /// Accepts JSON true or a string that bool.TryParse reads as true; a missing field or any other
    /// kind gives false.
    /// </summary>
    private static bool Bayrak(JsonElement n, string ad) =>
        n.TryGetProperty(ad, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b) && b));

    private static int Sayi(JsonElement n, string ad, int varsayilan = 0)
    {
        if (!n.TryGetProperty(ad, out var v) || v.ValueKind == JsonValueKind.Null) return varsayilan;
        // GetInt32 throws on fractional or out-of-range numbers, which DenetleAsync's catch turns
        // into an offline decision; an unparseable string yields the default.
        return v.ValueKind == JsonValueKind.Number ? v.GetInt32() : (int.TryParse(v.GetString(), out var x) ? x : varsayilan);
    }

    /// <summary>true: anahtar JSON'da var ve Null degil.</summary>
    private static bool AlanVar(JsonElement n, string ad) =>
        n.TryGetProperty(ad, out var v) && v.ValueKind != JsonValueKind.Null;

    /// <summary>imza3: imza2 alanlari + sinirliDakika uzerinden HMAC-SHA256 (base64).</summary>
    private static bool Imza3Dogru(string nonce, string anahtar, bool izin, int durum, long bitisTick, int cevrimdisiSaat, int kalanGun, bool deneme, int sinirliDakika, string imza3)
    {
        if (string.IsNullOrEmpty(imza3)) return false;
        // Field order, separators and formatting must match the server exactly: the key is trimmed
        // and uppercased, and booleans are written as 1 or 0.
        var dizge = $"{nonce}|{anahtar.Trim().ToUpperInvariant()}|{(izin ? 1 : 0)}|{durum}|{bitisTick}|{cevrimdisiSaat}|{kalanGun}|{(deneme ? 1 : 0)}|{sinirliDakika}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ImzaAnahtari));
        var beklenen = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(dizge)));
        // Compares the base64 text bytes in fixed time; strings of different lengths compare as
        // unequal.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(beklenen), Encoding.UTF8.GetBytes(imza3));
    }

    /// <summary>imza2: temel imza alanlari + kalanGun + deneme uzerinden HMAC-SHA256 (base64).</summary>
    private static bool Imza2Dogru(string nonce, string anahtar, bool izin, int durum, long bitisTick, int cevrimdisiSaat, int kalanGun, bool deneme, string imza2)
    {
        if (string.IsNullOrEmpty(imza2)) return false;
        // Same layout as the base string, extended with kalanGun and the trial flag.
        var dizge = $"{nonce}|{anahtar.Trim().ToUpperInvariant()}|{(izin ? 1 : 0)}|{durum}|{bitisTick}|{cevrimdisiSaat}|{kalanGun}|{(deneme ? 1 : 0)}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ImzaAnahtari));
        var beklenen = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(dizge)));
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(beklenen), Encoding.UTF8.GetBytes(imza2));
    }

    /// <summary>Imza: HMAC-SHA256(nonce|anahtar|izin|durum|bitisTick|cevrimdisiSaat), base64.</summary>
    private static bool ImzaDogru(string nonce, string anahtar, bool izin, int durum, long bitisTick, int cevrimdisiSaat, string imza)
    {
        if (string.IsNullOrEmpty(imza)) return false;
        // Base layout: nonce|KEY|izin|durum|bitisTick|cevrimdisiSaat, where bitisTick is 0 when no
        // end date was parsed.
        var dizge = $"{nonce}|{anahtar.Trim().ToUpperInvariant()}|{(izin ? 1 : 0)}|{durum}|{bitisTick}|{cevrimdisiSaat}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ImzaAnahtari));
        var beklenenHex = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(dizge)));
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(beklenenHex), Encoding.UTF8.GetBytes(imza));
    }

    // ---- cevrimdisi onbellek (lisans.dat, cevrimdisi saat butcesi) ----

    private static string KayitYolu => System.IO.Path.Combine(Gunluk.Klasor, KayitDosyasi);

    /// <summary>
    /// Overwrites the whole record; damga and zaman both start at the current UTC time, so offline
    /// time is measured from this successful check.
    /// </summary>
    private static void KayitYaz(LisansDurumu d, int cevrimdisiSaat)
    {
        try
        {
            var k = new Kayit
            {
                damga = DateTime.UtcNow.ToString("O"),
                izin = d.Izin,
                durum = d.Durum,
                mesaj = d.Mesaj,
                bitis = d.BitisTarihi?.ToString("O") ?? "",
                kalanGun = d.KalanGun,
                cevrimdisiSaat = cevrimdisiSaat,
                zaman = DateTime.UtcNow.ToString("O"),
                deneme = d.Deneme,
                sunucuBildirdi = d.SunucuBildirdi,
                harcananDk = 0,
                sinirliDakika = d.SinirliDakika
            };
            // The JSON passes through Ayarlar.Sifrele, and CevrimdisiKararUret reverses it with
            // Ayarlar.Coz.
            System.IO.File.WriteAllText(KayitYolu, Ayarlar.Sifrele(JsonSerializer.Serialize(k)));
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Lisans kaydi yazilamadi: " + ex.Message);
            TaniServisi.Bildir("lisans", "lisans kayit-yaz " + ex.GetType().Name, "hata");
        }
    }

    /// <summary>
    /// Stores the offline decision in _bellek so that SinirliKip and TamKilit see it too.
    /// </summary>
    private static LisansDurumu CevrimdisiKarar(string sebep) => Hatirla(CevrimdisiKararUret(sebep));

    /// <summary>Harcanan sureyi lisans.dat'a yaz (sayac her cevrimdisi denetimde birikir).</summary>
    private static void ButceYaz(Kayit k)
    {
        // Refreshing damga makes the next offline check measure elapsed time from this write, not
        // from the last online check.
        try { k.damga = DateTime.UtcNow.ToString("O"); System.IO.File.WriteAllText(KayitYolu, Ayarlar.Sifrele(JsonSerializer.Serialize(k))); }
        catch { /* yaz hatasi yok sayilir */ }
    }

    // Karari bellege yaz ve dondur.
    private static LisansDurumu Hatirla(LisansDurumu d) { _bellek = d; return d; }

    /// <summary>Cevrimdisi: kayitli son (imzali) karar izinliyse ve cevrimdisi saat butcesi dolmadiysa o karar, dolduysa izin yok.
    /// Butce: harcanan dakika lisans.dat'ta birikir (her denetimde en fazla 15 dk).</summary>
    private static LisansDurumu CevrimdisiKararUret(string sebep)
    {
        try
        {
            // Without a stored record there is nothing to replay, so the first run is refused
            // until the server has answered once.
            if (!System.IO.File.Exists(KayitYolu)) return new LisansDurumu(false, 0, sebep + " İlk açılış için internet gerekiyor.", null, 0, true);
            var dizge = Ayarlar.Coz(System.IO.File.ReadAllText(KayitYolu));
            // An empty decryption result is treated as unreadable and refused, with only one
            // report per process.
            if (string.IsNullOrEmpty(dizge)) { if (TaniServisi.BirKez("lisans cevrimdisi cozulemedi")) TaniServisi.Bildir("lisans", "cevrimdisi cozulemedi", "hata"); return new LisansDurumu(false, 0, sebep, null, 0, true); }
            var k = JsonSerializer.Deserialize<Kayit>(dizge);
            if (k is null) return new LisansDurumu(false, 0, sebep, null, 0, true);
            var sinirliDakika = SinirliDakikaKelepce(k.sinirliDakika);

            // saat geri alma savunmasi: kayit zamani simdiden 5 dk'dan fazla ilerideyse cihaz saati tutarsiz.
            var zaman = DateTime.TryParse(k.zaman, null, System.Globalization.DateTimeStyles.RoundtripKind, out var z) ? z : DateTime.MinValue;
            // A stored time more than five minutes ahead of now means the clock was moved back, so
            // the decision is refused; an unparseable time becomes MinValue and passes this check.
            if (zaman > DateTime.UtcNow.AddMinutes(5))
            {
                if (TaniServisi.BirKez("lisans cevrimdisi saat")) TaniServisi.Bildir("lisans", "cevrimdisi saat", "bilgi");
                return new LisansDurumu(false, k.durum, "Cihaz saati tutarsız.", null, 0, true) { SinirliDakika = sinirliDakika };
            }

            // Izin yoksa veya cevrimdisi butce verilmemisse yayin kapali.
            if (!k.izin || k.cevrimdisiSaat <= 0) return new LisansDurumu(false, k.durum, sebep, null, 0, true) { SinirliDakika = sinirliDakika };
            // Uses the last budget write when present, otherwise the online record time.
            var onceki = DateTime.TryParse(k.damga.Length > 0 ? k.damga : k.zaman, null, System.Globalization.DateTimeStyles.RoundtripKind, out var o) ? o : zaman;
            const int adimMax = 15; // denetim basina sayilan en fazla dakika
            // Counts the elapsed minutes clamped to 0..15: a check 40 minutes after the last one
            // adds 15, and a clock moved backwards adds 0.
            double adim = Math.Min(adimMax, Math.Max(0, (DateTime.UtcNow - onceki).TotalMinutes));
            k.harcananDk += adim;
            ButceYaz(k);
            // The budget is hours times 60; with cevrimdisiSaat 2 (120 minutes) and full 15-minute
            // steps, the total reaches 120 after eight checks, which is not over the limit, and
            // 135 on the ninth, which is refused.
            if (k.harcananDk > k.cevrimdisiSaat * 60)
                return new LisansDurumu(false, k.durum, $"Çevrimdışı kullanım süresi doldu ({k.cevrimdisiSaat} saat). İnternete bağlanın.", null, 0, true) { SinirliDakika = sinirliDakika };

            // Replays the stored decision and trial flags; an unparseable end date becomes null,
            // so SuresiGecti stays false.
            return new LisansDurumu(true, k.durum, sebep + " Çevrimdışı sürüyor.", DateTime.TryParse(k.bitis, out var b) ? b : null, k.kalanGun, true) { Deneme = k.deneme, SunucuBildirdi = k.sunucuBildirdi, SinirliDakika = sinirliDakika };
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Cevrimdisi karar hatasi: " + ex.Message);
            TaniServisi.Bildir("lisans", "cevrimdisi " + ex.GetType().Name, "hata");
            // Any read or parse failure refuses use rather than replaying a partial record.
            return new LisansDurumu(false, 0, sebep, null, 0, true);
        }
    }

    /// <summary>Dakikayi 0..240 araligina sinirlar.</summary>
    public static int SinirliDakikaKelepce(int dakika) =>
        dakika < SinirliDakikaEnAz ? SinirliDakikaEnAz :
        dakika > SinirliDakikaEnCok ? SinirliDakikaEnCok :
        dakika;

    /// <summary>Son karardaki sinirli dakika (karar yoksa varsayilan 10), sinirlanmis.</summary>
    public static int SinirliDakikaGecerli => SinirliDakikaKelepce(_bellek?.SinirliDakika ?? SinirliDakikaVarsayilan);

    /// <summary>Sinirli kipte kalan sure (ms); sinirli kip yoksa long.MaxValue.
    /// Geri sayim ilk cagrida baslar.</summary>
    public static long SinirliKalanMs()
    {
        if (!SinirliKip) return long.MaxValue;
        var simdi = Environment.TickCount64;
        // The countdown starts on the first call made while in limited mode, not when that mode
        // was entered.
        if (_sinirliBaslangicMs == 0) _sinirliBaslangicMs = simdi;
        // Uses TickCount64, so wall-clock changes do not affect it; with 10 minutes the budget is
        // 600000 ms, and 250000 ms after the first call it returns 350000.
        var kalan = SinirliDakikaGecerli * 60_000L - (simdi - _sinirliBaslangicMs);
        return kalan < 0 ? 0 : kalan;
    }

    /// <summary>Periyodik denetim: son sorgudan bu yana periyot dolduysa nabiz yolla, dolmadiysa son karari dondur.</summary>
    public static async Task<LisansDurumu> TazeleAsync(TimeSpan periyot)
    {
        // _sonSorgu is set before the await, so a second call during an in-flight heartbeat
        // returns the cached decision instead of sending another.
        if (DateTime.UtcNow - _sonSorgu < periyot) return _bellek!;
        _sonSorgu = DateTime.UtcNow;
        try { return await DenetleAsync(); }
        catch { return _bellek!; }
    }

    /// <summary>
    /// Lowercase property names are serialized as written, so they are the JSON keys stored in
    /// lisans.dat.
    /// </summary>
    private sealed class Kayit
    {
        public string mesaj { get; set; } = "";
        public bool izin { get; set; }
        public int durum { get; set; }
        public string bitis { get; set; } = "";
        public int kalanGun { get; set; }
        public int cevrimdisiSaat { get; set; }
        public string zaman { get; set; } = "";
        public string damga { get; set; } = "";
        public bool deneme { get; set; }
        public bool sunucuBildirdi { get; set; }
        /// <summary>
        /// Stored as a double so fractional minutes accumulate across offline checks.
        /// </summary>
        public double harcananDk { get; set; }
        /// <summary>
        /// A record written without this field deserializes with the 10-minute default.
        /// </summary>
        public int sinirliDakika { get; set; } = LisansServisi.SinirliDakikaVarsayilan;
    }
}
