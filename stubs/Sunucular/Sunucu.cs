// Shared base of the stand-in servers: an HttpListener bound to 127.0.0.1 on a given or free port.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Sunucular;

public abstract class Sunucu : IDisposable
{
    private readonly HttpListener _dinleyici = new();

    public int Kapi { get; }
    public string Kok => $"http://127.0.0.1:{Kapi}";

    protected Sunucu(int kapi = 0)
    {
        Kapi = kapi > 0 ? kapi : BosKapi();
        _dinleyici.Prefixes.Add(Kok + "/");
        _dinleyici.Start();
        _ = Task.Run(DinleAsync);
    }

    /// <summary>Answers one request; an exception becomes a 500.</summary>
    protected abstract Task YanitlaAsync(HttpListenerContext baglam);

    public static int BosKapi()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var kapi = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return kapi;
    }

    protected static Task YazAsync(HttpListenerResponse yanit, int kod, string govde,
        string tur = "application/json; charset=utf-8") => YazAsync(yanit, kod, Encoding.UTF8.GetBytes(govde), tur);

    protected static async Task YazAsync(HttpListenerResponse yanit, int kod, byte[] govde, string tur)
    {
        yanit.StatusCode = kod;
        yanit.ContentType = tur;
        yanit.ContentLength64 = govde.Length;
        await yanit.OutputStream.WriteAsync(govde);
        yanit.Close();
    }

    protected static async Task<string> GovdeAsync(HttpListenerRequest istek)
    {
        using var okuyucu = new StreamReader(istek.InputStream, Encoding.UTF8);
        return await okuyucu.ReadToEndAsync();
    }

    private async Task DinleAsync()
    {
        while (_dinleyici.IsListening)
        {
            HttpListenerContext baglam;
            try { baglam = await _dinleyici.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                try { await YanitlaAsync(baglam); }
                catch
                {
                    try { baglam.Response.StatusCode = 500; baglam.Response.Close(); } catch { }
                }
            });
        }
    }

    public virtual void Dispose()
    {
        try { _dinleyici.Stop(); _dinleyici.Close(); } catch { }
    }

    /// <summary>Runs a stand-in from the command line until Enter or Ctrl+C.</summary>
    protected static void Calistir(Sunucu sunucu, string ad)
    {
        Console.WriteLine($"{ad}: {sunucu.Kok}");
        using var bitti = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; bitti.Set(); };
        _ = Task.Run(() => { Console.ReadLine(); bitti.Set(); });
        bitti.Wait();
        sunucu.Dispose();
    }
}
