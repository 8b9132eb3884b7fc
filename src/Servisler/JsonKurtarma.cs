namespace CyteNia.Servisler;

/// <summary>
/// Bozulmus bir JSON dizisinden saglam nesne parcalarini cikarir.
/// Okunamayan parca atlanir, yalniz saglam kalanlar alinir.
/// </summary>
public static class JsonKurtarma
{
    /// <summary>
    /// Dizi duzeyindeki nesneleri dilimler — tum parcayi reddeden JsonSerializer'in
    /// tersine. Yapi {} ile izlenir, dizeler orada sayilmaz: dize icindeki \" ve
    /// parantezler sayimi etkilemez.
    /// </summary>
    public static List<string> Ogeler(string metin)
    {
        var sonuc = new List<string>();
        if (string.IsNullOrEmpty(metin)) return sonuc;
        var derinlik = 0;
        var basla = -1;
        var metinIci = false;
        var kacis = false;
        for (var i = 0; i < metin.Length; i++)
        {
            var c = metin[i];
            // The character after a backslash inside a string is skipped, so an escaped quote does
            // not end the string.
            if (kacis) { kacis = false; continue; }
            if (metinIci)
            {
                if (c == '\\') kacis = true;
                else if (c == '"') metinIci = false;
                continue;
            }
            if (c == '"') { metinIci = true; continue; }
            if (c == '{')
            {
                // Only the outermost brace sets the start, so nested objects stay inside their
                // parent fragment.
                if (derinlik == 0) basla = i;
                derinlik++;
            }
            else if (c == '}')
            {
                derinlik--;
                // basla must be at least 0 so that a stray closing brace with no matching opening
                // brace does not produce a fragment.
                if (derinlik == 0 && basla >= 0)
                {
                    sonuc.Add(metin.Substring(basla, i - basla + 1));
                    basla = -1;
                }
                // Depth is clamped at 0 after unbalanced closing braces, so later objects can
                // still be found. An object left unclosed at the end of the text is dropped.
                if (derinlik < 0) derinlik = 0;
            }
        }
        return sonuc;
    }

    /// <summary>Bozuk dosyanin yedek adi</summary>
    public static string YedekAdi(string yol)
        => yol + ".bozuk." + DateTime.UtcNow.ToString("yyyyMMddHHmmss");

    /// <summary>
    /// Bozuk dosyayi yeniden yazimdan once kopyalar.
    /// </summary>
    public static void Yedekle(string yol, string olayAdi)
    {
        try { File.Copy(yol, YedekAdi(yol), overwrite: true); }
        catch (Exception ex)
        {
            // A failed copy is reported only once per event name, and the caller continues either
            // way.
            if (TaniServisi.BirKez(olayAdi + " yedek"))
                TaniServisi.Bildir("depo", olayAdi + " yedek " + ex.GetType().Name, "hata");
        }
    }
}
