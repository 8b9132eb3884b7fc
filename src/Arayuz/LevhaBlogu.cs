/*
 * Draws a small numbered plate by hand in OnRender instead of composing child elements. Ileri
 * switches between a resting state, panel colours with a hairline border, and a forward state,
 * accent colours with the plate lifted off a shadow. It redraws only when that state actually
 * changes. All colours are read from Tema at render time.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CyteNia.Arayuz;

/// <summary>Menü satırının solundaki numaralı levha.</summary>
public class LevhaBlogu : FrameworkElement
{
    /// <summary>How far the plate moves up and left when it comes forward; its shadow stays behind.</summary>
    private const double Kayma = 3;
    private readonly string _numara;
    private bool _ileri;

    public LevhaBlogu(int sira, double genislik, double yukseklik)
    {
        // "00" sets a minimum of two digits: 7 becomes "07", while 123 stays "123".
        _numara = sira.ToString("00", CultureInfo.InvariantCulture);
        Width = genislik;
        Height = yukseklik;
        VerticalAlignment = VerticalAlignment.Center;
        SnapsToDevicePixels = true;
    }

    /// <summary>Satırı seçiliyken levha vurgu rengiyle öne çıkar; false geri koyar.</summary>
    public void Ileri(bool ileri)
    {
        // Setting the same state again skips the redraw.
        if (_ileri == ileri) return;
        _ileri = ileri;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var alan = new Rect(0, 0, ActualWidth, ActualHeight);
        if (_ileri)
        {
            // The shadow is drawn at the element's own bounds.
            dc.DrawRectangle(Tema.Firca(Tema.Hairline), null, alan);
            // The plate then moves 3 units up and left, so it draws partly outside the element's
            // bounds.
            alan.Offset(-Kayma, -Kayma);
        }
        var zemin = _ileri ? Tema.Vurgu : Tema.Panel;
        var yazi = _ileri ? Tema.VurguUstu : Tema.Celik;
        dc.DrawRectangle(Tema.Firca(zemin), new Pen(Tema.Firca(_ileri ? Tema.Vurgu : Tema.Hairline), 1), alan);

        // The font size is half the element's height; a 40 px plate gets 20 px digits.
        var metin = new FormattedText(_numara, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(Tema.BaslikYazi, FontStyles.Normal, FontWeights.Light, FontStretches.Normal),
            ActualHeight * 0.5, Tema.Firca(yazi), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // The text is centred in the plate's rectangle after any shift, so the number moves with
        // the plate.
        dc.DrawText(metin, new Point(alan.X + (alan.Width - metin.Width) / 2, alan.Y + (alan.Height - metin.Height) / 2));
    }
}
