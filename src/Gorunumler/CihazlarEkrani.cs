/*
 * Lists the devices a YayinBulucu discovers and, when a device was already selected, shows a card
 * above the list with what that device is playing and buttons to control it. On Loaded, discovery
 * starts and, for a selected device, a one-second timer begins polling its status through
 * DurumuTazele. Discovery results come through the finder's Degisti event and are redrawn by Ciz
 * on the UI thread. Card buttons all go through Komut, which runs the command and then refreshes
 * the status. On Unloaded, the timer stops and the finder is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CyteNia.Arayuz;
using CyteNia.Servisler;
using static CyteNia.Arayuz.Duzen;
using static CyteNia.Arayuz.Ikonlar;
using static CyteNia.Arayuz.Tema;

namespace CyteNia.Gorunumler;

public class CihazlarEkrani : Ekran
{
    /// <summary>
    /// Holds one button per discovered device; Ciz clears and refills it on every Degisti event.
    /// </summary>
    readonly StackPanel _liste = new();
    readonly TextBlock _durum = new();
    /// <summary>
    /// The current discovery run; AramayiBaslat disposes the previous one before creating the next.
    /// </summary>
    YayinBulucu? _bulucu;

    /// <summary>
    /// Stays null when no device was selected at construction, because only BagliKart assigns it;
    /// DurumuTazele checks for that.
    /// </summary>
    Button? _simdiOynat;
    readonly Image _simdiAfis = new();
    readonly TextBlock _simdiAd = new();
    readonly TextBlock _simdiAlt = new();
    readonly TextBlock _simdiSes = new();
    readonly List<Button> _sarmaDugmeleri = new();
    /// <summary>
    /// Polls the selected device's status every second; its Tick is wired only when a device was
    /// selected at construction.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _nobet = new()
    { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The image source last handed to GorselOnbellegi, so the once-a-second poll reloads the
    /// poster only when the source changes.
    /// </summary>
    string _sonAfis = "";
    /// <summary>
    /// The live state the seek buttons were last set for. It starts false, matching their default
    /// visibility, so a first reading that is live hides them.
    /// </summary>
    bool _sonCanli;

    public CihazlarEkrani() : base(DilServisi.M("tvde_oynat"), true)
    {
        // Üstte bu cihaza giden kısa yol.
        var icerik = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };

        // The selection is read once here, and the card, poll and remote button stay bound to this
        // device; Komut instead re-reads the selection on every press.
        var secili = YayinKomutu.Secili();
        if (secili != null)
        {
            icerik.Children.Add(BagliKart(secili));

            _nobet.Tick += async (_, _) => await DurumuTazele(secili);
            // Refreshes immediately as well as starting the timer, so the card does not show its
            // placeholder text for the first second.
            Loaded += async (_, _) => { _nobet.Start(); await DurumuTazele(secili); };
            Unloaded += (_, _) => _nobet.Stop();
        }

        _durum.Foreground = Firca(Tema.YaziSoft);
        _durum.FontSize = 14;
        _durum.TextWrapping = TextWrapping.Wrap;
        _durum.Margin = new Thickness(0, 0, 0, 16);
        icerik.Children.Add(_durum);
        icerik.Children.Add(_liste);

        var tekrar = Dugme(DilServisi.M("tekrar_ara"), (_, _) => AramayiBaslat(), birincil: true);
        tekrar.MinWidth = 220;
        tekrar.HorizontalAlignment = HorizontalAlignment.Left;
        tekrar.HorizontalContentAlignment = HorizontalAlignment.Center;
        tekrar.Margin = new Thickness(0, 18, 0, 0);
        icerik.Children.Add(tekrar);

        icerik.Children.Add(new TextBlock
        {
            Text = DilServisi.M("cihaz_ipucu"),
            Foreground = Firca(Tema.YaziSoft),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 18, 0, 0)
        });

        var kaydir = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = icerik
        };
        Govde(kaydir);

        // Discovery restarts every time the screen is loaded, and the finder is disposed when it
        // unloads.
        Loaded += (_, _) => AramayiBaslat();
        Unloaded += (_, _) => _bulucu?.Dispose();
        IlkOdak = tekrar;
    }

    /// <summary>
    /// Also serves as the retry button's handler: it clears the previous results, shows the
    /// searching message and starts a fresh finder.
    /// </summary>
    void AramayiBaslat()
    {
        _liste.Children.Clear();
        _durum.Text = DilServisi.M("cihaz_araniyor");
        _bulucu?.Dispose();
        _bulucu = new YayinBulucu();
        // Dispatcher.Invoke runs Ciz on the UI thread, whichever thread raises Degisti.
        _bulucu.Degisti += liste => Dispatcher.Invoke(() => Ciz(liste));
        _bulucu.Baslat();

        // Arama süresi doldu, hiç cihaz gelmediyse bunu söyle — yoksa sessiz kalır.
        Task.Delay(TimeSpan.FromSeconds(7))
            .ContinueWith(_ => Dispatcher.Invoke(() =>
            {
                // The not-found message replaces the searching text only if no device button
                // exists when the seven seconds end.
                if (_liste.Children.Count == 0)
                    _durum.Text = DilServisi.M("cihaz_bulunamadi");
            }));
    }

    /// <summary>Hangi cihaza giden kısa yol olduğunu ve onun oynattığını
    /// gösterir.</summary>
    Border BagliKart(YayinProtokolu.Cihaz cihaz)
    {
        // Places the shared _simdi* controls into this card's tree; because a WPF element can have
        // only one parent, the card is built once per screen.
        var kart = new StackPanel();

        kart.Children.Add(new TextBlock
        {
            Text = DilServisi.M("bagli_cihaz", cihaz.Ad),
            Foreground = Firca(Tema.Celik),
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 10)
        });

        var durum = new Grid();
        durum.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        durum.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _simdiAfis.Width = 64; _simdiAfis.Height = 64;
        _simdiAfis.Stretch = System.Windows.Media.Stretch.UniformToFill;
        _simdiAfis.Margin = new Thickness(0, 0, 14, 0);
        Grid.SetColumn(_simdiAfis, 0);
        durum.Children.Add(_simdiAfis);

        var sag = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _simdiAd.Text = DilServisi.M("oynayan_yok");
        _simdiAd.Foreground = Firca(Tema.YaziParlak);
        _simdiAd.FontSize = 16;
        _simdiAd.FontWeight = System.Windows.FontWeights.SemiBold;
        _simdiAd.TextTrimming = TextTrimming.CharacterEllipsis;
        sag.Children.Add(_simdiAd);
        _simdiAlt.Foreground = Firca(Tema.YaziSoft);
        _simdiAlt.FontSize = 12;
        _simdiAlt.Margin = new Thickness(0, 4, 0, 0);
        sag.Children.Add(_simdiAlt);
        Grid.SetColumn(sag, 1);
        durum.Children.Add(sag);
        kart.Children.Add(durum);

        var denetim = new SaranSatir { Margin = new Thickness(0, 12, 0, 0) };
        // Seeks back 10 seconds, while the forward button seeks 30; both go into _sarmaDugmeleri
        // so a live stream can hide them.
        var geri = SarmaDugmesi(ileri: false, async (_, _) =>
            await Komut(c => YayinKomutu.AtlaAsync(c, -10)));
        geri.Margin = new Thickness(0, 0, 0, 0);
        denetim.Children.Add(geri);
        _sarmaDugmeleri.Add(geri);
        _simdiOynat = IkonDugme(Simge.Duraklat, DilServisi.M("kumanda"),
            async (_, _) => await Komut(YayinKomutu.DuraklatDevamAsync));
        denetim.Children.Add(_simdiOynat);
        var ileri = SarmaDugmesi(ileri: true, async (_, _) =>
            await Komut(c => YayinKomutu.AtlaAsync(c, 30)));
        denetim.Children.Add(ileri);
        _sarmaDugmeleri.Add(ileri);
        denetim.Bosluk(14);
        // Volume down passes the negated SesAdimi step, and volume up passes the positive step;
        // the -1 and "" arguments are identical in both.
        denetim.Children.Add(IkonDugme(Simge.SesAzalt, DilServisi.M("ses_seviyesi"),
            async (_, _) => await Komut(c => YayinKomutu.SesAsync(
                c, -YayinKomutu.SesAdimi(), -1, ""))));
        denetim.Children.Add(IkonDugme(Simge.Sessiz, DilServisi.M("ses_seviyesi"),
            async (_, _) => await Komut(c => YayinKomutu.SessizAsync(c, ""))));
        denetim.Children.Add(IkonDugme(Simge.SesArtir, DilServisi.M("ses_seviyesi"),
            async (_, _) => await Komut(c => YayinKomutu.SesAsync(
                c, YayinKomutu.SesAdimi(), -1, ""))));
        denetim.Bosluk(14);
        denetim.Children.Add(IkonDugme(Simge.Kaldir, DilServisi.M("oynatmayi_durdur"),
            async (_, _) => await Komut(YayinKomutu.DurAsync)));
        kart.Children.Add(denetim);

        _simdiSes.Foreground = Firca(Tema.Celik);
        _simdiSes.FontSize = 12;
        _simdiSes.Margin = new Thickness(0, 8, 0, 0);
        kart.Children.Add(_simdiSes);

        // Opens the remote for the device captured at construction, not for the current selection.
        var kumanda = Dugme(DilServisi.M("kumanda"),
            (_, _) => AnaPencere.Ac(new KumandaEkrani(cihaz)), birincil: true);
        kumanda.MinWidth = 200;
        kumanda.HorizontalAlignment = HorizontalAlignment.Left;
        kumanda.HorizontalContentAlignment = HorizontalAlignment.Center;
        kumanda.Margin = new Thickness(0, 12, 0, 0);
        kart.Children.Add(kumanda);

        var k = Kutu(kart, 18);
        k.Margin = new Thickness(0, 0, 0, 20);
        return k;
    }

    /// <summary>
    /// If nothing is selected it does nothing. A false result writes the unreachable text into the
    /// sub-line and skips the refresh; success refreshes at once instead of waiting for the next
    /// tick.
    /// </summary>
    async Task Komut(Func<YayinProtokolu.Cihaz, Task<bool>> islem)
    {
        var c = YayinKomutu.Secili();
        if (c == null) return;
        if (!await islem(c)) _simdiAlt.Text = DilServisi.M("cihaza_ulasilamadi");
        else await DurumuTazele(c);
    }

    async Task DurumuTazele(YayinProtokolu.Cihaz cihaz)
    {
        // A null status means the device did not answer; only the two text lines change, and the
        // poster, play icon and volume line keep their previous values.
        var durum = await YayinKomutu.DurumAsync(cihaz);
        if (durum == null)
        {
            _simdiAd.Text = DilServisi.M("cihaza_ulasilamadi");
            _simdiAlt.Text = "";
            return;
        }

        // İçerik yoksa afiş de yok; içeriğin varsa düz başlık.
        _simdiAfis.Visibility = durum.IcerikVar && !string.IsNullOrWhiteSpace(durum.Ad)
            ? Visibility.Visible : Visibility.Collapsed;

        // For example, a non-live item with Konum 75 and Sure 300 shows SureyiYaz(75) + " / " +
        // SureyiYaz(300). With Sure 0, only the position is shown.
        if (!durum.IcerikVar || string.IsNullOrWhiteSpace(durum.Ad))
        {
            _simdiAd.Text = DilServisi.M("oynayan_yok");
            _simdiAlt.Text = "";
        }
        else
        {
            _simdiAd.Text = durum.Ad;
            _simdiAlt.Text = durum.Canli
                ? DilServisi.M("canli_yayin")
                : durum.Sure > 0
                    ? Duzen.SureyiYaz(durum.Konum) + " / " + Duzen.SureyiYaz(durum.Sure)
                    : Duzen.SureyiYaz(durum.Konum);
        }

        if (durum.Gorsel != _sonAfis)
        {
            _sonAfis = durum.Gorsel;
            // The control is 64 by 64, and Ad is passed along with the source.
            GorselOnbellegi.Uygula(_simdiAfis, durum.Gorsel, durum.Ad, 64, 64);
        }
        // The button shows the pause icon while the device is playing and the play icon otherwise,
        // so it reflects the current state.
        if (_simdiOynat != null)
            _simdiOynat.Content = Ikonlar.Gorsel(durum.Oynuyor ? Simge.Duraklat : Simge.Oynat, 22);

        // Sarma düğmelerinin görünürlüğü yalnız canlı durumu değişince güncellenir.
        if (durum.Canli != _sonCanli)
        {
            // Recording the new state here means later polls with the same state leave the buttons
            // untouched.
            _sonCanli = durum.Canli;
            foreach (var b in _sarmaDugmeleri)
                b.Visibility = durum.Canli ? Visibility.Collapsed : Visibility.Visible;
        }

        // Muted shows 0 whatever the stored percent. A negative SistemSesYuzde drops the system
        // part. For example, SesYuzde 40 with SistemSesYuzde 70 and SistemSessiz true shows player
        // %40 and Windows %0.
        var ses = durum.Sessiz ? "0" : durum.SesYuzde.ToString();
        _simdiSes.Text = durum.SistemSesYuzde >= 0
            ? DilServisi.M("oynatici_sesi") + " %" + ses + "   ·   " + DilServisi.M("windows_sesi") + " %" + (durum.SistemSessiz ? "0" : durum.SistemSesYuzde.ToString())
            : DilServisi.M("ses_seviyesi") + " %" + ses;
    }

    /// <summary>
    /// An empty list keeps the searching text rather than saying nothing was found; only the
    /// seven-second check in AramayiBaslat says that.
    /// </summary>
    void Ciz(List<YayinProtokolu.Cihaz> cihazlar)
    {
        _liste.Children.Clear();
        if (cihazlar.Count == 0)
        {
            _durum.Text = DilServisi.M("cihaz_araniyor");
            return;
        }
        _durum.Text = DilServisi.M("cihaz_sec");
        // Kumandaya geçerken hangisini seçtiğimizi belli et.
        var secili = YayinKomutu.Secili();
        foreach (var c in cihazlar)
        {
            // The label joins the name and address, so devices with the same name can still be
            // told apart.
            var yazi = c.Ad + "   ·   " + c.Adres;
            var dugme = Dugme(yazi, (_, _) =>
            {
                // Clicking a device stores it as the selection before the remote opens.
                YayinKomutu.Sec(c);
                AnaPencere.Ac(new KumandaEkrani(c));
            }, birincil: true);
            // The selection is matched by Adres rather than by reference. The matching button's
            // text content is replaced by the same text plus a check icon.
            if (secili != null && secili.Adres == c.Adres)
            {
                // Bu cihaz seçili — işaretle, kararsız kalma.
                var onay = Ikonlar.Gorsel(Simge.Onay, 18);
                onay.Margin = new Thickness(12, 0, 0, 0);
                onay.VerticalAlignment = VerticalAlignment.Center;
                var satir = new StackPanel { Orientation = Orientation.Horizontal };
                satir.Children.Add(new TextBlock { Text = yazi, VerticalAlignment = VerticalAlignment.Center });
                satir.Children.Add(onay);
                dugme.Content = satir;
            }
            _liste.Children.Add(dugme);
        }
    }
}
