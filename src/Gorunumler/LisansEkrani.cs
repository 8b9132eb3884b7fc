using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyteNia.Arayuz;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Lisans kararı ve bu cihazın anahtarı.</summary>
/// <remarks>
/// acilis: the licence stands in front of the app (at start, or after the running check locked
/// it), with no back button; a decision that allows use opens the menu. kilit: the running check
/// raised it. From the About screen (false, false) it is an ordinary screen.
/// </remarks>
public class LisansEkrani : Ekran
{
    private readonly bool _acilis;
    private readonly bool _kilit;
    private readonly StackPanel _karar = new();
    private readonly TextBlock _durum = Duzen.AltBaslik("");
    private bool _suruyor;

    public LisansEkrani(bool acilis, bool kilit) : base(DilServisi.M("lisans"), !acilis)
    {
        _acilis = acilis;
        _kilit = kilit;
        var govde = new StackPanel { MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        govde.Children.Add(_karar);

        // The seller needs this key to grant the licence, so it is shown large and can be copied.
        var anahtar = LisansServisi.EslestirmeAnahtari();
        var kutuIc = new StackPanel();
        kutuIc.Children.Add(Duzen.Etiket(DilServisi.M("lisans_anahtari")));
        kutuIc.Children.Add(new TextBlock
        {
            Text = anahtar,
            Foreground = Tema.Firca(Tema.YaziParlak),
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Consolas, Courier New, monospace"),
            Margin = new Thickness(0, 6, 0, 8)
        });
        var aciklama = Duzen.Etiket(DilServisi.M("lisans_anahtar_aciklama"));
        aciklama.TextWrapping = TextWrapping.Wrap;
        kutuIc.Children.Add(aciklama);
        var kutu = Duzen.Kutu(kutuIc, 18);
        kutu.Margin = new Thickness(0, 18, 0, 18);
        govde.Children.Add(kutu);

        var eylemler = new SaranSatir();
        var denetle = Duzen.Dugme(DilServisi.M("tekrar_denetle"), async (_, _) => await Denetle(), true);
        denetle.MinWidth = 200;
        denetle.Margin = new Thickness(0, 0, 10, 8);
        eylemler.Children.Add(denetle);
        var kopyala = Duzen.Dugme(DilServisi.M("kopyala"), (_, _) => Kopyala(anahtar), false);
        kopyala.MinWidth = 200;
        kopyala.Margin = new Thickness(0, 0, 0, 8);
        eylemler.Children.Add(kopyala);
        govde.Children.Add(eylemler);

        _durum.TextWrapping = TextWrapping.Wrap;
        _durum.Margin = new Thickness(0, 10, 0, 0);
        govde.Children.Add(_durum);
        IlkOdak = denetle;

        Govde(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = govde
        });
        KarariCiz();
    }

    /// <summary>Son kararı yazar: durum, mesaj, bitiş, kalan gün, çevrimdışı.</summary>
    private void KarariCiz()
    {
        _karar.Children.Clear();
        var d = LisansServisi.SonDurum;
        // SinirliKip is also true while no decision exists, so that case is told first.
        var baslik = d is null ? "lisans_denetlenmedi"
            : LisansServisi.SinirliKip ? "lisans_sinirli"
            : d.Izin ? (d.DenemeMi ? "lisans_deneme" : "lisans_gecerli")
            : "lisans_yok";
        _karar.Children.Add(new TextBlock
        {
            Text = DilServisi.M(baslik),
            Foreground = Tema.Firca(Tema.YaziParlak),
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        if (_kilit) Satir(DilServisi.M("lisans_kilitli"));
        if (d is null) return;
        if (!string.IsNullOrWhiteSpace(d.Mesaj)) Satir(d.Mesaj);

        var ayrinti = new List<string>();
        if (d.BitisTarihi is { } bitis) ayrinti.Add(DilServisi.M("ozet_bitis") + ": " + bitis.ToString("dd.MM.yyyy"));
        // -1 means the server did not say.
        if (d.Izin && d.KalanGun >= 0) ayrinti.Add(DilServisi.M("lisans_kalan_gun", d.KalanGun));
        if (d.Cevrimdisi) ayrinti.Add(DilServisi.M("lisans_cevrimdisi"));
        if (ayrinti.Count > 0) Satir(string.Join(" · ", ayrinti));

        void Satir(string metin)
        {
            var etiket = Duzen.Etiket(metin);
            etiket.TextWrapping = TextWrapping.Wrap;
            etiket.Margin = new Thickness(0, 8, 0, 0);
            _karar.Children.Add(etiket);
        }
    }

    private async Task Denetle()
    {
        if (_suruyor) return;
        _suruyor = true;
        _durum.Text = DilServisi.M("lisans_denetleniyor");
        try
        {
            var d = await LisansServisi.DenetleAsync();
            // Only a granted or usage-limited decision opens the menu, and not once the limited
            // time has run out (the countdown is not reset by a new decision).
            if (_acilis && d.MenuAcilir && LisansServisi.SinirliKalanMs() > 0)
            {
                AnaPencere.Degistir(new AnaMenu());
                return;
            }
            _durum.Text = "";
        }
        catch (Exception ex)
        {
            TaniServisi.Bildir("lisans", ex, "hata");
            _durum.Text = DilServisi.M("hata_bilinmeyen");
        }
        finally { _suruyor = false; }
        KarariCiz();
    }

    private void Kopyala(string anahtar)
    {
        try
        {
            Clipboard.SetText(anahtar);
            _durum.Text = DilServisi.M("kopyalandi");
        }
        catch (Exception ex)
        {
            // The clipboard may be held by another program for a moment.
            Gunluk.Uyari("Anahtar panoya kopyalanamadi: " + ex.Message);
            _durum.Text = DilServisi.M("hata_bilinmeyen");
        }
    }
}
