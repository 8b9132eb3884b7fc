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

    private JsonObject? Isle(string uc, JsonObject g)
    {
        switch (uc)
        {
            case "kayit": return Kayit(g);
            case "giris": return Giris(g);
            case "eslestirme-baslat": return EslestirmeBaslat(g);
            case "eslestirme-durum": return EslestirmeDurum(g);
        }
        // Every other call is made with a device token.
        var cihaz = _cihazlar.FirstOrDefault(c => c.Token == S(g, "cihazToken") && c.Token.Length > 0);
        if (cihaz == null) return Hata("oturum_gecersiz", "Oturum geçersiz");
        cihaz.SonGorulme = DateTime.UtcNow;
        var h = cihaz.Hesap;
        switch (uc)
        {
            case "bilgi": return Tamam(Ozet(cihaz));
            case "cihaz-sil":
            {
                // Without an id the calling device removes itself (sign-out).
                var id = g["cihazId"] == null ? cihaz.Id : (int)N(g, "cihazId");
                var silinen = _cihazlar.FirstOrDefault(c => c.Id == id && c.Hesap == h);
                if (silinen == null) return Hata("cihaz_bulunamadi", "Cihaz bulunamadı");
                _cihazlar.Remove(silinen);
                return Tamam(new JsonObject { ["kendisi"] = silinen == cihaz });
            }
            case "hesap-sil":
                _hesaplar.Remove(h);
                _cihazlar.RemoveAll(c => c.Hesap == h);
                return Tamam([]);
            case "eslestirme-tamamla": return EslestirmeTamamla(h, g);
            case "kaynaklar-al":
            {
                var veri = new JsonObject { ["surum"] = h.Surum, ["anahtarOzeti"] = h.AnahtarOzeti };
                // The package goes only to a device behind the server's version.
                if (N(g, "surum") < h.Surum) veri["sifreliVeri"] = h.Paket;
                return Tamam(veri);
            }
            case "kaynaklar-yaz":
            {
                if (h.AnahtarOzeti.Length > 0 && S(g, "anahtarOzeti") != h.AnahtarOzeti)
                    return Tamam(new JsonObject { ["anahtarUyumsuz"] = true });
                // A base older than the stored version means another device wrote in between.
                if (N(g, "tabanSurum") < h.Surum)
                    return Tamam(new JsonObject { ["cakisma"] = true, ["surum"] = h.Surum, ["sifreliVeri"] = h.Paket });
                h.Paket = S(g, "sifreliVeri");
                h.AnahtarOzeti = S(g, "anahtarOzeti");
                return Tamam(new JsonObject { ["surum"] = ++h.Surum });
            }
            case "anahtar-emaneti-yaz":
            {
                var ozet = S(g, "anahtarOzeti");
                if (Ozet(S(g, "anahtar")) != ozet) return Hata("anahtar_bicim", "Anahtar özeti tutmuyor");
                // Only the key the account's package is under is kept, and an escrowed key is not replaced.
                if ((h.AnahtarOzeti.Length > 0 && ozet != h.AnahtarOzeti) || (h.Emanet != null && h.EmanetOzeti != ozet))
                    return Hata("anahtar_uyusmuyor", "Emanetteki anahtar farklı");
                h.Emanet = S(g, "anahtar");
                h.EmanetOzeti = ozet;
                return Tamam(new JsonObject { ["emanetVar"] = true });
            }
            case "anahtar-emaneti-al":
                return Tamam(h.Emanet == null ? new JsonObject { ["emanetVar"] = false }
                    : new JsonObject { ["emanetVar"] = true, ["anahtar"] = h.Emanet, ["anahtarOzeti"] = h.EmanetOzeti });
            case "anahtar-sifirla":
            {
                // The caller names the key it replaces; another device may have reset it first.
                if (S(g, "eskiOzeti") != h.AnahtarOzeti) return Hata("anahtar_degisti", "Anahtar başka cihazda değişti");
                // A reset is for a lost key: an escrowed one is taken instead.
                if (h.Emanet != null) return Hata("emanet_var", "Anahtar emanette");
                var ozet = S(g, "anahtarOzeti");
                if (Ozet(S(g, "anahtar")) != ozet) return Hata("anahtar_bicim", "Anahtar özeti tutmuyor");
                (h.Emanet, h.EmanetOzeti, h.AnahtarOzeti, h.Paket) = (S(g, "anahtar"), ozet, ozet, S(g, "sifreliVeri"));
                return Tamam(new JsonObject { ["surum"] = ++h.Surum });
            }
            case "destek-talepler":
            {
                var dizi = new JsonArray();
                foreach (var t in h.Talepler.OrderByDescending(t => t.Guncelleme))
                    dizi.Add(new JsonObject { ["id"] = t.Id, ["talepNo"] = t.TalepNo, ["konu"] = t.Konu, ["durum"] = t.Durum,
                                              ["tarih"] = t.Tarih, ["guncelleme"] = t.Guncelleme });
                return Tamam(new JsonObject { ["talepler"] = dizi });
            }
            case "destek-talep":
            {
                var t = h.Talepler.FirstOrDefault(x => x.Id == N(g, "id"));
                if (t == null) return Hata("talep_bulunamadi", "Talep bulunamadı");
                var dizi = new JsonArray();
                foreach (var m in t.Mesajlar)
                    dizi.Add(new JsonObject { ["biz"] = m.biz, ["gonderen"] = m.gonderen, ["metin"] = m.metin, ["tarih"] = m.tarih });
                return Tamam(new JsonObject { ["id"] = t.Id, ["talepNo"] = t.TalepNo, ["konu"] = t.Konu, ["durum"] = t.Durum, ["mesajlar"] = dizi });
            }
            case "destek-talep-ac":
            {
                if (S(g, "konu").Trim().Length == 0 || S(g, "metin").Trim().Length == 0)
                    return Hata("zorunlu_alan", "Konu ve metin gerekli");
                var t = new Talep { Id = ++_sonTalep, Konu = S(g, "konu"), Tarih = DateTime.UtcNow, Guncelleme = DateTime.UtcNow };
                t.TalepNo = "T" + t.Id.ToString("D6");
                t.Mesajlar.Add((true, Gonderen(h), S(g, "metin"), t.Tarih));
                h.Talepler.Add(t);
                return Tamam(new JsonObject { ["id"] = t.Id, ["talepNo"] = t.TalepNo });
            }
            case "destek-yanitla":
            {
                var t = h.Talepler.FirstOrDefault(x => x.Id == N(g, "id"));
                if (t == null) return Hata("talep_bulunamadi", "Talep bulunamadı");
                if (S(g, "metin").Trim().Length == 0) return Hata("zorunlu_alan", "Metin gerekli");
                t.Guncelleme = DateTime.UtcNow;
                t.Durum = 0;                              // awaiting support again
                t.Mesajlar.Add((true, Gonderen(h), S(g, "metin"), t.Guncelleme));
                return Tamam([]);
            }
        }
        return null;
    }

    private JsonObject Kayit(JsonObject g)
    {
        var eposta = S(g, "eposta").Trim().ToLowerInvariant();
        if (eposta.Length == 0 || S(g, "dogrulayici").Length == 0) return Hata("zorunlu_alan", "E-posta ve parola gerekli");
        if (_hesaplar.Any(h => h.Eposta == eposta)) return Hata("eposta_kayitli", "Bu e-posta kayıtlı");
        var hesap = new Hesap { Eposta = eposta, Dogrulayici = S(g, "dogrulayici"), Ad = S(g, "ad"),
                                MusteriKodu = RandomNumberGenerator.GetInt32(100000, 1000000).ToString() };
        _hesaplar.Add(hesap);
        return Tamam(Ozet(YeniCihaz(hesap, S(g, "donanimKimligi"), S(g, "cihazAdi"), S(g, "platform"))));
    }

    private JsonObject Giris(JsonObject g)
    {
        var hesap = _hesaplar.FirstOrDefault(h => h.Eposta == S(g, "eposta").Trim().ToLowerInvariant());
        // The verifier is compared as stored at sign-up; the password itself never arrives.
        if (hesap == null || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(hesap.Dogrulayici), Encoding.UTF8.GetBytes(S(g, "dogrulayici"))))
            return Hata("giris_hatali", "E-posta ya da parola hatalı");
        if (Sayi(hesap) >= CihazSiniri) return Hata("cihaz_siniri", "Cihaz sınırı doldu");
        return Tamam(Ozet(YeniCihaz(hesap, S(g, "donanimKimligi"), S(g, "cihazAdi"), S(g, "platform"))));
    }

    private JsonObject EslestirmeBaslat(JsonObject g)
    {
        var kod = S(g, "kodOzeti");
        if (kod.Length == 0 || S(g, "donanimKimligi").Length == 0) return Hata("zorunlu_alan", "Kod gerekli");
        _kodlar[kod] = new Eslestirme { DonanimKimligi = S(g, "donanimKimligi"), CihazAdi = S(g, "cihazAdi"),
                                        Platform = S(g, "platform"), Bitis = DateTime.UtcNow + KodSuresi };
        return Tamam([]);
    }

    private JsonObject EslestirmeDurum(JsonObject g)
    {
        // Only the device that started the code learns its result.
        if (!_kodlar.TryGetValue(S(g, "kodOzeti"), out var e) || e.DonanimKimligi != S(g, "donanimKimligi"))
            return Tamam(new JsonObject { ["tamam"] = false, ["gecersiz"] = true, ["neden"] = "bulunamadi" });
        if (e.Hesap == null)
        {
            if (DateTime.UtcNow < e.Bitis) return Tamam(new JsonObject { ["tamam"] = false, ["gecersiz"] = false });
            _kodlar.Remove(S(g, "kodOzeti"));
            return Tamam(new JsonObject { ["tamam"] = false, ["gecersiz"] = true, ["neden"] = "suresi_doldu" });
        }
        // A completed code is handed out once, with the new device's token.
        _kodlar.Remove(S(g, "kodOzeti"));
        var cihaz = YeniCihaz(e.Hesap, e.DonanimKimligi, e.CihazAdi, e.Platform);
        return Tamam(new JsonObject { ["tamam"] = true, ["sifreliAnahtar"] = e.SifreliAnahtar,
                                      ["eposta"] = e.Hesap.Eposta, ["cihazToken"] = cihaz.Token });
    }

    private JsonObject EslestirmeTamamla(Hesap h, JsonObject g)
    {
        if (!_kodlar.TryGetValue(S(g, "kodOzeti"), out var e) || e.Hesap != null || DateTime.UtcNow >= e.Bitis)
            return Hata("eslestirme_kod_gecersiz", "Kod geçersiz ya da süresi dolmuş");
        // The wrapped key must be the one the account's package is under.
        if (h.AnahtarOzeti.Length > 0 && S(g, "anahtarOzeti") != h.AnahtarOzeti)
            return Hata("anahtar_uyusmuyor", "Bu cihazın anahtarı hesabınkiyle uyuşmuyor");
        if (Sayi(h) >= CihazSiniri) return Hata("cihaz_siniri", "Cihaz sınırı doldu");
        if (h.AnahtarOzeti.Length == 0) h.AnahtarOzeti = S(g, "anahtarOzeti");
        e.Hesap = h;
        e.SifreliAnahtar = S(g, "sifreliAnahtar");
        return Tamam(new JsonObject { ["cihazAdi"] = e.CihazAdi });
    }

    private Cihaz YeniCihaz(Hesap h, string donanim, string ad, string platform)
    {
        var c = new Cihaz { Id = ++_sonCihaz, Hesap = h, DonanimKimligi = donanim, Ad = ad, Platform = platform,
                            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)) };
        _cihazlar.Add(c);
        return c;
    }

    private int Sayi(Hesap h) => _cihazlar.Count(c => c.Hesap == h);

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
                ["cihazSiniri"] = CihazSiniri, ["cihazSayisi"] = Sayi(h),
                ["emanetVar"] = h.Emanet != null, ["anahtarOzeti"] = h.AnahtarOzeti,
            },
            ["cihazlar"] = cihazlar,
        };
    }

    private static string Ozet(string anahtarB64)
    {
        try { return Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(anahtarB64))); }
        catch (FormatException) { return ""; }
    }

    private static JsonObject Tamam(JsonObject veri) => new() { ["ok"] = true, ["kod"] = "", ["mesaj"] = "", ["veri"] = veri };
    private static JsonObject Hata(string kod, string mesaj) => new() { ["ok"] = false, ["kod"] = kod, ["mesaj"] = mesaj };
    private static string S(JsonObject o, string ad) => o[ad] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    private static long N(JsonObject o, string ad) => o[ad] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;
}
