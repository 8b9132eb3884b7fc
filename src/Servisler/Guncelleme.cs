/*
 * Checks a remote repository for a newer Windows build, downloads it, checks its size and SHA-256
 * hash, and puts it in place of the running executable through a generated cmd script that waits
 * for this process to exit. Versions are compared as one long built from Major, Minor and Build,
 * and DenetleAsync and IndirVeKurAsync both query the same endpoint with that code. Before the
 * swap, the expected new code is stored in settings. BeklenenSurumuDenetle reads it back, removes
 * it and reports when the running code is still lower. The static _calisiyor flag turns away a
 * second install while one is running, and _sonDenetimImzasi stops the same check failure from
 * being reported twice in a row.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyteNia.Servisler
{
    /// <summary>
    /// Result of an update check. Var is true only when the repository reports an update and its
    /// code is above the current one, and in that case Mesaj is empty. When up to date, Mesaj shows
    /// both codes. On failure, YeniKod is 0 and Mesaj holds the exception message.
    /// </summary>
    public record GuncellemeSonucu(bool Var, long YeniKod, string Surum, string Mesaj);

    // Otomatik guncelleme: depodan yeni surumu denetler, indirir, dogrular ve
    // bir betik araciligiyla calisan exe'nin yerine koyup yeniden baslatir.
    public static class GuncellemeServisi
    {
        /// <summary>
        /// The base address is read through Ayarlar.Metin under the key guncelleme_adresi, with a
        /// built-in address passed as the default argument.
        /// </summary>
        private static string RepoTaban => Ayarlar.Metin("guncelleme_adresi", "https://repo.updates.example");
        private const string UygulamaKodu = "cytenia-windows";
        private const string Platform = "win-x64";
        /// <summary>
        /// Set for the whole of IndirVeKurAsync and cleared in its finally block, so a second call
        /// returns at once instead of downloading again.
        /// </summary>
        private static bool _calisiyor;
        /// <summary>
        /// Signature of the last check failure that was reported. A response that parses resets it
        /// to null, so the next failure is reported again, while the same signature in a row is
        /// only logged.
        /// </summary>
        private static string? _sonDenetimImzasi;

        // Yerine koyma oncesi beklenen surum kodu burada saklanir; baslangicta calisan
        // surum beklenenden eskiyse sabit bir mesajla bildirilir.
        private const string AnahtarBeklenenKod = "guncelleme_beklenen";

        public static void BeklenenSurumuDenetle()
        {
            try
            {
                // A missing or unparsable value becomes 0, which the next line treats as nothing
                // to check.
                long beklenen = long.TryParse(Ayarlar.Metin(AnahtarBeklenenKod, ""), out long b) ? b : 0;
                if (beklenen <= 0) return;
                Ayarlar.Sil(AnahtarBeklenenKod); // tek seferlik - her baslangicta yeniden uyarma
                // Example: the expected code is 10203 (1.2.3) but the running assembly is 1.2.2,
                // giving 10202, so the replacement is reported as failed.
                if (MevcutKod() < beklenen)
                    TaniServisi.Bildir("guncelleme", "yerine-koyma tutmadi", "hata");
            }
            catch { }
        }

        public static long MevcutKod()
        {
            try
            {
                Version? v = Assembly.GetExecutingAssembly().GetName().Version;
                if (v == null) return 0;
                // Packs the version into one number, so 1.2.3 becomes 1*10000 + 2*100 + 3 = 10203.
                // Ordering by this number is exact only while Minor and Build stay within 0 to 99.
                return v.Major * 10000L + v.Minor * 100L + v.Build;
            }
            catch { return 0; }
        }

        public static string MevcutSurum()
        {
            try
            {
                Version? v = Assembly.GetExecutingAssembly().GetName().Version;
                // Uses the same three fields as MevcutKod in dotted form. HesapServisi also puts
                // this string in the User-Agent of its requests.
                return v == null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { return "?"; }
        }

        // Calisan dosyanin yolu - guncelleme bunun ustune yazar
        public static string KendiYolu()
        {
            try
            {
                // ProcessPath points at the launched executable. When it is empty, the assembly
                // location is used instead, and YerineKoyVeBaslat rejects that unless it ends in
                // .exe.
                string? p = System.Environment.ProcessPath;
                if (!string.IsNullOrEmpty(p)) return p!;
            }
            catch { }
            return Assembly.GetExecutingAssembly().Location;
        }

        private static HttpClient Istemci()
        {
            // The timeout is ten minutes because the same client downloads the whole executable.
            // Each caller creates and disposes its own client.
            var h = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            h.DefaultRequestHeaders.UserAgent.ParseAdd("CyteNia (Windows)");
            return h;
        }

        /// <summary>
        /// Builds the check URL from the app code, the platform and the current version code,
        /// ending for example in &amp;mevcut=10203.
        /// </summary>
        private static string Uc(long mevcut) =>
            $"{RepoTaban}/api/repo/guncelle?uygulama={UygulamaKodu}&platform={Platform}&mevcut={mevcut}";

        public static async Task<GuncellemeSonucu> DenetleAsync()
        {
            try
            {
                long mevcut = MevcutKod();
                using var http = Istemci();
                string ham = await http.GetStringAsync(Uc(mevcut));
                using JsonDocument belge = JsonDocument.Parse(ham);
                JsonElement n = belge.RootElement;
                // Only a JSON true counts. A missing field, the string "true" or any other value
                // means no update.
                bool guncellemeVar = n.TryGetProperty("guncellemeVar", out JsonElement gv)
                           && gv.ValueKind == JsonValueKind.True;
                long kod = Uzun(n, "versiyonKodu");
                string surum = KaynakDogrulayici.Metin(n, "versiyonAdi");
                _sonDenetimImzasi = null; // ulasildi - sonraki hatada yeniden bildir
                // Both conditions must hold, so a repository code equal to or below the device
                // code (for example device 10203 and repo 10203) is reported as up to date.
                if (!guncellemeVar || kod <= mevcut)
                    return new GuncellemeSonucu(false, kod, surum, $"guncel (cihaz={mevcut}, depo={kod})");
                return new GuncellemeSonucu(true, kod, surum, "");
            }
            catch (Exception ex)
            {
                Gunluk.Uyari("Guncelleme denetimi basarisiz: " + ex.Message);
                // Ayni hata imzasi ust uste yalnizca bir kez bildirilir.
                string imza;
                string sev;
                // Failures fall into three signatures. An HTTP status gives a signature like
                // "denetim http 404" at level hata. Anything TaniServisi.SeviyeSec rates as bilgi
                // is reported at that level as "denetim ag". Anything else uses the exception type
                // name.
                if (ex is HttpRequestException hre && hre.StatusCode != null)
                {
                    imza = "denetim http " + ((int)hre.StatusCode); sev = "hata";
                }
                else if (TaniServisi.SeviyeSec(ex) == "bilgi")
                {
                    imza = "denetim ag"; sev = "bilgi";
                }
                else
                {
                    imza = "denetim " + ex.GetType().Name; sev = "hata";
                }
                // A report goes out only when the signature changes. Two 404s in a row give one
                // report, while a 404 followed by a different signature gives two.
                if (_sonDenetimImzasi != imza)
                {
                    _sonDenetimImzasi = imza;
                    TaniServisi.Bildir("guncelleme", imza, sev);
                }
                // Returns code 0 and the exception message, so callers see Var as false.
                return new GuncellemeSonucu(false, 0, "", ex.Message);
            }
        }

        private static long Uzun(JsonElement n, string ad)
        {
            // Sayi ise dogrudan oku, degilse metinden ayristir
            if (!n.TryGetProperty(ad, out JsonElement v)) return 0;
            // Accepts both 10203 and "10203". A missing field or unparsable text gives 0, which
            // the callers' comparisons treat as no update.
            return v.ValueKind == JsonValueKind.Number
                ? v.GetInt64()
                : long.TryParse(v.GetString(), out long r) ? r : 0;
        }

        // Indir - SHA256 denetle - kendini yerine koyup yeniden basla.
        public static async Task<string> IndirVeKurAsync(Action<string>? bildir = null)
        {
            // Re-entry guard: a call made while a download is running returns immediately and
            // leaves the flag as it is.
            if (_calisiyor) return "zaten suruyor";
            _calisiyor = true;
            try
            {
                long mevcut = MevcutKod();
                JsonElement n;
                string indirmeUrl, gecici;
                using (var http = Istemci())
                {
                    // The check is made again here instead of using a DenetleAsync result, so the
                    // download URL and hash come from this response.
                    string ham = await http.GetStringAsync(Uc(mevcut));
                    using var belge = JsonDocument.Parse(ham);
                    n = belge.RootElement;
                    bool guncellemeVar = n.TryGetProperty("guncellemeVar", out JsonElement gv)
                               && gv.ValueKind == JsonValueKind.True;
                    long yeniKod = Uzun(n, "versiyonKodu");
                    indirmeUrl = KaynakDogrulayici.Metin(n, "indirmeUrl");
                    string sha256 = KaynakDogrulayici.Metin(n, "sha256");
                    // Each of these cases returns before any download starts, and the finally
                    // block still clears _calisiyor.
                    if (!guncellemeVar || yeniKod <= mevcut || string.IsNullOrEmpty(indirmeUrl))
                        return "guncelleme gerekmiyor";

                    bildir?.Invoke($"Yeni sürüm indiriliyor ({yeniKod})...");
                    // Downloads go into a guncelleme folder under the log directory, named after
                    // the new code, such as CyteNia-10300.exe. A leftover file with that name is
                    // deleted first, so File.Create starts from an empty file.
                    gecici = Path.Combine(Gunluk.Klasor, "guncelleme");
                    Directory.CreateDirectory(gecici);
                    string yeniExe = Path.Combine(gecici, $"CyteNia-{yeniKod}.exe");
                    if (File.Exists(yeniExe)) File.Delete(yeniExe);
                    // The using statements close both the stream and the file before the size
                    // check below reads the length.
                    using (var akis = await http.GetStreamAsync(indirmeUrl))
                    using (var dosya = File.Create(yeniExe))
                        await akis.CopyToAsync(dosya);
                    // Anything under 1,000,000 bytes is treated as an incomplete download and
                    // removed.
                    if (new FileInfo(yeniExe).Length < 1_000_000)
                    {
                        try { File.Delete(yeniExe); } catch { }
                        TaniServisi.Bildir("guncelleme", "indirme yarim", "hata");
                        return "indirme yarim kaldi";
                    }

                    // sha256 yoksa kurma
                    if (string.IsNullOrEmpty(sha256))
                    {
                        try { File.Delete(yeniExe); } catch { }
                        TaniServisi.Bildir("guncelleme", "sha256 yok", "hata");
                        return "parmak izi yok - paket dogrulanamadi";
                    }
                    // The hex digest is compared without regard to case, so the repository's
                    // sha256 value matches in either upper or lower case.
                    using (SHA256 sha = SHA256.Create())
                    using (var dosya = File.OpenRead(yeniExe))
                    {
                        string parmak = Convert.ToHexString(await sha.ComputeHashAsync(dosya)).ToLowerInvariant();
                        if (!string.Equals(parmak, sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            // The read handle is closed first, so the open file does not block the
                            // delete below.
                            dosya.Close();
                            try { File.Delete(yeniExe); } catch { }
                            TaniServisi.Bildir("guncelleme", "sha256 tutmadi", "hata");
                            return "parmak izi tutmadi - paket bozuk indi";
                        }
                    }

                    bildir?.Invoke("Kuruluyor...");
                    // The replacement step only writes and starts the script, and its return text
                    // becomes this method's result.
                    return YerineKoyVeBaslat(yeniExe, yeniKod);
                }
            }
            catch (Exception ex)
            {
                Gunluk.Uyari("Guncelleme hatasi: " + ex.Message);
                // Uses the same three-way classification as DenetleAsync, but here every failure
                // is reported, with no suppression of repeats.
                if (ex is HttpRequestException hre && hre.StatusCode != null)
                    TaniServisi.Bildir("guncelleme", "indir-kur http " + (int)hre.StatusCode, "hata");
                else if (TaniServisi.SeviyeSec(ex) == "bilgi")
                    TaniServisi.Bildir("guncelleme", "indir-kur ag", "bilgi");
                else
                    TaniServisi.Bildir("guncelleme", "indir-kur " + ex.GetType().Name, "hata");
                return "hata: " + ex.Message;
            }
            finally { _calisiyor = false; }
        }

        // [calisan.exe -> .eski] [yeni -> calisan.exe] [baslat]
        private static string YerineKoyVeBaslat(string yeniExe, long yeniKod)
        {
            try
            {
                string hedef = KendiYolu();
                // Only a path ending in .exe is replaced. Any other path, such as a .dll location,
                // stops here before any setting or script is written.
                if (string.IsNullOrEmpty(hedef) || !hedef.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    // Tek dosya yayini disinda otomatik guncelleme yapilmaz
                    TaniServisi.Bildir("guncelleme", "hedef exe degil", "hata");
                    return "tek dosya surumu degil - guncelleme elle yapilmali";
                }
                // Baslangicta surum karsilastirmasi bu kayittan okunur
                Ayarlar.MetinYaz(AnahtarBeklenenKod, yeniKod.ToString());
                // The script lives in the temp folder, and its last line deletes it through %~f0.
                string betik = Path.Combine(Path.GetTempPath(), "cytenia_guncelle.cmd");
                // This process id is written into the script's wait loop.
                int pid = Environment.ProcessId;
                // The script steps run in order. It polls tasklist once a second until this
                // process id is gone, removes any earlier .eski backup, moves the running exe to
                // .eski, moves the download into its place, starts it, and then deletes itself.
                // Because of the wait, the moves run only after this process has ended.
                string[] satirlar =
                {
                    "@echo off",
                    // The script is written as UTF-8: cmd reads the lines after this one in that code
                    // page, so a path with non-ASCII letters (a Turkish user name) stays whole.
                    "chcp 65001 >nul",
                    "setlocal",
                    ":bekle",
                    $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul",
                    "if not errorlevel 1 ( timeout /t 1 /nobreak >nul & goto bekle )",
                    $"if exist \"{hedef}.eski\" del /q \"{hedef}.eski\"",
                    $"move /y \"{hedef}\" \"{hedef}.eski\" >nul",
                    $"move /y \"{yeniExe}\" \"{hedef}\" >nul",
                    "start \"\" \"" + hedef + "\"",
                    "del /q \"%~f0\"",
                };
                // This runtime provides Environment.ProcessPath, so Encoding.Default is UTF-8
                // here, which matches the chcp 65001 line.
                File.WriteAllLines(betik, satirlar, System.Text.Encoding.Default);
                // cmd runs hidden and without the shell. The method returns as soon as the script
                // starts, and the script keeps waiting until this process ends.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + betik + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                Gunluk.Yaz("GUNCELLEME yerine koyma betigi baslatildi");
                return "yeniden baslatiliyor";
            }
            catch (Exception ex)
            {
                Gunluk.Uyari("Yerine koyma basarisiz: " + ex.Message);
                // The expected-code setting is removed again, so a later start does not report a
                // replacement that never began.
                try { Ayarlar.Sil(AnahtarBeklenenKod); } catch { }
                TaniServisi.Bildir("guncelleme", "yerine-koyma " + ex.GetType().Name, "hata");
                return "kurulum yapilamadi: " + ex.Message;
            }
        }
    }
}
