/*
 * Checks a user-entered IPTV source before it is saved. It normalizes the address, then either
 * calls the Xtream panel API with the account's credentials or reads the start of an M3U playlist.
 * Every outcome, including timeouts and transport errors, becomes a DogrulamaSonucu carrying a
 * success flag, a localized message, a short summary and, for Xtream, the panel base that
 * answered. DeneAsync is the entry point: it picks the path from the source type and turns
 * exceptions into failure results. The address helpers are public and are also used for account
 * matching during sync.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace CyteNia.Servisler
{
    public static class KaynakDogrulayici
    {
        // Portallara oynaticinin kullandigi istemci kimligiyle gidilir.
        private const string KullaniciAjani = "VLC/3.0.20 LibVLC/3.0.20";

        /// <summary>
        /// Elle girilen adresi duzeltir: bosluklar kirpilir, protokol yoksa "http://" eklenir.
        /// </summary>
        public static string AdresiDuzelt(string ham)
        {
            // A null input is treated as empty, so an empty result means there is no address and
            // callers stop there.
            var t = (ham ?? "").Trim();
            if (t.Length == 0) return t;
            if (!t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                t = "http://" + t;
            return t.TrimEnd('/');
        }

        /// <summary>
        /// Sunucu adresini Xtream tabanina indirger: sorgu kismi ile bilinen
        /// son ekler (player_api.php, panel_api.php, get.php, /c) kirpilir.
        /// </summary>
        public static string XtreamTemizle(string ham)
        {
            var t = AdresiDuzelt(ham);
            if (t.Length == 0) return t;
            int soru = t.IndexOf('?');
            if (soru > 0) t = t[..soru];
            foreach (var son in new[] { "/player_api.php", "/panel_api.php", "/get.php", "/c", "/" })
            {
                if (t.EndsWith(son, StringComparison.OrdinalIgnoreCase))
                    t = t[..(t.Length - son.Length)];
            }
            return t.TrimEnd('/');
        }

        /// <summary>
        /// Baglanti adresinin sorgu kismindan (username/password) kimlik bilgisi alir.
        /// </summary>
        public static (string Kullanici, string Parola) BaglantidakiHesap(string ham)
        {
            var t = (ham ?? "").Trim();
            int soru = t.IndexOf('?');
            // An address with no query, or one that ends in '?', gives two empty strings rather
            // than null.
            if (soru < 0 || soru == t.Length - 1) return ("", "");
            string kullanici = "", parola = "";
            foreach (var parca in t[(soru + 1)..].Split('&'))
            {
                // The split limit of 2 keeps any '=' inside the value. Pairs with no '=' are
                // skipped, and a repeated name overwrites the earlier value.
                var cift = parca.Split('=', 2);
                if (cift.Length != 2) continue;
                // Parameter names match case-insensitively after unescaping, so "UserName" counts
                // as "username".
                var ad = Uri.UnescapeDataString(cift[0]).Trim().ToLowerInvariant();
                if (ad == "username") kullanici = Uri.UnescapeDataString(cift[1]);
                else if (ad == "password") parola = Uri.UnescapeDataString(cift[1]);
            }
            return (kullanici, parola);
        }

        /// <summary>
        /// Xtream panel API'sinin denenecek yollari: once kok adreste player_api.php,
        /// taban kokten farkliysa tabanda player_api.php, en son kokte panel_api.php.
        /// </summary>
        public static IEnumerable<string> XtreamAdayAdresler(string adres)
        {
            var taban = XtreamTemizle(adres);
            var kok = Kok(taban);
            yield return kok + "/player_api.php";
            if (taban.Length > 0 && !taban.Equals(kok, StringComparison.OrdinalIgnoreCase))
                yield return taban + "/player_api.php";
            yield return kok + "/panel_api.php";
        }

        /// <summary>Adresin kok kismi (scheme://host[:port]).</summary>
        private static string Kok(string taban)
        {
            // An address that is not absolute is returned unchanged, so the candidates are then
            // built on the raw string.
            if (!Uri.TryCreate(taban, UriKind.Absolute, out var u)) return taban;
            return u.IsDefaultPort ? $"{u.Scheme}://{u.Host}" : $"{u.Scheme}://{u.Host}:{u.Port}";
        }

        public static async Task<DogrulamaSonucu> DeneAsync(Modeller.Kaynak kaynak)
        {
            // Xtream addresses are reduced to their API base, while playlist addresses keep their
            // path and query because they are fetched as given.
            string taban = kaynak.Tur == Modeller.KaynakTuru.Xtream
                ? XtreamTemizle(kaynak.Adres)
                : AdresiDuzelt(kaynak.Adres);
            if (taban.Length == 0)
                return new DogrulamaSonucu(false, DilServisi.M("zorunlu_alan"), "", "");
            try
            {
                return kaynak.Tur == Modeller.KaynakTuru.Xtream
                    ? await XtreamDeneAsync(kaynak, taban)
                    : await M3uDeneAsync(taban);
            }
            catch (TaskCanceledException)
            {
                TaniServisi.Bildir("kaynak-dogrulama", "zaman-asimi", "bilgi");
                return new DogrulamaSonucu(false, DilServisi.M("hata_zaman_asimi"), "", "");
            }
            catch (HttpRequestException ex)
            {
                Gunluk.Uyari("Baglanti hatasi: " + ex.GetType().Name);
                TaniServisi.Bildir("kaynak-dogrulama", "baglanti " + ex.GetType().Name, "bilgi");
                return new DogrulamaSonucu(false, DilServisi.M("hata_baglanti"), "", "");
            }
            catch (Exception ex)
            {
                Gunluk.Uyari("Dogrulama hatasi: " + ex.GetType().Name);
                TaniServisi.Bildir("kaynak-dogrulama", ex, "hata");
                return new DogrulamaSonucu(false, DilServisi.M("hata_bilinmeyen"), "", "");
            }
        }

        private static string KodMetni(int kod)
        {
            // Example: 502 falls in the 500–599 range and maps to the provider-error text, while
            // 400 matches no case and becomes the generic text followed by " 400".
            return kod switch
            {
                404 => DilServisi.M("hata_adres_bulunamadi"),
                401 or 403 => DilServisi.M("hata_kimlik"),
                429 => DilServisi.M("hata_istek_siniri"),
                >= 500 and <= 599 => DilServisi.M("hata_saglayici_hatasi"),
                _ => DilServisi.M("hata_sunucu_kod") + " " + kod
            };
        }

        private static async Task<DogrulamaSonucu> XtreamDeneAsync(Modeller.Kaynak kaynak, string taban)
        {
            string calisanTaban = "";
            // Both credentials are required before any request is made. Whitespace-only values
            // count as missing.
            if (string.IsNullOrWhiteSpace(kaynak.KullaniciAdi) || string.IsNullOrWhiteSpace(kaynak.Parola))
                return new DogrulamaSonucu(false, DilServisi.M("zorunlu_alan"), "", "");
            // The credentials are escaped so that '&' or '=' in a password cannot break the query
            // string.
            string sorgu = "?username=" + Uri.EscapeDataString(kaynak.KullaniciAdi) +
                           "&password=" + Uri.EscapeDataString(kaynak.Parola);

            using var istemci = YeniIstemci();
            // Taban icin tum Xtream panel API yollarini dene; 404 = yol yok,
            // baskasi (basari ya da hata kodu) kesin cevaptir.
            HttpResponseMessage? cevapSahibi = null;
            try
            {
                HttpResponseMessage? cevap = null;
                int kod = 0;
                // The candidate list always has at least two entries, so cevap is non-null after
                // the loop. If every candidate returns 404, the last 404 response is the one
                // reported.
                foreach (var aday in XtreamAdayAdresler(kaynak.Adres))
                {
                    // Every response except the last one is disposed here. The last one is
                    // disposed in the finally block through cevapSahibi.
                    cevap?.Dispose();
                    cevap = await istemci.GetAsync(aday + sorgu);
                    kod = (int)cevap.StatusCode;
                    calisanTaban = aday[..aday.LastIndexOf('/')];
                    if (kod != 404) break;
                }
                cevapSahibi = cevap;
                if (!cevap!.IsSuccessStatusCode)
                {
                    TaniServisi.Bildir("kaynak-dogrulama", "xtream http " + (int)cevap.StatusCode, "hata");
                    return new DogrulamaSonucu(false, KodMetni(kod), "", "");
                }

                string icerik = await cevap.Content.ReadAsStringAsync();
                // A 200 response whose body is not a JSON object, such as an HTML login page, is
                // reported as "not a portal" and not as a parse error.
                if (string.IsNullOrWhiteSpace(icerik) || !icerik.TrimStart().StartsWith("{"))
                {
                    TaniServisi.Bildir("kaynak-dogrulama", "xtream bicim", "bilgi");
                    return new DogrulamaSonucu(false, DilServisi.M("hata_portal_degil"), "", "");
                }

                JsonElement user;
                try
                {
                    using var doc = JsonDocument.Parse(icerik);
                    if (!doc.RootElement.TryGetProperty("user_info", out user))
                    {
                        TaniServisi.Bildir("kaynak-dogrulama", "xtream bicim", "bilgi");
                        return new DogrulamaSonucu(false, DilServisi.M("hata_portal_degil"), "", "");
                    }
                    // The element is cloned because the JsonDocument is disposed at the end of the
                    // using block, and user is read after that.
                    user = user.Clone();
                }
                catch (Exception ex)
                {
                    TaniServisi.Bildir("kaynak-dogrulama", "xtream bicim " + ex.GetType().Name, "bilgi");
                    return new DogrulamaSonucu(false, DilServisi.M("hata_portal_degil"), "", "");
                }

                // Sayi accepts auth as either the number 1 or the string "1". Any other value, or
                // a missing field, means the credentials were rejected.
                if (Sayi(user, "auth") != 1)
                    return new DogrulamaSonucu(false, DilServisi.M("hata_kimlik"), "", "");
                var durum = Metin(user, "status");
                if (!string.Equals(durum, "Active", StringComparison.OrdinalIgnoreCase))
                    return new DogrulamaSonucu(false, DilServisi.M("hata_hesap_pasif") + " (" + durum + ")", "", "");

                var ozet = new List<string>();
                var bitis = Metin(user, "exp_date");
                // exp_date is read as Unix seconds and shown as a local dd.MM.yyyy date. An empty,
                // non-numeric or non-positive value is shown as unlimited.
                ozet.Add(long.TryParse(bitis, out long epoch) && epoch > 0
                    ? DilServisi.M("ozet_bitis") + ": " + DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime.ToString("dd.MM.yyyy")
                    : DilServisi.M("ozet_bitis") + ": " + DilServisi.M("ozet_suresiz"));   // bos/0 = suresiz
                var baglanti = Metin(user, "max_connections");
                // Boş/0 = portal bilgi vermiyor: hic gosterilmez.
                if (!string.IsNullOrWhiteSpace(baglanti) && baglanti != "0")
                    ozet.Add(DilServisi.M("ozet_baglanti") + ": " + baglanti);
                return new DogrulamaSonucu(true, DilServisi.M("dogrulama_tamam"), string.Join(" · ", ozet), calisanTaban);
            }
            finally
            {
                cevapSahibi?.Dispose();
            }
        }

        private static async Task<DogrulamaSonucu> M3uDeneAsync(string adres)
        {
            using var istemci = YeniIstemci();
            using var istek = new HttpRequestMessage(HttpMethod.Get, adres);
            // ResponseHeadersRead lets the status be checked and the first lines streamed without
            // buffering a large playlist in memory.
            using var cevap = await istemci.SendAsync(istek, HttpCompletionOption.ResponseHeadersRead);

            if (!cevap.IsSuccessStatusCode)
            {
                TaniServisi.Bildir("kaynak-dogrulama", "m3u http " + (int)cevap.StatusCode, "hata");
                return new DogrulamaSonucu(false, KodMetni((int)cevap.StatusCode), "", "");
            }

            await using var akis = await cevap.Content.ReadAsStreamAsync();
            using var okuyucu = new System.IO.StreamReader(akis);
            string? ilk = await okuyucu.ReadLineAsync();
            // Leading whitespace is allowed before the #EXTM3U header. An empty body counts as not
            // a playlist.
            if (ilk == null || !ilk.TrimStart().StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            {
                TaniServisi.Bildir("kaynak-dogrulama", "m3u bicim", "bilgi");
                return new DogrulamaSonucu(false, DilServisi.M("hata_m3u_degil"), "", "");
            }

            // Sadece ilk birkac satiri say; tam liste acmak dogrulamayi yavaslatir.
            int girdiSayisi = 0, satirSayisi = 0;
            string? satir;
            // At most 4000 lines after the header are read, and #EXTINF lines among them are
            // counted as entries. Lines are matched without trimming.
            while (satirSayisi < 4000 && (satir = await okuyucu.ReadLineAsync()) != null)
            {
                satirSayisi++;
                if (satir.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase)) girdiSayisi++;
            }
            if (girdiSayisi == 0)
            {
                TaniServisi.Bildir("kaynak-dogrulama", "m3u girdi-yok", "bilgi");
                return new DogrulamaSonucu(false, DilServisi.M("hata_m3u_bos"), "", "");
            }
            // Reaching the cap adds "+" to show the count is a lower bound. For example, 4000
            // lines read with 2000 #EXTINF lines shows "2000+".
            var ozet = satirSayisi >= 4000 ? DilServisi.M("ozet_girdi") + ": " + girdiSayisi + "+" : DilServisi.M("ozet_girdi") + ": " + girdiSayisi;
            return new DogrulamaSonucu(true, DilServisi.M("dogrulama_tamam"), ozet, "");
        }

        private static HttpClient YeniIstemci()
        {
            // When a client factory is set, it receives the user-agent string and its client is
            // used in place of the default one. The callers dispose whichever client they get.
            var onKanca = Servisler.AgKabugu.IstemciUreteci;
            if (onKanca != null) return onKanca(KullaniciAjani);
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = true
            };
            // The 25-second timeout is what produces the TaskCanceledException handled in
            // DeneAsync.
            var istemci = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
            istemci.DefaultRequestHeaders.UserAgent.ParseAdd(KullaniciAjani);
            return istemci;
        }

        /// <summary>Xtream sayi alanlari portala gore sayi ya da metin gelebiliyor; ikisini de oku.</summary>
        internal static string Metin(JsonElement n, string ad)
        {
            // Numbers come back as their JSON text, booleans as "true"/"false", and missing, null,
            // object or array values as "".
            return n.TryGetProperty(ad, out var p) ? (p.ValueKind switch
            {
                JsonValueKind.String => p.GetString() ?? "",
                JsonValueKind.Number => p.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => ""
            }) : "";
        }

        internal static int Sayi(JsonElement n, string ad)
        {
            // Anything that does not parse as an int, including booleans and decimals, gives 0.
            return int.TryParse(Metin(n, ad), out var v) ? v : 0;
        }
    }
}
