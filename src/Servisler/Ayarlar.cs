/*
 * Keeps settings as a string-to-string dictionary saved as JSON under Gunluk.Klasor. Veri loads
 * the file lazily under a lock and every getter and setter goes through it; a setter changes the
 * dictionary under that lock and Kaydet then rewrites the whole file. When the file cannot be read
 * or salvaged, values live only in memory, saving is refused and the next Veri call retries the
 * read. Sifrele and Coz store DPAPI-protected text tied to the current Windows user.
 */
using System.Text.Json;

namespace CyteNia.Servisler;

public static class Ayarlar
{
    private static readonly object _kilit = new();
    private static Dictionary<string, string>? _veri;
    /// <summary>
    /// Set when the last load could neither read nor salvage the file; Kaydet checks it so that
    /// file is not replaced.
    /// </summary>
    private static bool _okunamadi;
    // Values set while the file cannot be read: they last for this session, until a read succeeds.
    private static Dictionary<string, string>? _oturumluk;

    private static string Dosya => Path.Combine(Gunluk.Klasor, "ayarlar.json");

    private static Dictionary<string, string> Veri()
    {
        // Checked once without the lock and again inside it, so the loaded case takes no lock and
        // two first callers still load the file only once.
        if (_veri != null) return _veri;
        string? okumaHatasi = null;
        string? cozmeHatasi = null;
        var kurtarildi = false;
        var okunan = new Dictionary<string, string>();

        lock (_kilit)
        {
            if (_veri != null) return _veri;
            _okunamadi = false;
            string? metin = null;
            var okunabildi = true;
            try
            {
                if (File.Exists(Dosya)) metin = File.ReadAllText(Dosya);
            }
            catch (Exception ex)
            {
                okunabildi = false;
                _okunamadi = true;
                okumaHatasi = ex.GetType().Name;
            }

            if (okunabildi)
            {
                if (string.IsNullOrWhiteSpace(metin))
                {
                    _veri = okunan;
                }
                else
                {
                    try
                    {
                        okunan = JsonSerializer.Deserialize<Dictionary<string, string>>(metin) ?? new();
                        _veri = okunan;
                    }
                    catch (Exception ex)
                    {
                        cozmeHatasi = ex.GetType().Name;
                        // Broken JSON is salvaged; if nothing comes out the file counts as
                        // unreadable, otherwise the salvaged pairs become the settings.
                        okunan = Kurtar(metin);
                        if (okunan.Count == 0)
                            _okunamadi = true;
                        else
                        {
                            _veri     = okunan;
                            kurtarildi = true;
                        }
                    }
                }
            }
        }

        if (okumaHatasi != null && TaniServisi.BirKez("depo ayar oku"))
            TaniServisi.Bildir("depo", "ayar oku " + okumaHatasi, "hata");
        if (cozmeHatasi != null && TaniServisi.BirKez("depo ayar coz"))
            TaniServisi.Bildir("depo", "ayar coz " + cozmeHatasi, "hata");
        // The damaged file is backed up before Kaydet rewrites it with only the salvaged pairs.
        if (kurtarildi)
        {
            Gunluk.Yaz($"KURTARMA (ayarlar): {okunan.Count} saglam ayar kurtarildi");
            JsonKurtarma.Yedekle(Dosya, "ayar");
            Kaydet();
        }
        // _veri is null only after a failed load; the session dictionary is made on the first such
        // failure and reused afterwards, so values set meanwhile are kept.
        return _veri ?? (_oturumluk ??= okunan);
    }

    /// <summary>
    /// Keeps each property whose value is a string; a number, bool, null or the start of an array
    /// or object clears the pending name, while string properties inside nested objects are still
    /// picked up under their own names. Example: {"a":"1","b":2,"c":"3",x gives a=1 and c=3.
    /// </summary>
    private static Dictionary<string, string> Kurtar(string metin)
    {
        var sozluk = new Dictionary<string, string>();
        try
        {
            var okuyucu = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(metin));
            string? anahtar = null;
            while (okuyucu.Read())
            {
                if (okuyucu.TokenType == JsonTokenType.PropertyName)
                    anahtar = okuyucu.GetString();
                else if (okuyucu.TokenType == JsonTokenType.String && anahtar != null)
                {
                    sozluk[anahtar] = okuyucu.GetString() ?? "";
                    anahtar = null;
                }
                else
                    anahtar = null;
            }
        }
        catch { /* parcalanan bolumdeki esyalar zaten toplandi */ }
        return sozluk;
    }

    private static void Kaydet()
    {
        // A partial in-memory set must never replace settings that may still be on disk.
        if (_okunamadi)
        {
            Gunluk.Uyari("Ayar kaydedilmedi: dosya okunamadi");
            return;
        }

        try
        {
            lock (_kilit)
            {
                // Writing to a side file and moving it over the real one leaves the old file whole
                // if the write fails. Veri runs inside the lock, which is re-entrant.
                var yeni = Dosya + ".yeni";
                File.WriteAllText(yeni, JsonSerializer.Serialize(
                    Veri(), new JsonSerializerOptions { WriteIndented = true }));
                File.Move(yeni, Dosya, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Ayar kaydedilemedi: " + ex.Message);
            if (TaniServisi.BirKez("depo ayar yaz"))
                TaniServisi.Bildir("depo", "ayar yaz " + ex.GetType().Name, "hata");
        }
    }

    public static string Metin(string anahtar, string varsayilan = "")
        => Veri().TryGetValue(anahtar, out var deger) ? deger : varsayilan;

    public static void MetinYaz(string anahtar, string deger)
    {
        lock (_kilit) Veri()[anahtar] = deger;
        Kaydet();
    }

    public static int Sayi(string anahtar, int varsayilan = 0)
        => int.TryParse(Metin(anahtar), out var sayi) ? sayi : varsayilan;

    public static void SayiYaz(string anahtar, int deger) => MetinYaz(anahtar, deger.ToString());

    public static bool Bayrak(string anahtar, bool varsayilan = false)
        => bool.TryParse(Metin(anahtar), out var deger) ? deger : varsayilan;

    public static void BayrakYaz(string anahtar, bool deger) => MetinYaz(anahtar, deger.ToString());

    public static void Sil(string anahtar)
    {
        lock (_kilit) Veri().Remove(anahtar);
        Kaydet();
    }

    private const string AyarKucukOynatici = "kucuk_oynatici";

    public static bool KucukOynatici => Bayrak(AyarKucukOynatici, true);

    public static void KucukOynaticiYaz(bool acik) => BayrakYaz(AyarKucukOynatici, acik);

    private const string AyarAltyaziKonum = "altyazi_konum";
    private const string AyarAltyaziBoyut = "altyazi_boyut";

    public const int AltyaziKonumEnAz = 0;
    public const int AltyaziKonumEnCok = 40;
    public const int AltyaziKonumAdim = 2;
    public const int AltyaziKonumVarsayilan = 0;

    public const int AltyaziBoyutEnAz = 50;
    public const int AltyaziBoyutEnCok = 200;
    public const int AltyaziBoyutAdim = 10;
    public const int AltyaziBoyutVarsayilan = 100;

    /// <summary>
    /// Clamps into the range, then rounds down to a multiple of the step; both minimums are
    /// multiples of their steps, so the result stays in range. Example: size 137 gives 130, 250
    /// gives 200, position 7 gives 6.
    /// </summary>
    private static int Kelepce(int deger, int enAz, int enCok, int adim)
    {
        var kirpilmis = Math.Clamp(deger, enAz, enCok);
        return kirpilmis - kirpilmis % adim;
    }

    public static int AltyaziKonum =>
        Kelepce(Sayi(AyarAltyaziKonum, AltyaziKonumVarsayilan),
            AltyaziKonumEnAz, AltyaziKonumEnCok, AltyaziKonumAdim);

    public static void AltyaziKonumYaz(int yuzde) =>
        SayiYaz(AyarAltyaziKonum,
            Kelepce(yuzde, AltyaziKonumEnAz, AltyaziKonumEnCok, AltyaziKonumAdim));

    public static int AltyaziBoyut =>
        Kelepce(Sayi(AyarAltyaziBoyut, AltyaziBoyutVarsayilan),
            AltyaziBoyutEnAz, AltyaziBoyutEnCok, AltyaziBoyutAdim);

    public static void AltyaziBoyutYaz(int yuzde) =>
        SayiYaz(AyarAltyaziBoyut,
            Kelepce(yuzde, AltyaziBoyutEnAz, AltyaziBoyutEnCok, AltyaziBoyutAdim));

    /// <summary>
    /// Returns base64 of the DPAPI-protected UTF-8 bytes; empty input or a failure gives an empty
    /// string, and a failure is reported every time.
    /// </summary>
    public static string Sifrele(string acik)
    {
        if (string.IsNullOrEmpty(acik)) return "";
        try
        {
            var bytlar = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(acik), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(bytlar);
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Parola sifrelenemedi: " + ex.Message);
            TaniServisi.Bildir("depo", "dpapi sifrele " + ex.GetType().Name, "hata");
            return "";
        }
    }

    /// <summary>
    /// Empty input, bad base64 or data protected for another user all give an empty string;
    /// failures are reported only once per session.
    /// </summary>
    public static string Coz(string sifreli)
    {
        if (string.IsNullOrEmpty(sifreli)) return "";
        try
        {
            var bytlar = System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(sifreli), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytlar);
        }
        catch (Exception ex)
        {
            if (TaniServisi.BirKez("depo dpapi coz"))
                TaniServisi.Bildir("depo", "dpapi coz " + ex.GetType().Name, "hata");
            return "";
        }
    }
}
