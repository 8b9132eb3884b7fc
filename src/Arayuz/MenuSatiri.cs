/*
 * Builds a menu button row from three parts: a numbered `LevhaBlogu` tile, a connector made of a
 * line and a small square, and an upper-cased label on a background that can be animated. Keyboard
 * focus alone drives the highlight. Hovering with the mouse moves focus onto the row, so hover and
 * keyboard share one selected state through `Durum`. Clicking, or pressing Space or Enter, runs
 * the action passed in. Below 300 units of width, the tile and the connector collapse and only the
 * label remains.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CyteNia.Arayuz
{
    public sealed class MenuSatiri : System.Windows.Controls.Button
    {
        private readonly System.Windows.Controls.Border _etiket;
        private readonly System.Windows.Controls.TextBlock _yazi;
        private readonly LevhaBlogu _blok;
        private readonly System.Windows.Shapes.Rectangle _kare;
        private readonly System.Windows.FrameworkElement _baglanti;
        /// <summary>
        /// Each row gets its own brush, so animating its color in `Durum` affects only this row's
        /// label background.
        /// </summary>
        private readonly SolidColorBrush _zemin = new(Colors.Transparent);
        /// <summary>
        /// Remembers the last applied state, so repeated focus events do not restart the animation.
        /// </summary>
        private bool _secili;
        public MenuSatiri(string yazi, int sira, Action eylem)
        {
            // Bu satırın görünüşü NoxMenuSatiri stilinde; burada yalnız
            // neyin basıldığını söyleyen içerik kalıyor.
            Style          = (Style)Application.Current.Resources["NoxMenuSatiri"];
            ToolTip        = yazi;
            AutomationProperties.SetName(this, yazi);
            System.Windows.Controls.Grid g = new();
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            _blok = new LevhaBlogu(sira, 62, 46) { Margin = new System.Windows.Thickness(0, 0, 4, 0) };
            g.Children.Add(_blok);

            System.Windows.Controls.Canvas baglantiAlani = new()
            {
                Width  = 46, Height = 46,
                VerticalAlignment = VerticalAlignment.Center
            };
            Line cizgi = new()
            {
                X1 = 0, Y1 = 23, X2 = 30, Y2 = 23,
                Stroke = Tema.Firca(Tema.Celik),
                StrokeThickness = 1.6,
                SnapsToDevicePixels = true
            };
            baglantiAlani.Children.Add(cizgi);
            _kare = new()
            {
                Width = 12, Height = 12,
                StrokeThickness = 1.6,
                Stroke    = Tema.Firca(Tema.Celik),
                Fill      = Tema.Firca(Tema.KoyuMu
                              ? Color.FromArgb(102, 0, 0, 0) : Color.FromArgb(140, 255, 255, 255))
            };
            System.Windows.Controls.Canvas.SetLeft(_kare, 30);
            System.Windows.Controls.Canvas.SetTop(_kare, 17);
            baglantiAlani.Children.Add(_kare);
            _baglanti = baglantiAlani;
            System.Windows.Controls.Grid.SetColumn(baglantiAlani, 1);
            g.Children.Add(baglantiAlani);

            // Sığmayan satır çerçeveden taşmaz; yalnız biter.
            _yazi = new System.Windows.Controls.TextBlock
            {
                Text              = Tema.Buyuk(yazi),
                FontFamily        = Tema.GovdeYazi,
                FontWeight        = System.Windows.FontWeights.Light,
                FontSize          = 22,
                Foreground        = Tema.Firca(Tema.Yazi),
                TextTrimming      = TextTrimming.CharacterEllipsis,
                TextWrapping      = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            _etiket = new System.Windows.Controls.Border
            {
                Background          = _zemin,
                Padding             = new System.Windows.Thickness(14, 5, 14, 7),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment   = VerticalAlignment.Center,
                Child               = _yazi
            };
            System.Windows.Controls.Grid.SetColumn(_etiket, 2);
            g.Children.Add(_etiket);
            Content   = g;
            MinHeight = 50;

            // Tıkla/boşluk ya da Enter eylemi çalıştırır; odak durumu değiştirir.
            Click += (_, _) => eylem();
            GotKeyboardFocus  += (_, _) => Durum(true);
            LostKeyboardFocus += (_, _) => Durum(false);
            // Fare üstüne gelince satır odağı alır.
            MouseEnter        += (_, _) => { if (!IsKeyboardFocused) Focus(); };
            // Dar pencerede yalnız etiket kalır.
            SizeChanged       += (_, e) =>
            {
                // Example: at 280 wide, the tile and the connector collapse. Their Auto columns
                // then shrink to nothing, and the star column gives the label the full width.
                bool dar = e.NewSize.Width < 300;
                _blok.Visibility     = dar ? Visibility.Collapsed : Visibility.Visible;
                _baglanti.Visibility = dar ? Visibility.Collapsed : Visibility.Visible;
            };
        }
        // Seçili satır vurgu rengini alır, levha ileri çıkar.
        private void Durum(bool secili)
        {
            // Skips work when the state is unchanged, such as a focus event arriving for a row
            // that is already selected.
            if (_secili == secili) return;
            _secili = secili;
            // The unselected target keeps the accent's RGB with zero alpha, so fading out changes
            // only opacity and the hue does not shift while it fades.
            Color hedef = secili ? Tema.Vurgu : Color.FromArgb(0, Tema.Vurgu.R, Tema.Vurgu.G, Tema.Vurgu.B);
            // The animation has only a target value, so it starts from the brush's current
            // animated color; a quick focus change reverses smoothly from mid-fade.
            _zemin.BeginAnimation(SolidColorBrush.ColorProperty,
                new System.Windows.Media.Animation.ColorAnimation(hedef, new Duration(TimeSpan.FromSeconds(0.16))));
            _yazi.Foreground = Tema.Firca(secili ? Tema.VurguUstu : Tema.Yazi);
            _kare.Fill       = secili ? Tema.Firca(Tema.Vurgu)
                : Tema.Firca(Tema.KoyuMu ? Color.FromArgb(102, 0, 0, 0) : Color.FromArgb(140, 255, 255, 255));
            _blok.Ileri(secili);
        }
    }
}
