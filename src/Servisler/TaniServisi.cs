/*
 * Collects diagnostic events as one-line JSON records in a capped queue file on disk and posts
 * them one by one to a central endpoint whose address comes from settings. Baslat hooks the
 * process, task, WPF, dispatcher and WinForms exception events into Cokme, checks whether the last
 * session ended during playback, and then starts a send. Kaydet and GonderAsync share the queue
 * file under _kilit, so a send removes only the lines it actually delivered or that were refused.
 * When the off flag is set, both stop recording and sending, while callers can still invoke
 * everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CyteNia.Servisler;

/// <summary>
/// Uygulama tanılama kanalı. Kurulum/çökme olaylarını zaman damgası ile diskteki kuyruğa yazar
/// ve kuyruğu merkeze gönderir.
/// </summary>
public static class TaniServisi
{
    private const string AnahtarKapali = "tani_kapali";
    private const string AnahtarSonGonderilen = "tani_son_gonderilen";
    private const string AnahtarOynatmaAcik = "oynatma_acik";

    private static string MerkezUcu => Ayarlar.Metin("tani_adresi", "https://erp.example/api/player-hesap/hata");

    private const int KuyrukUst = 30;
    private const int SonGonderilenUst = 10;

    public const string SeviyeBilgi = "bilgi";
    public const string SeviyeHata = "hata";
    public const string SeviyeCokme = "cokme";

    public static bool Kapali => Ayarlar.Bayrak(AnahtarKapali, false);

    public static void KapaliYaz(bool kapali) => Ayarlar.BayrakYaz(AnahtarKapali, kapali);

    private static string KuyrukYolu => Path.Combine(Gunluk.Klasor, "tani_kuyruk.jsonl");

    private static bool _kuruldu;
    private static Exception? _sonCokme;
    private static bool _sonCokmeOlumcul;
    private static readonly object _kilit = new();
    private static readonly HashSet<string> _birKez = new();

    private static DateTime _sonCokmeAn = DateTime.MinValue;
    private static DateTime _sonGonderim = DateTime.MinValue;
    private static bool _gonderimHatasiYazildi;

    public static void Baslat()
    {
        // Hooks are attached only once per process; a second call returns before any handler is
        // added twice.
        if (_kuruldu) return;
        _kuruldu = true;

        try
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Cokme(e.ExceptionObject as Exception, "appdomain");
            TaskScheduler.UnobservedTaskException += (_, e) => Cokme(e.Exception, "gorev");
            if (System.Windows.Application.Current != null)
                System.Windows.Application.Current.DispatcherUnhandledException += (_, e) =>
                {
                    Cokme(e.Exception, "arayuz");
                };
            else
                Kaydet("tani-kurulum", "arayuz-kanca-yok", SeviyeBilgi);
            Dispatcher.CurrentDispatcher.UnhandledException += (_, e) => Cokme(e.Exception, "dispatcher");
            System.Windows.Forms.Application.ThreadException += (_, e) =>
            {
                Cokme(e.Exception, "winforms");
                // Besides recording the crash, a WinForms thread exception shows a generic error
                // message; any failure of that message is swallowed.
                try { CyteNia.Arayuz.Pencere.Bilgi(DilServisi.M("uygulama_adi"), DilServisi.M("hata_bilinmeyen")); } catch { }
            };
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Tani kancalari: " + ex.GetType().Name);
            Kaydet("tani-kurulum", "kanca-kurulamadi " + ex.GetType().Name, SeviyeHata);
        }

        // The previous session is checked before the send, so a crash line it writes goes out in
        // the same send.
        OncekiOturumuDenetle();
        GonderAsync();
    }

    /// <summary>
    /// Oynatma bayrağı açık kaldıysa son oturum oynatma sırasında sonlandırılmış demektir.
    /// Hiçbir istisna kancası bunu yakalamaz; bu yüzden açılışta raporlanır.
    /// </summary>
    private static void OncekiOturumuDenetle()
    {
        try
        {
            if (!Ayarlar.Bayrak(AnahtarOynatmaAcik, false)) return;
            // The flag is cleared before the line is written, so the same unfinished session is
            // not reported again on later startups.
            Ayarlar.BayrakYaz(AnahtarOynatmaAcik, false);
            Kaydet(SeviyeCokme, "onceki oturum oynatmada [cikis]", SeviyeCokme);
        }
        catch { /* tanılama asla uygulamayı düşürmez */ }
    }

    /// <summary>
    /// Oynatma durumunu bayrağa işle. Oynatma başlarken açılır, çıkışta kapanır;
    /// sarkan bayrak bir sonraki açılışta çökme sayılır.
    /// </summary>
    public static void OynatmaAcikYaz(bool acik)
    {
        try { Ayarlar.BayrakYaz(AnahtarOynatmaAcik, acik); } catch { }
    }

    public static bool OynatmaAcik
    {
        get { try { return Ayarlar.Bayrak(AnahtarOynatmaAcik, false); } catch { return false; } }
    }

    /// <summary>
    /// Çöküşü kuyruğa yazar. Ardışık kancaların aynı istisnayı birden iletmesi bastırılır;
    /// iki saniye içinde peş peşe gelen ölümcül çöküşler tek sinyaldir.
    /// </summary>
    public static void Cokme(Exception? ex, string kaynak)
    {
        if (ex is null) return;
        // An AggregateException is unwrapped to its inner exception, so the task hook and the
        // other hooks see the same object and the reference check below can match it.
        Exception kok = ex is AggregateException ae && ae.InnerException is not null ? ae.InnerException : ex;
        // Only the appdomain, UI and dispatcher sources count as fatal; "gorev" and "winforms"
        // never take part in the two-second rule.
        bool olumcul = kaynak is "appdomain" or "arayuz" or "dispatcher";
        lock (_kilit)
        {
            DateTime simdi = DateTime.UtcNow;
            if (ReferenceEquals(_sonCokme, kok)) return;
            // For example, a fatal crash at t=0 followed by a different fatal exception at t=1.5 s
            // is dropped, while one at t=2.5 s is recorded.
            if (olumcul && _sonCokmeOlumcul && simdi - _sonCokmeAn < TimeSpan.FromSeconds(2)) return;
            _sonCokme = kok;
            _sonCokmeAn = simdi;
            _sonCokmeOlumcul = olumcul;
        }
        Kaydet(SeviyeCokme, $"{kok.GetType().Name} @ {IlkCerceve(kok)} [{kaynak}]", SeviyeCokme);
    }

    /// <summary>
    /// Ağ, zaman aşımı ve iptal kaynaklı istisnalar bilgi seviyesindedir; diğerleri hatadır.
    /// </summary>
    public static string SeviyeSec(Exception ex)
    {
        // The whole InnerException chain is walked, so a network error wrapped inside another
        // exception still counts as info level.
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is HttpRequestException or TaskCanceledException or OperationCanceledException or SocketException or WebException) return SeviyeBilgi;
        return SeviyeHata;
    }

    /// <summary>İlk sefer true; aynı anahtar sonraki çağrılarda false döner.</summary>
    public static bool BirKez(string anahtar)
    {
        lock (_kilit) return _birKez.Add(anahtar);
    }

    /// <summary>
    /// Olayı kuyruğa yazar; son gönderimden beş saniyeden fazla geçtiyse kuyruğu gönderir.
    /// </summary>
    public static void Bildir(string olay, string ayrinti, string seviye = SeviyeHata)
    {
        Kaydet(olay, ayrinti, seviye);
        // _sonGonderim is set at the start of GonderAsync, so reports arriving within five seconds
        // of a send only queue and wait for the next one.
        if (!Kapali && DateTime.UtcNow - _sonGonderim > TimeSpan.FromSeconds(5)) GonderAsync();
    }

    /// <summary>
    /// Yakalanan istisnanın sınıf adını (varsa iç istisnanınkiyle birlikte) bildirir.
    /// </summary>
    public static void Bildir(string olay, Exception ex, string seviye = SeviyeHata)
        => Bildir(olay, ex.GetType().Name + (ex.InnerException != null ? "/" + ex.InnerException.GetType().Name : ""), seviye);

    private static void Kaydet(string olay, string ayrinti, string seviye)
    {
        // Every field is built even when the queue write later fails, and any failure here is
        // swallowed.
        if (Kapali) return;
        try
        {
            var satir = new JsonObject
            {
                ["takipKodu"] = LisansServisi.EslestirmeAnahtari(),
                ["seviye"] = seviye,
                ["olay"] = olay,
                ["ayrinti"] = Suz(ayrinti),
                ["platform"] = "windows",
                ["surum"] = GuncellemeServisi.MevcutSurum(),
                ["cihaz"] = Suz($"Windows {Environment.OSVersion.Version} · {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}"),
                ["dil"] = DilServisi.EtkinKod(),
                ["olusma"] = DateTime.UtcNow.ToString("o")
            }.ToJsonString();
            // The whole file is read, extended, trimmed and rewritten under the lock, so appends
            // from several threads and the send's reconciliation never interleave.
            lock (_kilit)
            {
                string yol = KuyrukYolu;
                Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
                var satirlar = File.Exists(yol) ? File.ReadAllLines(yol).ToList() : new List<string>();
                satirlar.Add(satir);
                Buda(satirlar);
                File.WriteAllLines(yol, satirlar);
            }
        }
        catch { /* tanılama asla uygulamayı düşürmez */ }
    }

    /// <summary>Kuyruk üst sınırı aşılınca önce bilgi seviyesindeki, yoksa en eski satır atılır.</summary>
    private static void Buda(List<string> satirlar)
    {
        while (satirlar.Count > KuyrukUst)
        {
            // The match relies on ToJsonString writing compact JSON with no spaces. For example,
            // with 31 lines and the first info line at index 5, that line is removed and 30
            // remain; with no info line, index 0 goes.
            int indis = satirlar.FindIndex(s => s.Contains("\"seviye\":\"bilgi\"", StringComparison.Ordinal));
            satirlar.RemoveAt(indis >= 0 ? indis : 0);
        }
    }

    private static async Task GonderAsync()
    {
        if (Kapali) return;
        // The timestamp is taken before reading, so the throttle in Bildir applies even when the
        // queue turns out to be empty.
        _sonGonderim = DateTime.UtcNow;
        List<string> satirlar;
        try
        {
            lock (_kilit)
            {
                if (!File.Exists(KuyrukYolu)) return;
                // A snapshot is taken under the lock, but posting runs outside it so that Kaydet
                // is not blocked during network calls.
                satirlar = File.ReadAllLines(KuyrukYolu).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            }
        }
        catch (Exception ex) { Gunluk.Uyari("Tani kuyrugu okunamadi: " + ex.GetType().Name); return; }
        if (satirlar.Count == 0) return;

        var kalan = new List<string>(satirlar);
        var gonderilen = new List<string>();
        int reddedilenKod = 0;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("CyteNia (Windows)");
            // Each line is posted as its own request, in file order, until the first failure.
            foreach (string satir in satirlar)
            {
                using var icerik = new StringContent(satir, Encoding.UTF8, "application/json");
                using var cevap = await http.PostAsync(MerkezUcu, icerik);
                int kod = (int)cevap.StatusCode;
                if (cevap.IsSuccessStatusCode) { kalan.Remove(satir); gonderilen.Add(satir); continue; }
                // Merkezin açık reddi (4xx, 408/429 hariç) satırı kalıcı olarak zehirler; reddedilen
                // satır atılır. Sunucu/ağ hataları kuyrukta kalır.
                if (kod >= 400 && kod < 500 && kod != 408 && kod != 429) { kalan.Remove(satir); reddedilenKod = kod; continue; }
                // Any other failure, such as a 5xx, 408 or 429, stops the loop; that line and
                // everything after it stay in kalan for a later send.
                break;
            }
        }
        catch (Exception ex) { Gunluk.Uyari("Tani gonderilemedi: " + ex.GetType().Name); }

        // Only what went out or was refused leaves the queue, so lines that Kaydet appended while
        // the send was in flight stay.
        lock (_kilit)
        {
            try
            {
                // giden is the snapshot minus what is left: lines that were delivered or refused.
                var giden = new List<string>(satirlar);
                foreach (var satir in kalan) giden.Remove(satir);
                var simdiki = File.Exists(KuyrukYolu) ? File.ReadAllLines(KuyrukYolu).ToList() : [];
                // List.Remove drops one matching occurrence at a time, so two identical queued
                // lines are removed only if both went out.
                foreach (var satir in giden) simdiki.Remove(satir);
                // An empty or whitespace-only result deletes the file instead of leaving it empty.
                if (simdiki.All(string.IsNullOrWhiteSpace)) File.Delete(KuyrukYolu);
                else File.WriteAllLines(KuyrukYolu, simdiki);
            }
            catch { /* yazılamıyorsa bir sonraki gönderimde yinelenir */ }
        }

        // The refusal is logged and queued only once per process, even if later sends are refused
        // again.
        if (reddedilenKod > 0 && !_gonderimHatasiYazildi)
        {
            _gonderimHatasiYazildi = true;
            Gunluk.Uyari("Tani kaydi merkezce reddedildi: HTTP " + reddedilenKod);
            Kaydet("tani-kurulum", "gonderim http " + reddedilenKod, SeviyeHata);
        }

        if (gonderilen.Count > 0)
        {
            try
            {
                var son = Ayarlar.Metin(AnahtarSonGonderilen, "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
                son.AddRange(gonderilen.Select(Ozet));
                while (son.Count > SonGonderilenUst) son.RemoveAt(0);
                Ayarlar.MetinYaz(AnahtarSonGonderilen, string.Join('\n', son));
            }
            catch { }
        }
    }

    /// <summary>Son gönderilen kayıtların özetleri, en yenisi önce.</summary>
    public static List<string> SonGonderilenler()
        => Ayarlar.Metin(AnahtarSonGonderilen, "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Reverse().ToList();

    /// <summary>
    /// Turns a queued JSON line into a one-line summary, or returns the raw line if it cannot be
    /// parsed.
    /// </summary>
    private static string Ozet(string json)
    {
        try
        {
            JsonObject j = JsonNode.Parse(json)!.AsObject();
            string S(string k) => j[k]?.GetValue<string>() ?? "";
            string zaman = S("olusma");
            // The ISO "o" timestamp is cut to its first 16 characters (date, hours and minutes),
            // and the 'T' separator becomes a space.
            zaman = zaman.Length > 16 ? zaman.Substring(0, 16).Replace('T', ' ') : zaman;
            return $"{zaman} · {S("seviye")} · {S("olay")} · {S("ayrinti")} · {S("surum")}";
        }
        catch { return json; }
    }

    /// <summary>Satır sonlarını, e-posta adreslerini, bağlantıları ve uzun belirteçleri ayıklar; 400 karaktere kırpar.</summary>
    private static string Suz(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Line breaks are replaced so that the detail text, once decoded by Ozet, cannot split one
        // entry of the newline-joined summary list.
        s = s.Replace('\r', ' ').Replace('\n', ' ');
        s = Regex.Replace(s, @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", "*");
        // Any non-space run that contains "://" becomes "url"; runs of 60 or more token-like
        // characters are masked next.
        s = Regex.Replace(s, @"\S+://\S+", "url");
        s = Regex.Replace(s, @"[A-Za-z0-9+/=_\-]{60,}", "*");
        return s.Length <= 400 ? s : s.Substring(0, 400);
    }

    /// <summary>Yığındaki ilk uygulama çerçevesi; yoksa en üstteki çerçeve.</summary>
    private static string IlkCerceve(Exception ex)
    {
        try
        {
            // File and line information is not requested; only the type and method names are used.
            var iz = new StackTrace(ex, false);
            foreach (StackFrame cerceve in iz.GetFrames() ?? Array.Empty<StackFrame>())
            {
                MethodBase? yontem = cerceve.GetMethod();
                string tur = yontem?.DeclaringType?.FullName ?? "";
                // For example, a frame in type CyteNia.Servisler.Foo, method Bar, yields
                // "Foo.Bar".
                if (tur.StartsWith("CyteNia", StringComparison.Ordinal))
                    return tur.Split('.').Last() + "." + yontem!.Name;
            }
            MethodBase? ilk = iz.GetFrame(0)?.GetMethod();
            return (ilk?.DeclaringType?.Name ?? "?") + "." + (ilk?.Name ?? "?");
        }
        catch { return "?"; }
    }
}
