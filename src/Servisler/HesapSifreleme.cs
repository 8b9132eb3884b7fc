using System;
using System.Security.Cryptography;
using System.Text;

namespace CyteNia.Servisler;

public static class HesapSifreleme
{
    private const int Tur = 100000;
    private const string GirisTuzu = "cytenia-giris:";
    private const string VeriTuzu = "cytenia-veri:";
    private const string EslestirmeTuzu = "cytenia-eslestirme:";
    private const string KodAlfabesi = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // karisabilirler yok

    public static string Dogrulayici(string eposta, string parola)
        => Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(parola),
            Encoding.UTF8.GetBytes(GirisTuzu + eposta.Trim().ToLowerInvariant()), Tur, HashAlgorithmName.SHA256, 32));

    /// <summary>
    /// Same inputs as the verifier but a different salt prefix, so the data key cannot be derived
    /// from the verifier.
    /// </summary>
    public static byte[] VeriAnahtari(string eposta, string parola)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(parola),
            Encoding.UTF8.GetBytes(VeriTuzu + eposta.Trim().ToLowerInvariant()), Tur, HashAlgorithmName.SHA256, 32);

    public static string KodUret()
    {
        byte[] b = RandomNumberGenerator.GetBytes(8);
        var s = new StringBuilder(8);
        // 256 is a multiple of the 32-letter alphabet, so x % 32 picks each letter with equal
        // chance; 8 letters give 40 bits.
        foreach (byte x in b) s.Append(KodAlfabesi[x % KodAlfabesi.Length]);
        return s.ToString();
    }

    // Girilen kod icin temizle: buyuk harf, bosluk/tire at, NXP1: onekini at, olasi okuma karisikliklarini duzelt.
    public static string KodDuzelt(string? ham)
    {
        // Dashes and spaces are removed before the prefix check, so "nxp1: abcd-efgh" still
        // reduces to "ABCDEFGH".
        string k = (ham ?? "").ToUpperInvariant().Replace("-", "").Replace(" ", "").Trim();
        if (k.StartsWith("NXP1:")) k = k.Substring(5);
        // The alphabet has no 0, 1, O or I, so this mapping only changes characters that a
        // generated code never contains.
        return k.Replace('0', 'O').Replace('1', 'I');
    }

    public static string KodGoster(string kod)
        => kod.Length == 8 ? kod.Substring(0, 4) + "-" + kod.Substring(4) : kod;

    public static string QrIcerigi(string kod) => "NXP1:" + kod;

    /// <summary>
    /// Stretches the normalized code, so a code typed with a dash, in lower case or with the QR prefix
    /// gives the same digest. The code has only 40 bits, so it goes through the same slow derivation
    /// as the password: a single hash could be tried for every code from the digest alone.
    /// </summary>
    public static string KodOzeti(string kod)
        => Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(KodDuzelt(kod)),
            Encoding.UTF8.GetBytes(EslestirmeTuzu), Tur, HashAlgorithmName.SHA256, 32));

    /// <summary>
    /// The "zarf:" salt keeps this key separate from the digest above, even though both derive from
    /// the same code.
    /// </summary>
    public static byte[] KodAnahtari(string kod)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(KodDuzelt(kod)), Encoding.UTF8.GetBytes("zarf:"), Tur, HashAlgorithmName.SHA256, 32);

    public static string Sifrele(byte[] anahtar, string acikMetin)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] pt = Encoding.UTF8.GetBytes(acikMetin);
        var ct = new byte[pt.Length];
        var et = new byte[16];
        using (var gcm = new AesGcm(anahtar, 16)) gcm.Encrypt(nonce, pt, ct, et);
        // Packet layout: 12-byte nonce, 16-byte tag, then ciphertext; Coz reads exactly these
        // offsets.
        byte[] paket = new byte[28 + ct.Length];
        Buffer.BlockCopy(nonce, 0, paket, 0, 12);
        Buffer.BlockCopy(et, 0, paket, 12, 16);
        Buffer.BlockCopy(ct, 0, paket, 28, ct.Length);
        return Convert.ToBase64String(paket);
    }

    public static string? Coz(byte[] anahtar, string paketB64)
    {
        try
        {
            byte[] paket = Convert.FromBase64String(paketB64);
            // 28 bytes is an empty message; anything shorter cannot hold a nonce and a tag.
            if (paket.Length < 28) return null;
            byte[] nonce = paket[..12];
            byte[] et = paket[12..28];
            byte[] ct = paket[28..];
            var pt = new byte[ct.Length];
            using var gcm = new AesGcm(anahtar, 16);
            gcm.Decrypt(nonce, ct, et, pt);
            return Encoding.UTF8.GetString(pt);
        }
        catch { return null; }
    }
}
