/*
 * Records network media into files in the recordings folder, either at once through Baslat or at a
 * later time through Planla and PlanliBaslat. Each running recording gets a Calisan entry in the
 * static _aktif dictionary, guarded by _kilit, and a background task, CalisAsync. That task opens
 * the target file for appending and takes one of two paths: HLS playlists are polled and their
 * segments downloaded, and any other address is copied over ranged HTTP GETs with retries. Both
 * paths report every write through Yazildi, which raises progress events, saves the catalogue
 * entry now and then, and watches free disk space. Bitir runs from a finally block at the end of
 * every run: it removes the entry, settles status, size and duration, saves the record and raises
 * DurumDegisti.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using CyteNia.Modeller;

namespace CyteNia.Servisler;

/// <summary>
/// Tekrar kullanılabilir kayıt motoru. İptal ve bitiş tüm yollarda temizlenir.
/// </summary>
public static class KayitMotoru
{
    /// <summary>
    /// Arguments are the recording id, total bytes so far and the seconds value from SaniyeGoster;
    /// it is raised from the background task at most about once per second per recording.
    /// </summary>
    public static event Action<string, long, int>? Ilerleme;
    public static event Action<string, KayitDurumu>? DurumDegisti;

    /// <summary>Playlist istekleri VLC istemci biçimini taklit eder.</summary>
    public const string KullaniciAjani = "VLC/3.0.20 LibVLC/3.0.20";

    /// <summary>
    /// A recording only starts with at least 500 MiB free; once running, Yazildi stops it with a
    /// "disk" error when free space falls below the 200 MiB of SirasindaEsigi.
    /// </summary>
    private const long BaslangicEsigi = 500L * 1024 * 1024;
    private const long SirasindaEsigi = 200L * 1024 * 1024;
    /// <summary>
    /// 64 KiB serves both as the read buffer in KopyalaAsync and as the FileStream buffer.
    /// </summary>
    private const int ParcaBoyu = 64 * 1024;
    /// <summary>
    /// Up to three failed attempts in a row are tolerated, each followed by a five-second wait; any
    /// attempt that writes new bytes resets the count on the raw path.
    /// </summary>
    private const int YenidenDenemeUst = 3;
    private const int YenidenDenemeSn = 5;
    private const int HatirlananUriSayisi = 64;
    /// <summary>
    /// A single body read that stalls for 30 s is turned into a TimeoutException by KopyalaAsync,
    /// and that goes down the retry path.
    /// </summary>
    private const int OkumaZamanAsimiMs = 30000;
    /// <summary>
    /// Limits a whole playlist download, and also the total-size probe in ToplamBaytAsync.
    /// </summary>
    private const int ListeZamanAsimiMs = 20000;
    private const int KatalogYazAraligiSn = 10;

    /// <summary>
    /// Marks failures that must not be retried; the retry loops rethrow it unchanged, and
    /// CalisAsync stores Ayrinti as the record's HataAyrinti.
    /// </summary>
    private sealed class KayitHatasi : Exception
    {
        public string Ayrinti { get; }
        public KayitHatasi(string ayrinti) : base(ayrinti) => Ayrinti = ayrinti;
    }

    /// <summary>
    /// Holds the mutable state of one run: the worker task updates its counters, and the query
    /// methods read them while holding _kilit.
    /// </summary>
    private sealed class Calisan
    {
        public KayitKaydi Kayit = new();
        public CancellationTokenSource Cts = new();
        public DateTime BaslangicAn = DateTime.Now;
        public long Bayt;
        public DateTime SonIlerleme = DateTime.MinValue;
        public DateTime SonKatalogYazimi = DateTime.Now;
        public DateTime SonDiskDenetimi = DateTime.Now;
        /// <summary>
        /// Wall-clock seconds since the Calisan was created, not seconds of content.
        /// </summary>
        public int GecenSaniye => (int)(DateTime.Now - BaslangicAn).TotalSeconds;
        public int BaslangicSaniye;
        public int HedefSaniye;
        public int ToplamSaniye;
        /// <summary>
        /// Estimated bytes per content second, set only when a byte range can be worked out;
        /// Yazildi uses it to turn bytes into IcerikSaniye.
        /// </summary>
        public double BaytSaniye;
        public double IcerikSaniye;
        public bool CanliKip => Kayit.Tur == IcerikTuru.Canli;
        /// <summary>
        /// Live recordings, and those with no content estimate, show elapsed time; otherwise the
        /// estimate is rounded, so 100,000,000 bytes at 1,000,000 B/s shows 100.
        /// </summary>
        public int SaniyeGoster => CanliKip || IcerikSaniye <= 0 ? GecenSaniye : (int)Math.Round(IcerikSaniye);
        /// <summary>
        /// AralikBasla is the first byte offset to request; AralikBitir is the inclusive last
        /// offset, with -1 meaning open-ended.
        /// </summary>
        public long AralikBasla;
        public long AralikBitir = -1;
        /// <summary>
        /// Set when a target duration was asked for but could not be mapped to bytes; KatalogSuresi
        /// then skips clamping the duration to the target.
        /// </summary>
        public bool AralikKurulamadi;
    }

    private static readonly Dictionary<string, Calisan> _aktif = new();
    private static readonly object _kilit = new();
    /// <summary>
    /// One shared client serves every recording, so connections are pooled across them.
    /// </summary>
    private static readonly HttpClient _http = Istemci();

    private static HttpClient Istemci()
    {
        // Decompression is off, so bytes reach the file exactly as sent; the ten-minute pooled
        // connection lifetime makes long recordings reconnect now and then instead of holding one
        // socket forever.
        HttpClient c = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        });
        // The client has no overall timeout because long streams would exceed any fixed one; each
        // operation sets its own limit with a linked CancellationTokenSource.
        c.Timeout = Timeout.InfiniteTimeSpan;
        c.DefaultRequestHeaders.UserAgent.ParseAdd(KullaniciAjani);
        return c;
    }

    /// <summary>
    /// Returns either the new id or an error key such as "kayit_lisans_gerekli"; the record is
    /// saved as Kaydediliyor before the worker starts, and a requested target duration becomes its
    /// first SureSaniye.
    /// </summary>
    public static (string? kimlik, string? hata) Baslat(KayitIstegi istek)
    {
        string? on = OnKontrol();
        if (on != null) return (null, on);
        KayitKaydi kayit = KayitOlustur(istek);
        kayit.Durum = KayitDurumu.Kaydediliyor;
        kayit.Baslangic = DateTime.Now;
        kayit.Dosya = DosyaAdi(kayit);
        if (istek.HedefSaniye > 0) kayit.SureSaniye = istek.HedefSaniye;
        KayitDeposu.Kaydet(kayit);
        Calistir(kayit, istek);
        return (kayit.Kimlik, null);
    }

    /// <summary>Bitiş sınırlı plan; dosya planlanan saatte açılır (başlangıç sonraki denetimde).</summary>
    public static (string? kimlik, string? hata) Planla(KayitIstegi istek)
    {
        if (istek.PlanBaslangic is null || istek.PlanBitis is null || istek.PlanBitis <= istek.PlanBaslangic)
            return (null, "kayit_hatasi");
        // Non-live content must be cuttable by byte range, which rules out the mp4/mov/m4v
        // addresses that KesmeBicimiBul maps to Yok.
        if (istek.Tur != IcerikTuru.Canli && !AralikSecilebilir(istek.Adres, false))
            return (null, "kayit_hatasi");
        if (LisansServisi.SinirliKip) return (null, "kayit_lisans_gerekli");
        KayitKaydi kayit = KayitOlustur(istek);
        kayit.Durum = KayitDurumu.Planli;
        kayit.Baslangic = istek.PlanBaslangic.Value;
        KayitDeposu.Kaydet(kayit);
        // Asks the scheduler to check at once, so a plan whose start has already passed can begin
        // without waiting for the next periodic check.
        KayitPlanlayici.Denetle();
        return (kayit.Kimlik, null);
    }

    /// <summary>Planlayıcı tetiklerse. False: önkontrol (disk/lisans) başarısız.</summary>
    public static bool PlanliBaslat(KayitKaydi kayit)
    {
        // Returning true for an id that is already running keeps repeated scheduler triggers from
        // starting a second worker on the same file.
        lock (_kilit) { if (_aktif.ContainsKey(kayit.Kimlik)) return true; }
        string? on = OnKontrol();
        if (on != null)
        {
            kayit.Durum = KayitDurumu.Hata;
            // Turns the OnKontrol error key into the short detail stored on the record: "lisans"
            // for the license case, otherwise "disk".
            kayit.HataAyrinti = on == "kayit_lisans_gerekli" ? "lisans" : "disk";
            kayit.Bitis = DateTime.Now;
            KayitDeposu.Kaydet(kayit);
            DurumDegisti?.Invoke(kayit.Kimlik, kayit.Durum);
            return false;
        }
        kayit.Durum = KayitDurumu.Kaydediliyor;
        kayit.Baslangic = DateTime.Now;
        // A file name already chosen is kept, so a re-triggered plan appends to the same file;
        // Calistir then seeds Bayt from that file's length.
        if (string.IsNullOrEmpty(kayit.Dosya)) kayit.Dosya = DosyaAdi(kayit);
        KayitDeposu.Kaydet(kayit);
        Calistir(kayit, null);
        return true;
    }

    /// <summary>
    /// A running recording is only cancelled here, and CalisAsync treats that cancellation as
    /// normal completion. A recording that is planned but not started is deleted from the store and
    /// reported as Iptal. Any other id is left alone.
    /// </summary>
    public static void Durdur(string kimlik)
    {
        Calisan? calisan;
        lock (_kilit) _aktif.TryGetValue(kimlik, out calisan);
        if (calisan != null) { try { calisan.Cts.Cancel(); } catch { } }
        else
        {
            KayitKaydi? k = KayitDeposu.Bul(kimlik);
            if (k != null && k.Durum == KayitDurumu.Planli)
            {
                k.Durum = KayitDurumu.Iptal;
                KayitDeposu.Sil(kimlik);
                DurumDegisti?.Invoke(kimlik, KayitDurumu.Iptal);
            }
        }
    }

    public static bool AktifMi(string kimlik) { lock (_kilit) return _aktif.ContainsKey(kimlik); }

    /// <summary>
    /// HLS always qualifies because duration comes from the segments' EXTINF values; other
    /// addresses need a known total length and a cuttable format.
    /// </summary>
    public static bool SureSecilebilir(string adres, int toplamSaniye)
        => HlsMi(adres) || (toplamSaniye > 0 && KesmeBicimiBul(adres) != KesmeBicimi.Yok);

    public static bool AralikSecilebilir(string adres, bool canli)
        => canli || KesmeBicimiBul(adres) != KesmeBicimi.Yok;

    /// <summary>
    /// Returns the first active recording whose address matches exactly, using ordinal comparison.
    /// </summary>
    public static (string Kimlik, long Bayt, int Saniye)? Aktif(string adres)
    {
        lock (_kilit)
        {
            Calisan? c = _aktif.Values.FirstOrDefault(x => string.Equals(x.Kayit.Adres, adres, StringComparison.Ordinal));
            return c == null ? null : (c.Kayit.Kimlik, c.Bayt, c.SaniyeGoster);
        }
    }

    public static (string Kimlik, long Bayt, int Saniye)? AktifKimlikle(string kimlik)
    {
        lock (_kilit)
            return _aktif.TryGetValue(kimlik, out Calisan? c) ? (c.Kayit.Kimlik, c.Bayt, c.SaniyeGoster) : null;
    }

    public static int AktifSayisi { get { lock (_kilit) return _aktif.Count; } }

    /// <summary>
    /// The license is checked first, so a limited license reports the license error even when the
    /// disk is also short of space.
    /// </summary>
    private static string? OnKontrol()
    {
        if (LisansServisi.SinirliKip) return "kayit_lisans_gerekli";
        if (BosAlan() < BaslangicEsigi) return "kayit_depolama_yetersiz";
        return null;
    }

    private static readonly string[] BilinenUzantilar = { ".ts", ".mp4", ".mkv", ".avi", ".mov", ".m4v", ".webm" };

    /// <summary>
    /// When the path has no root, or the drive query throws, long.MaxValue is returned, so the
    /// free-space checks pass instead of blocking recording.
    /// </summary>
    private static long BosAlan()
    {
        try
        {
            string? kok = Path.GetPathRoot(KayitDeposu.KayitKlasoru);
            return string.IsNullOrEmpty(kok) ? long.MaxValue : new DriveInfo(kok).AvailableFreeSpace;
        }
        catch { return long.MaxValue; }
    }

    private static KayitKaydi KayitOlustur(KayitIstegi i) => new()
    {
        Kimlik = Guid.NewGuid().ToString("N"),
        Ad = i.Ad,
        Adres = i.Adres,
        Tur = i.Tur,
        KaynakKimlik = i.KaynakKimlik,
        GorselAdres = i.GorselAdres,
        Kunye = i.Kunye,
        PlanBaslangic = i.PlanBaslangic,
        PlanBitis = i.PlanBitis,
    };

    /// <summary>
    /// A plain substring match, so ".m3u8" anywhere in the address, including in the query string,
    /// counts as HLS.
    /// </summary>
    private static bool HlsMi(string adres) =>
        adres.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);

    private enum KesmeBicimi { Yok, Bastan, Ortadan }

    /// <summary>
    /// Ortadan allows starting at a mid-stream offset; Bastan allows only an end cut, so
    /// AralikHesaplaAsync resets the start to 0; Yok allows no byte range at all. Empty addresses,
    /// addresses that do not parse and unknown extensions all fall back to Bastan.
    /// </summary>
    private static KesmeBicimi KesmeBicimiBul(string adres)
    {
        if (string.IsNullOrEmpty(adres)) return KesmeBicimi.Bastan;
        if (HlsMi(adres)) return KesmeBicimi.Ortadan;
        try
        {
            string uzanti = Path.GetExtension(new Uri(adres).AbsolutePath).ToLowerInvariant();
            if (uzanti == ".ts") return KesmeBicimi.Ortadan;
            if (uzanti == ".mp4" || uzanti == ".mov" || uzanti == ".m4v") return KesmeBicimi.Yok;
        }
        catch { }
        return KesmeBicimi.Bastan;
    }

    /// <summary>
    /// HLS segments are concatenated, so their recordings are always .ts; unknown or unparsable
    /// extensions also fall back to .ts.
    /// </summary>
    private static string Uzanti(string adres)
    {
        if (HlsMi(adres)) return ".ts";
        try
        {
            string u = Path.GetExtension(new Uri(adres).AbsolutePath).ToLowerInvariant();
            if (BilinenUzantilar.Contains(u)) return u;
        }
        catch { }
        return ".ts";
    }

    /// <summary>
    /// Characters that are invalid in file names become '_', the name is trimmed and cut to 60
    /// characters, and a timestamp is put in front: "Haber/Gece" becomes
    /// "yyyyMMdd_HHmmss_Haber_Gece.ts". If that file already exists, the first six characters of
    /// the id are appended; a failed existence check keeps the plain name.
    /// </summary>
    private static string DosyaAdi(KayitKaydi k)
    {
        char[] yasak = Path.GetInvalidFileNameChars();
        string temiz = new(k.Ad.Select(c => yasak.Contains(c) ? '_' : c).ToArray());
        temiz = temiz.Trim();
        if (temiz.Length > 60) temiz = temiz[..60];
        if (temiz.Length == 0) temiz = "kayit";
        string ek = Uzanti(k.Adres);
        string ana = $"{DateTime.Now:yyyyMMdd_HHmmss}_{temiz}";
        string ad = ana + ek;
        try
        {
            if (File.Exists(Path.Combine(KayitDeposu.KayitKlasoru, ad)))
            {
                string es = k.Kimlik.Length >= 6 ? k.Kimlik[..6] : k.Kimlik;
                ad = $"{DateTime.Now:yyyyMMdd_HHmmss}_{temiz}_{es}{ek}";
            }
        }
        catch { }
        return ad;
    }

    /// <summary>
    /// Only Baslat passes a request. Planned starts pass null, which leaves the start offset,
    /// target and total at 0, so those runs are bounded by PlanBitis alone.
    /// </summary>
    private static void Calistir(KayitKaydi kayit, KayitIstegi? istek)
    {
        Calisan calisan = new() { Kayit = kayit };
        if (istek != null)
        {
            calisan.BaslangicSaniye = Math.Max(0, istek.BaslangicSaniye);
            calisan.HedefSaniye = Math.Max(0, istek.HedefSaniye);
            calisan.ToplamSaniye = Math.Max(0, istek.ToplamSaniye);
        }
        // Seeding Bayt with the existing file length makes a resumed raw download ask for the
        // right offset and count the appended data correctly.
        try { if (kayit.DosyaYolu.Length > 0 && File.Exists(kayit.DosyaYolu)) calisan.Bayt = new FileInfo(kayit.DosyaYolu).Length; } catch { }
        if (kayit.PlanBitis is { } bitis)
        {
            TimeSpan kalan = bitis - DateTime.Now;
            // The run is stopped at PlanBitis by cancelling the token. An end time already in the
            // past still gets one second, and CalisAsync records the stop as Tamam.
            calisan.Cts.CancelAfter(kalan > TimeSpan.Zero ? kalan : TimeSpan.FromSeconds(1));
        }
        // The entry is registered before the task starts, so AktifMi and AktifSayisi already
        // report it when this method returns.
        lock (_kilit) _aktif[kayit.Kimlik] = calisan;
        DurumDegisti?.Invoke(kayit.Kimlik, KayitDurumu.Kaydediliyor);
        Task.Run(() => CalisAsync(calisan));
    }

    private static async Task CalisAsync(Calisan c)
    {
        // Only cancellation of this run's own token counts as a clean finish; an
        // OperationCanceledException from anywhere else reaches the general catch and is recorded
        // as Hata under its type name.
        CancellationToken token = c.Cts.Token;
        KayitDurumu durum = KayitDurumu.Tamam;
        string ayrinti = "";
        try
        {
            await using FileStream dosya = new(c.Kayit.DosyaYolu, FileMode.Append, FileAccess.Write,
                FileShare.Read, ParcaBoyu, true);
            // Append mode keeps bytes from earlier runs, and FileShare.Read lets other readers
            // open the file while it is being written.
            if (HlsMi(c.Kayit.Adres)) await HlsKaydetAsync(c, dosya, token);
            else await HamKaydetAsync(c, dosya, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { durum = KayitDurumu.Tamam; }
        catch (KayitHatasi k) { durum = KayitDurumu.Hata; ayrinti = k.Ayrinti; TaniServisi.Bildir("kayit", k.Ayrinti, "hata"); }
        catch (Exception e) { durum = KayitDurumu.Hata; ayrinti = e.GetType().Name;
            // The severity reported for unexpected exceptions comes from TaniServisi.SeviyeSec,
            // while KayitHatasi failures are always reported as "hata".
            TaniServisi.Bildir("kayit", e.GetType().Name, TaniServisi.SeviyeSec(e)); }
        finally { Bitir(c, durum, ayrinti); }
    }

    /// <summary>
    /// The final size is read back from disk. A Tamam run with zero bytes becomes Hata "bos", its
    /// file is deleted and Dosya is cleared, so no empty entry points at a missing file.
    /// </summary>
    private static void Bitir(Calisan c, KayitDurumu durum, string ayrinti)
    {
        lock (_kilit) _aktif.Remove(c.Kayit.Kimlik);
        KayitKaydi k = c.Kayit;
        try { if (File.Exists(k.DosyaYolu)) c.Bayt = new FileInfo(k.DosyaYolu).Length; } catch { }
        if (durum == KayitDurumu.Tamam && c.Bayt <= 0)
        {
            durum = KayitDurumu.Hata;
            ayrinti = "bos";
            try { if (k.Dosya.Length > 0 && File.Exists(k.DosyaYolu)) File.Delete(k.DosyaYolu); k.Dosya = ""; } catch { }
        }
        k.Durum = durum;
        k.HataAyrinti = ayrinti;
        k.Bitis = DateTime.Now;
        k.SureSaniye = KatalogSuresi(c);
        k.BoyutBayt = c.Bayt;
        KayitDeposu.Kaydet(k);
        try { c.Cts.Dispose(); } catch { }
        DurumDegisti?.Invoke(k.Kimlik, durum);
    }

    /// <summary>
    /// With HedefSaniye 600 and 615 seconds shown, the stored duration is 600. Without a usable
    /// range it is not clamped, and a result of zero falls back to elapsed wall-clock seconds.
    /// </summary>
    private static int KatalogSuresi(Calisan c)
    {
        int gercek = c.SaniyeGoster;
        int sinirli = c.HedefSaniye > 0 && !c.AralikKurulamadi ? Math.Min(gercek, c.HedefSaniye) : gercek;
        return sinirli > 0 ? sinirli : c.GecenSaniye;
    }

    /// <summary>
    /// Called after every write. With BaytSaniye 1,000,000 and Bayt 20,000,000, IcerikSaniye
    /// becomes 20. The disk check throws KayitHatasi, so low space ends the run without a retry.
    /// </summary>
    private static void Yazildi(Calisan c, int n)
    {
        c.Bayt += n;
        if (c.BaytSaniye > 0) c.IcerikSaniye = c.Bayt / c.BaytSaniye;
        DateTime simdi = DateTime.Now;
        if ((simdi - c.SonIlerleme).TotalSeconds >= 1) { c.SonIlerleme = simdi; Ilerleme?.Invoke(c.Kayit.Kimlik, c.Bayt, c.SaniyeGoster); }
        if ((simdi - c.SonKatalogYazimi).TotalSeconds >= KatalogYazAraligiSn)
        {
            c.SonKatalogYazimi = simdi;
            c.Kayit.BoyutBayt = c.Bayt;
            c.Kayit.SureSaniye = KatalogSuresi(c);
            KayitDeposu.Kaydet(c.Kayit);
        }
        if ((simdi - c.SonDiskDenetimi).TotalSeconds >= 2)
        {
            c.SonDiskDenetimi = simdi;
            if (BosAlan() < SirasindaEsigi) throw new KayitHatasi("disk");
        }
    }

    /// <summary>
    /// Client errors are treated as permanent, apart from 408 and 429, which are worth retrying
    /// like server errors.
    /// </summary>
    private static bool KesinHttpHatasi(int kod)
    {
        return kod >= 400 && kod < 500 && kod != 408 && kod != 429;
    }

    /// <summary>
    /// A Range header is sent only when there is a positive start or an end, so a start of 0 with
    /// an end of 999 sends bytes=0-999. Only the headers are awaited, and the caller owns and
    /// disposes the response.
    /// </summary>
    private static async Task<HttpResponseMessage> IstekAsync(Uri adres, long? baslangicBayt, long? bitisBayt, CancellationToken token)
    {
        using HttpRequestMessage istek = new(HttpMethod.Get, adres);
        if ((baslangicBayt is > 0) || bitisBayt is >= 0)
            istek.Headers.Range = new RangeHeaderValue(baslangicBayt ?? 0, bitisBayt);
        HttpResponseMessage yanit = await _http.SendAsync(istek, HttpCompletionOption.ResponseHeadersRead, token);
        if (!yanit.IsSuccessStatusCode)
        {
            int kod = (int)yanit.StatusCode;
            yanit.Dispose();
            // Permanent codes raise KayitHatasi, which stops the run; other codes raise
            // HttpRequestException, which the callers retry.
            if (KesinHttpHatasi(kod)) throw new KayitHatasi("http " + kod);
            throw new HttpRequestException("http " + kod);
        }
        return yanit;
    }

    /// <summary>
    /// Example: a 3,600,000,000-byte file with ToplamSaniye 3600 gives 1,000,000 B/s.
    /// BaslangicSaniye 600 then gives AralikBasla 600,000,000, and HedefSaniye 300 gives
    /// AralikBitir 899,999,999.
    /// </summary>
    private static async Task AralikHesaplaAsync(Calisan c, Uri adres, CancellationToken token)
    {
        KesmeBicimi bicim = KesmeBicimiBul(c.Kayit.Adres);
        if (bicim != KesmeBicimi.Ortadan) c.BaslangicSaniye = 0;
        if (c.HedefSaniye <= 0 && c.BaslangicSaniye <= 0) return;
        // With no cuttable format or no known total there is no byte range; the flag is set only
        // when a target duration was actually asked for.
        if (bicim == KesmeBicimi.Yok || c.ToplamSaniye <= 0) { c.AralikKurulamadi = c.HedefSaniye > 0; return; }
        long toplam = await ToplamBaytAsync(adres, token);
        if (toplam <= 0) { if (c.HedefSaniye > 0) { c.AralikKurulamadi = true; TaniServisi.Bildir("kayit", "aralik", "hata"); } return; }
        double baytSaniye = (double)toplam / c.ToplamSaniye;
        if (baytSaniye <= 0) return;
        c.BaytSaniye = baytSaniye;
        long baslangic = (long)(c.BaslangicSaniye * baytSaniye);
        // A start at or past the end of the file falls back to the beginning rather than asking
        // for an empty range.
        if (baslangic < 0 || baslangic >= toplam) baslangic = 0;
        c.AralikBasla = baslangic;
        if (c.HedefSaniye <= 0) return;
        long bitis = baslangic + (long)(c.HedefSaniye * baytSaniye) - 1;
        c.AralikBitir = Math.Min(bitis, toplam - 1);
        // An end that does not lie past the start cannot form a usable range, so the download
        // stays open-ended and the duration is not clamped.
        if (c.AralikBitir <= baslangic) { c.AralikBitir = -1; c.AralikKurulamadi = true; }
    }

    /// <summary>
    /// Probes with bytes=0-0 and prefers the total from Content-Range; a server that ignores ranges
    /// still reports the full Content-Length. Any failure gives 0, except cancellation of the run
    /// itself.
    /// </summary>
    private static async Task<long> ToplamBaytAsync(Uri adres, CancellationToken token)
    {
        try
        {
            using CancellationTokenSource zaman = CancellationTokenSource.CreateLinkedTokenSource(token);
            zaman.CancelAfter(ListeZamanAsimiMs);
            using HttpRequestMessage istek = new(HttpMethod.Get, adres);
            istek.Headers.Range = new RangeHeaderValue(0, 0);
            using HttpResponseMessage yanit = await _http.SendAsync(istek, HttpCompletionOption.ResponseHeadersRead, zaman.Token);
            if (!yanit.IsSuccessStatusCode) return 0;
            return yanit.Content.Headers.ContentRange?.Length ?? yanit.Content.Headers.ContentLength ?? 0;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { return 0; }
    }

    /// <summary>
    /// Live streams are requested without any Range header and reconnected after they end; other
    /// content is resumed by byte offset until the range is complete.
    /// </summary>
    private static async Task HamKaydetAsync(Calisan c, FileStream dosya, CancellationToken token)
    {
        System.Uri adres = new(c.Kayit.Adres);
        bool canli = c.Kayit.Tur == CyteNia.Modeller.IcerikTuru.Canli;
        if (!canli)
        {
            await AralikHesaplaAsync(c, adres, token);
        }
        // The total bytes wanted: 899,999,999 - 600,000,000 + 1 = 300,000,000; 0 means unbounded.
        long hedefUzunluk = c.AralikBitir >= 0 ? c.AralikBitir - c.AralikBasla + 1 : 0;
        int deneme = 0;
        while (true)
        {
            long oncekiBayt = c.Bayt;
            try
            {
                // If a download drops after 50,000,000 bytes of the range above, the next request
                // starts at 650,000,000.
                long baslaBayt = c.AralikBasla + c.Bayt;
                using HttpResponseMessage yanit = await IstekAsync(adres, canli ? (long?)null : baslaBayt,
                    !canli && c.AralikBitir >= 0 ? c.AralikBitir : null, token);
                // A resume answered with a plain 200 would start from byte zero and not line up
                // with the file, so it is treated as a permanent "aralik" error.
                if (!canli && baslaBayt > 0 && yanit.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    throw new KayitHatasi("aralik");
                using Stream govde = await yanit.Content.ReadAsStreamAsync(token);
                await KopyalaAsync(c, govde, dosya, hedefUzunluk, token);
                if (!canli)
                {
                    // With no length target, a cleanly finished body means the content is
                    // complete.
                    if (hedefUzunluk <= 0 || c.Bayt >= hedefUzunluk) return;
                    // A body that ended early without giving any new bytes is thrown into the
                    // retry handling below.
                    if (c.Bayt <= oncekiBayt) throw new EndOfStreamException();
                    deneme = 0;
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                    continue;
                }
                // A live stream that gave data reconnects after one second with its failure count
                // reset; one that gave nothing counts as a failed attempt.
                if (c.Bayt > oncekiBayt) { deneme = 0; await Task.Delay(TimeSpan.FromSeconds(1), token); continue; }
                throw new EndOfStreamException();
            }
            catch (KayitHatasi) { throw; }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                // Only consecutive attempts without progress count: the fourth in a row ends the
                // run with the exception's type name.
                if (c.Bayt > oncekiBayt) deneme = 0;
                if (++deneme > YenidenDenemeUst) throw new KayitHatasi(e.GetType().Name);
                await Task.Delay(TimeSpan.FromSeconds(YenidenDenemeSn), token);
            }
        }
    }

    /// <summary>
    /// sinir is compared with c.Bayt, which already includes bytes from earlier attempts: with
    /// sinir 300,000,000, Bayt 299,990,000 and a 65,536-byte read, only 10,000 bytes are written.
    /// </summary>
    private static async Task KopyalaAsync(Calisan c, Stream kaynak, FileStream hedef, long sinir, CancellationToken token)
    {
        byte[] tampon = new byte[ParcaBoyu];
        while (true)
        {
            int n;
            using (CancellationTokenSource oku = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Every read gets its own 30-second limit linked to the run token; a timeout
                // becomes TimeoutException, so the callers retry instead of treating it as a stop
                // request.
                oku.CancelAfter(OkumaZamanAsimiMs);
                try { n = await kaynak.ReadAsync(tampon, oku.Token); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                { throw new TimeoutException(); }
            }
            if (n <= 0) { await hedef.FlushAsync(token); return; }
            if (sinir > 0 && c.Bayt + n > sinir) n = (int)(sinir - c.Bayt);
            if (n <= 0) { await hedef.FlushAsync(token); return; }
            await hedef.WriteAsync(tampon.AsMemory(0, n), token);
            Yazildi(c, n);
            if (sinir > 0 && c.Bayt >= sinir) break;
        }
        await hedef.FlushAsync(token);
    }

    /// <summary>
    /// Timeouts become TimeoutException, which keeps them apart from user cancellation in the
    /// callers' filters.
    /// </summary>
    private static async Task<string> ListeIndirAsync(Uri adres, CancellationToken token)
    {
        using CancellationTokenSource zaman = CancellationTokenSource.CreateLinkedTokenSource(token);
        zaman.CancelAfter(ListeZamanAsimiMs);
        try
        {
            using HttpResponseMessage yanit = await IstekAsync(adres, null, null, zaman.Token);
            return await yanit.Content.ReadAsStringAsync(zaman.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException(); }
    }

    /// <summary>
    /// Each segment gets 60 seconds and is read into memory whole before it is written.
    /// </summary>
    private static async Task<byte[]> ParcaIndirAsync(Uri adres, CancellationToken token)
    {
        using CancellationTokenSource zaman = CancellationTokenSource.CreateLinkedTokenSource(token);
        zaman.CancelAfter(60000);
        try
        {
            using HttpResponseMessage yanit = await IstekAsync(adres, null, null, zaman.Token);
            return await yanit.Content.ReadAsByteArrayAsync(zaman.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException(); }
    }

    /// <summary>
    /// Trimming after splitting on '\n' also removes the '\r' of CRLF line endings.
    /// </summary>
    private static IEnumerable<string> Satirlar(string liste)
        => liste.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0);

    /// <summary>
    /// Parses the attribute list after the colon, ignoring commas inside quotes. The loop runs to
    /// Length inclusive so the last attribute is handled too: CODECS="avc1,mp4a",BANDWIDTH=1280000
    /// gives 1280000, and a missing BANDWIDTH gives 0.
    /// </summary>
    private static long BantOku(string satir)
    {
        int ci = satir.IndexOf(':');
        if (ci < 0) return 0;
        string ozellikler = satir[(ci + 1)..];
        bool tirnakta = false;
        int bas = 0;
        for (int i = 0; i <= ozellikler.Length; i++)
        {
            if (i < ozellikler.Length)
            {
                if (ozellikler[i] == '"') { tirnakta = !tirnakta; continue; }
                if (ozellikler[i] != ',' || tirnakta) continue;
            }
            string ozellik = ozellikler[bas..i];
            bas = i + 1;
            int esit = ozellik.IndexOf('=');
            if (esit >= 0 && ozellik[..esit].Trim().Equals("BANDWIDTH", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(ozellik[(esit + 1)..].Trim(), out long bant))
                return bant;
        }
        return 0;
    }

    /// <summary>
    /// Each STREAM-INF line applies to the next non-comment line, which is resolved against the
    /// list address. The highest bandwidth wins and ties keep the earlier variant; a variant
    /// without BANDWIDTH still beats no choice, since 0 &gt; -1.
    /// </summary>
    private static Uri? EnYuksekBant(string liste, Uri listeAdresi)
    {
        Uri? en = null;
        long enBant = -1, sonBant = -1;
        foreach (string s in Satirlar(liste))
        {
            if (s.StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
            {
                sonBant = BantOku(s);
                continue;
            }
            if (s.StartsWith('#') || sonBant < 0) continue;
            if (Uri.TryCreate(listeAdresi, s, out Uri? uri) && sonBant > enBant)
            {
                enBant = sonBant;
                en = uri;
            }
            sonBant = -1;
        }
        return en;
    }

    /// <summary>
    /// "#EXTINF:6.006,Title" gives 6.006; values that do not parse, and values that are not
    /// positive, give 0.
    /// </summary>
    private static double ExtinfOku(string satir)
    {
        int ci = satir.IndexOf(':');
        if (ci < 0) return 0;
        string deger = satir[(ci + 1)..];
        int virgul = deger.IndexOf(',');
        if (virgul >= 0) deger = deger[..virgul];
        return double.TryParse(deger.Trim(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double sure) && sure > 0 ? sure : 0;
    }

    /// <summary>
    /// Quoted values end at the next quote, so URI="init.mp4",BYTERANGE=... gives init.mp4;
    /// unquoted values end at the first comma, and an empty quoted value gives "".
    /// </summary>
    private static string BaslatmaUri(string satir)
    {
        int ci = satir.IndexOf("URI=", StringComparison.OrdinalIgnoreCase);
        if (ci < 0) return "";
        string deger = satir[(ci + 4)..].TrimStart();
        if (deger.StartsWith('"'))
        {
            int kapanis = deger.IndexOf('"', 1);
            return kapanis > 1 ? deger[1..kapanis] : "";
        }
        int virgul = deger.IndexOf(',');
        return (virgul >= 0 ? deger[..virgul] : deger).Trim();
    }

    private readonly record struct HlsParca(Uri Adres, double Sure);

    /// <summary>
    /// Each segment line takes the duration of the latest EXTINF, which is then reset, so a segment
    /// with no EXTINF of its own gets 0. When several MAP lines appear, the last one wins, and a
    /// TARGETDURATION that does not parse gives 0.
    /// </summary>
    private static void MedyaListesiniCoz(string liste, Uri listeAdresi, out List<HlsParca> parcalar, out bool bitti, out int hedefSure, out Uri? baslatma)
    {
        parcalar = new List<HlsParca>();
        bitti = false;
        hedefSure = 0;
        baslatma = null;
        double sonSure = 0;
        foreach (string s in Satirlar(liste))
        {
            if (s.StartsWith("#EXT-X-ENDLIST", StringComparison.OrdinalIgnoreCase))
            {
                bitti = true;
                continue;
            }
            if (s.StartsWith("#EXT-X-MAP:", StringComparison.OrdinalIgnoreCase))
            {
                string harita = BaslatmaUri(s);
                if (harita.Length > 0 && Uri.TryCreate(listeAdresi, harita, out Uri? haritaUri)) baslatma = haritaUri;
                continue;
            }
            if (s.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                sonSure = ExtinfOku(s);
                continue;
            }
            if (s.StartsWith("#EXT-X-TARGETDURATION:", StringComparison.OrdinalIgnoreCase))
            {
                _ = double.TryParse(s["#EXT-X-TARGETDURATION:".Length..],
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double hedef);
                hedefSure = (int)Math.Ceiling(hedef);
                continue;
            }
            if (s.StartsWith('#')) continue;   // PROGRAM-DATE-TIME, VERSION, MEDIA-SEQUENCE ve benzerleri
            if (Uri.TryCreate(listeAdresi, s, out Uri? uri)) parcalar.Add(new HlsParca(uri, sonSure));
            sonSure = 0;
        }
    }

    /// <summary>
    /// The playlist is checked and, if it lists variants, swapped for the highest-bandwidth one;
    /// then segments are appended in list order and the list is refreshed until ENDLIST, the target
    /// duration, cancellation or too many failures.
    /// </summary>
    private static async Task HlsKaydetAsync(Calisan c, FileStream dosya, CancellationToken token)
    {
        System.Uri listeAdresi = new(c.Kayit.Adres);
        string liste = await ListeIndirAsync(listeAdresi, token);
        if (!liste.TrimStart().StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            throw new KayitHatasi("hls bicim");
        // For a master list the variant is picked once, and every later refresh reads the variant
        // address.
        if (liste.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
        {
            listeAdresi = EnYuksekBant(liste, listeAdresi) ?? throw new KayitHatasi("hls bicim");
            liste = await ListeIndirAsync(listeAdresi, token);
            if (!liste.TrimStart().StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
                throw new KayitHatasi("hls bicim");
        }
        // The set gives fast lookups of segment URIs already handled, and the queue records the
        // order used to evict old ones.
        Queue<string> gorulenSira = new();
        HashSet<string> gorulen = new(StringComparer.Ordinal);
        string? yazilanBaslatma = null;
        int deneme = 0;
        while (true)
        {
            try
            {
                MedyaListesiniCoz(liste, listeAdresi, out List<HlsParca> parcalar, out bool bitti, out int hedefSure, out Uri? baslatma);
                // A first list with no segments and no ENDLIST is a format error; once segments
                // have been seen, an empty refresh is allowed.
                if (parcalar.Count == 0 && !bitti && gorulen.Count == 0) throw new KayitHatasi("hls bicim");
                // The initialization section is written once and again only when its URI changes.
                if (baslatma != null && !string.Equals(yazilanBaslatma, baslatma.AbsoluteUri, StringComparison.Ordinal))
                {
                    byte[] ilk = await ParcaIndirAsync(baslatma, token);
                    await dosya.WriteAsync(ilk, token);
                    Yazildi(c, ilk.Length);
                    yazilanBaslatma = baslatma.AbsoluteUri;
                }
                // konum sums durations within the current list to skip segments that end before
                // BaslangicSaniye. With 6-second segments and a start of 20, those ending at 6, 12
                // and 18 are skipped, the 18-24 one is downloaded, and skipped ones are still
                // marked as seen.
                double konum = 0;
                foreach ((Uri adresParca, double sureParca) in parcalar)
                {
                    token.ThrowIfCancellationRequested();
                    string anahtar = adresParca.AbsoluteUri;
                    double parcaBasla = konum;
                    konum += sureParca;
                    if (gorulen.Contains(anahtar)) continue;
                    if (c.BaslangicSaniye <= 0 || sureParca <= 0 || parcaBasla + sureParca > c.BaslangicSaniye)
                    {
                        byte[] parca = await ParcaIndirAsync(adresParca, token);
                        await dosya.WriteAsync(parca, token);
                        if (sureParca > 0) c.IcerikSaniye += sureParca;
                        Yazildi(c, parca.Length);
                    }
                    gorulen.Add(anahtar);
                    gorulenSira.Enqueue(anahtar);
                    // For live lists, only the last 64 segment URIs are remembered, or as many as
                    // the list holds when it is longer, which bounds memory without forgetting a
                    // segment the next refresh still lists. Lists marked with ENDLIST keep every
                    // URI because they are never re-read for new segments.
                    if (!bitti && gorulenSira.Count > Math.Max(HatirlananUriSayisi, parcalar.Count)) gorulen.Remove(gorulenSira.Dequeue());
                    // The target is checked only after a whole segment, so up to one segment more
                    // than the target may be written; KatalogSuresi clamps the stored duration.
                    if (c.HedefSaniye > 0 && c.IcerikSaniye >= c.HedefSaniye)
                    {
                        await dosya.FlushAsync(token);
                        return;
                    }
                }
                await dosya.FlushAsync(token);
                if (bitti) break;
                // Waits at least two seconds, or the list's target duration if that is longer,
                // before reading the list again.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, hedefSure)), token);
                liste = await ListeIndirAsync(listeAdresi, token);
                deneme = 0;
            }
            catch (KayitHatasi) { throw; }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                // After a failure the list is downloaded again; if that download also fails, the
                // previous list is parsed again, and its segments are skipped as already seen.
                if (++deneme > YenidenDenemeUst) throw new KayitHatasi(e.GetType().Name);
                await Task.Delay(TimeSpan.FromSeconds(YenidenDenemeSn), token);
                try { liste = await ListeIndirAsync(listeAdresi, token); }
                catch (KayitHatasi) { throw; }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch { }
            }
        }
    }
}
