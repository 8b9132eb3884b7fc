/*
 * Builds two WPF screens for legal documents: a list screen that loads five embedded text
 * resources and shows one button per document, and a viewer that renders a small markdown subset.
 * Each document is looked up in the active language, then "en", then "tr". A missing or unreadable
 * document gives an empty string and a diagnostic report instead of an exception. The button label
 * comes from the document's first "# " heading, or from the resource key if there is none.
 * Clicking a button opens the viewer with the title and text already loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CyteNia.Arayuz;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>
/// Lisans, gizlilik ve acik kaynak ekranlari. Belgeler gomulu metin
/// kaynaklarindan okunur; biri okunamazsa sadece o gosterilemez,
/// oyuncunun kendisi kullanilamaz hale gelmez.
/// </summary>
public class HukukiEkrani : Ekran
{
    /// <summary>
    /// Array order is button order; each key fills the file part of ".Hukuki.{code}.{key}.txt".
    /// </summary>
    private static readonly string[] Dosyalar =
        { "01_lisans", "02_gizlilik", "03_kvkk", "04_icerik", "05_acikkaynak" };

    public HukukiEkrani() : base(DilServisi.M("hukuki_belgeler"))
    {
        var liste = new StackPanel { MaxWidth = 760, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        liste.Children.Add(new TextBlock
        {
            Text = DilServisi.M("hukuki_aciklama"),
            Foreground = Tema.Firca(Tema.YaziSoft),
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18),
        });

        System.Windows.Controls.Button ilk = null;
        foreach (var dosya in Dosyalar)
        {
            var metin = BelgeOku(dosya);
            var baslik = IlkBaslik(metin, dosya);
            // IlkBaslik returns the key both for empty text and for text without a heading. Only
            // the second case is reported here, because BelgeOku already reported the empty one.
            if (metin.Length > 0 && baslik == dosya)
            {
                TaniServisi.Bildir("dil", "hukuki belge baslik yok " + dosya);
            }
            // The lambda captures this iteration's baslik and metin, so each button opens its own
            // document. The text is read once while the screen is built, not on click.
            var satir = Duzen.Dugme(baslik, (_, __) => AnaPencere.Ac(new BelgeEkrani(baslik, metin)));
            liste.Children.Add(satir);
            // Remembers the first button so it can take initial focus.
            ilk ??= satir;
        }

        var kaydirici = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = liste,
        };
        Govde(kaydirici);
        IlkOdak = ilk;
    }

    public static string BelgeOku(string dosya)
    {
        // Whitespace-only text counts as missing and falls through to the next language. If the
        // active code is "en", that language is simply tried twice.
        foreach (var kod in new[] { DilServisi.EtkinKod(), "en", "tr" })
        {
            var metin = Kaynak($".Hukuki.{kod}.{dosya}.txt");
            if (!string.IsNullOrWhiteSpace(metin))
            {
                return metin;
            }
        }
        Gunluk.Uyari("Hukuki belge bulunamadi: " + dosya);
        TaniServisi.Bildir("dil", "hukuki belge yok " + dosya);
        return "";
    }

    private static string Kaynak(string kuyruk)
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var ad = asm.GetManifestResourceNames()
                .FirstOrDefault(x => x.EndsWith(kuyruk, StringComparison.OrdinalIgnoreCase));
            if (ad is null)
            {
                return "";
            }
            using var akis = asm.GetManifestResourceStream(ad)!;
            using var okuyucu = new StreamReader(akis);
            return okuyucu.ReadToEnd();
        }
        catch (Exception ex)
        {
            // Reporting is gated by TaniServisi.BirKez with a fixed key. Either way the caller
            // gets "" and goes on to the next language.
            if (TaniServisi.BirKez("dil hukuki kaynak"))
            {
                TaniServisi.Bildir("dil", ex);
            }
            return "";
        }
    }

    // "# Ilk baslik" basligi; yoksa dosya adi.
    private static string IlkBaslik(string metin, string yedek)
    {
        // Lines are trimmed first, so an indented "# " still counts. "## Giris" does not match,
        // because its second character is '#' and not a space.
        foreach (var satir in metin.Split('\n'))
        {
            var s = satir.Trim();
            if (s.StartsWith("# "))
            {
                return s[2..].Trim();
            }
        }
        return yedek;
    }
}

/// <summary>Basit bir markdown alt kumesini gosterir: basliklar, liste
/// maddeleri ve **kalin** metin.</summary>
public class BelgeEkrani : Ekran
{
    public BelgeEkrani(string baslik, string metin) : base(baslik)
    {
        var govde = new StackPanel { MaxWidth = 860, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

        foreach (var ham in metin.Split('\n'))
        {
            var s = ham.TrimEnd();
            // Each blank or whitespace-only line becomes its own 10px spacer, so consecutive
            // blanks add up.
            if (s.Trim().Length == 0)
            {
                govde.Children.Add(new Border { Height = 10 });
                continue;
            }

            // "# " is safe to test before "## ", since a "## " line never starts with "# ".
            if (s.StartsWith("# "))
            {
                govde.Children.Add(Yazi(s[2..].Trim(), 21, FontWeights.Bold, Tema.YaziParlak, ustBosluk: 16));
            }
            else if (s.StartsWith("## "))
            {
                govde.Children.Add(Yazi(s[3..].Trim(), 16, FontWeights.SemiBold, Tema.YaziParlak, ustBosluk: 14));
            }
            else if (s.StartsWith("- "))
            {
                govde.Children.Add(Yazi("•  " + s[2..].Trim(), 14, FontWeights.Normal, Tema.Yazi, ustBosluk: 4, solBosluk: 18));
            }
            else
            {
                govde.Children.Add(Yazi(s.Trim(), 14, FontWeights.Normal, Tema.Yazi, ustBosluk: 6));
            }
            // Every branch above adds a TextBlock, so this inspects the block just added. Only
            // lines containing "**" are split into runs.
            if (govde.Children[govde.Children.Count - 1] is TextBlock son && son.Text.Contains("**"))
            {
                Kalinlastir(son);
            }
        }

        var kaydirici = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = govde,
        };
        Govde(kaydirici);
    }

    // "A **B** C" -> A, B (kalin) ve C.
    private static void Kalinlastir(TextBlock hedef)
    {
        // "A **B** C" splits into "A ", "B" and " C". The flag flips after every part, empty ones
        // included, so "**B**" (giving "", "B", "") still bolds B. An unclosed "**" bolds the rest
        // of the line.
        var parcalar = hedef.Text.Split("**");
        // Clearing Text first keeps the original string from showing next to the new runs.
        hedef.Text = "";
        var kalin = false;
        foreach (var parca in parcalar)
        {
            if (parca.Length > 0)
            {
                // Plain runs take the block's own weight and brush, so text in a heading keeps the
                // heading style.
                hedef.Inlines.Add(new Run(parca)
                {
                    FontWeight = kalin ? FontWeights.SemiBold : hedef.FontWeight,
                    Foreground = kalin ? Tema.Firca(Tema.YaziParlak) : hedef.Foreground,
                });
            }
            kalin = !kalin;
        }
    }

    private static TextBlock Yazi(string metin, double boy, FontWeight kalinlik, System.Windows.Media.Color renk,
        double ustBosluk, double solBosluk = 0)
    {
        // Line height is the font size plus 9, e.g. body text at 14 gets 23.
        return new TextBlock
        {
            Text = metin,
            FontSize = boy,
            FontWeight = kalinlik,
            Foreground = Tema.Firca(renk),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = boy + 9,
            Margin = new Thickness(solBosluk, ustBosluk, 0, 0),
        };
    }
}
