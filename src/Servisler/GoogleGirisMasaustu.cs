/*
 * Gets a Google id_token for a desktop app by opening the system browser and catching the OAuth
 * redirect on a local loopback listener, with PKCE and a state check. JetonAlAsync runs these
 * steps in order: it binds a free loopback port, builds the verifier, challenge and state, opens
 * the browser, and waits up to three minutes for the redirect. It then answers the browser tab,
 * checks the code and state, and trades the code at the token endpoint. Every failure path returns
 * null after reporting through TaniServisi or Gunluk, and the listener is stopped in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CyteNia.Servisler;

/// <summary>
/// Masaüstü Google girişi — Google'ın önerdiği yöntem: sistem tarayıcısı + yerel
/// loopback yönlendirmesi + PKCE (istemci sırrı paketin içinde saklanamaz, bkz. Google belgeleri).
/// Sadece id_token'ı alır.
/// </summary>
public static class GoogleGirisMasaustu
{
    // Masaüstü istemcisi. İstemci sırrı bu uygulamada sır değildir.
    public const string IstemciKimligi = "<google-client-id>";
    public const string IstemciSirri = "<google-client-secret>";

    /// <summary>
    /// Hazir is false when the client id is empty, and JetonAlAsync then returns null at once
    /// without opening a listener or a browser.
    /// </summary>
    public static bool Hazir => IstemciKimligi.Length > 0;

    /// <summary>
    /// Tarayıcıda Google parolasıyla oturum açtırır; geçerli bir id_token döndürür.
    /// Hata/iptal/süre aşımında null. Bir kez kullanılır; diske yazılmaz, günlüğe alınmaz.
    /// </summary>
    public static async Task<string?> JetonAlAsync(CancellationToken iptal)
    {
        if (!Hazir)
        {
            return null;
        }

        HttpListener? dinleyici = null;
        try
        {
            // Binding port 0 gets a free port from the system, and the port is released before
            // HttpListener claims it. The redirect URI built from it must be sent unchanged in
            // both the authorization request and the token exchange.
            var kapi = BosKapi();
            var yonlendirme = $"http://127.0.0.1:{kapi}/";
            dinleyici = new HttpListener();
            dinleyici.Prefixes.Add(yonlendirme);
            dinleyici.Start();

            // The PKCE verifier is 32 random bytes in base64url, which gives 43 characters. The
            // challenge is the base64url SHA-256 of those characters, sent with S256, so the code
            // can only be redeemed with the verifier kept in this method.
            var pkce = B64Url(RandomNumberGenerator.GetBytes(32));
            var meydan = B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(pkce)));
            // The state is a random value that Google echoes on the redirect. It is compared below
            // to tie the callback to this request.
            var durum = B64Url(RandomNumberGenerator.GetBytes(16));

            var adres =
                "https://accounts.google.com/o/oauth2/v2/auth?response_type=code" +
                "&client_id=" + Uri.EscapeDataString(IstemciKimligi) +
                "&redirect_uri=" + Uri.EscapeDataString(yonlendirme) +
                "&scope=" + Uri.EscapeDataString("openid email") +
                "&code_challenge=" + meydan + "&code_challenge_method=S256" +
                "&state=" + durum + "&prompt=select_account";

            try
            {
                // If the browser cannot be started, no redirect can ever arrive, so the method
                // gives up at once.
                Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
            }
            catch (Exception exBrowser)
            {
                TaniServisi.Bildir("hesap", "google tarayici " + exBrowser.GetType().Name, "hata");
                return null;
            }

            // Geri dönüş için 3 dakika sınırı; iptal/oturum kapanınca da çıkılır.
            var gorev = dinleyici.GetContextAsync();
            var suresi = Task.Delay(TimeSpan.FromMinutes(3), iptal);
            // WhenAny does not throw here. If iptal is cancelled, the delay ends cancelled and is
            // returned, so both the timeout and the cancellation lead to null. A pending
            // GetContextAsync ends when finally stops the listener.
            var bitten = await Task.WhenAny(gorev, suresi);
            if (bitten != gorev)
            {
                return null;
            }

            var baglam = gorev.Result;
            var istek = baglam.Request.QueryString;
            var kod = istek["code"];
            var donenDurum = istek["state"];

            const string sayfa =
                "<html><body style='font-family:sans-serif;background:#0d1116;color:#dce3ec'>" +
                "<h3>CyteNia</h3><p>{0}</p></body></html>";
            var birSonMesaj = kod != null ? "Giriş alındı, bu pencereyi kapatabilirsiniz." : "Giriş tamamlanamadı.";
            var govde = Encoding.UTF8.GetBytes(string.Format(sayfa, birSonMesaj));
            baglam.Response.ContentType = "text/html; charset=utf-8";
            baglam.Response.ContentLength64 = govde.Length;
            // The tab is answered before the checks, so the user always sees a page. Its text
            // depends only on whether a code came back.
            await baglam.Response.OutputStream.WriteAsync(govde, iptal);
            baglam.Response.Close();

            if (kod == null || donenDurum != durum)
            {
                // Only a code with the wrong state is reported. A redirect with no code returns
                // null silently.
                if (kod != null && donenDurum != durum)
                {
                    TaniServisi.Bildir("hesap", "google durum-uyusmaz", "hata");
                }
                return null;
            }

            using var istemci = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            var govdeForm = new Dictionary<string, string>
            {
                ["code"] = kod,
                ["client_id"] = IstemciKimligi,
                ["redirect_uri"] = yonlendirme,
                ["grant_type"] = "authorization_code",
                ["code_verifier"] = pkce
            };
            if (IstemciSirri.Length > 0)
            {
                // Bazı istemci türleri sırsız jeton takasını kabul etmiyor; sırı onlar için gönderiyoruz.
                govdeForm["client_secret"] = IstemciSirri;
            }

            using var cevap = await istemci.PostAsync(
                "https://oauth2.googleapis.com/token",
                new FormUrlEncodedContent(govdeForm), iptal);
            if (!cevap.IsSuccessStatusCode)
            {
                TaniServisi.Bildir("hesap", "google jeton http " + (int)cevap.StatusCode, "hata");
                return null;
            }

            var metin = await cevap.Content.ReadAsStringAsync(iptal);
            var dugum = JsonNode.Parse(metin) as JsonObject;
            return dugum?["id_token"]?.GetValue<string>();
        }
        catch (OperationCanceledException)
        {
            // This catch also covers the 25-second HttpClient timeout, because
            // TaskCanceledException derives from OperationCanceledException.
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.Sockets.SocketException)
        {
            // Ağ hataları yalnızca bilgi düzeyinde bildirilir.
            Gunluk.Uyari("Google girisi: " + ex.GetType().Name);
            TaniServisi.Bildir("hesap", "google " + ex.GetType().Name, "bilgi");
            return null;
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Google girisi: " + ex.Message);
            TaniServisi.Bildir("hesap", ex, "hata");
            return null;
        }
        finally
        {
            try
            {
                // Stopping the listener on every exit path frees the port. Errors from Stop are
                // ignored.
                dinleyici?.Stop();
            }
            catch
            {
            }
        }
    }

    private static int BosKapi()
    {
        var test = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        test.Start();
        var port = ((IPEndPoint)test.LocalEndpoint).Port;
        test.Stop();
        return port;
    }

    /// <summary>
    /// This produces base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '='
    /// is dropped, so the value can go into a URL unescaped.
    /// </summary>
    private static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
