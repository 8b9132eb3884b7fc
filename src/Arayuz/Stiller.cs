/*
 * Builds every named control style into a resource dictionary. Each colour is a DynamicResource
 * key that Tema fills with brushes, so a palette change only swaps brushes and never rebuilds
 * these styles. Stil supplies the shared base setters, and Sablon makes the bare Border plus
 * ContentPresenter template with an optional keyboard-focus ring. AlanStili builds the text and
 * password field look, while Tetik and Kapali produce the property triggers. A key's brush must be
 * present in the resources for a colour to show; until then the dynamic reference resolves to
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using PasswordBox = System.Windows.Controls.PasswordBox;
using TextBox = System.Windows.Controls.TextBox;

namespace CyteNia.Arayuz;

/// <summary>
/// Ekranların adla okuduğu stiller (NoxDugme, NoxSatir…). Renkleri fırça anahtarlarıyla
/// (DynamicResource) alırlar; kip değişince yalnız fırçalar değişir, stiller bir kez kurulur.
/// </summary>
internal static class Stiller
{
    /// <summary>
    /// Tema.Uygula calls this only while "NoxDugme" is missing, so it runs once per resource
    /// dictionary. Keys are set through the indexer, so a repeated call would overwrite rather than
    /// throw.
    /// </summary>
    public static void Ekle(ResourceDictionary kaynaklar)
    {
        var dugme = Stil(typeof(Button), "Panel", "Yazi", "Hairline");
        dugme.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 9, 16, 10)));
        dugme.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        // Passing true gives plain buttons the overlay focus ring.
        dugme.Setters.Add(new Setter(Control.TemplateProperty, Sablon(typeof(Button), true)));
        dugme.Triggers.Add(Tetik(UIElement.IsMouseOverProperty, DinamikAyar(Control.BackgroundProperty, "PanelAcik")));
        dugme.Triggers.Add(Tetik(ButtonBase.IsPressedProperty, new Setter(UIElement.OpacityProperty, 0.8)));
        // The disabled trigger is added last, so its 0.45 opacity wins over the pressed 0.8 when
        // both would apply.
        dugme.Triggers.Add(Kapali());
        kaynaklar["NoxDugme"] = dugme;

        // BasedOn inherits the base button's template, padding, pressed and disabled triggers. It
        // then replaces the colours with accent keys and adds a hover trigger that uses VurguCizgi
        // instead of PanelAcik.
        var birincil = new Style(typeof(Button), dugme);
        birincil.Setters.Add(DinamikAyar(Control.BackgroundProperty, "Vurgu"));
        birincil.Setters.Add(DinamikAyar(Control.ForegroundProperty, "VurguUstu"));
        birincil.Setters.Add(DinamikAyar(Control.BorderBrushProperty, "VurguCizgi"));
        birincil.Triggers.Add(Tetik(UIElement.IsMouseOverProperty, DinamikAyar(Control.BackgroundProperty, "VurguCizgi")));
        kaynaklar["NoxDugmeBirincil"] = birincil;

        // Built separately, not based on the plain button. It has even padding, centred content,
        // and a hover that also turns the border to Celik.
        var ikon = Stil(typeof(Button), "Panel", "Yazi", "Hairline");
        ikon.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8)));
        ikon.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        ikon.Setters.Add(new Setter(Control.TemplateProperty, Sablon(typeof(Button), true)));
        ikon.Triggers.Add(Tetik(UIElement.IsMouseOverProperty,
            DinamikAyar(Control.BackgroundProperty, "PanelAcik"), DinamikAyar(Control.BorderBrushProperty, "Celik")));
        ikon.Triggers.Add(Tetik(ButtonBase.IsPressedProperty, new Setter(UIElement.OpacityProperty, 0.8)));
        ikon.Triggers.Add(Kapali());
        kaynaklar["NoxIkonDugme"] = ikon;
        // Buttons with no style of their own (the title strip's back button) take the icon-button look.
        kaynaklar[typeof(Button)] = ikon;

        // Rows get no background or border keys from Stil. A literal transparent background is set
        // instead, so only the hover and selection triggers colour them.
        var satir = Stil(typeof(ListBoxItem), null, "Yazi", null);
        satir.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        satir.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        satir.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 9, 14, 10)));
        satir.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 2)));
        satir.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        // Rows also get the focus ring, since their keyboard focus is shown only by the template.
        satir.Setters.Add(new Setter(Control.TemplateProperty, Sablon(typeof(ListBoxItem), true)));
        satir.Triggers.Add(Tetik(UIElement.IsMouseOverProperty, DinamikAyar(Control.BackgroundProperty, "PanelAcik")));
        // Listed after hover, so a selected row keeps the accent under the mouse.
        satir.Triggers.Add(Tetik(ListBoxItem.IsSelectedProperty,
            DinamikAyar(Control.BackgroundProperty, "Vurgu"), DinamikAyar(Control.ForegroundProperty, "VurguUstu")));
        kaynaklar["NoxSatir"] = satir;

        // Menu rows draw their own focus (label colour, plate), so the template has no focus ring.
        var menu = Stil(typeof(Button), null, "Yazi", null);
        // The transparent background, zero padding and stretched content let the row's own content
        // fill the whole width.
        menu.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        menu.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        menu.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        menu.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4)));
        menu.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        // false leaves out the ring; through Stil, FocusVisualStyle is also null, so the row
        // itself shows no focus mark.
        menu.Setters.Add(new Setter(Control.TemplateProperty, Sablon(typeof(Button), false)));
        kaynaklar["NoxMenuSatiri"] = menu;

        // One builder serves both field kinds, taking each type's caret and selection properties.
        // PasswordBox does not derive from TextBoxBase, so it has its own.
        kaynaklar["NoxAlan"] = AlanStili(typeof(TextBox), TextBoxBase.CaretBrushProperty, TextBoxBase.SelectionBrushProperty);
        kaynaklar["NoxParola"] = AlanStili(typeof(PasswordBox), PasswordBox.CaretBrushProperty, PasswordBox.SelectionBrushProperty);
    }

    /// <summary>
    /// A null zemin or kenar skips that setter. A 1 px border thickness is set only together with a
    /// border brush.
    /// </summary>
    private static Style Stil(Type tur, string? zemin, string yazi, string? kenar)
    {
        var stil = new Style(tur);
        if (zemin != null) stil.Setters.Add(DinamikAyar(Control.BackgroundProperty, zemin));
        stil.Setters.Add(DinamikAyar(Control.ForegroundProperty, yazi));
        if (kenar != null)
        {
            stil.Setters.Add(DinamikAyar(Control.BorderBrushProperty, kenar));
            stil.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        }
        stil.Setters.Add(new Setter(Control.FontFamilyProperty, Tema.GovdeYazi));
        stil.Setters.Add(new Setter(Control.FontSizeProperty, 15d));
        stil.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        // With the system focus visual removed, a template's ring is the only keyboard-focus mark.
        stil.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        // Every control using this base shows the hand cursor.
        stil.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        stil.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));
        return stil;
    }

    private static Style AlanStili(Type tur, DependencyProperty imlec, DependencyProperty secim)
    {
        var stil = new Style(tur);
        stil.Setters.Add(DinamikAyar(Control.BackgroundProperty, "Panel"));
        stil.Setters.Add(DinamikAyar(Control.ForegroundProperty, "YaziParlak"));
        stil.Setters.Add(DinamikAyar(Control.BorderBrushProperty, "Hairline"));
        stil.Setters.Add(DinamikAyar(imlec, "YaziParlak"));
        stil.Setters.Add(DinamikAyar(secim, "Vurgu"));
        stil.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        stil.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 7, 10, 7)));
        stil.Setters.Add(new Setter(Control.FontFamilyProperty, Tema.GovdeYazi));
        stil.Setters.Add(new Setter(Control.FontSizeProperty, 15d));
        // The field keeps its own bottom spacing; hints under it pull themselves up with a negative margin.
        stil.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 14)));
        stil.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        stil.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));

        // The template Border takes the control's background, border brush and thickness through
        // template bindings, so the style setters and triggers above reach it.
        var kenar = new FrameworkElementFactory(typeof(Border));
        kenar.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kenar.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kenar.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        // Text and password boxes look for an element named PART_ContentHost to host their editing
        // surface; without it no text is shown.
        var icerik = new FrameworkElementFactory(typeof(ScrollViewer)) { Name = "PART_ContentHost" };
        // The host is not focusable, so keyboard focus stays on the field itself. Its scroll bars
        // are hidden, not removed.
        icerik.SetValue(UIElement.FocusableProperty, false);
        icerik.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        icerik.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        kenar.AppendChild(icerik);
        stil.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(tur) { VisualTree = kenar }));
        // Keyboard focus turns the border to the accent colour. A local BorderBrush value on the
        // field would override this trigger.
        stil.Triggers.Add(Tetik(UIElement.IsKeyboardFocusedProperty, DinamikAyar(Control.BorderBrushProperty, "Vurgu")));
        return stil;
    }

    /// <summary>Düz kutu ve içerik; <paramref name="halka"/> ise klavye odağında iki piksellik bir çerçeve.</summary>
    private static ControlTemplate Sablon(Type tur, bool halka)
    {
        // Padding is bound onto the Border, so it spaces the content inside the border rather than
        // around the control.
        var kenar = new FrameworkElementFactory(typeof(Border));
        kenar.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kenar.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kenar.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        kenar.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        // With access keys off, an underscore in button text shows as written instead of being
        // turned into a shortcut.
        icerik.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
        kenar.AppendChild(icerik);
        var sablon = new ControlTemplate(tur) { VisualTree = kenar };
        // Without the ring, the template is the Border alone.
        if (!halka) return sablon;

        // The ring is an overlay, so focusing does not shift the content by a border change.
        var odak = new FrameworkElementFactory(typeof(Border)) { Name = "odak" };
        // The ring uses a resource reference, so it follows palette changes like the dynamic
        // setters do.
        odak.SetResourceReference(Border.BorderBrushProperty, "YaziParlak");
        odak.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        odak.SetValue(UIElement.IsHitTestVisibleProperty, false);
        odak.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);
        // The Border and the ring share the Grid's single cell, and the ring, added second, draws
        // on top.
        var kok = new FrameworkElementFactory(typeof(Grid));
        kok.AppendChild(kenar);
        kok.AppendChild(odak);
        sablon.VisualTree = kok;
        var odakta = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        // The setter targets the ring by its name, "odak", inside the template.
        odakta.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "odak"));
        sablon.Triggers.Add(odakta);
        return sablon;
    }

    /// <summary>
    /// Every trigger built here fires when the property is true and applies all the given setters
    /// together.
    /// </summary>
    private static Trigger Tetik(DependencyProperty ozellik, params Setter[] ayarlar)
    {
        var tetik = new Trigger { Property = ozellik, Value = true };
        foreach (var a in ayarlar) tetik.Setters.Add(a);
        return tetik;
    }

    /// <summary>
    /// The only trigger here that fires on false: a disabled control drops to 0.45 opacity.
    /// </summary>
    private static Trigger Kapali() => new()
    {
        Property = UIElement.IsEnabledProperty,
        Value = false,
        Setters = { new Setter(UIElement.OpacityProperty, 0.45) },
    };

    /// <summary>
    /// The setter's value is a dynamic resource reference, looked up by key at run time. Replacing
    /// the brush under that key restyles every control using it. Tema also uses this for menu and
    /// tooltip styles.
    /// </summary>
    internal static Setter DinamikAyar(DependencyProperty ozellik, string anahtar) => new(ozellik, new DynamicResourceExtension(anahtar));
}
