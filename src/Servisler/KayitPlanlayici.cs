using System;
using System.Threading;
using CyteNia.Modeller;

namespace CyteNia.Servisler;

/// <summary>
/// Kayıt zamanlayıcısı: plan kayıtlarını periyodik olarak denetler. Planlanan zaman
/// gelince kaydı başlatır, plan bitişinde durdurur. Bitişi geçmiş planlı kayıtları
/// "kaçırıldı" olarak işaretler. Zaman yerel sistem saatine göre karşılaştırılır.
/// </summary>
public static class KayitPlanlayici
{
    /// <summary>Denetim periyodu (sn).</summary>
    private const int AralikSn = 30;

    private static Timer? _saat;
    // 0 = boşta, 1 = denetim sürüyor (aynı anda iki denetim çalışmasın).
    private static int _calisiyor;

    /// <summary>Servisi başlatır (idempotent) ve ilk denetimi 5 sn sonra çalıştırır.</summary>
    public static void Baslat()
    {
        // A second call returns here, so the startup cleanup and the timer are each set up only
        // once while the service runs.
        if (_saat != null) return;
        try { KayitDeposu.AcilisTemizligi(); }
        catch (Exception ex) { TaniServisi.Bildir("kayit", "acilis " + ex.GetType().Name, "hata"); }
        // The first check runs 5 seconds after start, then every 30 seconds, so a start or end can
        // be acted on up to about 30 seconds late.
        _saat = new Timer(_ => Denetle(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(AralikSn));
    }

    /// <summary>Servisi durdurur.</summary>
    public static void Durdur()
    {
        try { _saat?.Dispose(); } catch { }
        _saat = null;
    }

    /// <summary>Tüm planlı kayıtları bir kez denetler.</summary>
    public static void Denetle()
    {
        // Exchange sets the flag and returns its previous value in one atomic step, so a timer
        // tick that lands while an earlier check is still running leaves at once instead of
        // processing the same records twice.
        if (Interlocked.Exchange(ref _calisiyor, 1) == 1) return;   // zaten bir denetim sürüyor
        try
        {
            // One timestamp is taken for the whole pass, so every record in this run is compared
            // against the same moment in local time.
            var simdi = DateTime.Now;
            foreach (var k in KayitDeposu.Listele())
            {
                if (k.Durum == KayitDurumu.Planli)
                {
                    // The end time is tested before the start time, so a planned record whose
                    // whole window passed while the player was off is marked missed rather than
                    // started late.
                    if (k.PlanBitis.HasValue && k.PlanBitis.Value <= simdi)
                    {
                        // Planlanan sürenin tamamı geçmiş → kaçırıldı.
                        k.Durum = KayitDurumu.Hata;
                        k.HataAyrinti = "kacirildi";
                        k.Bitis = simdi;
                        KayitDeposu.Kaydet(k);
                    }
                    else if (k.PlanBaslangic.HasValue && k.PlanBaslangic.Value <= simdi)
                    {
                        KayitMotoru.PlanliBaslat(k);
                    }
                }
                else if (k.Durum == KayitDurumu.Kaydediliyor)
                {
                    // Stopping is asked for only while the engine still reports the recording
                    // active; a record left in the recording state with no live recording is
                    // skipped here.
                    if (k.PlanBitis.HasValue && k.PlanBitis.Value <= simdi && KayitMotoru.AktifMi(k.Kimlik))
                        KayitMotoru.Durdur(k.Kimlik);
                }
            }
        }
        catch (Exception ex) { TaniServisi.Bildir("kayit", "planlayici " + ex.GetType().Name, "hata"); }
        finally { Interlocked.Exchange(ref _calisiyor, 0); }
    }
}
