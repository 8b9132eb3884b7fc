/*
 * Splash screen shown at startup: it builds a dark card holding an emblem image, a wordmark image
 * and a status line, then starts its work once the control is loaded. Basla plays the entrance
 * animation, starts the broadcast, update and sync services, and awaits the license check. It then
 * starts the resource download without waiting for it, pauses briefly, and swaps the main window
 * to the menu or the license screen depending on the result. Image-loading and download failures
 * are caught and reported so they do not stop startup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CyteNia.Arayuz;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

public class AcilisEkrani : UserControl
{
    private readonly Image _amblem = new();
    private readonly Image _yazi = new();
    private readonly TextBlock _durum = new();

    public AcilisEkrani()
    {
        Background = Brushes.Transparent;

        var govde = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var icerik = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(64, 56, 64, 50),
        };
        var kart = new Grid { Background = Tema.Firca(Color.FromArgb(0xF2, 0x2A, 0x2A, 0x2A)), HorizontalAlignment = HorizontalAlignment.Center };
        kart.Children.Add(icerik);
        kart.Children.Add(new Rectangle { Height = 10, Fill = Tema.Firca(Tema.Vurgu), VerticalAlignment = VerticalAlignment.Bottom });

        _amblem.Source = Gorsel("marka_amblem.png");
        _amblem.Width = 168;
        _amblem.Height = 168;
        _amblem.Opacity = 0;
        _amblem.RenderTransformOrigin = new Point(0.5, 0.5);
        // Opacity 0 and scale 0.82 match the values Animasyon animates from, so the emblem does
        // not appear at full size before the animation starts.
        _amblem.RenderTransform = new ScaleTransform(0.82, 0.82);
        icerik.Children.Add(_amblem);

        _yazi.Source = Gorsel("marka_yazi.png");
        _yazi.Width = 340;
        _yazi.Stretch = Stretch.Uniform;
        _yazi.Opacity = 0;
        _yazi.Margin = new Thickness(0, 26, 0, 0);
        // Starts 18 units low; Animasyon slides it up to 0 while it fades in.
        _yazi.RenderTransform = new TranslateTransform(0, 18);
        icerik.Children.Add(_yazi);

        _durum.Foreground = Tema.Firca(Tema.YaziSoft);
        _durum.FontSize = 14;
        _durum.HorizontalAlignment = HorizontalAlignment.Center;
        _durum.Margin = new Thickness(0, 30, 0, 0);
        _durum.Opacity = 0;
        govde.Children.Add(kart);
        govde.Children.Add(_durum);
        Content = govde;

        // Startup work waits for Loaded, so the animations and the window swap run on a screen
        // that is already shown.
        Loaded += async (_, _) => await Basla();
    }

    /// <summary>
    /// Loads a packed resource from the application's Marka folder. On failure it logs a warning,
    /// sends a report only when TaniServisi.BirKez allows it for this key, and returns null,
    /// leaving the Image empty instead of breaking construction.
    /// </summary>
    private static ImageSource? Gorsel(string ad)
    {
        try
        {
            return new BitmapImage(new Uri("pack://application:,,,/Marka/" + ad, UriKind.Absolute));
        }
        catch (Exception ex)
        {
            Gunluk.Uyari($"Marka gorseli yuklenemedi: {ex.Message}");
            if (TaniServisi.BirKez("depo marka gorseli"))
                TaniServisi.Bildir("depo", $"marka gorseli {ex.GetType().Name}", "hata");
            return null;
        }
    }

    private async Task Basla()
    {
        LisansDurumu? lisans = null;
        try
        {
            Animasyon();
            _durum.Text = DilServisi.M("lisans_denetleniyor");
            YayinAlicisi.Baslat();
            GuncellemeNobetcisi.Baslat();
            SenkronServisi.Baslat(false);

            lisans = await LisansServisi.DenetleAsync();
            // Not awaited, so the download keeps running while the screen moves on; PaketiIndir
            // catches its own errors because nothing observes this task.
            _ = PaketiIndir();
            // Adds half a second after the license check before the screen is replaced.
            await Task.Delay(500);
            if (lisans.MenuAcilir)
                AnaPencere.Degistir(new AnaMenu());
            else
                AnaPencere.Degistir(new LisansEkrani(true, false));
        }
        catch (Exception ex)
        {
            TaniServisi.Bildir("lisans", ex, "hata");
            // lisans is set only after DenetleAsync returns. A later failure, for example while
            // building AnaMenu, still opens the menu for a license that allows it, while a failure
            // during the check falls back to the license screen.
            if (lisans is { MenuAcilir: true })
                AnaPencere.Degistir(new AnaMenu());
            else
                AnaPencere.Degistir(new LisansEkrani(true, false));
        }
    }

    private static async Task PaketiIndir()
    {
        try
        {
            await KaynakSenkron.IndirAsync(true);
        }
        catch (Exception ex)
        {
            TaniServisi.Bildir("senkron", ex, "hata");
        }
    }

    private void Animasyon()
    {
        // Timeline: the emblem fades and grows from 0 to 620 ms, the wordmark fades and rises from
        // 260 to 880 ms, and the status text fades from 460 to 1080 ms.
        var suren = TimeSpan.FromMilliseconds(620);
        var esneme = new CubicEase { EasingMode = EasingMode.EaseOut };

        _amblem.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, suren));
        // The cast holds because the constructor assigned a ScaleTransform to this image.
        var ol = (ScaleTransform)_amblem.RenderTransform;
        ol.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.82, 1, suren) { EasingFunction = esneme });
        ol.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.82, 1, suren) { EasingFunction = esneme });

        var gecikme = TimeSpan.FromMilliseconds(260);
        _yazi.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, suren) { BeginTime = gecikme });
        ((TranslateTransform)_yazi.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(18, 0, suren) { BeginTime = gecikme, EasingFunction = esneme });

        _durum.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, suren) { BeginTime = TimeSpan.FromMilliseconds(460) });
    }
}
