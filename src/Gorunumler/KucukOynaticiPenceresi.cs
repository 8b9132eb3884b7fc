/*
 * Hosts the shrunken player in a borderless, topmost window that stays out of the taskbar and does
 * not take activation when shown. Player content sits in a black frame inset by the resize border,
 * and that frame keeps a 16:9 ratio: a WM_SIZING hook reshapes the rectangle while the user drags
 * an edge, and SizeChanged corrects size changes that come another way. Position and width are
 * stored through Ayarlar; moves and resizes restart a 600 ms timer so only the last value of a
 * burst is written, while closing and KonumuKaydet write at once. Yerlestir restores the saved
 * geometry or places the window at the bottom right of the main window's monitor. Escape closes
 * playback and F or F11 return to full screen through AnaPencere, and closing detaches any content
 * and reports it through KullaniciKapatti.
 */
namespace CyteNia.Gorunumler
{
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Shell;
    using System.Windows.Threading;
    using CyteNia.Arayuz;
    using CyteNia.Servisler;

    /// <summary>
    /// Küçültülmüş oynatıcının kenarlıksız, her zaman en üstte duran penceresi.
    /// Kenarlardan tutup büyütülüp küçültülebilir; 16:9 oranı korunur, pencere
    /// konumu ve genişliği kapat/aç arasında hatırlanır.
    /// </summary>
    public sealed class KucukOynaticiPenceresi : Window
    {
        /// <summary>Boyutlandırma kenarının ve çerçeve boşluğunun kalınlığı.</summary>
        public const double KenarKalinligi = 6;
        /// <summary>
        /// Minimum width of the video area alone, in DIPs; with both borders MinWidth is 212 and
        /// MinHeight 112.5 + 12 = 124.5.
        /// </summary>
        private const double EnAzGenislik = 200;
        /// <summary>
        /// Default video width of 384 DIP, which gives a 216 DIP video height.
        /// </summary>
        private const double VarsayilanGenislik = 16 * 24;
        /// <summary>
        /// Height divided by width, 0.5625, applied only to the area inside the borders.
        /// </summary>
        private const double Oran = 9d / 16d;
        /// <summary>
        /// Gap kept from the work area's right and bottom edges when no saved position is used.
        /// </summary>
        private const double Bosluk = 20;

        /// <summary>
        /// Win32 message id and the wParam edge codes that WM_SIZING sends with it.
        /// </summary>
        private const int WM_SIZING = 0x0214;
        private const int GWL_STYLE = -16;
        private const long WS_MAXIMIZEBOX = 0x10000;
        private const long WS_MINIMIZEBOX = 0x20000;
        private const int WMSZ_LEFT = 1;
        private const int WMSZ_RIGHT = 2;
        private const int WMSZ_TOP = 3;
        private const int WMSZ_TOPLEFT = 4;
        private const int WMSZ_TOPRIGHT = 5;
        private const int WMSZ_BOTTOM = 6;
        private const int WMSZ_BOTTOMLEFT = 7;
        private const int WMSZ_BOTTOMRIGHT = 8;

        /// <summary>
        /// Height is not stored because it is always derived from the width.
        /// </summary>
        private const string AyarSol = "kucuk_pencere_sol";
        private const string AyarUst = "kucuk_pencere_ust";
        private const string AyarGenislik = "kucuk_pencere_genislik";

        private readonly Border _cerceve;
        /// <summary>
        /// Each restart pushes the pending write 600 ms later, so a drag writes once after it
        /// stops.
        /// </summary>
        private readonly DispatcherTimer _kaydet = new() { Interval = TimeSpan.FromMilliseconds(600) };

        /// <summary>Pencere kapanırken içinde hâlâ bir içerik takılıysa tetiklenir.</summary>
        public event Action? KullaniciKapatti;

        public KucukOynaticiPenceresi()
        {
            Title = "CyteNia";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            Topmost = true;
            ShowInTaskbar = false;
            // Showing the window does not take keyboard focus from the window the user is working
            // in.
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Tema.KoyuKapsam(this);
            Background = Tema.Firca(Tema.Denetim.Bindir(Tema.Koyu.KenarBelirgin, Colors.Black));
            // Minimums include the border on both sides so the video area never drops below 200
            // DIP wide.
            MinWidth = EnAzGenislik + KenarKalinligi * 2;
            MinHeight = EnAzGenislik * Oran + KenarKalinligi * 2;
            SnapsToDevicePixels = true;

            // Sistem kenarlarıyla boyutlandırma; oran WM_SIZING'te kilitlenir.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(KenarKalinligi),
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false,
                CornerRadius = new CornerRadius(0),
            });

            // The frame's margin equals the resize border, so the window background shows as a 6
            // DIP rim where the chrome's resize zone lies and the video never sits under it.
            _cerceve = new Border { Margin = new Thickness(KenarKalinligi), Background = Brushes.Black, SnapsToDevicePixels = true };
            Content = _cerceve;

            SourceInitialized += (_, _) =>
            {
                if (PresentationSource.FromVisual(this) is HwndSource kaynak)
                {
                    // The hook and style change need the native handle, which exists only from
                    // SourceInitialized on.
                    kaynak.AddHook(WndProc);
                    // Büyütme ve simge durumuna küçültme kutuları pencere stilinden kaldırılır.
                    long stil = GetWindowLongPtr(kaynak.Handle, GWL_STYLE).ToInt64();
                    // Both box flags are masked out of the current style and every other bit is
                    // kept.
                    SetWindowLongPtr(kaynak.Handle, GWL_STYLE, new IntPtr(stil & ~(WS_MAXIMIZEBOX | WS_MINIMIZEBOX)));
                }
            };

            PreviewKeyDown += (_, e) =>
            {
                if (e.Key is System.Windows.Input.Key.Escape)
                {
                    // PreviewKeyDown sees these keys before the hosted content, and marking them
                    // handled stops further routing.
                    e.Handled = true;
                    AnaPencere.OynatimKapat();
                }
                else if (e.Key is System.Windows.Input.Key.F or System.Windows.Input.Key.F11)
                {
                    e.Handled = true;
                    AnaPencere.TamEkranaDon();
                }
            };

            // The tick stops the timer itself, so one burst leads to exactly one write.
            _kaydet.Tick += (_, _) => { _kaydet.Stop(); KonumuYaz(); };
            LocationChanged += (_, _) => KaydiErtele();
            SizeChanged += (_, _) =>
            {
                // Oran WM_SIZING'te zaten korunur; bu, o yoldan geçmeyen boyut değişikliklerine karşı.
                if (WindowState == WindowState.Normal && !double.IsNaN(Width) && Math.Abs(Height - YukseklikHesapla(Width)) > 2)
                {
                    Height = YukseklikHesapla(Width);
                }
                KaydiErtele();
            };
            Closing += (_, _) =>
            {
                _kaydet.Stop();
                // Any pending delayed write is dropped and the position is written immediately,
                // before the window goes away.
                KonumuYaz();
                UIElement? icerik = Icerik;
                // Detaching frees the element from this frame; the event is raised only when
                // something was attached.
                Icerik = null;
                if (icerik != null)
                {
                    KullaniciKapatti?.Invoke();
                }
            };
        }

        public UIElement? Icerik
        {
            get => _cerceve.Child;
            set => _cerceve.Child = value;
        }

        public void Yerlestir(Window ana)
        {
            // A missing width reads as 0; any value under MinWidth is replaced by the default, 384
            // + 12 = 396.
            double genislik = Ayarlar.Sayi(AyarGenislik, 0);
            if (genislik < MinWidth)
            {
                genislik = VarsayilanGenislik + KenarKalinligi * 2;
            }
            double yukseklik = YukseklikHesapla(genislik);

            // int.MinValue marks a value that was never saved.
            double sol = Ayarlar.Sayi(AyarSol, int.MinValue);
            double ust = Ayarlar.Sayi(AyarUst, int.MinValue);
            DpiScale dpi = VisualTreeHelper.GetDpi(ana);
            // A saved position counts only if both values were saved and the window center lies on
            // some current monitor, so a window left on a disconnected screen is moved back. Screen
            // reports device pixels, so the center is scaled by the main window's DPI.
            bool kaydedilmis = sol != int.MinValue && ust != int.MinValue && System.Windows.Forms.Screen.AllScreens.Any(e =>
                e.Bounds.Contains((int)((sol + genislik / 2) * dpi.DpiScaleX), (int)((ust + yukseklik / 2) * dpi.DpiScaleY)));
            if (!kaydedilmis)
            {
                // Fallback placement: with a work area ending at x = 1280 and width 396, sol =
                // 1280 − 396 − 20 = 864; the clamps keep the top-left corner inside the area when
                // the window is larger than it.
                Rect alan = CalismaAlani(ana);
                sol = alan.Right - genislik - Bosluk;
                ust = alan.Bottom - yukseklik - Bosluk;
                if (sol < alan.Left)
                {
                    sol = alan.Left;
                }
                if (ust < alan.Top)
                {
                    ust = alan.Top;
                }
            }
            Width = genislik;
            Height = yukseklik;
            Left = sol;
            Top = ust;
        }

        /// <summary>Aygıt birimindeki kaydırmayı DIP'e çevirip pencereyi taşır.</summary>
        public void Kaydir(double aygitDx, double aygitDy)
        {
            // At 150% scaling a move of 30 device pixels becomes 20 DIP.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            Left += aygitDx / dpi.DpiScaleX;
            Top += aygitDy / dpi.DpiScaleY;
        }

        /// <summary>
        /// Borders are removed, the ratio applied, and borders added back: 396 → round(384 × 0.5625
        /// + 12) = 228.
        /// </summary>
        private static double YukseklikHesapla(double genislik) => Math.Round((genislik - KenarKalinligi * 2) * Oran + KenarKalinligi * 2);

        private static Rect CalismaAlani(Window ana)
        {
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(ana).Handle;
                // Uses the monitor holding the main window, or the primary one when it has no
                // handle yet.
                System.Windows.Forms.Screen? ekran = hwnd != IntPtr.Zero ? System.Windows.Forms.Screen.FromHandle(hwnd) : System.Windows.Forms.Screen.PrimaryScreen;
                DpiScale dpi = VisualTreeHelper.GetDpi(ana);
                ekran ??= System.Windows.Forms.Screen.PrimaryScreen;
                System.Drawing.Rectangle ham = ekran!.WorkingArea;
                // WorkingArea is in device pixels and excludes the taskbar; it is divided by the
                // main window's DPI scale to get DIPs.
                return new Rect(ham.Left / dpi.DpiScaleX, ham.Top / dpi.DpiScaleY, ham.Width / dpi.DpiScaleX, ham.Height / dpi.DpiScaleY);
            }
            catch (Exception hata)
            {
                Gunluk.Uyari($"Kucuk pencere calisma alani okunamadi: {hata.Message}");
                // On any failure the warning is logged and the primary work area from
                // SystemParameters is used.
                return SystemParameters.WorkArea;
            }
        }

        private void KaydiErtele()
        {
            if (!IsVisible)
            {
                // Moves and resizes while the window is hidden schedule no write.
                return;
            }
            _kaydet.Stop();
            _kaydet.Start();
        }

        /// <summary>Bekleyen konum kaydını hemen yazar.</summary>
        public void KonumuKaydet()
        {
            // Stopping the timer first keeps the same values from being written again when it
            // would have fired.
            _kaydet.Stop();
            KonumuYaz();
        }

        private void KonumuYaz()
        {
            // Only the normal state with set Left, Top and Width is stored, each rounded to a
            // whole number.
            if (WindowState != WindowState.Normal)
            {
                return;
            }
            if (double.IsNaN(Left) || double.IsNaN(Top) || double.IsNaN(Width))
            {
                return;
            }
            Ayarlar.SayiYaz(AyarSol, (int)Math.Round(Left));
            Ayarlar.SayiYaz(AyarUst, (int)Math.Round(Top));
            Ayarlar.SayiYaz(AyarGenislik, (int)Math.Round(Width));
        }

        /// <summary>
        /// Pointer-sized variants of the window-long calls through their wide-character entry
        /// points.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr yeni);

        /// <summary>
        /// Matches the Win32 RECT layout; under WM_SIZING, lParam points to the drag rectangle in
        /// device pixels, outer edges included.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        private IntPtr WndProc(IntPtr hwnd, int ileti, IntPtr wParam, IntPtr lParam, ref bool islendi)
        {
            if (ileti != WM_SIZING)
            {
                // Other messages return zero with islendi left false, so WPF handles them
                // normally.
                return IntPtr.Zero;
            }
            try
            {
                RECT r = Marshal.PtrToStructure<RECT>(lParam);
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                // Border allowance and minimum in device pixels; at 150% scaling the allowance is
                // 18 and minG 300.
                int kenarPayiX = (int)Math.Round(KenarKalinligi * 2 * dpi.DpiScaleX);
                int kenarPayiY = (int)Math.Round(KenarKalinligi * 2 * dpi.DpiScaleY);
                int minG = (int)Math.Round(EnAzGenislik * dpi.DpiScaleX);
                int genislik = r.Right - r.Left - kenarPayiX;
                int yukseklik = r.Bottom - r.Top - kenarPayiY;
                int kenar = wParam.ToInt32();
                // Dragging the top or bottom edge sets the height and derives the width; every
                // other edge and every corner sets the width and derives the height. At 100%, a
                // 512 px outer width gives width 500 and height round(281.25) = 281.
                bool yatayKenar = kenar is WMSZ_TOP or WMSZ_BOTTOM;
                if (yatayKenar)
                {
                    if (yukseklik < minG * Oran)
                    {
                        yukseklik = (int)Math.Round(minG * Oran);
                    }
                    genislik = (int)Math.Round(yukseklik / Oran);
                }
                else
                {
                    if (genislik < minG)
                    {
                        genislik = minG;
                    }
                    yukseklik = (int)Math.Round(genislik * Oran);
                }
                // Each case keeps the edges opposite the dragged one fixed and moves the others;
                // plain left drags grow the height downward, and bottom, right and bottom-right
                // fall to the default case.
                switch (kenar)
                {
                    case WMSZ_LEFT:
                    case WMSZ_BOTTOMLEFT:
                        r.Left = r.Right - genislik - kenarPayiX;
                        r.Bottom = r.Top + yukseklik + kenarPayiY;
                        break;
                    case WMSZ_TOPLEFT:
                        r.Left = r.Right - genislik - kenarPayiX;
                        r.Top = r.Bottom - yukseklik - kenarPayiY;
                        break;
                    case WMSZ_TOP:
                    case WMSZ_TOPRIGHT:
                        r.Top = r.Bottom - yukseklik - kenarPayiY;
                        r.Right = r.Left + genislik + kenarPayiX;
                        break;
                    default:
                        r.Right = r.Left + genislik + kenarPayiX;
                        r.Bottom = r.Top + yukseklik + kenarPayiY;
                        break;
                }
                // Writing the rectangle back, marking it handled and returning 1 makes the system
                // use the adjusted rectangle.
                Marshal.StructureToPtr(r, lParam, false);
                islendi = true;
                return new IntPtr(1);
            }
            catch (Exception hata)
            {
                Gunluk.Uyari($"Kucuk pencere boyutlandirma: {hata.Message}");
                // On an exception the warning is logged and islendi stays false, so the drag goes
                // on with the unadjusted rectangle.
                return IntPtr.Zero;
            }
        }
    }
}
