/*
 * Shows the account's support tickets and their conversations inside one screen by redrawing a
 * single panel, _govde, as a list, a conversation or a new-ticket form, with _durum as the status
 * line they all share. Each view first clears the panel and sets the title strip's back action,
 * then loads from IletisimServisi; after an await a view checks the panel before drawing, so a
 * reply that arrives after the user moved on is dropped. Sending goes through one helper that
 * rejects blank input and disables its button while the request runs.
 */
using System.Windows;
using System.Windows.Controls;
using CyteNia.Arayuz;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Destek talepleri ve yazışmaları.</summary>
public class DestekEkrani : Ekran
{
    readonly StackPanel _govde = new() { MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBlock _durum = Duzen.AltBaslik("");

    public DestekEkrani() : base(DilServisi.M("destek"))
    {
        _durum.TextWrapping = TextWrapping.Wrap;
        _durum.Margin = new Thickness(0, 0, 0, 14);
        var ic = new StackPanel();
        ic.Children.Add(_durum);
        ic.Children.Add(_govde);
        Govde(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                 HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = ic });
        // Coming back from pairing draws the list for the now linked device.
        Loaded += async (_, _) => await ListeCiz();
    }

    /// <summary>Talepler; bağlı cihaz yoksa eşleştirmeye yönlendirir.</summary>
    async Task ListeCiz()
    {
        // Clearing the back action lets Escape and the back button leave the screen from the list,
        // while the conversation and form views set it to return here.
        Serit.GeriDavranisi = null!;
        _govde.Children.Clear();
        _durum.Text = "";
        // Tickets belong to the account, so without a linked device there is nothing to show.
        if (!HesapServisi.BagliMi)
        {
            _govde.Children.Add(Duzen.BosDurum(DilServisi.M("destek_bagli_degil"), DilServisi.M("destek_bagli_degil_aciklama")));
            var esle = Duzen.Dugme(DilServisi.M("eslestir"), (_, _) => AnaPencere.Ac(new EslestirmeEkrani()), true);
            esle.HorizontalAlignment = HorizontalAlignment.Left;
            esle.Margin = new Thickness(0, 18, 0, 0);
            _govde.Children.Add(esle);
            Odakla(esle);
            return;
        }
        // Drawn before the load, so the user can start a ticket while the list is still loading.
        var yeni = Duzen.Dugme(DilServisi.M("yeni_talep"), (_, _) => YeniCiz(), true);
        yeni.HorizontalAlignment = HorizontalAlignment.Left;
        yeni.Margin = new Thickness(0, 0, 0, 18);
        _govde.Children.Add(yeni);
        Odakla(yeni);
        _durum.Text = DilServisi.M("yukleniyor");
        try
        {
            var (ok, mesaj, talepler) = await IletisimServisi.TaleplerAsync();
            // A ticket or the new-ticket form may have been opened while the list loaded.
            if (!_govde.Children.Contains(yeni)) return;
            // A failed load shows the service's own message and stops; success empties the status
            // line.
            _durum.Text = ok ? "" : mesaj;
            if (!ok) return;
            if (talepler.Count == 0)
                _govde.Children.Add(Duzen.BosDurum(DilServisi.M("talep_yok"), DilServisi.M("talep_yok_aciklama")));
            foreach (var t in talepler)
            {
                // Two lines per row: number and subject, then the localised status and the last
                // update, or the opening date if there was none, in local short date-time.
                var ad = $"{t.TalepNo} · {t.Konu}\n{DilServisi.M("talep_durum_" + t.Durum)} · {(t.Guncelleme ?? t.Tarih).ToLocalTime():g}";
                // Each row captures its own ticket id for opening its conversation.
                var satir = Duzen.Dugme(ad, async (_, _) => await YazismaCiz(t.Id), false);
                satir.HorizontalContentAlignment = HorizontalAlignment.Left;
                satir.Margin = new Thickness(0, 0, 0, 8);
                _govde.Children.Add(satir);
            }
        }
        catch (Exception ex) { TaniServisi.Bildir("destek", ex, "hata"); _durum.Text = DilServisi.M("hata_bilinmeyen"); }
    }

    /// <summary>Bir talebin mesajları ve yanıt kutusu.</summary>
    async Task YazismaCiz(int id)
    {
        // Back returns to the list instead of leaving the screen.
        Serit.GeriDavranisi = () => _ = ListeCiz();
        _govde.Children.Clear();
        _durum.Text = DilServisi.M("yukleniyor");
        try
        {
            var (ok, mesaj, yazisma) = await IletisimServisi.YazismaAsync(id);
            // Back (the list) or another view may have been drawn while the messages loaded.
            if (_govde.Children.Count > 0) return;
            if (!ok || yazisma == null) { _durum.Text = mesaj; return; }
            _durum.Text = $"{yazisma.TalepNo} · {yazisma.Konu} · {DilServisi.M("talep_durum_" + yazisma.Durum)}";
            foreach (var m in yazisma.Mesajlar)
            {
                var kart = new StackPanel();
                kart.Children.Add(new TextBlock { Text = $"{m.Gonderen} · {m.Tarih.ToLocalTime():g}", Foreground = Tema.Firca(Tema.YaziSoft), FontSize = 13 });
                kart.Children.Add(new TextBlock { Text = m.Metin, Foreground = Tema.Firca(Tema.YaziParlak), FontSize = 15,
                                                  TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
                var kutu = Duzen.Kutu(kart, 14);
                // Our messages sit to the right, support's to the left, as in a chat.
                kutu.Margin = m.Biz ? new Thickness(60, 0, 0, 10) : new Thickness(0, 0, 60, 10);
                _govde.Children.Add(kutu);
            }
            // Built before the label so the send callbacks below can read its text.
            var yanit = CokSatir();
            _govde.Children.Add(Duzen.Etiket(DilServisi.M("yanit_yaz")));
            _govde.Children.Add(yanit);
            _govde.Children.Add(GonderDugmesi(async () =>
            {
                var (tamam, hata) = await IletisimServisi.YanitlaAsync(id, yanit.Text);
                // On success the conversation is loaded again, so the new message shows and the
                // reply box starts empty.
                if (tamam) await YazismaCiz(id); else _durum.Text = hata;
            }, () => yanit.Text));
            Odakla(yanit);
        }
        catch (Exception ex) { TaniServisi.Bildir("destek", ex, "hata"); _durum.Text = DilServisi.M("hata_bilinmeyen"); }
    }

    /// <summary>Yeni talep: konu ve ilk mesaj.</summary>
    void YeniCiz()
    {
        Serit.GeriDavranisi = () => _ = ListeCiz();
        _govde.Children.Clear();
        _durum.Text = DilServisi.M("yeni_talep");
        var konuAlani = Duzen.IpucluAlan(DilServisi.M("talep_konu"), out var konu);
        konuAlani.Margin = new Thickness(0, 0, 0, 10);
        _govde.Children.Add(konuAlani);
        var metin = CokSatir();
        _govde.Children.Add(Duzen.Etiket(DilServisi.M("talep_metni")));
        _govde.Children.Add(metin);
        _govde.Children.Add(GonderDugmesi(async () =>
        {
            var (tamam, hata, id) = await IletisimServisi.TalepAcAsync(konu.Text, metin.Text);
            // A new ticket opens straight into its conversation using the id the service returns.
            if (tamam) await YazismaCiz(id); else _durum.Text = hata;
        }, () => konu.Text.Trim().Length == 0 ? "" : metin.Text));
        Odakla(konu);
    }

    /// <summary>
    /// A multi-line field where Return adds a new line and at least 120 units of height are shown.
    /// </summary>
    static TextBox CokSatir()
    {
        var kutu = Duzen.Alan();
        kutu.AcceptsReturn = true;
        kutu.TextWrapping = TextWrapping.Wrap;
        kutu.MinHeight = 120;
        return kutu;
    }

    /// <summary>Gönder düğmesi: boş alan gönderilmez, gönderim sürerken düğme kapalıdır.</summary>
    Button GonderDugmesi(Func<Task> gonder, Func<string> metin)
    {
        // Declared first so the click handler can reach the button it belongs to.
        Button? dugme = null;
        dugme = Duzen.Dugme(DilServisi.M("gonder"), async (_, _) =>
        {
            // Whitespace-only text counts as empty and sends nothing.
            if (metin().Trim().Length == 0) { _durum.Text = DilServisi.M("zorunlu_alan"); return; }
            // Disabled before the await so a second click cannot send twice; finally turns it back
            // on after success or failure.
            dugme!.IsEnabled = false;
            _durum.Text = DilServisi.M("islem_suruyor");
            try { await gonder(); }
            catch (Exception ex) { TaniServisi.Bildir("destek", ex, "hata"); _durum.Text = DilServisi.M("hata_bilinmeyen"); }
            finally { dugme.IsEnabled = true; }
        }, true);
        dugme.HorizontalAlignment = HorizontalAlignment.Left;
        dugme.Margin = new Thickness(0, 12, 0, 0);
        return dugme;
    }

    void Odakla(IInputElement oge)
    {
        IlkOdak = oge;
        // Before the screen is loaded only IlkOdak is recorded; afterwards the keyboard moves at
        // once, as happens when a view is redrawn.
        if (IsLoaded) System.Windows.Input.Keyboard.Focus(oge);
    }
}
