/*
 * Builds modal dialogs in code: a message, a yes/no confirmation, a multi-button question, a list
 * pick, a text prompt and a recording-setup form. Each dialog starts from Kabuk, which returns a
 * borderless window centred on its owner with a title, an empty body panel and a right-aligned
 * button row. The caller then fills the body and buttons, and its click or Enter handlers store
 * the result before ShowDialog returns. Colours come from Pal, which switches to the dark palette
 * in the player context, and Escape, or Backspace outside a text box, cancels any dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyteNia.Gorunumler;
using CyteNia.Servisler;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace CyteNia.Arayuz;

public static class Pencere
{
    public static void Bilgi(string baslik, string mesaj)
    {
        // The index returned by Goster is discarded, because the single button only closes the
        // dialog.
        Goster(baslik, mesaj, new[] { DilServisi.M("tamam") }, 0);
    }

    public static bool Onay(string baslik, string mesaj, string? evet = null, string? hayir = null)
    {
        var (ilk, iki) = (evet ?? DilServisi.M("evet"), hayir ?? DilServisi.M("vazgec"));
        // Focus starts on the second button, so a stray Enter does not confirm. Escape, Backspace
        // or the second button give an index other than 0, which yields false.
        return Goster(baslik, mesaj, new[] { ilk, iki }, 1) == 0;
    }

    /// <summary>Birden çok eylemi olan sorular için.</summary>
    public static int Sor(string baslik, string mesaj, string[] dugmeler, int ilkOdak = 0)
    {
        // Returns the clicked button's index, or -1 when the dialog is dismissed with Escape or
        // Backspace.
        return Goster(baslik, mesaj, dugmeler, ilkOdak);
    }

    public static int Sec(string baslik, IList<string> ogeler, int secili = 0)
    {
        // The initial selection is clamped into range: with 3 items, secili 7 selects index 2. An
        // empty list selects nothing, so accepting returns -1.
        var kabuk = Kabuk(baslik, out var govde, out var satir);
        var liste = new ListBox
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ItemContainerStyle = (Style)Application.Current.Resources["NoxSatir"],
            MaxHeight = 380,
            ItemsSource = ogeler,
            SelectedIndex = ogeler.Count == 0 ? -1 : Math.Clamp(secili, 0, ogeler.Count - 1)
        };
        // Turning off horizontal scrolling keeps long items within the list's width instead of
        // widening it.
        ScrollViewer.SetHorizontalScrollBarVisibility(liste, ScrollBarVisibility.Disabled);
        govde.Children.Add(liste);

        // Only an accepting action sets this, so accepting with no row selected still yields -1.
        var sonuc = -1;
        liste.MouseDoubleClick += (_, _) => { sonuc = liste.SelectedIndex; kabuk.DialogResult = true; };
        liste.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            sonuc = liste.SelectedIndex;
            kabuk.DialogResult = true;
            e.Handled = true;
        };

        var tamam = YeniDugme(DilServisi.M("tamam"), true);
        tamam.Click += (_, _) => { sonuc = liste.SelectedIndex; kabuk.DialogResult = true; };
        var iptal = YeniDugme(DilServisi.M("vazgec"), false);
        iptal.Click += (_, _) => kabuk.DialogResult = false;
        satir.Children.Add(tamam);
        satir.Children.Add(iptal);

        // Focus goes to the cancel button when Duzen.SatiraOdaklan reports it could not focus a
        // row, so keyboard use still works.
        kabuk.Loaded += (_, _) => { if (!Duzen.SatiraOdaklan(liste)) iptal.Focus(); };
        // Double-click, Enter and the OK button set DialogResult to true. Closing any other way
        // discards sonuc and returns -1.
        return kabuk.ShowDialog() == true ? sonuc : -1;
    }

    public static string? MetinSor(string baslik, string ipucu)
    {
        var kabuk = Kabuk(baslik, out var govde, out var satir);
        TextBox kutu;
        var govdeAlani = Duzen.IpucluAlan(ipucu, out kutu);
        govdeAlani.MinWidth = 360;
        // Typed characters are converted to upper case. The returned text may be empty, while
        // cancelling returns null.
        kutu.CharacterCasing = CharacterCasing.Upper;
        govde.Children.Add(govdeAlani);

        var tamam = YeniDugme(DilServisi.M("devam_et"), true);
        tamam.Click += (_, _) => { kabuk.DialogResult = true; };
        var iptal = YeniDugme(DilServisi.M("vazgec"), false);
        iptal.Click += (_, _) => kabuk.DialogResult = false;
        satir.Children.Add(tamam);
        satir.Children.Add(iptal);
        kutu.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            kabuk.DialogResult = true;
            e.Handled = true;
        };
        kabuk.Loaded += (_, _) => kutu.Focus();

        return kabuk.ShowDialog() == true ? kutu.Text : null;
    }

    /// <summary>
    /// Sure is a fixed duration from now, Aralik is a range of clock times, and Tamami is the whole
    /// content with no limit.
    /// </summary>
    public enum KayitKipi { Sure, Aralik, Tamami }
    /// <summary>
    /// Dakika is the length in minutes and is 0 for Tamami. Baslangic and Bitis are absolute times,
    /// and they are equal for Tamami.
    /// </summary>
    public readonly record struct KayitSecimi(KayitKipi Kip, int Dakika, DateTime Baslangic, DateTime Bitis);

    /// <summary>
    /// Plans a chosen range or starts the recording at once (a duration in minutes becomes the
    /// target seconds, zero none), then tells the user; the recording's id, or null on failure.
    /// </summary>
    public static string? KayitBaslat(KayitIstegi istek, KayitSecimi secim)
    {
        string? kimlik, hata;
        if (secim.Kip == KayitKipi.Aralik)
        {
            istek.PlanBaslangic = secim.Baslangic;
            istek.PlanBitis = secim.Bitis;
            (kimlik, hata) = KayitMotoru.Planla(istek);
        }
        else
        {
            // Tamami also takes this branch and starts at once with HedefSaniye 0. Sure converts
            // minutes to seconds, so 30 minutes becomes 1800.
            istek.HedefSaniye = secim.Kip == KayitKipi.Sure ? secim.Dakika * 60 : 0;
            (kimlik, hata) = KayitMotoru.Baslat(istek);
        }
        // On failure the second value names a message key.
        Bilgi(DilServisi.M("kaydet_yayin"), DilServisi.M(kimlik == null ? hata ?? "kayit_hatasi"
            : secim.Kip == KayitKipi.Aralik ? "kayit_planlandi" : "kayit_basladi"));
        // Null here means the failure message has already been shown.
        return kimlik;
    }

    public static KayitSecimi? KayitSor(string baslik, bool sureSecilebilir, bool tamIcerikVar, bool aralikSecilebilir = true, int varsayilanSureDk = 30, int varsayilanAralikDk = 60)
    {
        // When neither mode can be chosen, the mode row is hidden, both input panels stay
        // collapsed and the only possible result is Tamami.
        bool yalnizTamami = !sureSecilebilir && !aralikSecilebilir;

        var kabuk = Kabuk(baslik, out var govde, out var satir);
        // These formats accept one- or two-digit hours such as "9:05" and "09:05"; the colon must
        // be escaped in a TimeSpan custom format.
        string[] bicimler = { @"h\:mm", @"hh\:mm" };

        var modSatiri = new SaranSatir { SatirHizasi = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 16) };
        var sureSecenek = SecenekDugmesi(DilServisi.M("kayit_sure_secenek"));
        var aralikSecenek = SecenekDugmesi(DilServisi.M("kayit_aralik_secenek"));
        if (sureSecilebilir) modSatiri.Children.Add(sureSecenek);
        if (aralikSecilebilir) modSatiri.Children.Add(aralikSecenek);
        if (!yalnizTamami) govde.Children.Add(modSatiri);

        var sureKap = new StackPanel();
        sureKap.Children.Add(Duzen.Etiket(DilServisi.M("kayit_sure_dk")));
        var sureAlani = Duzen.Alan();
        sureAlani.MinWidth = 300;
        sureAlani.Text = varsayilanSureDk.ToString();
        sureKap.Children.Add(sureAlani);
        // Both panels are always added to the body, and SeceneGore collapses whichever one is not
        // for the current mode.
        govde.Children.Add(sureKap);

        var aralikKap = new StackPanel();
        aralikKap.Children.Add(Duzen.Etiket(DilServisi.M("kayit_baslangic")));
        var baslangicAlani = Duzen.Alan();
        baslangicAlani.MinWidth = 300;
        baslangicAlani.Text = DateTime.Now.ToString("HH:mm");
        aralikKap.Children.Add(baslangicAlani);

        aralikKap.Children.Add(Duzen.Etiket(DilServisi.M("kayit_bitis")));
        var bitisAlani = Duzen.Alan();
        bitisAlani.MinWidth = 300;
        bitisAlani.Text = DateTime.Now.AddMinutes(varsayilanAralikDk).ToString("HH:mm");
        aralikKap.Children.Add(bitisAlani);

        aralikKap.Children.Add(Duzen.Etiket(DilServisi.M("kayit_sure_dk")));
        // Shows the computed range length in minutes, or a dash when the range is invalid.
        var hesapYazi = new TextBlock { Foreground = Tema.Firca(Pal.Metin), Margin = new Thickness(0, 0, 0, 14), FontSize = 14 };
        aralikKap.Children.Add(hesapYazi);
        govde.Children.Add(aralikKap);

        // Programın kendi yazdığı değer kullanıcı dokunuşu sayılmasın diye işaret.
        bool baslangicaDokunuldu = false, bitiseDokunuldu = false, programcaYaziliyor = false;

        // Dokunulmamış başlangıç "şimdi", dokunulmamış bitiş "başlangıç + varsayılan" sayılır.
        (bool gecerli, DateTime baslangic, int dakika, bool bitisHatali) Aralik()
        {
            var simdi = DateTime.Now;
            DateTime bas;
            if (!baslangicaDokunuldu)
            {
                bas = simdi;
            }
            else
            {
                // An unparsable start reports bitisHatali as false, so Dogrula flags the start
                // field.
                if (!TimeSpan.TryParseExact(baslangicAlani.Text.Trim(), bicimler, System.Globalization.CultureInfo.InvariantCulture, out var t))
                    return (false, simdi, 0, false);
                bas = simdi.Date + t;
                // A start more than a minute in the past means tomorrow: at 23:50, typing 00:15
                // gives 00:15 the next day. The one-minute slack keeps a start of "now" from
                // jumping a day as the clock advances.
                if (bas < simdi.AddMinutes(-1)) bas = bas.AddDays(1);
            }

            DateTime son;
            if (!bitiseDokunuldu)
            {
                son = bas.AddMinutes(varsayilanAralikDk);
            }
            else
            {
                if (!TimeSpan.TryParseExact(bitisAlani.Text.Trim(), bicimler, System.Globalization.CultureInfo.InvariantCulture, out var t))
                    return (false, bas, 0, true);
                // The end is built on the start's date and moved a day ahead when it is not after
                // the start. For example, 22:00 to 01:30 gives 210 minutes, and equal times give
                // 1440.
                son = bas.Date + t;
                if (son <= bas) son = son.AddDays(1);
            }

            var dk = (int)Math.Round((son - bas).TotalMinutes);
            // Only lengths of 1 to 1440 minutes are valid, and any other length flags the end
            // field.
            if (dk <= 0 || dk > 1440) return (false, bas, 0, true);
            return (true, bas, dk, false);
        }

        // Başlangıçtan yalnız bitiş elle verilmediyse hesaplanır; elle yazılmış bitiş ezilmez.
        void Denkle(DateTime baslangic)
        {
            // Runs only while the end field is untouched, so a typed end time is never
            // overwritten.
            if (bitiseDokunuldu) return;
            // The flag stops this write from marking the end field as touched.
            programcaYaziliyor = true;
            try { bitisAlani.Text = baslangic.AddMinutes(varsayilanAralikDk).ToString("HH:mm"); }
            finally { programcaYaziliyor = false; }
        }

        void Ozetle()
        {
            var (gecerli, baslangic, dk, bitisHatali) = Aralik();
            hesapYazi.Text = gecerli ? dk.ToString() : "—";
            // Ranges longer than 360 minutes are shown in the error colour, but Dogrula still
            // accepts them up to 1440.
            hesapYazi.Foreground = Tema.Firca(gecerli && dk <= 360 ? Pal.Metin : Pal.Hata);
        }

        baslangicAlani.TextChanged += (_, _) =>
        {
            // A user edit marks the field as touched. Any warning colour is cleared, and a
            // parsable start recomputes the default end using the same next-day rule as Aralik.
            if (!programcaYaziliyor) baslangicaDokunuldu = true;
            baslangicAlani.ClearValue(Control.ForegroundProperty);
            if (TimeSpan.TryParseExact(baslangicAlani.Text.Trim(), bicimler, System.Globalization.CultureInfo.InvariantCulture, out var t))
            {
                var simdi = DateTime.Now;
                var b = simdi.Date + t;
                if (b < simdi.AddMinutes(-1)) b = b.AddDays(1);
                Denkle(b);
            }
            Ozetle();
        };
        // Editing the end marks it as touched, which stops Denkle from rewriting it afterwards.
        bitisAlani.TextChanged += (_, _) => { if (!programcaYaziliyor) bitiseDokunuldu = true; bitisAlani.ClearValue(Control.ForegroundProperty); Ozetle(); };
        sureAlani.TextChanged += (_, _) => sureAlani.ClearValue(Control.ForegroundProperty);

        // The dialog opens in Sure when that mode is allowed, otherwise in Aralik, or in Tamami
        // when neither is allowed.
        var kip = yalnizTamami ? KayitKipi.Tamami : (sureSecilebilir ? KayitKipi.Sure : KayitKipi.Aralik);
        // Highlights the active mode button and shows only that mode's panel. On entering Aralik
        // with neither field touched, both fields are reset to now and now plus the default
        // length.
        void SeceneGore()
        {
            var aralik = kip == KayitKipi.Aralik;
            var sure = kip == KayitKipi.Sure;
            sureSecenek.Style = (Style)Application.Current.Resources[sure ? "NoxDugmeBirincil" : "NoxDugme"];
            aralikSecenek.Style = (Style)Application.Current.Resources[aralik ? "NoxDugmeBirincil" : "NoxDugme"];
            sureKap.Visibility = sure ? Visibility.Visible : Visibility.Collapsed;
            aralikKap.Visibility = aralik ? Visibility.Visible : Visibility.Collapsed;
            if (aralik)
            {
                // Hiçbir alana dokunulmadıysa aralığı "şimdi"den başlat.
                if (!baslangicaDokunuldu && !bitiseDokunuldu)
                {
                    var simdi = DateTime.Now;
                    // Without this flag, these writes would count as user edits and freeze the
                    // defaults. Setting the start also triggers Denkle through TextChanged.
                    programcaYaziliyor = true;
                    try
                    {
                        baslangicAlani.Text = simdi.ToString("HH:mm");
                        bitisAlani.Text = simdi.AddMinutes(varsayilanAralikDk).ToString("HH:mm");
                    }
                    finally { programcaYaziliyor = false; }
                }
                Ozetle();
            }
        }
        sureSecenek.Click += (_, _) => { kip = KayitKipi.Sure; SeceneGore(); sureAlani.Focus(); sureAlani.ClearValue(Control.ForegroundProperty); sureAlani.SelectAll(); };
        aralikSecenek.Click += (_, _) => { kip = KayitKipi.Aralik; SeceneGore(); baslangicAlani.Focus(); baslangicAlani.ClearValue(Control.ForegroundProperty); baslangicAlani.SelectAll(); };
        // Applies button styles and panel visibility before the window is shown.
        SeceneGore();

        KayitSecimi? sonuc = null;

        // Fills sonuc and returns whether the dialog may close, and on failure highlights the
        // field at fault through Uyari. In Sure, "90" gives a result ending 90 minutes from now,
        // while 0, values above 1440 or non-numbers are rejected.
        bool Dogrula()
        {
            var simdi = DateTime.Now;
            if (kip == KayitKipi.Tamami) { sonuc = new KayitSecimi(KayitKipi.Tamami, 0, simdi, simdi); return true; }

            if (kip == KayitKipi.Sure)
            {
                if (!int.TryParse(sureAlani.Text.Trim(), out var dk) || dk <= 0 || dk > 1440)
                { Uyari(sureAlani); return false; }
                sonuc = new KayitSecimi(KayitKipi.Sure, dk, simdi, simdi.AddMinutes(dk));
                return true;
            }

            var (gecerli, baslangic, dakika, bitisHatali) = Aralik();
            if (!gecerli)
            {
                Ozetle();
                // An invalid end or range length flags the end field, and an unparsable start
                // flags the start field.
                Uyari(bitisHatali ? bitisAlani : baslangicAlani);
                return false;
            }
            sonuc = new KayitSecimi(KayitKipi.Aralik, dakika, baslangic, baslangic.AddMinutes(dakika));
            return true;
        }

        // The save button is shown whenever a timed mode exists, and also when only Tamami is
        // possible but no full-content button will be added. In that case Dogrula returns Tamami.
        if (!yalnizTamami || !tamIcerikVar)
        {
            var kaydet = YeniDugme(DilServisi.M("kaydet_yayin"), true);
            kaydet.Click += (_, _) => { if (Dogrula()) kabuk.DialogResult = true; };
            satir.Children.Add(kaydet);
        }

        if (tamIcerikVar)
        {
            // The full-content button is the primary one only when it is the sole way to finish
            // the dialog.
            var tam = YeniDugme(DilServisi.M("kayit_tam_icerik"), yalnizTamami);
            tam.Click += (_, _) => { sonuc = new KayitSecimi(KayitKipi.Tamami, 0, DateTime.Now, DateTime.Now); kabuk.DialogResult = true; };
            satir.Children.Add(tam);
        }

        var iptal = YeniDugme(DilServisi.M("vazgec"), false);
        iptal.Click += (_, _) => kabuk.DialogResult = false;
        satir.Children.Add(iptal);

        // Enter in any input field validates exactly like the save button. The key is consumed
        // even when validation fails.
        KeyEventHandler enterdaDogrula = (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            if (Dogrula()) kabuk.DialogResult = true;
            e.Handled = true;
        };
        sureAlani.KeyDown += enterdaDogrula;
        baslangicAlani.KeyDown += enterdaDogrula;
        bitisAlani.KeyDown += enterdaDogrula;
        kabuk.Loaded += (_, _) =>
        {
            // With no input fields visible, focus is left to the window.
            if (yalnizTamami) return;
            var odak = kip == KayitKipi.Sure ? (Control)sureAlani : baslangicAlani;
            odak.Focus();
            if (odak is TextBox t) t.SelectAll();
        };

        // The selection is returned only when the dialog was accepted.
        return kabuk.ShowDialog() == true ? sonuc : default(KayitSecimi?);
    }

    private static Button SecenekDugmesi(string yazi)
    {
        var d = new Button { Content = yazi, Style = (Style)Application.Current.Resources["NoxDugme"], MinWidth = 180, Margin = new Thickness(0, 0, 10, 0) };
        d.HorizontalContentAlignment = HorizontalAlignment.Center;
        return d;
    }

    /// <summary>İlk düğme birincil gelir; <paramref name="ilkOdak"/> odaklanacak düğmenin sırası.</summary>
    private static int Goster(string baslik, string mesaj, IList<string> dugmeler, int ilkOdak)
    {
        var kabuk = Kabuk(baslik, out var govde, out var satir);
        govde.Children.Add(new TextBlock
        {
            Text = mesaj,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Tema.Firca(Pal.Metin),
            FontSize = 15,
            LineHeight = 22,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // Escape and Backspace set DialogResult without touching sonuc, so it remains -1.
        var sonuc = -1;
        Button? odaklanacak = null;
        for (var i = 0; i < dugmeler.Count; i++)
        {
            // Each handler needs its own copy of the index, because the loop variable is shared
            // across iterations.
            var sira = i;
            var d = YeniDugme(dugmeler[i], i == 0);
            d.Click += (_, _) => { sonuc = sira; kabuk.DialogResult = true; };
            satir.Children.Add(d);
            // An ilkOdak outside the button range leaves no button focused.
            if (i == ilkOdak) odaklanacak = d;
        }

        kabuk.Loaded += (_, _) => odaklanacak?.Focus();
        // The result comes from sonuc, which the click handlers set, not from the dialog result.
        kabuk.ShowDialog();
        return sonuc;
    }

    /// <summary>
    /// Player context gets the dark palette; otherwise the currently active theme palette is used.
    /// </summary>
    private static Tema.Palet Pal => OynaticiBaglami() ? Tema.Koyu : Tema.Aktif;

    /// <summary>
    /// Returns true when the owner is the small player window, when the focused element or any
    /// ancestor is an OynatimEkrani, or when AnaPencere reports playback while not small. Any
    /// exception yields false.
    /// </summary>
    private static bool OynaticiBaglami()
    {
        try
        {
            var sahip = Sahip();
            if (sahip is KucukOynaticiPenceresi) return true;
            var o = Keyboard.FocusedElement as System.Windows.DependencyObject;
            while (o != null)
            {
                if (o is OynatimEkrani) return true;
                // Elements that are not Visuals, or that have no visual parent, are walked through
                // the logical tree instead.
                var ust = o is Visual ? System.Windows.Media.VisualTreeHelper.GetParent(o) : null;
                ust ??= System.Windows.LogicalTreeHelper.GetParent(o);
                o = ust;
            }
            return AnaPencere.Oynatim != null && !AnaPencere.KucukMu;
        }
        catch { return false; }
    }

    /// <summary>
    /// Chooses the active window, otherwise the main window if it has loaded, otherwise null.
    /// Exceptions also give null.
    /// </summary>
    private static Window? Sahip()
    {
        try
        {
            var sahip = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if (sahip == null)
            {
                var ana = Application.Current?.MainWindow;
                sahip = ana != null && ana.IsLoaded ? ana : null;
            }
            return sahip;
        }
        catch { return null; }
    }

    private static Window Kabuk(string baslik, out StackPanel govde, out SaranSatir dugmeSatiri)
    {
        var p = Pal;
        var icerik = new StackPanel();
        var satir = new SaranSatir { SatirHizasi = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };

        var kart = new StackPanel { Margin = new Thickness(26) };
        var baslikYazi = new TextBlock
        {
            Text = Tema.Buyuk(baslik),
            Foreground = Tema.Firca(p.MetinGuclu),
            FontFamily = Tema.BaslikYazi,
            FontSize = 21,
            FontWeight = FontWeights.Light,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        };
        // Screen readers get the title as passed in, rather than the Tema.Buyuk form that is
        // displayed.
        System.Windows.Automation.AutomationProperties.SetName(baslikYazi, baslik);
        kart.Children.Add(baslikYazi);
        kart.Children.Add(icerik);
        kart.Children.Add(satir);

        var govdeEl = new Border { Background = Tema.Firca(p.OdaOrta), BorderBrush = Tema.Firca(Tema.Denetim.Bindir(p.KenarBelirgin, p.OdaOrta)), BorderThickness = new Thickness(1) };
        // The grid lays a 4-pixel accent strip over the top edge of the card.
        govdeEl.Child = new Grid
        {
            Children =
            {
                kart,
                new System.Windows.Shapes.Rectangle { Height = 4, Fill = Tema.Firca(p.Vurgu), VerticalAlignment = VerticalAlignment.Top }
            }
        };

        // WPF requires WindowStyle.None for a transparent window. The window sizes itself to its
        // content, up to 620 pixels wide.
        var kabuk = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 620,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = govdeEl,
            FontFamily = Tema.GovdeYazi
        };
        kabuk.Owner = Sahip();
        // Tab and the arrow keys cycle within the dialog instead of leaving it.
        KeyboardNavigation.SetTabNavigation(kabuk, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(kabuk, KeyboardNavigationMode.Cycle);

        // The dark resource scope is applied when the dark palette is in use and either the app
        // theme is not dark or the player context applies.
        if (p == Tema.Koyu && (!Tema.KoyuMu || OynaticiBaglami()))
            Tema.KoyuKapsam(kabuk);

        kabuk.PreviewKeyDown += (_, e) =>
        {
            // Backspace inside a text or password box edits the text instead of closing the
            // dialog.
            if (e.Key == Key.Back && Keyboard.FocusedElement is TextBox or PasswordBox) return;
            // Setting DialogResult to false ends ShowDialog as a cancellation.
            if (e.Key is Key.Back or Key.Escape) { kabuk.DialogResult = false; e.Handled = true; }
        };

        govde = icerik;
        dugmeSatiri = satir;
        return kabuk;
    }

    private static Button YeniDugme(string yazi, bool birincil)
    {
        var d = new Button
        {
            Content = yazi,
            Style = (Style)Application.Current.Resources[birincil ? "NoxDugmeBirincil" : "NoxDugme"],
            MinWidth = 120,
            Margin = new Thickness(10, 0, 0, 0)
        };
        d.HorizontalContentAlignment = HorizontalAlignment.Center;
        return d;
    }

    /// <summary>
    /// Shows the box in the error colour and puts the caret at its end. The field's TextChanged
    /// handler restores the normal colour on the next edit.
    /// </summary>
    internal static void Uyari(global::System.Windows.Controls.TextBox kutu)
    {
        kutu.Foreground = Tema.Firca(Pal.Hata);
        kutu.Focus();
        kutu.CaretIndex = kutu.Text.Length;
    }
}
