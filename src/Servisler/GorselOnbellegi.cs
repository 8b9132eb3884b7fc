/*
 * Loads images into WPF Image controls through three layers: an in-memory LRU of decoded bitmaps,
 * a disk folder of raw bytes named by the address hash, and the network. Uygula shows a cached
 * placeholder first, then tries memory and skips addresses on the dead list. Otherwise it awaits
 * GetirAsync, which shares one GetirIcAsync task per address; that task reads disk or downloads,
 * decodes off the UI thread, writes bytes to disk and fills memory. Addresses that answered 404 or
 * 410 are kept in a set and appended to a file that is read back lazily. _kilit guards the memory,
 * order, dead and placeholder collections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyteNia.Arayuz;

namespace CyteNia.Servisler;

/// <summary>
/// Görsel önbelleği: bellek + disk.
///
/// — Bellekte: sınırlı sayıda öge (LRU); en eski kullanılan elden çıkar.
/// — Disk: dosya adı adresin SHA-256 özetinden üretilir; oturumlar arasında da kullanılır.
/// — Aynı adres aynı anda isteniyorsa tek ağ çağrısı paylaşılır.
/// — 404/410 kesin-yok sayılır: diske yazılır, sonraki açılışlarda da istenmez.
///
/// Sayaçlar günlüğe düşer.
/// </summary>
public static class GorselOnbellegi
{
    /// <summary>
    /// This is the maximum number of decoded bitmaps kept. When a new address would exceed it, the
    /// address at the tail of _sira is evicted.
    /// </summary>
    private const int BellekteEnFazla = 240;
    private const string OluDosya = "_yok3.txt";

    /// <summary>
    /// The folder is created on every access, so callers can read or write files without checking
    /// whether it exists.
    /// </summary>
    private static string Klasor
    {
        get
        {
            var d = Path.Combine(Gunluk.Klasor, "gorseller");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    private static readonly HttpClient _istemci;
    private static readonly object _kilit = new();
    /// <summary>
    /// Invariant: every key in _bellek also appears in _sira, with the most recently used address
    /// at the front. BellegeKoy, Onceliklendir and Temizle keep the two in step.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> _bellek = new();
    private static readonly LinkedList<string> _sira = new();
    // Kesin-yok (404/410) adresler.
    private static readonly HashSet<string> _olu = new();
    // Yer tutucular baş harf, boyut ve temaya göre bir kez üretilip saklanır.
    private static readonly Dictionary<string, BitmapSource> _yerTutucular = new();

    /// <summary>
    /// Tasks that are running, keyed by address only. An entry lives until the finally in
    /// GetirIcAsync removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<BitmapSource?>> _ucusta = new();

    private static int _sayacIstek;
    private static int _sayacBellek;
    private static int _sayacDisk;
    private static int _sayacAg;
    private static int _sayacOluAtlandi;
    private static int _sayacDusen;
    private static long _indirmeToplamMs;
    private static long _indirmeToplamBayt;
    private static int _indirmeSayisi;
    private static bool _oluOkundu;

    private static readonly char[] _ayirici = [' ', '-', '_', '.'];

    private static void OluYukle()
    {
        if (_oluOkundu)
        {
            return;
        }

        // The flag is set before the read, so a failed read leaves the list empty and is not
        // retried until Temizle resets it.
        _oluOkundu = true;
        try
        {
            var yol = Path.Combine(Klasor, OluDosya);
            if (!File.Exists(yol))
            {
                return;
            }

            var sayi = 0;
            foreach (var satir in File.ReadAllLines(yol))
            {
                if (satir.Length == 0)
                {
                    continue;
                }

                lock (_kilit)
                {
                    _olu.Add(satir);
                }

                sayi++;
            }

            Gunluk.Yaz("GORSEL KESIN-YOK listesi=" + sayi);
        }
        catch
        {
        }
    }

    private static void OluKaydet(string adres)
    {
        try
        {
            // Each dead address is appended as one line. Repeated lines collapse into the HashSet
            // when the file is loaded.
            File.AppendAllText(Path.Combine(Klasor, OluDosya), adres + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Görseli hedefe uygular: önce yer tutucu, sonra bellekte ya da diskte/ağda bulunursa görselin kendisi.
    /// </summary>
    public static async void Uygula(Image hedef, string adres, string ad, int enPx, int boyPx)
    {
        _sayacIstek++;
        // The Tag marks which item this Image now shows. It is compared after the await so a
        // reused control does not get an image meant for an earlier item.
        var anahtar = Anahtar(adres, ad);
        hedef.Tag = anahtar;
        // The placeholder goes in first, so the control shows initials even when the address is
        // empty, dead, or fails to load.
        hedef.Source = YerTutucuOnbellekli(ad, enPx, boyPx);
        if (string.IsNullOrWhiteSpace(adres))
        {
            return;
        }

        // The width test sends a wider request past a thumbnail. For example, a cached 120 px
        // bitmap does not serve a 480 px request; GetirIcAsync then decodes the disk bytes at 480
        // and replaces it. Later 120 px requests reuse that 480 px bitmap.
        lock (_kilit)
        {
            // A bitmap decoded narrower than this request (a thumbnail) is not reused for it.
            if (_bellek.TryGetValue(adres, out var hazir) && hazir.PixelWidth >= enPx)
            {
                _sayacBellek++;
                Onceliklendir(adres);
                hedef.Source = hazir;
                return;
            }
        }

        OluYukle();
        lock (_kilit)
        {
            if (_olu.Contains(adres))
            {
                _sayacOluAtlandi++;
                return;
            }
        }

        var gorsel = await GetirAsync(adres, enPx, boyPx);
        // A shared request for a smaller width gave a narrower bitmap: this width is decoded anew.
        if (gorsel != null && gorsel.PixelWidth < enPx) gorsel = await GetirIcAsync(adres, enPx, boyPx);
        // Null covers a dead address, all candidates failing, bytes that do not decode, and any
        // caught exception.
        if (gorsel == null)
        {
            _sayacDusen++;
            return;
        }

        // Galeri bu arada yeni listeyle yeniden kurulmuşsa bayat bilgi uygulamıyoruz.
        if (!Equals(hedef.Tag, anahtar))
        {
            return;
        }

        hedef.Source = gorsel;
    }

    /// <summary>
    /// Verilen adreslerin görsellerini önceden ısıtır; bellekte ya da kesin-yok listesinde olanlar atlanır.
    /// </summary>
    public static void Isit(IEnumerable<string> adresler, int enPx, int boyPx)
    {
        // Isit only warms the disk and memory caches and ignores the returned tasks. Unlike
        // Uygula, its memory check does not compare widths.
        OluYukle();
        foreach (var adres in adresler)
        {
            if (string.IsNullOrWhiteSpace(adres))
            {
                continue;
            }

            lock (_kilit)
            {
                if (_bellek.ContainsKey(adres) || _olu.Contains(adres))
                {
                    continue;
                }
            }

            // The task is not awaited. GetirIcAsync catches its own exceptions, so the task
            // completes with null rather than faulting.
            _ = GetirAsync(adres, enPx, boyPx);
        }
    }

    /// <summary>
    /// Aynı adres için tek ağ çağrısı — aynı anda gelen istekler bekleyen görevi paylaşır.
    /// </summary>
    private static Task<BitmapSource?> GetirAsync(string adres, int enPx, int boyPx) =>
        _ucusta.GetOrAdd(adres, a => GetirIcAsync(a, enPx, boyPx));

    private static async Task<BitmapSource?> GetirIcAsync(string adres, int enPx, int boyPx)
    {
        try
        {
            var yol = DiskYolu(adres);
            if (File.Exists(yol))
            {
                // Decoding runs on the thread pool. Coz freezes the bitmap, so the result can be
                // used on the UI thread.
                var disk = await Task.Run(() => Coz(File.ReadAllBytes(yol), enPx));
                if (disk != null)
                {
                    _sayacDisk++;
                    BellegeKoy(adres, disk);
                    return disk;
                }

                // Bozuk dosyayı bir daha paylaşmayalım, ağdan yeniden alınsın.
                try
                {
                    File.Delete(yol);
                }
                catch
                {
                }
            }

            // The timing starts before the first candidate, so failed attempts count toward the
            // average download time.
            var basla = Environment.TickCount64;
            byte[]? ham = null;
            foreach (var aday in Adaylar(adres))
            {
                try
                {
                    using var cevap = await _istemci.GetAsync(aday);
                    if (!cevap.IsSuccessStatusCode)
                    {
                        var code = (int)cevap.StatusCode;
                        if (code == 404 || code == 410)
                        {
                            lock (_kilit)
                            {
                                // The original address is marked dead, not the candidate that
                                // answered, because Uygula and Isit check the original address.
                                _olu.Add(adres);
                            }

                            OluKaydet(adres);
                            return null; // durum koduyla kesin: diğer adayları denemeye gerek yok
                        }

                        // Other error codes such as 403 or 500 are not remembered; the next
                        // candidate is tried, and a later request tries again.
                        continue;
                    }

                    ham = await cevap.Content.ReadAsByteArrayAsync();
                    break;
                }
                catch
                {
                }
            }

            // An empty body counts as a failure: it is not cached and not added to the download
            // stats.
            if (ham == null || ham.Length == 0)
            {
                return null;
            }

            _indirmeSayisi++;
            _indirmeToplamMs += Environment.TickCount64 - basla;
            _indirmeToplamBayt += ham.Length;
            _sayacAg++;

            var gorsel = await Task.Run(() =>
            {
                var cozuldu = Coz(ham, enPx);
                if (cozuldu != null)
                {
                    try
                    {
                        // The raw bytes, not the decoded bitmap, are written to disk, and only
                        // after they decode. A later request can therefore decode them at any
                        // width.
                        File.WriteAllBytes(yol, ham);
                    }
                    catch
                    {
                    }
                }

                return cozuldu;
            });
            if (gorsel != null)
            {
                BellegeKoy(adres, gorsel);
            }

            return gorsel;
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Gorsel alinamadi: " + ex.GetType().Name);
            return null;
        }
        finally
        {
            // Removing the entry lets the next request for this address start fresh, so it hits
            // memory or disk instead of a finished task.
            _ucusta.TryRemove(adres, out _);
        }
    }

    /// <summary>
    /// Denenecek adresler: önce adresin kendisi, http ise ardından https karşılığı.
    /// </summary>
    private static IEnumerable<string> Adaylar(string adres)
    {
        yield return adres;
        if (adres.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            yield return "https://" + adres[7..];
        }
    }

    /// <summary>
    /// Ham baytları dondurulmuş bir görsele çözer; enPx verilmişse o genişlikte çözülür. Hatada null.
    /// </summary>
    private static BitmapSource? Coz(byte[] ham, int enPx)
    {
        try
        {
            using var akis = new MemoryStream(ham);
            var sonuc = new BitmapImage();
            sonuc.BeginInit();
            // OnLoad reads all pixels during EndInit. This is required because the using block
            // disposes the stream when the method returns.
            sonuc.CacheOption = BitmapCacheOption.OnLoad;
            sonuc.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            if (enPx > 0)
            {
                // Setting only DecodePixelWidth scales the height to keep the aspect ratio. With
                // enPx 0 the image keeps its full size.
                sonuc.DecodePixelWidth = enPx;
            }

            sonuc.StreamSource = akis;
            sonuc.EndInit();
            sonuc.Freeze();
            return sonuc;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Storing an existing address replaces its bitmap and moves it to the front. Storing a 241st
    /// distinct address evicts the least recently used one from both collections.
    /// </summary>
    private static void BellegeKoy(string adres, BitmapSource gorsel)
    {
        lock (_kilit)
        {
            if (!_bellek.ContainsKey(adres))
            {
                _sira.AddFirst(adres);
            }

            _bellek[adres] = gorsel;
            Onceliklendir(adres);
            while (_sira.Count > BellekteEnFazla)
            {
                var eski = _sira.Last!.Value;
                _sira.RemoveLast();
                _bellek.Remove(eski);
            }
        }
    }

    /// <summary>
    /// Callers must hold _kilit. If the address is missing, it is added at the front instead of
    /// moved.
    /// </summary>
    private static void Onceliklendir(string adres)
    {
        var dugum = _sira.Find(adres);
        if (dugum == null)
        {
            _sira.AddFirst(adres);
            return;
        }

        _sira.Remove(dugum);
        _sira.AddFirst(dugum);
    }

    private static string DiskYolu(string adres)
    {
        // The 64 hex characters of the hash are cut to 32. The file name depends on the address
        // alone, not on the requested width.
        var ozet = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(adres))).Substring(0, 32);
        return Path.Combine(Klasor, ozet + ".img");
    }

    private static string Anahtar(string adres, string ad) => adres + "|" + ad;

    public static BitmapSource YerTutucuOnbellekli(string ad, int enPx, int boyPx)
    {
        // The theme is part of the key, so a theme change renders new placeholders. For example,
        // "ayşe yılmaz" at 64×64 in the dark theme gives "AY|64x64|k".
        var anahtar = BasHarfler(ad) + "|" + enPx + "x" + boyPx + "|" + (Tema.KoyuMu ? "k" : "a");
        lock (_kilit)
        {
            if (_yerTutucular.TryGetValue(anahtar, out var hazir))
            {
                return hazir;
            }
        }

        var yapilan = YerTutucu(ad, enPx, boyPx);
        lock (_kilit)
        {
            _yerTutucular[anahtar] = yapilan;
        }

        return yapilan;
    }

    private static BitmapSource YerTutucu(string ad, int enPx, int boyPx)
    {
        // Sizes below 8 px are raised to 8 for drawing; the cache key still uses the requested
        // size.
        if (enPx < 8)
        {
            enPx = 8;
        }

        if (boyPx < 8)
        {
            boyPx = 8;
        }

        var gorsel = new DrawingVisual();
        using (var baglam = gorsel.RenderOpen())
        {
            var alan = new Rect(0, 0, enPx, boyPx);
            baglam.DrawRoundedRectangle(Tema.Firca(Tema.Panel),
                new System.Windows.Media.Pen(Tema.Firca(Tema.Hairline), 1), alan, 0, 0);

            var yazi = new FormattedText(BasHarfler(ad), CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                    System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold,
                    System.Windows.FontStretches.Normal),
                Math.Max(11, Math.Min(enPx, boyPx) * 0.34),
                Tema.Firca(Tema.Yazi), 1.0);
            baglam.DrawText(yazi, new System.Windows.Point((enPx - yazi.Width) / 2, (boyPx - yazi.Height) / 2));
        }

        // At 96 DPI, pixel size equals the device-independent size used for drawing.
        var sonuc = new RenderTargetBitmap(enPx, boyPx, 96, 96, PixelFormats.Pbgra32);
        sonuc.Render(gorsel);
        sonuc.Freeze();
        return sonuc;
    }

    private static string BasHarfler(string ad)
    {
        if (string.IsNullOrWhiteSpace(ad))
        {
            return "?";
        }

        // Words are split on space, '-', '_' and '.', and the first letters of the first two words
        // are kept. For example, "mehmet-ali" gives "MA". A name made only of separators gives
        // "?".
        var kelimeler = ad.Split(_ayirici, StringSplitOptions.RemoveEmptyEntries);
        if (kelimeler.Length == 0)
        {
            return "?";
        }

        var iki = kelimeler[0].Substring(0, 1);
        if (kelimeler.Length > 1)
        {
            iki += kelimeler[1].Substring(0, 1);
        }

        // Turkish casing maps "i" to "İ", so "ibrahim" gives "İ".
        return iki.ToUpper(new CultureInfo("tr-TR"));
    }

    public static void Temizle()
    {
        lock (_kilit)
        {
            _bellek.Clear();
            _sira.Clear();
            _olu.Clear();
            _yerTutucular.Clear();
        }

        // Resetting the flag makes the next use read the dead list again. The file is deleted just
        // after, so that read finds nothing.
        _oluOkundu = false;
        try
        {
            foreach (var f in Directory.GetFiles(Klasor))
            {
                File.Delete(f);
            }
        }
        catch
        {
        }
    }

    public static void SayaclariYaz()
    {
        // Integer division is used: 3 downloads totalling 900 ms give 300 ms, and the byte total
        // is shown in whole kilobytes.
        var ort = _indirmeSayisi > 0 ? _indirmeToplamMs / _indirmeSayisi : 0;
        Gunluk.Yaz($"GORSEL istek={_sayacIstek} bellek={_sayacBellek} disk={_sayacDisk} ag={_sayacAg} " +
                   $"olu-atlandi={_sayacOluAtlandi} dusen={_sayacDusen} " +
                   $"indirme={_indirmeSayisi} ort={ort}ms toplam={_indirmeToplamBayt / 1024}KB");
    }

    static GorselOnbellegi()
    {
        // One shared client allows up to 12 connections per host and recycles pooled connections
        // after 5 minutes. The 10-second timeout applies to each candidate request.
        _istemci = new HttpClient(new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 12,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.All,
        })
        {
            Timeout = TimeSpan.FromSeconds(10),
        };
    }
}
