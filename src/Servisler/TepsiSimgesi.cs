/*
 * Manages a single notification area icon whose context menu offers open and exit, with both
 * actions supplied by the caller through Kur. The icon is created hidden and is shown or hidden by
 * Goster and Gizle; Kaldir disposes it, and a later Kur creates it again. The menu colors are
 * taken from the app's active WPF theme palette and converted to opaque System.Drawing colors.
 * Setup and display failures are reported through TaniServisi.
 */
using System;
using System.IO;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace CyteNia.Servisler;

public static class TepsiSimgesi
{
    private static Forms.NotifyIcon? _simge;
    private static Action? _ac;
    private static Action? _cik;

    public static bool Gorunur => _simge?.Visible ?? false;

    public static void Kur(Action pencereyiAc, Action cikis)
    {
        // The callbacks are replaced on every call, even when the icon already exists, so menu
        // items and the double-click handler always invoke the newest actions.
        _ac = pencereyiAc;
        _cik = cikis;
        if (_simge != null) return;
        try
        {
            _simge = new Forms.NotifyIcon { Text = DilServisi.M("uygulama_adi"), Icon = SimgeYukle(), Visible = false };
            var menu = new Forms.ContextMenuStrip { ShowImageMargin = false };
            TemayaBoya(menu);
            // The colors are reapplied each time the menu opens, so a theme change after setup
            // still shows.
            menu.Opening += (_, _) => TemayaBoya(menu);
            menu.Items.Add(DilServisi.M("tepsi_ac"), null, (_, _) => _ac?.Invoke());
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(DilServisi.M("tepsi_cikis"), null, (_, _) => _cik?.Invoke());
            _simge.ContextMenuStrip = menu;
            _simge.DoubleClick += (_, _) => _ac?.Invoke();
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Tepsi simgesi kurulamadi: " + ex.Message);
            // If the icon exists, the failure happened while building the menu, and the report
            // separates that case from a failed icon creation.
            bool simgeVardi = _simge != null;
            try { _simge?.Dispose(); } catch { }
            _simge = null;
            TaniServisi.Bildir("tepsi", (simgeVardi ? "tepsi menu yok " : "tepsi kurulamadi ") + ex.GetType().Name, TaniServisi.SeviyeHata);
        }
    }

    public static void Goster(bool balon)
    {
        if (_simge == null)
        {
            // BirKez limits this report to once per process, however many times the window is
            // hidden without an icon.
            if (TaniServisi.BirKez("tepsi yok"))
                TaniServisi.Bildir("tepsi", "tepsi yok pencere gizlendi", TaniServisi.SeviyeHata);
            return;
        }
        _simge.Visible = true;
        if (balon)
        {
            // The balloon is requested for 3000 ms; any failure to show it is ignored.
            try { _simge.ShowBalloonTip(3000, DilServisi.M("uygulama_adi"), DilServisi.M("arkaplanda_calisiyor"), Forms.ToolTipIcon.None); } catch { }
        }
    }

    public static void Gizle()
    {
        if (_simge != null) _simge.Visible = false;
    }

    public static void Kaldir()
    {
        try
        {
            if (_simge != null)
            {
                _simge.Visible = false;
                _simge.Dispose();
            }
        }
        catch { }
        // Nulling the icon even after a failed dispose lets Kur build a fresh one.
        _simge = null;
    }

    private static void TemayaBoya(Forms.ContextMenuStrip menu)
    {
        CyteNia.Arayuz.Tema.Palet palet = CyteNia.Arayuz.Tema.Aktif;
        Drawing.Color zemin = Opak(CyteNia.Arayuz.Tema.MenuZemin(palet));
        Drawing.Color secili = Opak(CyteNia.Arayuz.Tema.MenuSecili(palet));
        var renkler = new TepsiRenkleri
        {
            Zemin = zemin,
            Secili = secili,
            SeciliKenar = Opak(palet.VurguCizgi),
            Kenar = Bindir(palet.KenarBelirgin, zemin),
            Ayirici = Bindir(palet.Kenar, zemin)
        };
        menu.Renderer = new Forms.ToolStripProfessionalRenderer(renkler) { RoundedEdges = false };
        menu.BackColor = zemin;
        foreach (Forms.ToolStripItem oge in menu.Items)
            oge.ForeColor = Opak(palet.Metin);
    }

    /// <summary>
    /// Alpha is dropped; the WinForms renderer receives fully opaque colors.
    /// </summary>
    private static Drawing.Color Opak(Media.Color c) => Drawing.Color.FromArgb(c.R, c.G, c.B);

    /// <summary>Yarı saydam rengi opak zemin üzerine bindirir.</summary>
    private static Drawing.Color Bindir(Media.Color ust, Drawing.Color alt)
    {
        double oran = ust.A / 255d;
        // The alpha weights the top color against the base. For example, with alpha 128, top red
        // 255 and base red 0, the ratio is 0.502 and the result is 128.
        int K(byte u, int a) => (int)Math.Round(u * oran + a * (1d - oran));
        return Drawing.Color.FromArgb(K(ust.R, alt.R), K(ust.G, alt.G), K(ust.B, alt.B));
    }

    private static Drawing.Icon SimgeYukle()
    {
        try
        {
            // The embedded application icon is tried first, then the icon associated with the
            // running executable, and finally the system default.
            Stream? akis = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Marka/solrilia.ico", UriKind.Absolute))?.Stream;
            if (akis != null) return new Drawing.Icon(akis);
        }
        catch { }
        try
        {
            return Drawing.Icon.ExtractAssociatedIcon(GuncellemeServisi.KendiYolu()) ?? Drawing.SystemIcons.Application;
        }
        catch { }
        return Drawing.SystemIcons.Application;
    }

    /// <summary>
    /// Maps the computed theme colors onto the professional renderer's slots, so the background,
    /// selection, border and separator all use the palette.
    /// </summary>
    private sealed class TepsiRenkleri : Forms.ProfessionalColorTable
    {
        public Drawing.Color Zemin;
        public Drawing.Color Secili;
        public Drawing.Color SeciliKenar;
        public Drawing.Color Kenar;
        public Drawing.Color Ayirici;

        public override Drawing.Color ToolStripDropDownBackground => Zemin;
        public override Drawing.Color ImageMarginGradientBegin => Zemin;
        public override Drawing.Color ImageMarginGradientMiddle => Zemin;
        public override Drawing.Color ImageMarginGradientEnd => Zemin;
        public override Drawing.Color MenuBorder => Kenar;
        public override Drawing.Color MenuItemBorder => SeciliKenar;
        public override Drawing.Color MenuItemSelected => Secili;
        public override Drawing.Color MenuItemSelectedGradientBegin => Secili;
        public override Drawing.Color MenuItemSelectedGradientEnd => Secili;
        public override Drawing.Color MenuItemPressedGradientBegin => Secili;
        public override Drawing.Color MenuItemPressedGradientMiddle => Secili;
        public override Drawing.Color MenuItemPressedGradientEnd => Secili;
        public override Drawing.Color SeparatorDark => Ayirici;
        /// <summary>
        /// The light separator line uses the background color, so only the dark line of each
        /// separator is visible.
        /// </summary>
        public override Drawing.Color SeparatorLight => Zemin;
    }
}
