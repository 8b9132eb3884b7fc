/*
 * Lists the user's recordings: scheduled ones first, each with a cancel button, then the rest as
 * cards with play or stop, share and delete. While the screen is loaded it listens to the
 * recording engine's state and progress events and hands each one to the UI dispatcher. A state
 * change rebuilds the whole list from KayitDeposu and keeps the user's focus and scroll position.
 * A progress event only rewrites the status line of a row that is being recorded, which it finds
 * through _canliSatirlar. Playback resumes from the watch history, and sharing either reveals the
 * file in Explorer or copies it, one copy at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyteNia.Arayuz;
using CyteNia.Modeller;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>
/// Kaydet ekranındaki parçalar: kaydedilmiş/kaydedilen filmler ve planlananlar. Kayıt işi arka planda
/// kayıt motorunda sürer; bu ekran onu izler, iptal eder ve biten filmi aynı oynatma akışıyla oynatır.
/// </summary>
public class KaydedilenlerEkrani : Ekran
{
    /// <summary>
    /// Wraps _liste; Ciz saves its vertical offset before rebuilding and restores it afterwards.
    /// </summary>
    private readonly ScrollViewer _kaydirma;
    private readonly StackPanel _liste = new();

    /// <summary>Kaydedilen filmin canlı satırı — kayıt sürerken boyut/süre buradan tazelenir.</summary>
    private readonly Dictionary<string, TextBlock> _canliSatirlar = new();
    /// <summary>
    /// Holds the main button of each row in display order, so a focused button's index can be found
    /// again after a rebuild; Ciz clears and refills it together with _liste.
    /// </summary>
    private readonly List<Button> _satirDugmeleri = new();

    /// <summary>Filmi kaldığı yerden sürdürmek için izleme kayıtları.</summary>
    private readonly IzlemeDeposu _izleme = new();
    /// <summary>
    /// Set only once the user has picked a copy target, and cleared in Kopyala's finally block, so
    /// a failed or skipped copy never leaves sharing blocked.
    /// </summary>
    private bool _kopyalaniyor;

    public KaydedilenlerEkrani() : base(DilServisi.M("kaydedilenler"), true)
    {
        _kaydirma = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _liste,
        };
        Govde(_kaydirma);
        // Each Loaded attach is matched by a detach in Unloaded, so the engine stops calling into
        // this screen while it is not shown.
        Loaded += (_, _) =>
        {
            Ciz();
            KayitMotoru.DurumDegisti += MotorDegisti;
            KayitMotoru.Ilerleme += MotorIlerledi;
        };
        Unloaded += (_, _) =>
        {
            KayitMotoru.DurumDegisti -= MotorDegisti;
            KayitMotoru.Ilerleme -= MotorIlerledi;
        };
    }

    /// <summary>
    /// Both parameters are ignored; the list is read again from the store. Passing false keeps
    /// focus on the row the user was on instead of jumping to the first button.
    /// </summary>
    private void MotorDegisti(string kimlik, KayitDurumu durum)
        => Dispatcher.BeginInvoke(() => Ciz(false));

    /// <summary>
    /// Progress changes only one text block, so no rebuild happens here.
    /// </summary>
    private void MotorIlerledi(string kimlik, long bayt, int saniye)
        => Dispatcher.BeginInvoke(() => CanliyiTazele(kimlik, bayt, saniye));

    private void Ciz(bool odakVer = true)
    {
        // Motorun durum değişikliğiyle yeniden çizimde odak ve kaydırma, kullanıcının bulunduğu
        // satırda kalır; ilk odağa sıçramaz.
        var odagi = odakVer ? -1 : _satirDugmeleri.FindIndex(d => d.IsFocused || d.IsKeyboardFocusWithin);

        // Read before the children are cleared, because emptying the content resets the offset.
        double oncekiKaydirma = _kaydirma.VerticalOffset;
        _liste.Children.Clear();
        _canliSatirlar.Clear();
        _satirDugmeleri.Clear();

        // Cancelled entries are never shown; both groups keep the order Listele returns.
        var kayitlar = KayitDeposu.Listele().Where(k => k.Durum != KayitDurumu.Iptal).ToList();
        var planli = kayitlar.Where(k => k.Durum == KayitDurumu.Planli).ToList();
        var planlanmamis = kayitlar.Where(k => k.Durum != KayitDurumu.Planli).ToList();

        // With nothing to show, IlkOdak is cleared so the base screen has no stale button to
        // focus.
        if (kayitlar.Count == 0)
        {
            _liste.Children.Add(Duzen.BosDurum(DilServisi.M("kayit_yok"), ""));
            IlkOdak = null;
            return;
        }

        if (planli.Count > 0)
        {
            _liste.Children.Add(Duzen.AltBaslik(DilServisi.M("planlanan_kayitlar")));
            foreach (var p in planli)
            {
                var (satir, dugme) = PlanSatiri(p);
                _liste.Children.Add(satir);
                _satirDugmeleri.Add(dugme);
            }
            // Spacer between the scheduled group and the other recordings.
            _liste.Children.Add(new Border { Height = 14 });
        }

        foreach (var k in planlanmamis)
        {
            var (satir, dugme) = Satir(k);
            _liste.Children.Add(satir);
            _satirDugmeleri.Add(dugme);
        }

        IlkOdak = _satirDugmeleri.FirstOrDefault();
        if (odakVer)
        {
            IlkOdak?.Focus();
            return;
        }
        // Math.Min clamps the index when rows have gone. For example, if focus was on index 4 and
        // the rebuild leaves 3 buttons, index 2 gets focus.
        if (odagi >= 0 && _satirDugmeleri.Count > 0)
            _satirDugmeleri[Math.Min(odagi, _satirDugmeleri.Count - 1)].Focus();
        // Deferred to Loaded priority so it runs after the new rows are laid out; an offset of 0
        // needs no restore.
        if (oncekiKaydirma > 0)
            Dispatcher.BeginInvoke(() => _kaydirma.ScrollToVerticalOffset(oncekiKaydirma),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Builds a scheduled-recording row with name, planned start and end, and a cancel button; the
    /// button is returned so it can take part in focus handling.
    /// </summary>
    private (Border satir, Button dugme) PlanSatiri(KayitKaydi k)
    {
        var satir = new Grid();
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var bilgi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        bilgi.Children.Add(new TextBlock { Text = k.Ad, Foreground = Tema.Firca(Tema.YaziParlak), FontSize = 16, TextTrimming = TextTrimming.CharacterEllipsis });
        bilgi.Children.Add(new TextBlock
        {
            Text = $"{DilServisi.M("kayit_baslangic")}: {ZamanYaz(k.PlanBaslangic)}   ·   {DilServisi.M("kayit_bitis")}: {ZamanYaz(k.PlanBitis)}",
            Foreground = Tema.Firca(Tema.YaziSoft),
            FontSize = 13,
            Margin = new Thickness(0, 6, 0, 0),
        });
        satir.Children.Add(bilgi);

        var iptal = new Button
        {
            Content = DilServisi.M("vazgec"),
            Style = (Style)Application.Current.Resources["NoxDugme"],
            MinWidth = 140,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // Stops the entry and then redraws at once, so the list reflects the store's new state and
        // focus moves to the first button.
        iptal.Click += (_, _) => { KayitMotoru.Durdur(k.Kimlik); Ciz(); };
        Grid.SetColumn(iptal, 1);
        satir.Children.Add(iptal);

        var kutu = Duzen.Kutu(satir, 14);
        kutu.Margin = new Thickness(0, 0, 0, 10);
        return (kutu, iptal);
    }

    private (Border satir, Button dugme) Satir(KayitKaydi k)
    {
        // Kayıt kartı: resim · ad/tarih/durum · oynat/durdur (| paylaş) | sil — sağ kenarda yan yana.
        var satir = new Grid();
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var kapak = new Image
        {
            Width = 74,
            Height = 108,
            Stretch = Stretch.UniformToFill,
            Margin = new Thickness(0, 0, 16, 0),
            Clip = new RectangleGeometry(new Rect(0, 0, 74, 108), 4, 4),
        };
        // Fills the 74×108 cover from GorselAdres, passing the name along with it.
        GorselOnbellegi.Uygula(kapak, k.GorselAdres, k.Ad, 74, 108);
        satir.Children.Add(kapak);

        var orta = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        orta.Children.Add(new TextBlock { Text = k.Ad, Foreground = Tema.Firca(Tema.YaziParlak), FontSize = 16, TextWrapping = TextWrapping.Wrap });
        orta.Children.Add(new TextBlock
        {
            Text = ZamanYaz(k.Baslangic),
            Foreground = Tema.Firca(Tema.YaziSoft),
            FontSize = 13,
            Margin = new Thickness(0, 6, 0, 0),
        });

        // The colour marks the state: error colour for Hata, Celik while recording, soft text
        // otherwise.
        var bilgi = new TextBlock
        {
            Text = BilgiYaz(k, k.BoyutBayt, k.SureSaniye),
            Foreground = Tema.Firca(k.Durum == KayitDurumu.Hata ? Tema.Hata
                                    : k.Durum == KayitDurumu.Kaydediliyor ? Tema.Celik
                                    : Tema.YaziSoft),
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        orta.Children.Add(bilgi);
        // Only rows being recorded are registered, so CanliyiTazele ignores progress for any other
        // id.
        if (k.Durum == KayitDurumu.Kaydediliyor)
            _canliSatirlar[k.Kimlik] = bilgi;

        Grid.SetColumn(orta, 1);
        satir.Children.Add(orta);

        var sag = new SaranSatir { VerticalAlignment = VerticalAlignment.Center };

        Button dugme;
        // While recording, the row offers only stop: no play, share or delete, and no right-click
        // delete.
        if (k.Durum == KayitDurumu.Kaydediliyor)
        {
            dugme = new Button
            {
                Content = DilServisi.M("kaydi_durdur"),
                Style = (Style)Application.Current.Resources["NoxDugmeBirincil"],
                MinWidth = 150,
                Margin = new Thickness(12, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            // Unlike the scheduled cancel, this handler does not redraw itself.
            dugme.Click += (_, _) => KayitMotoru.Durdur(k.Kimlik);
            sag.Children.Add(dugme);
        }
        else
        {
            // A record that is not playable still shows a disabled play button, and Oynat checks
            // the same flag again.
            dugme = new Button
            {
                Content = DilServisi.M("oynat"),
                Style = (Style)Application.Current.Resources["NoxDugmeBirincil"],
                MinWidth = 150,
                Margin = new Thickness(12, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                IsEnabled = k.OynatilabilirMi,
            };
            dugme.Click += (_, _) => Oynat(k);
            sag.Children.Add(dugme);

            // Sharing needs a finished and playable file; failed or unplayable records get only
            // play (disabled) and delete.
            if (k.Durum == KayitDurumu.Tamam && k.OynatilabilirMi)
            {
                var paylas = new Button
                {
                    Content = DilServisi.M("paylas"),
                    Style = (Style)Application.Current.Resources["NoxDugme"],
                    MinWidth = 130,
                    Margin = new Thickness(10, 0, 0, 0),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                };
                paylas.Click += (_, _) => Paylas(k);
                sag.Children.Add(paylas);
            }

            var sil = new Button
            {
                Content = DilServisi.M("sil"),
                Style = (Style)Application.Current.Resources["NoxDugme"],
                MinWidth = 120,
                Margin = new Thickness(10, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            sil.Click += (_, _) => Sil(k);
            sag.Children.Add(sil);
        }
        Grid.SetColumn(sag, 2);
        sag.KabaSigdir(satir);
        satir.Children.Add(sag);

        var kutu = Duzen.Kutu(satir, 14);
        kutu.Margin = new Thickness(0, 0, 0, 10);
        // Sağ tuş, kayıt sürmüyorsa silme için kestirme.
        if (k.Durum != KayitDurumu.Kaydediliyor)
            kutu.MouseRightButtonUp += (_, _) => Sil(k);

        return (kutu, dugme);
    }

    /// <summary>Kaydedilen filmin canlı satırındaki anlık boyut ve kaydedilen süre.</summary>
    private void CanliyiTazele(string kimlik, long bayt, int saniye)
    {
        // Ids with no registered row, such as a row removed by a rebuild that has not yet caught
        // up, are skipped.
        if (!_canliSatirlar.TryGetValue(kimlik, out var metin)) return;
        // A throwaway record with only the Kaydediliyor state, so the text reads as recording with
        // the fresh size and duration.
        metin.Text = BilgiYaz(new KayitKaydi { Durum = KayitDurumu.Kaydediliyor }, bayt, saniye);
    }

    /// <summary>
    /// Joins duration, size and status with a separator and drops any part that is zero or empty.
    /// For example, with seconds 0, bytes 0 and state Tamam, only the completed text remains; a
    /// Planli record yields an empty string.
    /// </summary>
    private static string BilgiYaz(KayitKaydi k, long bayt, int saniye)
    {
        // A failed record's HataAyrinti picks a specific message for "disk" or "lisans", and the
        // generic one otherwise.
        string durum = k.Durum switch
        {
            KayitDurumu.Kaydediliyor => DilServisi.M("kaydediliyor"),
            KayitDurumu.Tamam => DilServisi.M("kayit_tamamlandi"),
            KayitDurumu.Hata => k.HataAyrinti == "disk" ? DilServisi.M("kayit_depolama_yetersiz")
                                : k.HataAyrinti == "lisans" ? DilServisi.M("kayit_lisans_gerekli")
                                : DilServisi.M("kayit_hatasi"),
            _ => "",
        };
        var parcalar = new List<string>();
        if (saniye > 0)
            parcalar.Add(Duzen.SureyiYaz(saniye));
        if (bayt > 0)
            parcalar.Add(BoyutYaz(bayt));
        if (durum.Length > 0)
            parcalar.Add(durum);
        return string.Join("   ·   ", parcalar);
    }

    private static string BoyutYaz(long bayt)
    {
        // Uses 1024-based units, with the decimal separator taken from the current culture. For
        // example, 1610612736 gives 1.50 GB, 5242880 gives 5.0 MB, and 2048 gives 2 KB.
        if (bayt >= 1024L * 1024 * 1024) return (bayt / 1073741824.0).ToString("0.00") + " GB";
        if (bayt >= 1024L * 1024) return (bayt / 1048576.0).ToString("0.0") + " MB";
        return (bayt / 1024.0).ToString("0") + " KB";
    }

    /// <summary>
    /// A missing time becomes an empty string, so the info lines simply show nothing for it.
    /// </summary>
    private static string ZamanYaz(DateTime? z) => z?.ToString("dd.MM.yyyy HH:mm") ?? "";

    /// <summary>
    /// Paylaş: tam dosya yolu panoya konmaz — alıcı başkasının diskindeki yoldan açamaz, yol kullanıcı adı gibi sızıntı.
    /// İki yol: dosyayı nereye istersen oraya kopyala, ya da klasörü göster (başkasına zip / sürücüye kopya).
    /// </summary>
    private void Paylas(KayitKaydi k)
    {
        // Bir kopya sürerken ikinci kopya başlamaz.
        if (!k.OynatilabilirMi || _kopyalaniyor) return;
        // The returned index matches the option order: 0 reveals the folder, 1 copies, and any
        // other result does nothing.
        int secim = Pencere.Sor(DilServisi.M("paylas"), k.Ad, new[]
        {
            DilServisi.M("klasorde_goster"),
            DilServisi.M("kopyala"),
            DilServisi.M("vazgec"),
        });
        if (secim == 0) KlasordeGoster(k.DosyaYolu);
        else if (secim == 1) Kopyala(k);
    }

    /// <summary>
    /// Opens Explorer with the file selected. An empty path does nothing, and a failure is reported
    /// by exception type only, so the path stays out of the log.
    /// </summary>
    private static void KlasordeGoster(string? dosya)
    {
        if (string.IsNullOrEmpty(dosya)) return;
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                Arguments = "/select,\"" + dosya + "\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            TaniServisi.Bildir("kayit", "paylas " + ex.GetType().Name, TaniServisi.SeviyeSec(ex));
            Pencere.Bilgi(DilServisi.M("paylas"), DilServisi.M("hata_bilinmeyen"));
        }
    }

    /// <summary>
    /// Because this is async void, every exception is caught here. The save dialog suggests the
    /// recording's own file name and extension, and it asks before overwriting.
    /// </summary>
    private async void Kopyala(KayitKaydi k)
    {
        try
        {
            var hedef = new Microsoft.Win32.SaveFileDialog
            {
                Title = DilServisi.M("kopyala"),
                FileName = k.Dosya,
                DefaultExt = Path.GetExtension(k.Dosya),
                OverwritePrompt = true,
            };
            if (hedef.ShowDialog() != true) return;
            // Set after the dialog returns, so closing the dialog without choosing never marks a
            // copy as running.
            _kopyalaniyor = true;
            string dosya = hedef.FileName;
            string kaynak = k.DosyaYolu;
            // Choosing the source file itself as the target skips the copy; the finally block
            // still clears the flag.
            if (string.Equals(Path.GetFullPath(dosya), Path.GetFullPath(kaynak), StringComparison.OrdinalIgnoreCase))
                return;
            // The copy runs on the thread pool so large files do not freeze the UI; afterwards the
            // new copy is shown selected in Explorer.
            await Task.Run(() => File.Copy(kaynak, dosya, overwrite: true));
            KlasordeGoster(dosya);
        }
        catch (Exception ex)
        {
            // Tam yol (kullanıcının adıyla beraber) günlüğe düşmez — tür yeter.
            TaniServisi.Bildir("kayit", "paylas " + ex.GetType().Name, TaniServisi.SeviyeSec(ex));
            Pencere.Bilgi(DilServisi.M("paylas"), DilServisi.M("hata_bilinmeyen"));
        }
        finally
        {
            _kopyalaniyor = false;
        }
    }

    /// <summary>
    /// Deletes only after confirmation, reports a failed delete, and then redraws in either case.
    /// </summary>
    private void Sil(KayitKaydi k)
    {
        if (!Pencere.Onay(DilServisi.M("kaydedilenler"), DilServisi.M("kayit_sil_onay"),
            DilServisi.M("sil"), DilServisi.M("vazgec"))) return;
        if (!KayitDeposu.Sil(k.Kimlik))
            Pencere.Bilgi(DilServisi.M("kaydedilenler"), DilServisi.M("hata_bilinmeyen"));
        Ciz();
    }

    /// <summary>Kaydedilmiş bir filmi oynat. İzleme bitmemiş ve 30 sn'yi geçmişse kaldığı
    /// noktadan, yoksa baştan.</summary>
    private void Oynat(KayitKaydi k)
    {
        if (!k.OynatilabilirMi) return;
        // The watch history is looked up by the recording's Anahtar, the same key passed to the
        // player below.
        var izleme = _izleme.Kayit(k.Anahtar);
        // Started on its own, not from a list: a queue left by an earlier list must not step
        // away from the recording.
        OynatmaSirasi.Kur([], -1);
        // Resume rule: an unfinished entry at 45 seconds starts at 45, while one at 20 seconds, a
        // finished entry or no entry at all starts at 0.
        OynatmaBaslatici.Baslat(new OynatmaIstegi
        {
            Ad = k.Ad,
            Adres = k.DosyaYolu,
            Tur = Modeller.IcerikTuru.Film,
            Anahtar = k.Anahtar,
            KaynakKimlik = k.KaynakKimlik,
            GorselAdres = k.GorselAdres,
            Kunye = ZamanYaz(k.Baslangic),
            ToplamSaniye = k.SureSaniye,
            BaslangicSaniye = izleme is { Bitti: false, KonumSaniye: > 30 } ? izleme.KonumSaniye : 0,
        });
    }
}
