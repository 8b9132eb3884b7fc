/*
 * Builds a header strip user control holding a back button, a title, a two-part brand title and an
 * actions panel, and an abstract screen base that places that strip above its content. The strip
 * keeps the raw title in `_metin` and rebuilds the brand text from it whenever the title or the
 * brand mode changes. Clicking back runs the screen's own `GeriDavranisi` when one is set, and
 * otherwise falls back to `AnaPencere.Geri()`. `Ekran` lays out a two-row grid, adds body content
 * through `Govde`, and chooses the first focus target when it loads.
 */
using System;
using System.Windows.Automation;
using System.Windows.Controls;
using CyteNia.Gorunumler;
using CyteNia.Servisler;

namespace CyteNia.Arayuz
{
    public partial class BaslikSeridi : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Backs `MarkaKipi`; when true, the `Marka` element is shown and `KutuAlan` is collapsed.
        /// </summary>
        private bool _markaKipi;

        /// Bir ekran, seridin geri düğmesine kendi davranışını verebilir.
        public Action GeriDavranisi;

        public BaslikSeridi()
        {
            InitializeComponent();
            Geri.Content               = Ikonlar.Gorsel(Ikonlar.Simge.Geri, 24, 2);
            string geriAdi             = DilServisi.M("geri");
            Geri.ToolTip               = geriAdi;
            AutomationProperties.SetName(Geri, geriAdi);
            Eylemler.KabaSigdir(this, KutuAlan);
        }
        /// <summary>
        /// Never null, because the setter turns null into an empty string, so `MarkayiYaz` can call
        /// `Trim` without a check.
        /// </summary>
        private string _metin = "";
        public string Metin
        {
            get => _metin;
            set
            {
                _metin       = value ?? "";
                // The displayed text goes through `Tema.Buyuk`, while the automation name keeps
                // the unchanged title.
                Baslik.Text  = Tema.Buyuk(_metin);
                AutomationProperties.SetName(Baslik, _metin);
                // The brand parts are rebuilt on every title change, so turning `MarkaKipi` on
                // later still shows the current title.
                MarkayiYaz();
            }
        }
        public bool GeriGoster
        {
            get => Geri.Visibility == System.Windows.Visibility.Visible;
            // Collapsed rather than Hidden, so a hidden back button takes up no space in the
            // strip.
            set => Geri.Visibility = value
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        // Marka kipinde başlık, iki parçalı marka yazısıyla gösterilir.
        public bool MarkaKipi
        {
            get => _markaKipi;
            set
            {
                _markaKipi              = value;
                KutuAlan.Visibility     = value ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                Marka.Visibility        = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // `KabaSigdir` is given whichever of `Marka` or `KutuAlan` is currently visible.
                Eylemler.KabaSigdir(this, value ? Marka : KutuAlan);
                MarkayiYaz();
            }
        }
        private void MarkayiYaz()
        {
            string metin   = _metin.Trim();
            // After `Trim` the text cannot start with a space, so `bosluk > 0` simply means a
            // space was found. For example, "Main Menu" gives `MarkaA` "Main" and `MarkaB` "
            // Menu". A single word, or an empty title, goes entirely into `MarkaA`, and `MarkaB`
            // is left empty.
            int bosluk     = metin.IndexOf(' ');
            MarkaA.Text    = bosluk > 0 ? metin[..bosluk] : metin;
            MarkaB.Text    = bosluk > 0 ? " " + metin[(bosluk + 1)..] : "";
            AutomationProperties.SetName(Marka, metin);
        }

        public void EylemEkle(System.Windows.UIElement eylem) => Eylemler.Children.Add(eylem);

        private void GeriTiklandi(object gonderen, System.Windows.RoutedEventArgs e)
        {
            if (GeriDavranisi != null) GeriDavranisi();
            else AnaPencere.Geri();
        }
    }

    /// <summary>
    /// Uygulamanın ekranlarının temeli: üstte geri düğmeli başlık şeridi,
    /// altta içerik.
    /// </summary>
    public abstract class Ekran : System.Windows.Controls.UserControl
    {
        /// İlk odak bu ögede olur; liste ise seçili satıra odaklanılır.
        protected System.Windows.IInputElement IlkOdak;
        /// <summary>
        /// Created at field initialisation, before the constructor body, so `Serit.Metin` can be
        /// set there straight away.
        /// </summary>
        protected readonly BaslikSeridi Serit = new();
        protected readonly System.Windows.Controls.Grid Kok = new();

        protected Ekran(string baslik, bool geriVar = true)
        {
            Serit.Metin    = baslik;
            Serit.GeriGoster = geriVar;
            // Row 0 sizes to the strip; row 1 takes all the remaining height for the body added by
            // `Govde`.
            Kok.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            Kok.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            Kok.Margin = new System.Windows.Thickness(36, 18, 36, 18);
            System.Windows.Controls.Grid.SetRow(Serit, 0);
            Serit.Margin = new System.Windows.Thickness(0, 0, 0, 14);
            Kok.Children.Add(Serit);
            Content       = Kok;
            Focusable     = true;
            FocusVisualStyle = null;
            // Tab and arrow keys wrap around inside the screen instead of leaving it.
            System.Windows.Input.KeyboardNavigation.SetTabNavigation(this, System.Windows.Input.KeyboardNavigationMode.Cycle);
            System.Windows.Input.KeyboardNavigation.SetDirectionalNavigation(this, System.Windows.Input.KeyboardNavigationMode.Cycle);
            // Checked at load rather than in the constructor, because a derived constructor sets
            // `IlkOdak` only after this base constructor has run. A `ListBox` is focused through
            // `Duzen.SatiraOdaklan`; any other element gets keyboard focus; with no target, the
            // screen itself takes focus, which works because `Focusable` is true.
            Loaded += (_, _) =>
            {
                if (IlkOdak is System.Windows.Controls.ListBox kutu) Duzen.SatiraOdaklan(kutu);
                else if (IlkOdak != null) System.Windows.Input.Keyboard.Focus(IlkOdak);
                else Focus();
            };
        }
        protected void Govde(System.Windows.UIElement icerik)
        {
            // Each call adds one more child to row 1.
            System.Windows.Controls.Grid.SetRow(icerik, 1);
            Kok.Children.Add(icerik);
        }
        /// <summary>Bu ekranın eylemi başlık şeridinin sağına eklenir.</summary>
        protected void SeritEylemi(System.Windows.UIElement eylem) => Serit.EylemEkle(eylem);
    }
}
