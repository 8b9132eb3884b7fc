/*
 * Shows the saved sources from a KaynakDeposu as one bordered row each, with use, edit and delete
 * buttons, followed by a box of privacy and scope notes. The constructor adds a strip action for
 * adding a source and wraps the `_liste` panel in a vertical scroller. Yenile rebuilds the whole
 * list each time the screen raises Loaded and after each use or delete click. Satir builds one row
 * and returns both its border and the button that should take first focus, which Yenile stores in
 * IlkOdak. When the store returns no sources, an empty-state message and a centered add button
 * take the place of the rows, and the notes box is not shown.
 */
namespace CyteNia.Gorunumler
{
    using System.Windows;
    using System.Windows.Controls;
    using CyteNia.Arayuz;
    using CyteNia.Servisler;

    /// <summary>
    /// Kaynaklar ekranı. Sıra: Kaynak ekle, Kaynaklar listesi, Gizlilik notu.
    /// </summary>
    public class KaynaklarEkrani : Ekran
    {
        /// <summary>
        /// One store instance serves listing, selecting and deleting, so every row's buttons act on
        /// the same object.
        /// </summary>
        private readonly KaynakDeposu _depo = new();
        /// <summary>
        /// Yenile clears and refills this panel, so anything added to it from elsewhere is gone
        /// after the next refresh.
        /// </summary>
        private readonly StackPanel _liste = new();

        public KaynaklarEkrani()
            : base(DilServisi.M("kaynaklar_baslik"), true)
        {
            // Opens KaynakEkleEkrani with no source, for adding; the edit button in each row
            // passes the source instead.
            SeritEylemi(Duzen.Dugme(DilServisi.M("kaynak_ekle"), (_, _) => AnaPencere.Ac(new KaynakEkleEkrani()), true));

            // Horizontal scrolling is disabled so rows take the viewer's width and long names are
            // trimmed with an ellipsis instead of widening the list.
            ScrollViewer kaydirici = new()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _liste,
            };
            Govde(kaydirici);

            // Refreshing on Loaded rather than in the constructor means the list is reloaded from
            // the store whenever the screen enters the visual tree, for example after an add or
            // edit screen.
            Loaded += (_, _) => Yenile();
        }

        private void Yenile()
        {
            // Clearing first keeps repeated refreshes from stacking duplicate rows.
            _liste.Children.Clear();
            List<Modeller.Kaynak> kaynaklar = _depo.Listele();

            if (kaynaklar.Count == 0)
            {
                _liste.Children.Add(Duzen.BosDurum(DilServisi.M("kaynaklar_bos_baslik"), DilServisi.M("kaynaklar_bos_aciklama")));
                Button ekle = Duzen.Dugme(DilServisi.M("kaynak_ekle"), (_, _) => AnaPencere.Ac(new KaynakEkleEkrani()), true);
                ekle.HorizontalAlignment = HorizontalAlignment.Center;
                ekle.MinWidth = 240;
                ekle.Margin = new Thickness(0, 22, 0, 0);
                _liste.Children.Add(ekle);
                // In the empty state the add button is the only action, so it becomes the focus
                // target; the early return skips the notes box.
                IlkOdak = ekle;
                ekle.Focus();
                return;
            }

            Button? ilk = null;
            foreach (Modeller.Kaynak kaynak in kaynaklar)
            {
                var (kutu, kullan) = Satir(kaynak);
                _liste.Children.Add(kutu);
                // Only the first row's focus button is kept; with three sources, focus lands in
                // the top row.
                ilk ??= kullan;
            }

            IlkOdak = ilk;
            ilk?.Focus();
            // The notes box always comes after the rows and appears only when at least one source
            // exists.
            _liste.Children.Add(Bilgilendirme());
        }

        /// <summary>
        /// Two columns: the star column holds name, type line and badge, and the auto column holds
        /// the buttons at their natural width.
        /// </summary>
        private (Border Kutu, Button Kullan) Satir(Modeller.Kaynak k)
        {
            Grid izgara = new();
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel bilgi = new() { VerticalAlignment = VerticalAlignment.Center };
            // Falls back to the address when the name is empty or whitespace.
            bilgi.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(k.Ad) ? k.Adres : k.Ad,
                Foreground = Tema.Firca(Tema.YaziParlak),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Xtream sources show the type label and user name, any other type shows the M3U
            // label; a non-empty last status summary is appended after another separator.
            string tur = k.Tur == Modeller.KaynakTuru.Xtream ? $"{DilServisi.M("tur_xtream")} · {k.KullaniciAdi}" : DilServisi.M("tur_m3u");
            if (!string.IsNullOrEmpty(k.SonDurumOzeti))
            {
                tur += $" · {k.SonDurumOzeti}";
            }
            bilgi.Children.Add(new TextBlock
            {
                Text = tur,
                Foreground = Tema.Firca(Tema.YaziSoft),
                FontSize = 13,
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            if (k.Secili)
            {
                bilgi.Children.Add(new Border
                {
                    Background = Tema.Firca(Tema.Vurgu),
                    Padding = new Thickness(9, 3, 9, 4),
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock { Text = Tema.Buyuk(DilServisi.M("kaynak_kullaniliyor")), Foreground = Tema.Firca(Tema.VurguUstu), FontSize = 12 },
                });
            }
            Grid.SetColumn(bilgi, 0);
            izgara.Children.Add(bilgi);

            SaranSatir saran = new() { VerticalAlignment = VerticalAlignment.Center };
            Button kullan = new()
            {
                Content = DilServisi.M("kaynak_kullan"),
                Style = (Style)Application.Current.Resources["NoxDugmeBirincil"],
                MinWidth = 130,
                Margin = new Thickness(12, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            kullan.Click += (_, _) =>
            {
                // Selects the source, starts a sync, then rebuilds so the badge, highlight and
                // hidden use button move to the new row.
                _depo.Sec(k.Kimlik);
                SenkronServisi.Baslat(true);
                Yenile();
            };

            Button sil = new()
            {
                Content = DilServisi.M("kaynak_sil"),
                Style = (Style)Application.Current.Resources["NoxDugme"],
                MinWidth = 110,
                Margin = new Thickness(10, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            sil.Click += (_, _) =>
            {
                // Kaynağın kendi önbelleği ayrı ayrı tutulur (KatalogDeposu),
                // silinmezse bir daha eklediğinde eski kayıtlar hortlardı.
                if (!Pencere.Onay(DilServisi.M("silme_onay_baslik"), DilServisi.M("silme_onay_metin"), DilServisi.M("sil"), DilServisi.M("vazgec")))
                {
                    return;
                }
                // The catalog cache is cleared before the source record is removed, both keyed by
                // the same Kimlik; a declined confirmation returns before either step.
                new KatalogDeposu().Temizle(k.Kimlik);
                _depo.Sil(k.Kimlik);
                Yenile();
            };

            Button duzenle = new()
            {
                Content = DilServisi.M("kaynak_duzenle"),
                Style = (Style)Application.Current.Resources["NoxDugme"],
                MinWidth = 110,
                Margin = new Thickness(10, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            duzenle.Click += (_, _) => AnaPencere.Ac(new KaynakEkleEkrani(k));

            if (k.Secili)
            {
                // The selected source is already in use, so its use button is collapsed and takes
                // no space in the button row.
                kullan.Visibility = Visibility.Collapsed;
            }
            saran.Children.Add(kullan);
            saran.Children.Add(duzenle);
            saran.Children.Add(sil);
            Grid.SetColumn(saran, 1);
            saran.KabaSigdir(izgara);

            izgara.Children.Add(saran);

            Border kutu = Duzen.Kutu(izgara, 16);
            kutu.Margin = new Thickness(0, 0, 0, 10);
            if (k.Secili)
            {
                // The selected row is marked by a lighter background and a left border three times
                // as thick as the others.
                kutu.Background = Tema.Firca(Tema.PanelAcik);
                kutu.BorderBrush = Tema.Firca(Tema.VurguCizgi);
                kutu.BorderThickness = new Thickness(6, 2, 2, 2);
            }
            // Returns the edit button for the selected row because its collapsed use button cannot
            // take focus.
            return (kutu, k.Secili ? duzenle : kullan);
        }

        /// <summary>
        /// Builds two wrapping notes in a box whose top margin separates it from the last row.
        /// </summary>
        private static Border Bilgilendirme()
        {
            StackPanel panel = new();
            panel.Children.Add(new TextBlock
            {
                Text = DilServisi.M("gizlilik_notu"),
                Foreground = Tema.Firca(Tema.YaziSoft),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
            });
            panel.Children.Add(new TextBlock
            {
                Text = DilServisi.M("kapsam_notu"),
                Foreground = Tema.Firca(Tema.YaziSoft),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });
            Border kutu = Duzen.Kutu(panel, 16);
            kutu.Margin = new Thickness(0, 14, 0, 0);
            return kutu;
        }
    }
}
