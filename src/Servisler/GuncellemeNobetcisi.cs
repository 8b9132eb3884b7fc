using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyteNia.Servisler;

/// <summary>
/// Otomatik güncelleme denetimi: periyodik olarak sunucudaki sürümü denetler; varsa sonucu
/// SonSonuc'ta tutar ve durum değişince haber verir.
/// </summary>
public static class GuncellemeNobetcisi
{
    private static readonly TimeSpan Aralik = TimeSpan.FromMinutes(15);

    public static GuncellemeSonucu? SonSonuc { get; private set; }

    /// <summary>Güncelleme durumu ya da yeni sürüm kodu değiştiğinde tetiklenir.</summary>
    public static event Action? Degisti;

    private static bool _calisiyor;
    private static CancellationTokenSource? _iptal;

    public static void Baslat()
    {
        // This guard is not thread-safe. Calling Baslat again after Durdur starts a fresh loop
        // with a new token.
        if (_calisiyor)
        {
            return;
        }

        _calisiyor = true;
        _iptal = new CancellationTokenSource();
        var jeton = _iptal.Token;
        _ = Task.Run(async () =>
        {
                while (!jeton.IsCancellationRequested)
                {
                    try
                    {
                        await BirKezDenetle();
                    }
                    catch (Exception ex)
                    {
                        Gunluk.Yaz("GUNCELLEME nobeti: " + ex.Message);
                    }

                    try
                    {
                        // Cancelling during the wait throws, and the catch turns that into leaving
                        // the loop. A check that is already running completes first.
                        await Task.Delay(Aralik, jeton);
                    }
                    catch
                    {
                        break;
                    }
            }
        }, jeton);
    }

    /// <summary>Uygulama kapanırken döngüyü sonlandırır.</summary>
    public static void Durdur()
    {
        try
        {
            _iptal?.Cancel();
        }
        catch
        {
        }

        _calisiyor = false;
    }

    /// <summary>Elle de denetlenebilsin.</summary>
    public static async Task TazeleAsync()
    {
        try
        {
            await BirKezDenetle();
        }
        catch
        {
        }
    }

    private static async Task BirKezDenetle()
    {
        var sonuc = await GuncellemeServisi.DenetleAsync();
        // A previous null result counts as "no update". Only a result with an available update is
        // kept in SonSonuc.
        var onceden = (SonSonuc?.Var ?? false);
        var yeniVar = sonuc.Var;
        // The code counts only while an update is offered: a result without one is not kept, so
        // its code has nothing to be compared with.
        var kodDegisti = sonuc.Var && (SonSonuc?.YeniKod ?? 0) != sonuc.YeniKod;
        SonSonuc = sonuc.Var ? sonuc : null;
        if (sonuc.Var)
        {
            Gunluk.Yaz($"GUNCELLEME hazir: {sonuc.Surum} (kod {sonuc.YeniKod})");
        }

        if (onceden != yeniVar || kodDegisti)
        {
            // This is raised on the thread that ran the check, which for the periodic loop is a
            // thread-pool thread.
            Degisti?.Invoke();
        }
    }
}
