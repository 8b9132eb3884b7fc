using System.Windows;
using System.Windows.Controls;
using CyteNia.Arayuz;
using CyteNia.Modeller;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>Ana menü: her ekrana numaralı bir satır.</summary>
public class AnaMenu : Ekran
{
    private readonly StackPanel _satirlar = new();
    private readonly TextBlock _durum = Duzen.Etiket("");
    private MenuSatiri? _guncelleme;

    public AnaMenu() : base(DilServisi.M("uygulama_adi"), false)
    {
        Serit.MarkaKipi = true;
        Satir("canli_yayin", () => new ListeEkrani(IcerikTuru.Canli));
        Satir("filmler", () => new ListeEkrani(IcerikTuru.Film));
        Satir("diziler", () => new ListeEkrani(IcerikTuru.Dizi));
        Satir("favoriler", () => new KayitlarEkrani(KayitlarEkrani.Kip.Favori));
        Satir("son_izlenenler", () => new KayitlarEkrani(KayitlarEkrani.Kip.Gecmis));
        Satir("kaydedilenler", () => new KaydedilenlerEkrani());
        Satir("kaynaklar_baslik", () => new KaynaklarEkrani());
        Satir("tvde_oynat", () => new CihazlarEkrani());
        // The pairing screen's own texts name this row "eslestir" (EslestirmeVeHakkindaEkranlari.cs, oteki_cihazda).
        Satir("eslestir", () => new EslestirmeEkrani());
        Satir("program_ayarlari", () => new ProgramAyarlariEkrani());
        Satir("hakkinda", () => new HakkindaEkrani());
        IlkOdak = _satirlar.Children[0];

        _durum.TextWrapping = TextWrapping.Wrap;
        _durum.Margin = new Thickness(0, 10, 0, 0);
        var govde = new StackPanel();
        govde.Children.Add(_satirlar);
        govde.Children.Add(_durum);
        Govde(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = govde
        });

        // The update check runs in the background; the row follows its result while the menu is
        // shown, and the static event does not hold the menu once it leaves.
        Loaded += (_, _) =>
        {
            GuncellemeNobetcisi.Degisti -= GuncellemeDegisti;
            GuncellemeNobetcisi.Degisti += GuncellemeDegisti;
            GuncellemeyiCiz();
        };
        Unloaded += (_, _) => GuncellemeNobetcisi.Degisti -= GuncellemeDegisti;
    }

    /// <summary>Numarası sırasından gelen satır; ekran seçilince kurulur.</summary>
    private void Satir(string anahtar, Func<Ekran> ekran) =>
        _satirlar.Children.Add(new MenuSatiri(DilServisi.M(anahtar), _satirlar.Children.Count + 1, () => AnaPencere.Ac(ekran())));

    /// <summary>Degisti comes off the UI thread.</summary>
    private void GuncellemeDegisti() => Dispatcher.BeginInvoke(GuncellemeyiCiz);

    /// <summary>Güncelleme varsa son satır onu önerir; yoksa satır kalkar.</summary>
    private void GuncellemeyiCiz()
    {
        if (_guncelleme != null) _satirlar.Children.Remove(_guncelleme);
        _guncelleme = null;
        if (GuncellemeNobetcisi.SonSonuc is not { Var: true } sonuc) return;
        _guncelleme = new MenuSatiri(DilServisi.M("guncelleme_kur", sonuc.Surum), _satirlar.Children.Count + 1, () => _ = Guncelle());
        _satirlar.Children.Add(_guncelleme);
    }

    private async Task Guncelle()
    {
        _durum.Text = DilServisi.M("islem_suruyor");
        // The service reports its steps and its result in its own words, shown as they come.
        var sonuc = await GuncellemeServisi.IndirVeKurAsync(m => Dispatcher.Invoke(() => _durum.Text = m));
        _durum.Text = sonuc;
        // The replacement script waits for this process to end before it swaps the file and
        // starts the new version.
        if (sonuc == "yeniden baslatiliyor") App.Cik();
    }
}
