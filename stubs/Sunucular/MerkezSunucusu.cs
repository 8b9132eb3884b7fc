// Stands in for the account server (HesapServisi.MerkezAdresi, Ayarlar "merkez_adresi"): e-mail accounts,
// devices and their tokens, pairing by code digest, the encrypted source package, the escrowed key and
// support tickets, all in memory. Each endpoint is POST /<name> with a JSON body; every reply is
// {ok, kod, mesaj, veri} as HesapServisi.GonderAsync reads it.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Sunucular;

public sealed class MerkezSunucusu : Sunucu
{
    /// <summary>Devices an account may link; a sign-in or pairing past it is refused.</summary>
    public int CihazSiniri { get; set; } = 5;
    /// <summary>How long a pairing code waits for the other device.</summary>
    public TimeSpan KodSuresi { get; set; } = TimeSpan.FromMinutes(15);

    private sealed class Hesap
    {
        public string Eposta = "", Dogrulayici = "", Ad = "", MusteriKodu = "";
        public string AnahtarOzeti = "";            // digest of the key the package is under; "" = none yet
        public string? Paket;                       // encrypted source package
        public long Surum;
        public string? Emanet, EmanetOzeti;         // escrowed key (Base64) and its digest
        public List<Talep> Talepler = [];
    }
    private sealed class Cihaz
    {
        public int Id;
        public string Token = "", Ad = "", Platform = "", DonanimKimligi = "";
        public Hesap Hesap = null!;
        public DateTime SonGorulme = DateTime.UtcNow;
    }
    private sealed class Eslestirme
    {
        public string DonanimKimligi = "", CihazAdi = "", Platform = "";
        public DateTime Bitis;
        public Hesap? Hesap;                        // set when the other device completes it
        public string SifreliAnahtar = "";
    }
    private sealed class Talep
    {
        public int Id, Durum;
        public string TalepNo = "", Konu = "";
        public DateTime Tarih, Guncelleme;
        public List<(bool biz, string gonderen, string metin, DateTime tarih)> Mesajlar = [];
    }

    private readonly object _kilit = new();
    private readonly List<Hesap> _hesaplar = [];
    private readonly List<Cihaz> _cihazlar = [];
    private readonly Dictionary<string, Eslestirme> _kodlar = [];
    private int _sonCihaz, _sonTalep;

    public MerkezSunucusu(int kapi = 0) : base(kapi) { }

    public static void Calistir(int kapi) => Calistir(new MerkezSunucusu(kapi), "merkez");

    protected override async Task YanitlaAsync(HttpListenerContext baglam)
    {
        var uc = baglam.Request.Url!.AbsolutePath.Trim('/');
        var govde = JsonNode.Parse(await GovdeAsync(baglam.Request)) as JsonObject ?? [];
        JsonObject? yanit;
        lock (_kilit) yanit = Isle(uc, govde);
        await YazAsync(baglam.Response, yanit == null ? 404 : 200, yanit?.ToJsonString() ?? "");
    }

    private JsonObject? Isle(string uc, JsonObject govde)
    {
        switch (uc)
        {
            case "kayit": return Kayit(govde);
            case "giris": return Giris(govde);
            case "eslestirme-baslat": return EslestirmeBaslat(govde);
            case "eslestirme-durum": return EslestirmeDurum(govde);
        }
        // Every other call is made with a device token.
        var cihaz = _cihazlar.FirstOrDefault(c => c.Token == Metin(govde, "cihazToken") && c.Token.Length > 0);
        if (cihaz == null) return Hata("oturum_gecersiz", "Oturum geçersiz");
        cihaz.SonGorulme = DateTime.UtcNow;
        var hesap = cihaz.Hesap;
        switch (uc)
        {
            case "bilgi": return Tamam(Ozet(cihaz));
            case "cihaz-sil":
            {
                // Without an id the calling device removes itself (sign-out).
                var id = govde["cihazId"] == null ? cihaz.Id : (int)Sayi(govde, "cihazId");
                var silinen = _cihazlar.FirstOrDefault(c => c.Id == id && c.Hesap == hesap);
                if (silinen == null) return Hata("cihaz_bulunamadi", "Cihaz bulunamadı");
                _cihazlar.Remove(silinen);
                return Tamam(new JsonObject { ["kendisi"] = silinen == cihaz });
            }
            case "hesap-sil":
                _hesaplar.Remove(hesap);
                _cihazlar.RemoveAll(c => c.Hesap == hesap);
                return Tamam([]);
            case "eslestirme-tamamla": return EslestirmeTamamla(hesap, govde);
            case "kaynaklar-al":
            {
                var veri = new JsonObject { ["surum"] = hesap.Surum, ["anahtarOzeti"] = hesap.AnahtarOzeti };
                // The package goes only to a device behind the server's version.
                if (Sayi(govde, "surum") < hesap.Surum) veri["sifreliVeri"] = hesap.Paket;
                return Tamam(veri);
            }
            case "kaynaklar-yaz":
            {
                if (hesap.AnahtarOzeti.Length > 0 && Metin(govde, "anahtarOzeti") != hesap.AnahtarOzeti)
                    return Tamam(new JsonObject { ["anahtarUyumsuz"] = true });
                // A base older than the stored version means another device wrote in between.
                if (Sayi(govde, "tabanSurum") < hesap.Surum)
                    return Tamam(new JsonObject { ["cakisma"] = true, ["surum"] = hesap.Surum, ["sifreliVeri"] = hesap.Paket });
                hesap.Paket = Metin(govde, "sifreliVeri");
                hesap.AnahtarOzeti = Metin(govde, "anahtarOzeti");
                return Tamam(new JsonObject { ["surum"] = ++hesap.Surum });
            }
            case "anahtar-emaneti-yaz":
            {
                var ozet = Metin(govde, "anahtarOzeti");
                if (AnahtarOzeti(Metin(govde, "anahtar")) != ozet) return Hata("anahtar_bicim", "Anahtar özeti tutmuyor");
                // Only the key the account's package is under is kept, and an escrowed key is not replaced.
                if ((hesap.AnahtarOzeti.Length > 0 && ozet != hesap.AnahtarOzeti) || (hesap.Emanet != null && hesap.EmanetOzeti != ozet))
                    return Hata("anahtar_uyusmuyor", "Emanetteki anahtar farklı");
                hesap.Emanet = Metin(govde, "anahtar");
                hesap.EmanetOzeti = ozet;
                return Tamam(new JsonObject { ["emanetVar"] = true });
            }
            case "anahtar-emaneti-al":
                return Tamam(hesap.Emanet == null ? new JsonObject { ["emanetVar"] = false }
                    : new JsonObject { ["emanetVar"] = true, ["anahtar"] = hesap.Emanet, ["anahtarOzeti"] = hesap.EmanetOzeti });
            case "anahtar-sifirla":
            {
                // The caller names the key it replaces; another device may have reset it first.
                if (Metin(govde, "eskiOzeti") != hesap.AnahtarOzeti) return Hata("anahtar_degisti", "Anahtar başka cihazda değişti");
                // A reset is for a lost key: an escrowed one is taken instead.
                if (hesap.Emanet != null) return Hata("emanet_var", "Anahtar emanette");
                var ozet = Metin(govde, "anahtarOzeti");
                if (AnahtarOzeti(Metin(govde, "anahtar")) != ozet) return Hata("anahtar_bicim", "Anahtar özeti tutmuyor");
                (hesap.Emanet, hesap.EmanetOzeti, hesap.AnahtarOzeti, hesap.Paket) = (Metin(govde, "anahtar"), ozet, ozet, Metin(govde, "sifreliVeri"));
                return Tamam(new JsonObject { ["surum"] = ++hesap.Surum });
            }
            case "destek-talepler":
            {
                var dizi = new JsonArray();
                foreach (var t in hesap.Talepler.OrderByDescending(t => t.Guncelleme))
                    dizi.Add(new JsonObject { ["id"] = t.Id, ["talepNo"] = t.TalepNo, ["konu"] = t.Konu, ["durum"] = t.Durum,
                                              ["tarih"] = t.Tarih, ["guncelleme"] = t.Guncelleme });
                return Tamam(new JsonObject { ["talepler"] = dizi });
            }
            case "destek-talep":
            {
                var t = hesap.Talepler.FirstOrDefault(x => x.Id == Sayi(govde, "id"));
                if (t == null) return Hata("talep_bulunamadi", "Talep bulunamadı");
                var dizi = new JsonArray();
                foreach (var m in t.Mesajlar)
                    dizi.Add(new JsonObject { ["biz"] = m.biz, ["gonderen"] = m.gonderen, ["metin"] = m.metin, ["tarih"] = m.tarih });
                return Tamam(new JsonObject { ["id"] = t.Id, ["talepNo"] = t.TalepNo, ["konu"] = t.Konu, ["durum"] = t.Durum, ["mesajlar"] = dizi });
            }
            case "destek-talep-ac":
            {
                if (Metin(govde, "konu").Trim().Length == 0 || Metin(govde, "metin").Trim().Length == 0)
                    return Hata("zorunlu_alan", "Konu ve metin gerekli");
                var t = new Talep { Id = ++_sonTalep, Konu = Metin(govde, "konu"), Tarih = DateTime.UtcNow, Guncelleme = DateTime.UtcNow };
                t.TalepNo = "T" + t.Id.ToString("D6");
                t.Mesajlar.Add((true, Gonderen(hesap), Metin(govde, "metin"), t.Tarih));
                hesap.Talepler.Add(t);
                return Tamam(new JsonObject { ["id"] = t.Id, ["talepNo"] = t.TalepNo });
            }
            case "destek-yanitla":
            {
                var t = hesap.Talepler.FirstOrDefault(x => x.Id == Sayi(govde, "id"));
                if (t == null) return Hata("talep_bulunamadi", "Talep bulunamadı");
                if (Metin(govde, "metin").Trim().Length == 0) return Hata("zorunlu_alan", "Metin gerekli");
                t.Guncelleme = DateTime.UtcNow;
                t.Durum = 0;                              // awaiting support again
                t.Mesajlar.Add((true, Gonderen(hesap), Metin(govde, "metin"), t.Guncelleme));
                return Tamam([]);
            }
        }
        return null;
    }

    private JsonObject Kayit(JsonObject govde)
    {
        var eposta = Metin(govde, "eposta").Trim().ToLowerInvariant();
        if (eposta.Length == 0 || Metin(govde, "dogrulayici").Length == 0) return Hata("zorunlu_alan", "E-posta ve parola gerekli");
        if (_hesaplar.Any(h => h.Eposta == eposta)) return Hata("eposta_kayitli", "Bu e-posta kayıtlı");
        var hesap = new Hesap { Eposta = eposta, Dogrulayici = Metin(govde, "dogrulayici"), Ad = Metin(govde, "ad"),
                                MusteriKodu = RandomNumberGenerator.GetInt32(100000, 1000000).ToString() };
        _hesaplar.Add(hesap);
        return Tamam(Ozet(YeniCihaz(hesap, Metin(govde, "donanimKimligi"), Metin(govde, "cihazAdi"), Metin(govde, "platform"))));
    }

    private JsonObject Giris(JsonObject govde)
    {
        var hesap = _hesaplar.FirstOrDefault(h => h.Eposta == Metin(govde, "eposta").Trim().ToLowerInvariant());
        // The verifier is compared as stored at sign-up; the password itself never arrives.
        if (hesap == null || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(hesap.Dogrulayici), Encoding.UTF8.GetBytes(Metin(govde, "dogrulayici"))))
            return Hata("giris_hatali", "E-posta ya da parola hatalı");
        if (CihazSayisi(hesap) >= CihazSiniri) return Hata("cihaz_siniri", "Cihaz sınırı doldu");
        return Tamam(Ozet(YeniCihaz(hesap, Metin(govde, "donanimKimligi"), Metin(govde, "cihazAdi"), Metin(govde, "platform"))));
    }

    private JsonObject EslestirmeBaslat(JsonObject govde)
    {
        var kod = Metin(govde, "kodOzeti");
        if (kod.Length == 0 || Metin(govde, "donanimKimligi").Length == 0) return Hata("zorunlu_alan", "Kod gerekli");
        _kodlar[kod] = new Eslestirme { DonanimKimligi = Metin(govde, "donanimKimligi"), CihazAdi = Metin(govde, "cihazAdi"),
                                        Platform = Metin(govde, "platform"), Bitis = DateTime.UtcNow + KodSuresi };
        return Tamam([]);
    }

    private JsonObject EslestirmeDurum(JsonObject govde)
    {
        // Only the device that started the code learns its result.
        if (!_kodlar.TryGetValue(Metin(govde, "kodOzeti"), out var e) || e.DonanimKimligi != Metin(govde, "donanimKimligi"))
            return Tamam(new JsonObject { ["tamam"] = false, ["gecersiz"] = true, ["neden"] = "bulunamadi" });
        if (e.Hesap == null)
        {
            if (DateTime.UtcNow < e.Bitis) return Tamam(new JsonObject { ["tamam"] = false, ["gecersiz"] = false });
            _kodlar.Remove(Metin(govde, "kodOzeti"));
            return Tamam(new JsonObject { ["tamam"] = false, ["gecersiz"] = true, ["neden"] = "suresi_doldu" });
        }
        // A completed code is handed out once, with the new device's token.
        _kodlar.Remove(Metin(govde, "kodOzeti"));
        var cihaz = YeniCihaz(e.Hesap, e.DonanimKimligi, e.CihazAdi, e.Platform);
        return Tamam(new JsonObject { ["tamam"] = true, ["sifreliAnahtar"] = e.SifreliAnahtar,
                                      ["eposta"] = e.Hesap.Eposta, ["cihazToken"] = cihaz.Token });
    }

    private JsonObject EslestirmeTamamla(Hesap h, JsonObject govde)
    {
        if (!_kodlar.TryGetValue(Metin(govde, "kodOzeti"), out var e) || e.Hesap != null || DateTime.UtcNow >= e.Bitis)
            return Hata("eslestirme_kod_gecersiz", "Kod geçersiz ya da süresi dolmuş");
        // The wrapped key must be the one the account's package is under.
        if (h.AnahtarOzeti.Length > 0 && Metin(govde, "anahtarOzeti") != h.AnahtarOzeti)
            return Hata("anahtar_uyusmuyor", "Bu cihazın anahtarı hesabınkiyle uyuşmuyor");
        if (CihazSayisi(h) >= CihazSiniri) return Hata("cihaz_siniri", "Cihaz sınırı doldu");
        if (h.AnahtarOzeti.Length == 0) h.AnahtarOzeti = Metin(govde, "anahtarOzeti");
        e.Hesap = h;
        e.SifreliAnahtar = Metin(govde, "sifreliAnahtar");
        return Tamam(new JsonObject { ["cihazAdi"] = e.CihazAdi });
    }

    private Cihaz YeniCihaz(Hesap h, string donanim, string ad, string platform)
    {
        var c = new Cihaz { Id = ++_sonCihaz, Hesap = h, DonanimKimligi = donanim, Ad = ad, Platform = platform,
                            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)) };
        _cihazlar.Add(c);
        return c;
    }

    private int CihazSayisi(Hesap h) => _cihazlar.Count(c => c.Hesap == h);

    private static string Gonderen(Hesap h) => h.Ad.Length > 0 ? h.Ad : h.Eposta;

    /// <summary>The account summary bilgi, kayit and giris return; kayit and giris add the new token.</summary>
    private JsonObject Ozet(Cihaz cihaz)
    {
        var h = cihaz.Hesap;
        var cihazlar = new JsonArray();
        foreach (var c in _cihazlar.Where(c => c.Hesap == h))
            cihazlar.Add(new JsonObject { ["id"] = c.Id, ["ad"] = c.Ad, ["platform"] = c.Platform,
                                          ["buCihaz"] = c == cihaz, ["sonGorulme"] = c.SonGorulme.ToString("O") });
        return new JsonObject
        {
            ["cihazToken"] = cihaz.Token,
            ["hesap"] = new JsonObject
            {
                ["eposta"] = h.Eposta, ["ad"] = h.Ad, ["musteriKodu"] = h.MusteriKodu, ["durum"] = 1,
                ["cihazSiniri"] = CihazSiniri, ["cihazSayisi"] = CihazSayisi(h),
                ["emanetVar"] = h.Emanet != null, ["anahtarOzeti"] = h.AnahtarOzeti,
            },
            ["cihazlar"] = cihazlar,
        };
    }

    private static string AnahtarOzeti(string anahtarB64)
    {
        try { return Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(anahtarB64))); }
        catch (FormatException) { return ""; }
    }

    private static JsonObject Tamam(JsonObject veri) => new() { ["ok"] = true, ["kod"] = "", ["mesaj"] = "", ["veri"] = veri };
    private static JsonObject Hata(string kod, string mesaj) => new() { ["ok"] = false, ["kod"] = kod, ["mesaj"] = mesaj };
    private static string Metin(JsonObject o, string ad) => o[ad] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    private static long Sayi(JsonObject o, string ad) => o[ad] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;
}
