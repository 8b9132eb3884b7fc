/*
 * Maps each Simge to path data drawn on a 24-unit grid and turns it into a frozen Geometry through
 * Geometri, which scales it to the size asked for. That geometry is offered in two forms. Gorsel
 * returns a live Path whose stroke binds to the element's own inherited text colour, so the icon
 * follows its host's Foreground. Ciz renders the icon into a frozen DrawingImage with a given
 * brush. In both forms only YildizDolu is filled; YildizBos shares its outline and is stroked
 * only.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace CyteNia.Arayuz;

/// <summary>Uygulamanın çizgi simgeleri.</summary>
public static class Ikonlar
{
    /// <summary>
    /// Every member has a case in Yol; a value outside the enum falls to the empty path.
    /// </summary>
    public enum Simge
    {
        Geri, YildizDolu, YildizBos, Oynat, Duraklat, GeriSar, IleriSar, OncekiOge, SonrakiOge,
        Kaldir, SesAzalt, Sessiz, SesArtir, Ses, Altyazi, EnBoy, Onay,
    }

    // Every icon is drawn on a 24x24 grid and scaled to the requested size.
    private const double Izgara = 24;
    /// <summary>
    /// Shared body of the four volume icons. The trailing "Z " closes the figure, and the space
    /// keeps it apart from the commands appended after it.
    /// </summary>
    private const string Hoparlor = "M4,9 H8 L13,5 V19 L8,15 H4 Z ";
    private const string Yildiz = "M12,3 L14.6,8.8 L21,9.4 L16.2,13.6 L17.6,19.8 L12,16.6 L6.4,19.8 L7.8,13.6 L3,9.4 L9.4,8.8 Z";

    private static string Yol(Simge simge) => simge switch
    {
        Simge.Geri => "M20,12 H5 M11,6 L5,12 L11,18",
        Simge.YildizDolu or Simge.YildizBos => Yildiz,
        Simge.Oynat => "M7,4.5 L19,12 L7,19.5 Z",
        Simge.Duraklat => "M8,5 V19 M16,5 V19",
        Simge.GeriSar => "M11,6 L5,12 L11,18 M19,6 L13,12 L19,18",
        Simge.IleriSar => "M5,6 L11,12 L5,18 M13,6 L19,12 L13,18",
        Simge.OncekiOge => "M6,5 V19 M18,5 L9,12 L18,19 Z",
        Simge.SonrakiOge => "M18,5 V19 M6,5 L15,12 L6,19 Z",
        Simge.Kaldir => "M6,6 H18 V18 H6 Z",
        Simge.SesAzalt => Hoparlor + "M16,12 H21",
        Simge.Sessiz => Hoparlor + "M16,9.5 L21,14.5 M21,9.5 L16,14.5",
        Simge.SesArtir => Hoparlor + "M16,12 H22 M19,9 V15",
        Simge.Ses => Hoparlor + "M16,8.5 A5,5 0 0 1 16,15.5 M18.5,6 A8.5,8.5 0 0 1 18.5,18",
        Simge.Altyazi => "M3,5 H21 V19 H3 Z M6,12 H11 M13,12 H18 M6,15.5 H15",
        Simge.EnBoy => "M3,6 H21 V18 H3 Z M6,12 V9 H9 M18,12 V15 H15",
        Simge.Onay => "M5,12.5 L10,17.5 L19,7",
        _ => "",
    };

    /// <summary>
    /// Simgeyi, kalıtılan yazı rengiyle (TextElement.Foreground) çizen bir öğe olarak verir;
    /// renk düğmeden gelir ya da öğenin kendisine kaynak olarak bağlanabilir.
    /// </summary>
    public static FrameworkElement Gorsel(Simge simge, double boy, double kalinlik = 1.6)
    {
        var renk = new Binding { Path = new PropertyPath(TextElement.ForegroundProperty), RelativeSource = RelativeSource.Self };
        // The geometry is scaled by boy / 24. For example, boy 22 gives a scale of about 0.917, so
        // the full grid fills 22 px. Width and Height fix the layout box to the same size.
        var yol = new Path
        {
            Data = Geometri(simge, boy / Izgara),
            Width = boy,
            Height = boy,
            StrokeThickness = kalinlik,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            SnapsToDevicePixels = true,
        };
        // The binding's source is the Path itself, so the stroke takes the TextElement.Foreground
        // it inherits from its host and changes whenever that value changes.
        yol.SetBinding(Shape.StrokeProperty, renk);
        // The same binding also fills the shape, but only for the solid star.
        if (simge == Simge.YildizDolu) yol.SetBinding(Shape.FillProperty, renk);
        return yol;
    }

    /// <summary>Simgenin verilen fırçayla çizilmiş görüntüsü (görev çubuğu küçük resim düğmeleri).</summary>
    public static ImageSource Ciz(Simge simge, Brush firca, double kalinlik)
    {
        // The geometry stays unscaled here, so the pen width is in 24-grid units.
        var kalem = new Pen(firca, kalinlik)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        var grup = new DrawingGroup();
        // A transparent 24x24 frame keeps every icon the same size and centred in the image.
        grup.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, Izgara, Izgara))));
        // The same fill rule as in Gorsel: only the solid star gets the brush as fill.
        grup.Children.Add(new GeometryDrawing(simge == Simge.YildizDolu ? firca : null, kalem, Geometri(simge, 1)));
        var resim = new DrawingImage(grup);
        // Freezing makes the image immutable and usable from any thread.
        resim.Freeze();
        return resim;
    }

    private static Geometry Geometri(Simge simge, double olcek)
    {
        // Clone yields a modifiable copy, so the Transform can be set whatever state Parse
        // returns.
        var g = Geometry.Parse(Yol(simge)).Clone();
        // A scale of exactly 1 leaves the geometry untransformed.
        if (olcek != 1) g.Transform = new ScaleTransform(olcek, olcek);
        g.Freeze();
        return g;
    }
}
