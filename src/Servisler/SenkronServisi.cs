using System.Net.Http;
using CyteNia.Modeller;

namespace CyteNia.Servisler;

/// <summary>Seçili kaynağın kataloğunu arka planda güncel tutar.</summary>
public static class SenkronServisi
{
    /// <summary>Raised off the UI thread after a type's catalogue was written.</summary>
    public static event Action<IcerikTuru>? Tazelendi;

    /// <summary>A stored catalogue younger than this is left alone unless the sync is forced.</summary>
    private static readonly TimeSpan TazeSure = TimeSpan.FromHours(6);

    private static readonly object _kilit = new();
    private static Task _gorev = Task.CompletedTask;
    private static bool _calisiyor, _bekleyen, _bekleyenZorla;

    /// <summary>The running sync with the one kept for after it; complete when idle.</summary>
    public static Task Gorev { get { lock (_kilit) return _gorev; } }

    /// <summary>
    /// Starts a sync of the selected source. During a sync the call is kept and run once after it;
    /// with <paramref name="zorla"/> every type is fetched, without it only the stale ones.
    /// </summary>
    public static void Baslat(bool zorla)
    {
        lock (_kilit)
        {
            if (_calisiyor) { _bekleyen = true; _bekleyenZorla |= zorla; return; }
            _calisiyor = true;
            _gorev = Task.Run(() => CalistirAsync(zorla));
        }
    }

    private static async Task CalistirAsync(bool zorla)
    {
        while (true)
        {
            try { await EsitleAsync(zorla); }
            catch (Exception ex)
            {
                Gunluk.Uyari("Senkron: " + ex.GetType().Name);
                TaniServisi.Bildir("senkron", ex, TaniServisi.SeviyeSec(ex));
            }
            lock (_kilit)
            {
                if (!_bekleyen) { _calisiyor = false; return; }
                zorla = _bekleyenZorla;
                _bekleyen = _bekleyenZorla = false;
            }
        }
    }

    private static async Task EsitleAsync(bool zorla)
    {
        var kaynak = new KaynakDeposu().SeciliOlan();
        if (kaynak == null) return;
        var depo = new KatalogDeposu();
        // One client for the whole pass: the M3U client downloads and parses its list once.
        var istemci = IcerikIstemcileri.Olustur(kaynak)!;
        foreach (var tur in new[] { IcerikTuru.Canli, IcerikTuru.Film, IcerikTuru.Dizi })
        {
            var (varMi, yas) = depo.Tazelik(kaynak.Kimlik, tur);
            if (!zorla && varMi && yas < TazeSure) continue;
            try
            {
                if (await TurEsitleAsync(istemci, kaynak.Kimlik, tur, depo)) Tazelendi?.Invoke(tur);
            }
            catch (Exception ex)
            {
                // Only the type name: the message may hold the address with the credentials.
                Gunluk.Uyari($"Katalog esitlenemedi ({tur}): {ex.GetType().Name}");
                // The Xtream client already reported an HTTP status; the M3U client reports none.
                if ((istemci is M3uIstemcisi || ex is not HttpRequestException { StatusCode: not null }) && TaniServisi.BirKez("senkron " + tur + " " + ex.GetType().Name))
                    TaniServisi.Bildir("senkron", tur + " " + ex.GetType().Name, TaniServisi.SeviyeSec(ex));
            }
        }
    }

    /// <summary>Fetches one type and stores it; true when the stored catalogue was written.</summary>
    private static async Task<bool> TurEsitleAsync(IIcerikIstemcisi istemci, string kimlik, IcerikTuru tur, KatalogDeposu depo)
    {
        var kategoriler = await istemci.KategorilerAsync(tur);
        List<Icerik> icerikler;
        string? iz = null;
        if (istemci is XtreamIstemcisi xtream)
        {
            // The raw list's fingerprint with the categories' summary: when both are as stored,
            // the list is not parsed and the catalogue only gets its time refreshed.
            var (ham, karakter, parmak) = await xtream.HamIceriklerAsync(tur);
            if (parmak != null) iz = parmak + "|" + KatalogParmakIzi.KategoriOzeti(kategoriler);
            if (iz != null && iz == depo.ParmakIzi(kimlik, tur)) { depo.Dokun(kimlik, tur); return false; }
            icerikler = await xtream.IcerikleriCozAsync(tur, ham, karakter);
        }
        else icerikler = await istemci.IceriklerAsync(tur);

        // An empty answer may be a failure the client swallowed: it never replaces stored items.
        if (icerikler.Count == 0 && !depo.Oku(kimlik, tur).Bos)
        {
            Gunluk.Uyari($"Katalog bos geldi, eskisi korundu ({tur})");
            return false;
        }
        // A fingerprint that differs from the stored one already says the list changed, so it is
        // written as it came, without the store's own comparison. An
        // empty catalogue is written once even though nothing "changed", so the list screen can
        // tell "synced and empty" from "never synced".
        return depo.Yaz(kimlik, tur, kategoriler, icerikler, iz, iz == null && (icerikler.Count > 0 || depo.Tazelik(kimlik, tur).VarMi));
    }
}
