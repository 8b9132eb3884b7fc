using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CyteNia.Servisler;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;

namespace CyteNia.Arayuz;

/// <summary>Ekranların ortak yapı taşları.</summary>
public static class Duzen
{
    /// <summary>Bölüm başlığı ya da durum satırı.</summary>
    public static TextBlock AltBaslik(string metin)
    {
        var yazi = new TextBlock { Text = metin, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 10) };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, "YaziParlak");
        return yazi;
    }

    /// <summary>
    /// Yazı alanı. Rengi stilden gelir: Pencere.Uyari'nın koyduğu hata rengi ClearValue ile
    /// silinince alan kendi rengine döner.
    /// </summary>
    public static TextBox Alan() => new() { Style = (Style)Application.Current.Resources["NoxAlan"] };

    public static PasswordBox ParolaAlani() => new() { Style = (Style)Application.Current.Resources["NoxParola"] };

    /// <summary>Boş liste yerine duran başlık ve (boş değilse) açıklama.</summary>
    public static StackPanel BosDurum(string baslik, string aciklama)
    {
        var kap = new StackPanel { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 24, 0, 0) };
        var ust = new TextBlock { Text = baslik, FontSize = 20, TextWrapping = TextWrapping.Wrap };
        ust.SetResourceReference(TextBlock.ForegroundProperty, "YaziParlak");
        kap.Children.Add(ust);
        if (!string.IsNullOrEmpty(aciklama))
        {
            var alt = new TextBlock { Text = aciklama, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            alt.SetResourceReference(TextBlock.ForegroundProperty, "YaziSoft");
            kap.Children.Add(alt);
        }
        return kap;
    }

    public static Button Dugme(string yazi, RoutedEventHandler tiklama, bool birincil = false)
    {
        var dugme = new Button
        {
            Content = yazi,
            Style = (Style)Application.Current.Resources[birincil ? "NoxDugmeBirincil" : "NoxDugme"],
            Margin = new Thickness(0, 0, 0, 8),
        };
        dugme.Click += tiklama;
        return dugme;
    }

    /// <summary>Alan etiketi ya da açıklama yazısı.</summary>
    public static TextBlock Etiket(string metin)
    {
        var yazi = new TextBlock { Text = metin, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, "YaziSoft");
        return yazi;
    }

    /// <summary>Simgeli düğme; <paramref name="ad"/> ipucu ve erişilebilir ad olur.</summary>
    public static Button IkonDugme(Ikonlar.Simge simge, string ad, RoutedEventHandler? tiklama)
    {
        var dugme = new Button
        {
            Content = Ikonlar.Gorsel(simge, 22, 2),
            Style = (Style)Application.Current.Resources["NoxIkonDugme"],
            ToolTip = ad,
            Margin = new Thickness(0, 0, 8, 0),
        };
        AutomationProperties.SetName(dugme, ad);
        if (tiklama != null) dugme.Click += tiklama;
        return dugme;
    }

    /// <summary>İçi boşken soluk ipucu gösteren yazı alanı; alan <paramref name="kutu"/> ile verilir.</summary>
    public static Grid IpucluAlan(string ipucu, out TextBox kutu)
    {
        var alan = Alan();
        AutomationProperties.SetName(alan, ipucu);
        // The hint sits over the text start: the field's padding, border and caret gap.
        var yazi = new TextBlock
        {
            Text = ipucu,
            FontSize = 15,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(13, 8, 12, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, "YaziSoft");
        alan.TextChanged += (_, _) => yazi.Visibility = alan.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var kap = new Grid();
        kap.Children.Add(alan);
        kap.Children.Add(yazi);
        kutu = alan;
        return kap;
    }

    /// <summary>Kart kutusu; <paramref name="ic"/> iç boşluk.</summary>
    public static Border Kutu(UIElement icerik, double ic)
    {
        var kutu = new Border { Child = icerik, Padding = new Thickness(ic), BorderThickness = new Thickness(1) };
        kutu.SetResourceReference(Border.BackgroundProperty, "Panel");
        kutu.SetResourceReference(Border.BorderBrushProperty, "Hairline");
        return kutu;
    }

    /// <summary>Geri 10, ileri 30 saniye sarma düğmesi.</summary>
    public static Button SarmaDugmesi(bool ileri, RoutedEventHandler tiklama) =>
        IkonDugme(ileri ? Ikonlar.Simge.IleriSar : Ikonlar.Simge.GeriSar,
            ileri ? DilServisi.M("sar_ileri", 30) : DilServisi.M("sar_geri", 10), tiklama);

    /// <summary>Listenin seçili satırına (seçim yoksa ilkine, seçimi değiştirmeden) odaklanır; odaklanamazsa false.</summary>
    public static bool SatiraOdaklan(ListBox liste)
    {
        if (liste.Items.Count == 0) return false;
        var sira = Math.Max(0, liste.SelectedIndex);
        liste.ScrollIntoView(liste.Items[sira]);
        // The row container exists only after layout; updating it here lets focus land now.
        liste.UpdateLayout();
        return liste.ItemContainerGenerator.ContainerFromIndex(sira) is ListBoxItem satir && satir.Focus();
    }

    /// <summary>Saniyeyi süre olarak yazar: "1:05", "42:00", bir saati geçince "1:02:03".</summary>
    public static string SureyiYaz(int saniye)
    {
        var s = Math.Max(0, saniye);
        return s >= 3600 ? $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}" : $"{s / 60}:{s % 60:00}";
    }
}
