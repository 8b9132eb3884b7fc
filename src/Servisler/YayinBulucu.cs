using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CyteNia.Servisler;

/// <summary>Yerel ağdaki TV'leri bulur.</summary>
public sealed class YayinBulucu : IDisposable
{
    /// <summary>Where the discovery question goes: the broadcast address, or one host in tests.</summary>
    private const string AnahtarKesifAdresi = "yayin_kesif_adresi";

    private readonly UdpClient _udp = new(0) { EnableBroadcast = true };
    private readonly CancellationTokenSource _iptal = new();
    private readonly List<YayinProtokolu.Cihaz> _cihazlar = [];
    /// <summary>Addresses found or being named, so each is asked for its name once.</summary>
    private readonly HashSet<string> _adresler = [];

    /// <summary>Raised off the UI thread with a fresh list each time a device is added.</summary>
    public event Action<List<YayinProtokolu.Cihaz>>? Degisti;

    public void Baslat()
    {
        _ = Task.Run(SorAsync);
        _ = Task.Run(DinleAsync);
    }

    public void Dispose()
    {
        _iptal.Cancel();
        _udp.Dispose();
    }

    private async Task SorAsync()
    {
        try
        {
            var hedef = new IPEndPoint(
                IPAddress.Parse(Ayarlar.Metin(AnahtarKesifAdresi, "255.255.255.255")),
                YayinProtokolu.KesifKapisi);
            var soru = Encoding.UTF8.GetBytes(YayinProtokolu.KesifSorusu);
            // UDP may drop the question and a TV may come on later, so it is repeated until Dispose.
            while (!_iptal.IsCancellationRequested)
            {
                await _udp.SendAsync(soru, hedef, _iptal.Token);
                await Task.Delay(TimeSpan.FromSeconds(1), _iptal.Token);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
        catch (Exception ex)
        {
            Gunluk.Uyari("YAYIN bulucu: " + ex.Message);
        }
    }

    private async Task DinleAsync()
    {
        var cevap = Encoding.UTF8.GetBytes(YayinProtokolu.KesifCevabi);
        while (!_iptal.IsCancellationRequested)
        {
            UdpReceiveResult gelen;
            try { gelen = await _udp.ReceiveAsync(_iptal.Token); }
            // Windows reports an earlier question's ICMP "port unreachable" on the next receive.
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch { return; }
            if (!gelen.Buffer.AsSpan().SequenceEqual(cevap)) continue;
            var adres = gelen.RemoteEndPoint.Address.ToString();
            lock (_cihazlar)
                if (!_adresler.Add(adres)) continue;
            _ = AdlandirAsync(adres);
        }
    }

    /// <summary>
    /// The device's name is the one its state reports. A device that does not answer there is
    /// left out, and asked again at its next discovery answer.
    /// </summary>
    private async Task AdlandirAsync(string adres)
    {
        var cihaz = new YayinProtokolu.Cihaz { Ad = adres, Adres = adres };
        var durum = await YayinKomutu.DurumAsync(cihaz);
        List<YayinProtokolu.Cihaz> liste;
        lock (_cihazlar)
        {
            if (durum is null)
            {
                _adresler.Remove(adres);
                return;
            }
            // This PC's own receiver answers the broadcast too; it is no TV to send to.
            if (durum.CihazAdi == YayinAlicisi.CihazAdi) return;
            cihaz.Ad = durum.CihazAdi;
            _cihazlar.Add(cihaz);
            liste = [.. _cihazlar];
        }
        // Raised outside the lock: the screen's handler waits on the UI thread, which may be
        // disposing this finder.
        if (!_iptal.IsCancellationRequested) Degisti?.Invoke(liste);
    }
}
