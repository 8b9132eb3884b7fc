using System.Globalization;
using System.Text;

namespace CyteNia.Servisler;

public static class AramaMetni
{
    public static string Sadelestir(string metin)
    {
        if (string.IsNullOrEmpty(metin)) return "";

        var eslenen = new StringBuilder(metin.Length);
        foreach (var c in metin)
            switch (c)
            {
                case 'I': case 'i': case 'İ': case 'ı': eslenen.Append('i'); break;
                case 'Ş': case 'ş': eslenen.Append('s');                    break;
                case 'Ğ': case 'ğ': eslenen.Append('g');                    break;
                case 'Ü': case 'ü': eslenen.Append('u');                    break;
                case 'Ö': case 'ö': eslenen.Append('o');                    break;
                case 'Ç': case 'ç': eslenen.Append('c');                    break;
                default:            eslenen.Append(c);                      break;
            }

        // FormD splits an accented letter such as é into a base letter plus a combining mark,
        // which the loop below drops, so é becomes e.
        var ayrik    = eslenen.ToString().Normalize(NormalizationForm.FormD);
        var sadelesen = new StringBuilder(ayrik.Length);
        foreach (var c in ayrik)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sadelesen.Append(c);

        return sadelesen.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Lower is better: 0 for an empty query or an exact match, 1 for a prefix, 2 when the match
    /// follows a non-letter-or-digit, 3 inside a word, int.MaxValue for no match. Only the first
    /// occurrence is judged: in "xab ab" the query "ab" scores 3.
    /// </summary>
    public static int Alaka(string sadeMetin, string sadeArama)
    {
        if (sadeArama.Length == 0) return 0;

        var yer = sadeMetin.IndexOf(sadeArama, StringComparison.Ordinal);
        if (yer < 0)                          return int.MaxValue;
        if (sadeMetin.Length == sadeArama.Length) return 0;
        if (yer == 0)                         return 1;
        if (!char.IsLetterOrDigit(sadeMetin[yer - 1])) return 2;
        return 3;
    }

    public static int Yer(string sadeMetin, string sadeArama)
    {
        if (sadeArama.Length == 0) return 0;
        var yer = sadeMetin.IndexOf(sadeArama, StringComparison.Ordinal);
        return yer < 0 ? int.MaxValue : yer;
    }

    public static bool Iceriyor(string sadeMetin, string sadeArama)
        => sadeArama.Length == 0
            || sadeMetin.Contains(sadeArama, StringComparison.Ordinal);
}
