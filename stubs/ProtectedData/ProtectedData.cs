// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData), which exists on Windows only.
// The tests load this assembly in its place on Linux; the program itself keeps Windows' real DPAPI.
// It really encrypts for the current user: AES-GCM under a random 256-bit key kept in a file that
// only this user can read. The optional entropy is bound in as associated data.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
}

public static class ProtectedData
{
    private const int NonceBoyu = 12;
    private const int EtiketBoyu = 16;
    private static readonly object _kilit = new();
    private static byte[]? _anahtar;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceBoyu);
        var sifreli = new byte[userData.Length];
        var etiket = new byte[EtiketBoyu];
        using (var aes = new AesGcm(Anahtar(), EtiketBoyu))
            aes.Encrypt(nonce, userData, sifreli, etiket, optionalEntropy);
        return [.. nonce, .. etiket, .. sifreli];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceBoyu + EtiketBoyu)
            throw new CryptographicException("The data is not protected data.");
        var nonce = encryptedData.AsSpan(0, NonceBoyu);
        var etiket = encryptedData.AsSpan(NonceBoyu, EtiketBoyu);
        var sifreli = encryptedData.AsSpan(NonceBoyu + EtiketBoyu);
        var acik = new byte[sifreli.Length];
        using (var aes = new AesGcm(Anahtar(), EtiketBoyu))
            aes.Decrypt(nonce, sifreli, etiket, acik, optionalEntropy);
        return acik;
    }

    /// <summary>The user's key, made once and kept readable by this user only.</summary>
    private static byte[] Anahtar()
    {
        lock (_kilit)
        {
            if (_anahtar != null) return _anahtar;
            var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-yerine");
            var dosya = Path.Combine(klasor, "anahtar");
            if (File.Exists(dosya) && new FileInfo(dosya).Length == 32)
                return _anahtar = File.ReadAllBytes(dosya);
            Directory.CreateDirectory(klasor);
            var yeni = RandomNumberGenerator.GetBytes(32);
            var gecici = dosya + "." + Environment.ProcessId;
            using (var akis = new FileStream(gecici, new FileStreamOptions
                   {
                       Mode = FileMode.Create, Access = FileAccess.Write,
                       UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
                   }))
                akis.Write(yeni);
            // Two processes may race to make the key: the first file that lands wins for both.
            try { File.Move(gecici, dosya, false); }
            catch (IOException) { File.Delete(gecici); return _anahtar = File.ReadAllBytes(dosya); }
            return _anahtar = yeni;
        }
    }
}
