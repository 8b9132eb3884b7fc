/*
 * Builds short signatures for detecting catalog changes. Hesapla streams a JSON array, hashes only
 * four fields of each object, mixes them per item and adds the results, so item order does not
 * change the signature. Input that cannot be parsed falls back to its length plus a SHA-256 of the
 * raw bytes. KategoriOzeti applies the same add-up scheme to category id and name pairs.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyteNia.Modeller;

namespace CyteNia.Servisler
{
    // Katalog listesinin bicimsel imzasi: yalniz kimlik, ad, kategori ve uzanti alanlarindan kurulur,
    // tum nesne JSON'undan degil.
    public static class KatalogParmakIzi
    {
        private const ulong FnvBaslangic = 14695981039346656037UL;
        private const ulong FnvCarpan = 1099511628211UL;

        public static string? Hesapla(byte[]? ham, IcerikTuru tur)
        {
            if (ham == null || ham.Length == 0) return null;
            var span = new ReadOnlySpan<byte>(ham);
            // Drops a leading UTF-8 byte order mark before parsing.
            if (span.Length >= 3 && span[0] == 239 && span[1] == 187 && span[2] == 191) span = span.Slice(3);
            try
            {
                var r = new Utf8JsonReader(span, new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 256 });
                // Input whose top level is not an array yields null, not the hash fallback.
                if (!r.Read() || r.TokenType != JsonTokenType.StartArray) return null;
                var idAlan = tur == IcerikTuru.Dizi ? "series_id"u8 : "stream_id"u8;
                ulong ozet = 0;
                int n = 0;
                while (r.Read() && r.TokenType != JsonTokenType.EndArray)
                {
                    if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); continue; }
                    ulong id = 0, ad = 0, kategori = 0, uzanti = 0;
                    bool idVar = false;
                    while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
                    {
                        int alan = 0;
                        // Field codes: 1 is the id (series_id for Dizi, stream_id otherwise), 2
                        // name, 3 category, 4 extension. Any other key stays 0 and is skipped.
                        if (r.ValueTextEquals(idAlan)) alan = 1;
                        else if (r.ValueTextEquals("name"u8)) alan = 2;
                        else if (r.ValueTextEquals("category_id"u8)) alan = 3;
                        else if (r.ValueTextEquals("container_extension"u8)) alan = 4;
                        r.Read();
                        // Object or array values are skipped whole, so nested data never affects
                        // the signature.
                        if (alan == 0 || r.TokenType == JsonTokenType.StartObject || r.TokenType == JsonTokenType.StartArray)
                        {
                            r.Skip();
                            continue;
                        }
                        // ValueSpan holds the raw token bytes without string quotes, so id 5 and
                        // id "5" hash alike. A repeated key overwrites the earlier value.
                        ulong h = Fnv(r.ValueSpan);
                        switch (alan)
                        {
                            case 1: id = h; idVar = r.TokenType != JsonTokenType.Null && r.ValueSpan.Length > 0; break;
                            case 2: ad = h; break;
                            case 3: kategori = h; break;
                            default: uzanti = h; break;
                        }
                    }
                    // Objects without a usable id (missing, null or empty string) are neither
                    // hashed nor counted.
                    if (!idVar) continue;
                    ulong birlesik = id * 11400714819323198485UL + ad * 14029467366897019727UL + kategori * 1609587929392839161UL + uzanti * 2870177450012600261UL;
                    // Addition ignores order. Unlike XOR, a duplicated item adds twice instead of
                    // cancelling out.
                    ozet += Karistir(birlesik);
                    n++;
                }
                // For example, three counted items give "j3:" followed by the 16-digit hex sum.
                return "j" + n.ToString() + ":" + ozet.ToString("x16");
            }
            catch (JsonException)
            {
                // JSON bozuksa govdenin tamaminin ozeti kullanilir.
                return "h" + ham.Length.ToString() + ":" + Convert.ToHexString(SHA256.HashData(ham));
            }
        }

        public static string KategoriOzeti(IEnumerable<Kategori> kategoriler)
        {
            ulong ozet = 0;
            int n = 0;
            foreach (Kategori k in kategoriler)
            {
                // A null id or name hashes as empty text, so null and "" give the same signature.
                // An empty list gives "k0:0000000000000000".
                ozet += Karistir(Fnv(Encoding.UTF8.GetBytes(k.Kimlik ?? "")) * 11400714819323198485UL + Fnv(Encoding.UTF8.GetBytes(k.Ad ?? "")));
                n++;
            }
            return "k" + n.ToString() + ":" + ozet.ToString("x16");
        }

        private static ulong Fnv(ReadOnlySpan<byte> veri)
        {
            ulong h = FnvBaslangic;
            // XOR the byte first, then multiply. Empty input returns the start value.
            foreach (byte b in veri) { h ^= b; h *= FnvCarpan; }
            return h;
        }

        private static ulong Karistir(ulong x)
        {
            // Shift-XOR-multiply rounds spread every input bit across the output before the items
            // are summed.
            x ^= x >> 33; x *= 0xff51afd7ed558ccdUL;
            x ^= x >> 33; x *= 0xc4ceb9fe1a85ec53UL;
            x ^= x >> 33;
            return x;
        }
    }
}
