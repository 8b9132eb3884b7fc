/*
 * Keeps two fixed palettes, the active one, and the saved mode setting. Baslat picks a palette
 * from the saved mode, or from the system's light setting when the mode is "sistem". Uygula then
 * writes each colour as a frozen brush under its key into the application resources and adds
 * Stiller's styles once. It also reapplies every window's frame and can rebuild the screens. The
 * static colour properties read Aktif on each access, so code that draws directly shows a new
 * palette only when it draws or is built again. Denetim measures palette contrast and can log
 * keyboard focus changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyteNia.Gorunumler;
using CyteNia.Servisler;

namespace CyteNia.Arayuz;

/// <summary>Uygulamanın renkleri, yazı tipleri ve açık/koyu kipi.</summary>
public static class Tema
{
    /// <summary>Bir kipin bütün renkleri. Yarı saydam olanlar (Hairline, Kenar…) zeminin üstüne bindirilir.</summary>
    public sealed class Palet
    {
        /// <summary>
        /// Ad holds the palette's mode name, "acik" or "koyu", matching the values SeciliKip
        /// accepts.
        /// </summary>
        public string Ad = "";
        /// <summary>
        /// Plain public fields, so a palette's colours can still be changed after it is created.
        /// </summary>
        public Color Metin, MetinGuclu, Hata, OdaOrta, KenarBelirgin, Kenar, Vurgu, VurguCizgi;
        public Color Zemin, ZeminAlt, Panel, PanelAcik, Kutu, KutuYazi, YaziSoft, Celik, VurguUstu,
            Hairline, HairlineAcik, IlerlemeIzi;
    }

    public static Palet Acik { get; } = new()
    {
        Ad = "acik",
        Zemin = Argb(0xFFF4F5F7), ZeminAlt = Argb(0xFFE9EBEF), OdaOrta = Argb(0xFFFFFFFF),
        Panel = Argb(0xFFFFFFFF), PanelAcik = Argb(0xFFE8EEF6), Kutu = Argb(0xFFDDE3EB), KutuYazi = Argb(0xFF1B2129),
        Metin = Argb(0xFF2A2F36), MetinGuclu = Argb(0xFF0F1216), YaziSoft = Argb(0xFF5B6470), Celik = Argb(0xFF4A6480),
        Vurgu = Argb(0xFF9A6200), VurguUstu = Argb(0xFFFFFFFF), VurguCizgi = Argb(0xFF7A4D00), Hata = Argb(0xFFC0262D),
        Hairline = Argb(0x24000000), HairlineAcik = Argb(0x14000000), KenarBelirgin = Argb(0x8C000000),
        Kenar = Argb(0x1F000000), IlerlemeIzi = Argb(0x26000000),
    };

    public static Palet Koyu { get; } = new()
    {
        Ad = "koyu",
        Zemin = Argb(0xFF131519), ZeminAlt = Argb(0xFF0D0F12), OdaOrta = Argb(0xFF1D2026),
        Panel = Argb(0xFF1A1D22), PanelAcik = Argb(0xFF262A31), Kutu = Argb(0xFF2C313A), KutuYazi = Argb(0xFFEEF0F3),
        Metin = Argb(0xFFD6D9DE), MetinGuclu = Argb(0xFFF5F6F8), YaziSoft = Argb(0xFF9BA3AE), Celik = Argb(0xFF8EA4BC),
        Vurgu = Argb(0xFFF2B233), VurguUstu = Argb(0xFF16181C), VurguCizgi = Argb(0xFFFFC95C), Hata = Argb(0xFFFF7A7A),
        Hairline = Argb(0x2EFFFFFF), HairlineAcik = Argb(0x1AFFFFFF), KenarBelirgin = Argb(0x80FFFFFF),
        Kenar = Argb(0x24FFFFFF), IlerlemeIzi = Argb(0x33FFFFFF),
    };

    /// <summary>
    /// Stays Koyu until Baslat or Uygula runs.
    /// </summary>
    public static Palet Aktif { get; private set; } = Koyu;

    /// <summary>
    /// Each property reads the active palette at the moment it is called, with no caching.
    /// </summary>
    public static Color Celik => Aktif.Celik;
    public static Color Yazi => Aktif.Metin;
    public static Color YaziSoft => Aktif.YaziSoft;
    public static Color YaziParlak => Aktif.MetinGuclu;
    public static Color Vurgu => Aktif.Vurgu;
    public static Color VurguUstu => Aktif.VurguUstu;
    public static Color VurguCizgi => Aktif.VurguCizgi;
    public static Color Hata => Aktif.Hata;
    public static Color Hairline => Aktif.Hairline;
    public static Color HairlineAcik => Aktif.HairlineAcik;
    public static Color Kutu => Aktif.Kutu;
    public static Color KutuYazi => Aktif.KutuYazi;
    public static Color Panel => Aktif.Panel;
    public static Color PanelAcik => Aktif.PanelAcik;
    public static Color ZeminAlt => Aktif.ZeminAlt;
    /// <summary>
    /// This is a reference comparison, so a palette other than the Koyu instance counts as not
    /// dark.
    /// </summary>
    public static bool KoyuMu => Aktif == Koyu;
    public static FontFamily GovdeYazi { get; } = new("Segoe UI Variable Text, Segoe UI");
    public static FontFamily BaslikYazi { get; } = new("Segoe UI Variable Display, Segoe UI");

    private const string AyarKip = "tema_kipi";

    /// <summary>Donmuş fırça: arka plan iş parçacıklarında çizilen yer tutucular da kullanır.</summary>
    public static Brush Firca(Color renk)
    {
        // A new brush is made on every call.
        var f = new SolidColorBrush(renk);
        f.Freeze();
        return f;
    }

    /// <summary>Başlıkların büyük harfi, etkin dilin kültürüyle (Türkçede i → İ).</summary>
    public static string Buyuk(string metin)
    {
        // A null input returns "" and an empty one returns itself.
        if (string.IsNullOrEmpty(metin)) return metin ?? "";
        // An unknown culture code throws, and the catch then falls back to the UI culture. Any
        // other exception also takes that path.
        try { return metin.ToUpper(CultureInfo.GetCultureInfo(DilServisi.EtkinKod())); }
        catch { return metin.ToUpper(CultureInfo.CurrentUICulture); }
    }

    /// <summary>
    /// Nothing is rebuilt at startup, because no screen exists yet.
    /// </summary>
    public static void Baslat() => Uygula(KipPaleti(SeciliKip()), false);

    /// <summary>Uygulamanın sağ tık menüleri ve ipuçları paletin fırçalarını anahtarla kullanır.</summary>
    public static void MenuStilleriniBagla(Application uygulama)
    {
        // The styles are keyed by type, so they act as implicit styles for every context menu and
        // tooltip that has no style of its own.
        foreach (var tur in new[] { typeof(ContextMenu), typeof(ToolTip) })
        {
            var stil = new Style(tur);
            stil.Setters.Add(Stiller.DinamikAyar(Control.BackgroundProperty, "OdaOrta"));
            stil.Setters.Add(Stiller.DinamikAyar(Control.ForegroundProperty, "Yazi"));
            stil.Setters.Add(Stiller.DinamikAyar(Control.BorderBrushProperty, "KenarBelirgin"));
            stil.Setters.Add(new Setter(Control.FontFamilyProperty, GovdeYazi));
            uygulama.Resources[tur] = stil;
        }
    }

    /// <summary>
    /// Paleti uygulama kaynaklarına koyar; stiller fırçaları anahtarla (DynamicResource) okuduğu
    /// için açık ekranların düğmeleri ve listeleri hemen yeni renge geçer. Ekranların kendi
    /// çizdiği renkler kurulurken okunur: <paramref name="yenidenKur"/> true ise (kip değişti)
    /// ekranlar menüden yeniden kurulur; dil değişiminde bunu dil ekranı zaten yapar.
    /// </summary>
    public static void Uygula(Palet palet, bool yenidenKur)
    {
        // The active palette changes even when no Application exists, so the colour properties
        // switch either way.
        Aktif = palet;
        var uygulama = Application.Current;
        if (uygulama == null) return;
        // Overwriting the keys updates every DynamicResource that uses them.
        Fircalari(uygulama.Resources, palet);
        // The styles are added only on the first call.
        if (!uygulama.Resources.Contains("NoxDugme")) Stiller.Ekle(uygulama.Resources);
        // Every open window has its frame reapplied with the new palette.
        foreach (Window pencere in uygulama.Windows)
            PencereCercevesi.Uygula(pencere);
        if (yenidenKur) AnaPencere.MenuyeDon();
    }

    /// <summary>Tek pencereye (oynatım üstü pencereler, küçük oynatıcı) kipten bağımsız koyu palet verir.</summary>
    public static void KoyuKapsam(Window pencere) => Fircalari(pencere.Resources, Koyu);

    /// <summary>
    /// The choice is saved first and then applied with a rebuild.
    /// </summary>
    public static void Sec(string kip)
    {
        Ayarlar.MetinYaz(AyarKip, kip);
        Uygula(KipPaleti(kip), true);
    }

    public static string SeciliKip()
    {
        // Any stored value other than "acik" or "koyu" reads back as "sistem".
        var kip = Ayarlar.Metin(AyarKip, "sistem");
        return kip is "acik" or "koyu" ? kip : "sistem";
    }

    /// <summary>Windows'un uygulama teması açık mı; değer yoksa Windows'un varsayılanı (açık) sayılır.</summary>
    public static bool SistemAcikMi()
    {
        try
        {
            // Only an int value of 0 means dark. A missing value gets the default 1, and a non-int
            // value also counts as light.
            return Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1) is not int deger || deger != 0;
        }
        catch (Exception ex)
        {
            // Kayıt defteri yoksa (Windows dışı) ya da okunamazsa açık tema varsayılır.
            Gunluk.Yaz("Sistem temasi okunamadi: " + ex.Message);
            // If reading fails, the result is the same as a missing value.
            return true;
        }
    }

    /// <summary>
    /// These take a palette as an argument instead of reading Aktif, so callers can ask about
    /// either mode.
    /// </summary>
    public static Color MenuZemin(Palet palet) => palet.OdaOrta;
    public static Color MenuSecili(Palet palet) => palet.PanelAcik;

    /// <summary>
    /// "sistem" and any unknown mode read the registry again on every call.
    /// </summary>
    private static Palet KipPaleti(string kip) => kip switch
    {
        "acik" => Acik,
        "koyu" => Koyu,
        _ => SistemAcikMi() ? Acik : Koyu,
    };

    /// <summary>Ekranların ve stillerin anahtarla okuduğu fırçalar; adları Tema'nın renkleriyle aynı.</summary>
    private static void Fircalari(ResourceDictionary kaynaklar, Palet p)
    {
        (string, Color)[] renkler =
        [
            ("Zemin", p.Zemin), ("ZeminAlt", p.ZeminAlt), ("OdaOrta", p.OdaOrta), ("Panel", p.Panel),
            ("PanelAcik", p.PanelAcik), ("Kutu", p.Kutu), ("KutuYazi", p.KutuYazi), ("Yazi", p.Metin),
            ("YaziParlak", p.MetinGuclu), ("YaziSoft", p.YaziSoft), ("Celik", p.Celik), ("Vurgu", p.Vurgu),
            ("VurguUstu", p.VurguUstu), ("VurguCizgi", p.VurguCizgi), ("Hata", p.Hata), ("Hairline", p.Hairline),
            ("HairlineAcik", p.HairlineAcik), ("KenarBelirgin", p.KenarBelirgin), ("Kenar", p.Kenar),
            ("IlerlemeIzi", p.IlerlemeIzi),
        ];
        // Each key gets its own newly made frozen brush. These key names are the ones Stiller and
        // the screens look up.
        foreach (var (ad, renk) in renkler)
            kaynaklar[ad] = Firca(renk);
    }

    /// <summary>
    /// The 32-bit value is split high to low: 0x11223344 gives A 0x11, R 0x22, G 0x33 and B 0x44.
    /// </summary>
    private static Color Argb(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    public static class Denetim
    {
        /// <summary>
        /// Guards against registering the focus class handler more than once.
        /// </summary>
        private static bool _odakAcik;

        /// <summary>
        /// WCAG karşıtlık oranları: gövde yazısı 4.5, büyük yazı ve denetim sınırları 3.
        /// Yarı saydam renkler ölçülmeden önce zeminlerine bindirilir.
        /// </summary>
        public static IEnumerable<(string ad, double oran, double esik)> Olc(Palet palet)
        {
            var p = palet;
            (string, Color, Color, double)[] ciftler =
            [
                ("metin/oda_orta", p.Metin, p.OdaOrta, 4.5),
                ("metin_guclu/oda_orta", p.MetinGuclu, p.OdaOrta, 4.5),
                ("yazi/zemin", p.Metin, p.Zemin, 4.5),
                ("yazi/panel_acik", p.Metin, p.PanelAcik, 4.5),
                ("yazi_soft/zemin", p.YaziSoft, p.Zemin, 4.5),
                ("yazi_soft/panel", p.YaziSoft, p.Panel, 4.5),
                ("celik/panel", p.Celik, p.Panel, 4.5),
                ("kutu_yazi/kutu", p.KutuYazi, p.Kutu, 4.5),
                ("vurgu_ustu/vurgu", p.VurguUstu, p.Vurgu, 4.5),
                ("hata/oda_orta", p.Hata, p.OdaOrta, 4.5),
                ("hata/zemin", p.Hata, p.Zemin, 4.5),
                ("vurgu/zemin", p.Vurgu, p.Zemin, 3),
                ("vurgu_cizgi/panel_acik", p.VurguCizgi, p.PanelAcik, 3),
                ("kenar_belirgin/oda_orta", p.KenarBelirgin, p.OdaOrta, 3),
            ];
            // The foreground is first blended onto its background, then compared with that
            // background. Every background in the list is opaque, so the blend is exact. The
            // result is returned with its threshold: 4.5 for body text and 3 for accents and
            // borders.
            foreach (var (ad, on, arka, esik) in ciftler)
                yield return (ad, Oran(Bindir(on, arka), arka), esik);
        }

        /// <summary>Bundan sonra her klavye odağı geçişini (öğe türü ve adı) günlüğe yazar.</summary>
        public static void OdakDenetiminiAc()
        {
            // A class handler cannot be removed, so logging, once turned on, lasts for the rest of
            // the process.
            if (_odakAcik) return;
            _odakAcik = true;
            // The final true also delivers focus events already marked handled, so those focus
            // changes are logged too.
            EventManager.RegisterClassHandler(typeof(UIElement), Keyboard.GotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler((gonderen, e) =>
                {
                    // The event bubbles through every ancestor; only the focused element itself is logged.
                    if (!ReferenceEquals(gonderen, e.NewFocus)) return;
                    // An element without a Name is logged as "-".
                    var ad = (e.NewFocus as FrameworkElement)?.Name;
                    Gunluk.Yaz($"ODAK {e.NewFocus?.GetType().Name} {(string.IsNullOrEmpty(ad) ? "-" : ad)}");
                }), true);
        }

        /// <summary><paramref name="ust"/> rengini opak <paramref name="alt"/> üstüne bindirir.</summary>
        public static Color Bindir(Color ust, Color alt)
        {
            // The alpha becomes a 0..1 weight. With alpha 128 the weight is about 0.502, so white
            // over black gives round(255 × 0.502) = 128 for each channel. The background's alpha
            // is ignored, and the result is opaque.
            double oran = ust.A / 255d;
            byte K(byte u, byte a) => (byte)Math.Round(u * oran + a * (1d - oran));
            return Color.FromRgb(K(ust.R, alt.R), K(ust.G, alt.G), K(ust.B, alt.B));
        }

        private static double Oran(Color a, Color b)
        {
            // The ratio puts the lighter colour's luminance over the darker's, each plus 0.05, so
            // it runs from 1 (equal colours) to 21 (white against black: 1.05 / 0.05).
            double la = Parlaklik(a), lb = Parlaklik(b);
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        // WCAG bağıl parlaklığı (sRGB).
        private static double Parlaklik(Color c)
        {
            static double K(byte v)
            {
                var s = v / 255d;
                // This turns an sRGB channel into linear light: small values are divided linearly,
                // larger ones go through the 2.4 power curve. A value of 255 gives 1.
                return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
            }
            // The linear channels are weighted green-heavy for perceived brightness. The weights
            // sum to 1, so white gives 1 and black gives 0.
            return 0.2126 * K(c.R) + 0.7152 * K(c.G) + 0.0722 * K(c.B);
        }
    }
}
