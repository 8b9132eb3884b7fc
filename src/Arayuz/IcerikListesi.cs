/*
 * Shows a list of Icerik items as a single virtualized ListBox, either as one full-width row card
 * per item or as a grid of poster cards. Doldur and FavoriKur store the items and the favorites
 * source, then Kur splits the items into rows of _sutun entries. SatirListesi builds each row's
 * visuals only when WPF prepares a container for it. Size changes recompute the column count and
 * queue a single deferred rebuild. Star buttons write favorites through _izleme and report changes
 * through FavoriDegisti, while clicking a card raises Secildi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using CyteNia.Modeller;
using CyteNia.Servisler;

namespace CyteNia.Arayuz;

/// <summary>
/// Sinema / Giriş / Dizi sekmelerindeki içerik listesi. İki biçim ister:
/// <b>Satır</b> (yatay satır; bilgiler satırın içinde) ve <b>Izgara</b> (afiş kartları).
///
/// Bütün liste sanallaşan TEK bir denetim: yalnız görünen satırlar hazırlanıyor.
/// Pencere genişliği değiştiğinde yalnız satırlardaki sütun sayısı yeniden kurulur.
/// </summary>
public class IcerikListesi : Grid
{
    /// <summary>
    /// Switching between these values through Gorunum always forces a rebuild, because the card
    /// type changes even when the column count stays the same.
    /// </summary>
    public enum Bicim
    {
        Satir,
        Izgara
    }

    /// <summary>Görsel önbelleğine istenen boyutlar: ızgara afişleri ve satır logoları.</summary>
    private const int AfisEn = 150, AfisBoy = 222, LogoEn = 78, LogoBoy = 52;

    /// <summary>
    /// The star button is 40 pixels square, and the glyph inside it is drawn at 20 points.
    /// </summary>
    private const int YildizOlcu = 40;
    private const double YildizPunto = 20d;

    /// <summary>
    /// Every row of cards is an item of this list, so virtualization works per row rather than per
    /// card.
    /// </summary>
    private readonly SatirListesi _liste = new();

    /// <summary>Tüm öğeler — sütun sayısı değiştiğinde satırları yeniden kurmak için.</summary>
    private readonly List<Icerik> _ogeler = [];

    /// <summary>
    /// The default is the grid layout, so SutunuHesapla derives the column count from the width
    /// until Gorunum is set.
    /// </summary>
    private Bicim _bicim = Bicim.Izgara;

    /// <summary>
    /// This starts at 1, so a Kur call made before any size change puts one item in each row.
    /// </summary>
    private int _sutun = 1;
    /// <summary>
    /// This flag is true while a rebuild is queued on the dispatcher, so further width changes do
    /// not queue a second one.
    /// </summary>
    private bool _yenidenKurmaBekliyor;

    private readonly IzlemeDeposu _izleme = new();
    /// <summary>
    /// Holds the favorite keys read back from _izleme, compared ordinally, so that FavoriMi is a
    /// set lookup.
    /// </summary>
    private readonly HashSet<string> _favoriAnahtarlari = new(StringComparer.Ordinal);
    /// <summary>
    /// An empty value means favorites are off: FavoriAcik is false, no stars are built, and
    /// FavorileriTazele leaves the key set empty.
    /// </summary>
    private string _kaynakKimlik = "";
    private Func<Icerik, string>? _adresUretici;
    /// <summary>
    /// The star style is built once and shared across all instances and all star buttons.
    /// </summary>
    private static Style? _yildizStili;

    // ---------------------------------------------------------- Olaylar / API

    public event Action<Icerik>? Secildi;

    public event Action<Icerik>? FavoriDegisti;

    public Bicim Gorunum
    {
        get => _bicim;
        set
        {
            _bicim = value;
            // zorla makes the rebuild happen even when the new column count equals the old one.
            SutunuHesapla(zorla: true);
        }
    }

    public IcerikListesi()
    {
        _liste.Background = Brushes.Transparent;
        _liste.BorderThickness = new Thickness(0);
        _liste.Focusable = true;

        _liste.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        // Turning off horizontal scrolling makes rows follow the control's width, which the column
        // calculation depends on.
        ScrollViewer.SetHorizontalScrollBarVisibility(_liste, ScrollBarVisibility.Disabled);
        // Item-based scrolling is required for the VirtualizingStackPanel to virtualize; pixel
        // scrolling would realize every row.
        ScrollViewer.SetCanContentScroll(_liste, true);
        VirtualizingPanel.SetIsVirtualizing(_liste, true);
        // Recycling reuses ListBoxItem containers, and SatirListesi replaces their content each
        // time a container is prepared.
        VirtualizingPanel.SetVirtualizationMode(_liste, VirtualizationMode.Recycling);

        // ListBoxItem şablonu yalın bir ContentPresenter ile değiştirilir (bkz. SadeSatirSablonu).
        _liste.ItemContainerStyle = new Style(typeof(ListBoxItem))
        {
            Setters =
            {
                new Setter(Control.BackgroundProperty, Brushes.Transparent),
                new Setter(Control.BorderThicknessProperty, new Thickness(0)),
                new Setter(Control.PaddingProperty, new Thickness(0)),
                new Setter(FocusableProperty, false),
                new Setter(Control.TemplateProperty, SadeSatirSablonu()),
            },
        };
        Children.Add(_liste);

        // Every resize goes through SutunuHesapla, which returns early when the column count does
        // not change.
        SizeChanged += (_, _) => SutunuHesapla();
    }

    /// <summary>
    /// The bare ContentPresenter removes the ListBoxItem selection and hover chrome, so only the
    /// card buttons show state.
    /// </summary>
    private static ControlTemplate SadeSatirSablonu()
    {
        var sablon = new ControlTemplate(typeof(ListBoxItem));
        sablon.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
        return sablon;
    }

    // ---------------------------------------------------------------- Veri

    public void Doldur(IEnumerable<Icerik> ogeler)
    {
        _ogeler.Clear();
        _ogeler.AddRange(ogeler);
        // The favorite keys are refreshed before Kur so that new stars are drawn with the current
        // state.
        FavorileriTazele();
        Kur();
    }

    public int Sayi => _ogeler.Count;

    // ------------------------------------------------------------- Favoriler

    /// <summary>Bir kaynak listesini favorilere bağlar ve yıldızları açar. Kimlik sekmeden
    /// gelir; adres üretici favori kaydının oynatma adresini verir.</summary>
    public void FavoriKur(string kaynakKimlik, Func<Icerik, string>? adresUretici)
    {
        // A null id is turned into an empty string, which turns favorites off.
        _kaynakKimlik = kaynakKimlik ?? "";
        _adresUretici = adresUretici;
        FavorileriTazele();
        Kur();
    }

    public bool FavoriAcik => _kaynakKimlik.Length > 0;

    public bool FavoriMi(Icerik oge) => _favoriAnahtarlari.Contains(oge.Anahtar(_kaynakKimlik));

    private bool FavoriDegistir(Icerik oge)
    {
        var anahtar = oge.Anahtar(_kaynakKimlik);
        // Builds a full record from the item, with the playback address taken from the supplied
        // generator or left empty.
        _izleme.FavoriDegistir(new IzlemeKaydi
        {
            Anahtar = anahtar,
            KaynakKimlik = _kaynakKimlik,
            Tur = oge.Tur,
            Ad = oge.Ad,
            GorselAdres = oge.GorselAdres,
            ToplamSaniye = oge.ToplamSaniye,
            OynatmaAdresi = _adresUretici?.Invoke(oge) ?? "",
        });
        // The set is reloaded and the returned state is read from it, rather than simply inverting
        // the previous state.
        FavorileriTazele();
        var favori = _favoriAnahtarlari.Contains(anahtar);
        FavoriDegisti?.Invoke(oge);
        return favori;
    }

    private void FavorileriTazele()
    {
        _favoriAnahtarlari.Clear();
        if (_kaynakKimlik.Length == 0)
            return;
        // Every key returned by _izleme.Favoriler(null) is loaded, so membership is decided only
        // by the key that Anahtar builds with the current source id.
        foreach (var kayit in _izleme.Favoriler(null))
            _favoriAnahtarlari.Add(kayit.Anahtar);
    }

    private Button YildizDugmesi(Icerik oge)
    {
        var dugme = new Button
        {
            Style = YildizStili(),
            Padding = new Thickness(0),
            Width = YildizOlcu,
            Height = YildizOlcu,
            FontSize = YildizPunto,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0),
            ToolTip = DilServisi.M("favoriler"),
            Tag = oge,
        };
        // A resource reference is used here, so the background follows theme changes instead of
        // copying the brush once.
        dugme.SetResourceReference(Control.BackgroundProperty, "PanelAcik");
        AutomationProperties.SetName(dugme, DilServisi.M("favoriler"));
        YildiziCiz(dugme, FavoriMi(oge));
        // The item is taken from Tag instead of the captured oge, and the button is redrawn with
        // the state that FavoriDegistir returns.
        dugme.Click += (gonderen, e) =>
        {
            // Marking the event handled stops Click from bubbling to the surrounding card button,
            // which would otherwise also raise Secildi.
            e.Handled = true;
            if (gonderen is Button b && b.Tag is Icerik icerik)
                YildiziCiz(b, FavoriDegistir(icerik));
        };
        return dugme;
    }

    private static Style YildizStili()
    {
        if (_yildizStili != null)
            return _yildizStili;

        // The style is based on the application resource NoxIkonDugme. It has no border normally
        // and a 2-pixel border while the mouse is over it.
        var stil = new Style(typeof(Button), (Style)Application.Current.Resources["NoxIkonDugme"]);
        stil.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        var uzerinde = new Trigger { Property = IsMouseOverProperty, Value = true };
        uzerinde.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
        stil.Triggers.Add(uzerinde);
        _yildizStili = stil;
        return stil;
    }

    private static void YildiziCiz(Button dugme, bool favori)
    {
        // A new glyph replaces the button content on each call. Its colour is a resource reference
        // that depends on the favorite state.
        var gorsel = Ikonlar.Gorsel(favori ? Ikonlar.Simge.YildizDolu : Ikonlar.Simge.YildizBos, YildizPunto, 2);
        gorsel.SetResourceReference(TextElement.ForegroundProperty, favori ? "Celik" : "YaziSoft");
        dugme.Content = gorsel;
    }

    /// <summary>Pencere genişliğinden sütun sayısını hesaplar (ızgara: 150 piksel kart + 14
    /// aralık; satır biçiminde tek sütun). Değiştiğinde yeniden kurma, ana iş parçacığının
    /// sırasına bir kez eklenir; art arda gelen değişiklikler birleştirilir.</summary>
    private void SutunuHesapla(bool zorla = false)
    {
        // 164 is a 150-pixel card plus the 14-pixel right margin. Adding 14 lets the last card fit
        // without its margin. For example, width 800 gives 814 / 164 = 4.96, so 4 columns. Width 0
        // gives 0, which Math.Max raises to 1.
        var sutun = _bicim == Bicim.Satir
            ? 1
            : Math.Max(1, (int)((ActualWidth + 14) / 164));
        if (!zorla && sutun == _sutun)
            return;
        _sutun = sutun;
        // The column count is already updated, so the queued rebuild uses the latest value.
        // Repeated resizes collapse into one Kur call.
        if (_yenidenKurmaBekliyor)
            return;
        _yenidenKurmaBekliyor = true;

        // Background priority lets layout and input run first, so the rebuild happens after a
        // burst of resizing settles.
        Dispatcher.BeginInvoke(() =>
        {
            _yenidenKurmaBekliyor = false;
            Kur();
        }, DispatcherPriority.Background);
    }

    /// <summary>Öğeleri sütun sayısı kadarlık satırlara böler ve ilk satırların görsellerini
    /// önbelleğe ısıtır.</summary>
    private void Kur()
    {
        var satirlar = new List<List<Icerik>>();
        // Splits the items into consecutive chunks. For example, 10 items with 4 columns give rows
        // of 4, 4 and 2. No items give no rows.
        for (var i = 0; i < _ogeler.Count; i += _sutun)
            satirlar.Add(_ogeler.GetRange(i, Math.Min(_sutun, _ogeler.Count - i)));
        // The builder is set before ItemsSource, so the first containers created for the new rows
        // already have a builder.
        _liste.Kurucu = o => SatirKur((List<Icerik>)o);
        _liste.ItemsSource = satirlar;

        // Warms the images for the first six rows. With 4 columns that is 24 items, and items
        // without an image address are skipped. The size requested matches the current layout.
        var isitilacak = _ogeler.Take(_sutun * 6).Select(o => o.GorselAdres).Where(a => !string.IsNullOrEmpty(a));
        GorselOnbellegi.Isit(isitilacak!, _bicim == Bicim.Satir ? LogoEn : AfisEn, _bicim == Bicim.Satir ? LogoBoy : AfisBoy);
    }

    private UIElement SatirKur(List<Icerik> satir)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 14),
        };
        System.Windows.Input.KeyboardNavigation.SetDirectionalNavigation(panel,
            System.Windows.Input.KeyboardNavigationMode.Continue);
        // In row layout _sutun is 1, so each chunk holds exactly one item.
        if (_bicim == Bicim.Satir)
        {
            // Satır biçiminde her satırda tek, tam genişlikte bir öğe.
            var tek = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            tek.Children.Add(SatirKarti(satir[0]));
            return tek;
        }

        foreach (var oge in satir)
            panel.Children.Add(AfisKarti(oge));
        return panel;
    }

    /// <summary>Hem satır hem ızgara kartı için düğme kabuğu: tıklanınca Secildi olayını
    /// tetikler.</summary>
    private Button KartKabugu(Icerik oge, UIElement icerik, double en)
    {
        var buton = new Button
        {
            Content = icerik,
            Style = (Style)Application.Current.Resources["NoxDugme"],
            Width = en,
            Margin = new Thickness(0, 0, 14, 0),
            Padding = new Thickness(10),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Tag = oge,
        };
        // The captured oge is raised. In the poster layout, star clicks never reach this handler
        // because they are marked handled.
        buton.Click += delegate { Secildi?.Invoke(oge); };
        return buton;
    }

    // ----------------------------------------------------------- Afiş kartı

    private UIElement AfisKarti(Icerik oge)
    {
        var sutun = new StackPanel();

        // 130 is the 150-pixel card width minus 10 pixels of padding on each side. The clip gives
        // the poster 4-pixel rounded corners.
        var afis = new Image { Width = 130, Height = AfisBoy, Stretch = Stretch.UniformToFill };
        afis.Clip = new RectangleGeometry(new Rect(0, 0, 130, AfisBoy), 4, 4);
        GorselOnbellegi.Uygula(afis, oge.GorselAdres, oge.Ad, 130, AfisBoy);

        // Yıldız afişin sağ üst köşesinde, afişin üstünde durur.
        var ust = new Grid();
        ust.Children.Add(afis);
        if (FavoriAcik)
        {
            var yildiz = YildizDugmesi(oge);
            yildiz.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            yildiz.VerticalAlignment = VerticalAlignment.Top;

            yildiz.Margin = new Thickness(0, 4, 4, 0);
            // The star is added after the image in the same grid cell, so it is drawn on top of
            // the poster.
            ust.Children.Add(yildiz);
        }

        sutun.Children.Add(ust);

        sutun.Children.Add(new TextBlock
        {
            Text = oge.Ad,
            FontSize = 13,
            MaxHeight = 36,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 8, 0, 0),
        });

        var kunye = oge.Kunye();
        if (!string.IsNullOrEmpty(kunye))
        {
            sutun.Children.Add(new TextBlock
            {
                Text = kunye,
                Opacity = 0.8,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 3, 0, 0),
            });
        }

        return KartKabugu(oge, sutun, 150);
    }

    // ------------------------------------------------------------- Satır kartı

    /// <summary>Satır kartı: logo solda, başlık ve künye ortada, yıldız sağda.</summary>
    private UIElement SatirKarti(Icerik oge)
    {
        var izgara = new Grid();
        // The logo and the star take only their own width, while the star column in between gives
        // the rest of the width to the title and details.
        izgara.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto,
        });
        izgara.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
        });
        izgara.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto,
        });

        var logo = new Image
        {
            Width = LogoEn,
            Height = LogoBoy,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 14, 0),
        };
        GorselOnbellegi.Uygula(logo, oge.GorselAdres, oge.Ad, LogoEn, LogoBoy);
        Grid.SetColumn(logo, 0);
        izgara.Children.Add(logo);

        var bilgi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        bilgi.Children.Add(new TextBlock { Text = oge.Ad, FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis });
        var kunye = oge.Kunye();
        if (!string.IsNullOrEmpty(kunye))
            bilgi.Children.Add(new TextBlock
            {
                Text = kunye,
                Opacity = 0.8,
                FontSize = 12,
                Margin = new Thickness(0, 3, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        Grid.SetColumn(bilgi, 1);
        izgara.Children.Add(bilgi);

        if (FavoriAcik)
        {
            var yildiz = YildizDugmesi(oge);
            yildiz.VerticalAlignment = VerticalAlignment.Center;
            yildiz.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(yildiz, 2);
            izgara.Children.Add(yildiz);
        }

        // NaN leaves the width automatic, so Stretch can fill the row. Setting the margin to zero
        // removes the 14-pixel right gap that KartKabugu adds for grid cards.
        var kart = KartKabugu(oge, izgara, double.NaN);
        kart.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        kart.Margin = new Thickness(0, 0, 0, 0);
        return kart;
    }

    /// <summary>Klavye odağını listedeki ilk karta verir.</summary>
    public void IlkeOdaklan()
    {
        // Forcing layout first realizes the visible containers and their content, so the search
        // below can find a card.
        _liste.UpdateLayout();
        Ilk(_liste)?.Focus();
    }

    /// <summary>Sanal bir ListBox: her kabın (ListBoxItem) içeriğini Kurucu ile kendimiz
    /// hazırlıyoruz.</summary>
    private class SatirListesi : ListBox
    {
        public Func<object, UIElement>? Kurucu;

        /// <summary>
        /// The base preparation runs first. The content is then rebuilt from the row data, so a
        /// recycled container never keeps visuals from an earlier row.
        /// </summary>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element is ListBoxItem kart && Kurucu != null)
                kart.Content = Kurucu(item);
        }
    }

    /// <summary>
    /// A depth-first search that checks each child before its descendants. The outer card button is
    /// therefore found before the star button inside it. It returns null when no button has been
    /// realized.
    /// </summary>
    private static Button? Ilk(DependencyObject kok)
    {
        var sayi = System.Windows.Media.VisualTreeHelper.GetChildrenCount(kok);
        for (var i = 0; i < sayi; i++)
        {
            var cocuk = System.Windows.Media.VisualTreeHelper.GetChild(kok, i);
            if (cocuk is Button dugme) return dugme;
            var bulunan = Ilk(cocuk);
            if (bulunan != null) return bulunan;
        }
        return null;
    }
}
