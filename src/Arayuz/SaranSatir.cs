/*
 * Lays out children left to right in rows that wrap by desired width, and aligns each row with
 * SatirHizasi. Satirlar splits the children greedily and runs in both measure and arrange, so the
 * two passes produce the same rows when they get the same width. Rows are separated by SatirArasi.
 * KabaSigdir limits MaxWidth to a container's ActualWidth, optionally minus sibling panels' widths
 * and horizontal margins through the nested KalanGenislik converter. This gives the panel a finite
 * width to wrap against.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace CyteNia.Arayuz;

/// <summary>
/// Cocuklarini yan yana dizer; satira sigmayan oge bir sonraki satira kayar.
/// </summary>
public class SaranSatir : Panel
{
    /// <summary>
    /// Her satirin panel icindeki yatay hizasi.
    /// </summary>
    public HorizontalAlignment SatirHizasi { get; set; } = HorizontalAlignment.Left;

    /// <summary>
    /// Satirlar arasi bosluk.
    /// </summary>
    public double SatirArasi { get; set; } = 8;

    public SaranSatir()
    {
        // Stretch lets the panel receive the full slot width, so the rows can wrap and align
        // within it.
        HorizontalAlignment = HorizontalAlignment.Stretch;

        // With Continue, arrow keys and Tab move through the children and then on to elements
        // outside the panel.
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Continue);
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Continue);
    }

    /// <summary>
    /// Son eklenen ogenin sagina verilen genislikte bosluk birakir.
    /// </summary>
    /// <param name="en">Bosluk genisligi</param>
    public void Bosluk(double en = 14)
    {
        if (Children.Count == 0)
        {
            return;
        }
        // Only a FrameworkElement has a Margin; other elements are left as they are. Repeated
        // calls add up, so two default calls add 28 to the right margin.
        if (Children[^1] is FrameworkElement son)
        {
            son.Margin = new Thickness(son.Margin.Left, son.Margin.Top, son.Margin.Right + en, son.Margin.Bottom);
        }
    }

    /// <summary>
    /// Panelin en buyuk genisligini kabin genisligine baglar; verilen paydaslarin
    /// genislikleri (kenar paylariyla) bundan dusulur.
    /// </summary>
    /// <param name="kap">Genisligi esas alinan kap.</param>
    /// <param name="paydaslar">Kapin icinde yer kaplayan diger paneller</param>
    public void KabaSigdir(FrameworkElement kap, params FrameworkElement[] paydaslar)
    {
        if (paydaslar.Length == 0)
        {
            // With no siblings, MaxWidth simply follows the container's ActualWidth.
            SetBinding(MaxWidthProperty, new Binding("ActualWidth") { Source = kap });
            return;
        }

        // The converter gets the container width first and then each sibling's width, in the same
        // order as paydaslar.
        var ust = new MultiBinding { Converter = new KalanGenislik(paydaslar) };
        ust.Bindings.Add(new Binding("ActualWidth") { Source = kap });
        foreach (var payda in paydaslar)
        {
            ust.Bindings.Add(new Binding("ActualWidth") { Source = payda });
        }
        SetBinding(MaxWidthProperty, ust);
    }

    /// <summary>
    /// Gorunur ogeleri verilen genislik sinirina gore satirlara boler.
    /// </summary>
    private List<List<UIElement>> Satirlar(double enSiniri)
    {
        var satirlar = new List<List<UIElement>>();
        var satir = new List<UIElement>();
        double toplam = 0;

        foreach (UIElement cocuk in InternalChildren)
        {
            if (cocuk.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            double en = cocuk.DesiredSize.Width;
            // A row always takes at least one child, so a child wider than the limit gets a row to
            // itself. The 0.5 allows for rounding. With a limit of 300 and widths 120, 120, 80,
            // the sum 240+80=320 exceeds 300.5, so the third child starts a new row.
            if (satir.Count > 0 && toplam + en > enSiniri + 0.5)
            {
                satirlar.Add(satir);
                satir = [];
                toplam = 0;
            }
            satir.Add(cocuk);
            toplam += en;
        }

        if (satir.Count > 0)
        {
            satirlar.Add(satir);
        }
        return satirlar;
    }

    /// <summary>
    /// A row's width is the sum of its children's desired widths, and its height is the tallest
    /// child.
    /// </summary>
    private static (double En, double Yukseklik) SatirOlcusu(List<UIElement> satir)
    {
        double en = 0, yukseklik = 0;
        foreach (UIElement cocuk in satir)
        {
            en += cocuk.DesiredSize.Width;
            if (cocuk.DesiredSize.Height > yukseklik)
            {
                yukseklik = cocuk.DesiredSize.Height;
            }
        }
        return (en, yukseklik);
    }

    protected override Size MeasureOverride(Size kullanilabilir)
    {
        foreach (UIElement cocuk in InternalChildren)
        {
            // Children are measured unbounded, so DesiredSize holds their natural width and
            // Satirlar alone decides the wrapping.
            cocuk.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        }

        bool enSonsuz = double.IsInfinity(kullanilabilir.Width);
        // An infinite width becomes MaxValue, which puts every visible child in a single row.
        double sinir = enSonsuz ? double.MaxValue : kullanilabilir.Width;

        double en = 0, yukseklik = 0;
        var satirlar = Satirlar(sinir);
        for (int i = 0; i < satirlar.Count; i++)
        {
            (double satirEn, double satirYuk) = SatirOlcusu(satirlar[i]);
            if (satirEn > en)
            {
                en = satirEn;
            }
            // SatirArasi is added only between rows, not above the first.
            yukseklik += satirYuk + (i > 0 ? SatirArasi : 0);
        }

        // The width is capped at the limit because a single child can be wider than the limit.
        return new Size(enSonsuz ? en : Math.Min(en, sinir), yukseklik);
    }

    protected override Size ArrangeOverride(Size son)
    {
        double y = 0;
        // Rows are split again with the final width, which can differ from the width seen in
        // measure.
        foreach (List<UIElement> satir in Satirlar(son.Width))
        {
            (double satirEn, double satirYuk) = SatirOlcusu(satir);

            // Max(0) keeps a row wider than the panel at the left edge instead of pushing it to a
            // negative x.
            double baslangic = SatirHizasi switch
            {
                HorizontalAlignment.Center => Math.Max(0, (son.Width - satirEn) / 2),
                HorizontalAlignment.Right => Math.Max(0, son.Width - satirEn),
                _ => 0,
            };

            double x = baslangic;
            foreach (UIElement cocuk in satir)
            {
                // Each child gets its own desired width and the full height of its row.
                cocuk.Arrange(new Rect(x, y, cocuk.DesiredSize.Width, satirYuk));
                x += cocuk.DesiredSize.Width;
            }
            // The spacing added after the last row is not used once the loop ends.
            y += satirYuk + SatirArasi;
        }

        return son;
    }

    private sealed class KalanGenislik : System.Windows.Data.IMultiValueConverter
    {
        // İlk değer kap, sonrakiler kabın içindeki sabit paneller
        private readonly FrameworkElement[] _paydaslar;

        public KalanGenislik(FrameworkElement[] paydaslar) => _paydaslar = paydaslar;

        public object Convert(object[] degerler, Type hedefTur, object degistirge, System.Globalization.CultureInfo kultur)
        {
            // Kap henuz olculmediyse sinir yok
            if (degerler.Length == 0 || degerler[0] is not double toplam || double.IsNaN(toplam))
            {
                // PositiveInfinity as MaxWidth means there is no limit until the container has
                // been measured.
                return double.PositiveInfinity;
            }

            double kalan = toplam;
            // Both bounds apply, so extra values or extra siblings are ignored.
            for (int i = 0; i < _paydaslar.Length && i + 1 < degerler.Length; i++)
            {
                // Olculmemis ya da genisligi olmayan paydas yok sayilir
                if (degerler[i + 1] is not double p || double.IsNaN(p) || p <= 0)
                {
                    continue;
                }

                // For example, a container of 800 and a sibling 200 wide with margins of 8 and 8
                // leaves 584.
                kalan -= p + _paydaslar[i].Margin.Left + _paydaslar[i].Margin.Right;
            }

            // The result is clamped at zero when the siblings take more than the container.
            return Math.Max(0, kalan);
        }

        /// <summary>
        /// The binding is one-way, so converting back is not supported.
        /// </summary>
        public object[] ConvertBack(object deger, Type[] hedefTurler, object degistirge, System.Globalization.CultureInfo kultur)
            => throw new NotSupportedException();
    }
}
