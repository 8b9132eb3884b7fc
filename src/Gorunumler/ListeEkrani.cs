/*
 * Displays one content type of the selected source (live, films or series) as a category-filtered,
 * searchable list, and turns a picked item into a screen to open or a playback queue. Each time
 * the screen is shown, it reads the stored catalog on a background task. It then rebuilds the
 * category choices and runs `Suz`, which narrows and orders the items into `_gosterilen` and the
 * content control. The category column and the picker window both write the same
 * `_seciliKategori`, so whichever one the width shows, both stay in step. Sync refresh events for
 * this content type call `Yukle` again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyteNia.Arayuz;
using CyteNia.Modeller;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler
{
    /// <summary>
    /// Canlı, film ve dizi ekranlarının ortak iskeleti: film ve dizi için
    /// poster ızgarası, canlı için liste. Veri katalog deposundan okunur;
    /// eşitleme tazelendiğini bildirirse yeniden yüklenir.
    /// </summary>
    public class ListeEkrani : Ekran
    {
        /// <summary>
        /// The content type this screen was built for; `Tazelendi` ignores refresh events for any
        /// other type, and `Yukle` reads only this type from the store.
        /// </summary>
        private readonly IcerikTuru _tur;
        /// <summary>
        /// Null when no source is selected; `Yukle` then shows a message and `Ac` does nothing.
        /// </summary>
        private readonly Kaynak? _kaynak;
        private readonly KatalogDeposu _depo = new KatalogDeposu();
        /// <summary>
        /// Created on first use by `Istemci`. While creation yields null, the next call tries
        /// again.
        /// </summary>
        private IIcerikIstemcisi? _istemci;

        private readonly Grid _duzen = new Grid();
        private readonly ListBox _kategoriSutunu = new ListBox();       // geniş düzende sol liste
        private readonly Button _kategoriDugmesi;                       // dar düzende seçim penceresini açar
        private readonly TextBox _arama;
        private readonly Grid _aramaKutusu;
        private readonly IcerikListesi _icerikler = new IcerikListesi();
        private readonly TextBlock _durum = new TextBlock();
        private StackPanel _bosDurum = null!;

        private List<Kategori> _kategoriler = new List<Kategori>();
        /// <summary>
        /// Whole catalog for this type as last read; `Suz` always filters from this, never from the
        /// previous result.
        /// </summary>
        private List<Icerik> _hepsi = new List<Icerik>();
        private List<Icerik> _gosterilen = new List<Icerik>();          // oynatma sırası bunlardan kurulur
        private string _seciliKategori = "";                            // kategori kimliği; boş = tümü
        private bool _esitlendiBos;                                     // eşitleme yapılmış ve katalog boş
        /// <summary>
        /// True when the width reaches `GenisEsik`; the category column is shown then, and the
        /// button otherwise.
        /// </summary>
        private bool _genis = true;
        private const double GenisEsik = 1000;

        /// <summary>
        /// Live content is shown as rows and films and series as a poster grid. The first grid
        /// column sizes to the category column, and the second takes the rest of the width.
        /// </summary>
        public ListeEkrani(IcerikTuru tur) : base(Baslik(tur), true)
        {
            _tur = tur;
            _kaynak = new KaynakDeposu().SeciliOlan();

            _icerikler.Gorunum = tur == IcerikTuru.Canli
                ? IcerikListesi.Bicim.Satir : IcerikListesi.Bicim.Izgara;
            _icerikler.Secildi += Ac;
            // Without a source the favourites get an empty source id. Their addresses come from
            // `AdresUret`.
            _icerikler.FavoriKur(_kaynak?.Kimlik ?? "", AdresUret);

            _aramaKutusu = Duzen.IpucluAlan(DilServisi.M("arama_ipucu"), out _arama);
            _arama.TextChanged += (_, _) => Suz();
            // Enter moves focus from the search box to the first result instead of leaving it in
            // the text.
            _arama.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _icerikler.IlkeOdaklan(); e.Handled = true; } };

            _kategoriDugmesi = Duzen.Dugme(DilServisi.M("tum_kategoriler"), (_, _) => KategoriSecPenceresi(), false);
            _kategoriDugmesi.Margin = new Thickness(0, 0, 0, 14);

            // Geniş düzende kategoriler sol sütunda, şeffaf arka planla durur.
            _kategoriSutunu.Background = Brushes.Transparent;
            _kategoriSutunu.BorderThickness = new Thickness(0);
            _kategoriSutunu.ItemContainerStyle = (Style)Application.Current.Resources["NoxSatir"];
            _kategoriSutunu.Width = 280;
            _kategoriSutunu.Margin = new Thickness(0, 0, 20, 0);
            ScrollViewer.SetHorizontalScrollBarVisibility(_kategoriSutunu, ScrollBarVisibility.Disabled);
            // Row 0 is the "all categories" entry, so row n maps to `_kategoriler[n - 1]`. For
            // example, row 3 selects the third category, and row 0 stores the empty id meaning
            // all.
            _kategoriSutunu.SelectionChanged += (_, _) =>
            {
                if (_kategoriSutunu.SelectedIndex < 0) return;     // satırlar yenilenirken geçici olarak boş kalır
                _seciliKategori = _kategoriSutunu.SelectedIndex == 0
                    ? "" : _kategoriler[_kategoriSutunu.SelectedIndex - 1].Kimlik;
                Suz();
            };
            // The Right arrow moves focus from the category column into the content list.
            _kategoriSutunu.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Right) return;
                _icerikler.IlkeOdaklan();
                e.Handled = true;
            };

            _duzen.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _duzen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(_kategoriSutunu, 0);
            _duzen.Children.Add(_kategoriSutunu);

            // Rows hold the category button, the search box, the status text and the content. The
            // empty-state panel shares the last row with the content, and `Suz` shows only one of
            // the two.
            var izgara = new Grid();
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            izgara.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(_kategoriDugmesi, 0); izgara.Children.Add(_kategoriDugmesi);
            Grid.SetRow(_aramaKutusu, 1); izgara.Children.Add(_aramaKutusu);
            _durum.Foreground = Tema.Firca(Tema.YaziSoft); _durum.FontSize = 13; _durum.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(_durum, 2); izgara.Children.Add(_durum);
            Grid.SetRow(_icerikler, 3); izgara.Children.Add(_icerikler);

            _bosDurum = Duzen.BosDurum(tur switch
            {
                IcerikTuru.Canli => DilServisi.M("liste_bos_canli"),
                IcerikTuru.Film => DilServisi.M("liste_bos_film"),
                _ => DilServisi.M("liste_bos_dizi")
            }, DilServisi.M("liste_bos_aciklama"));
            _bosDurum.Visibility = Visibility.Collapsed;
            _bosDurum.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(_bosDurum, 3); izgara.Children.Add(_bosDurum);
            Grid.SetColumn(izgara, 1);
            _duzen.Children.Add(izgara);
            Govde(_duzen);

            SizeChanged += (_, _) => DuzeniUygula();
            // Layout is applied before loading so the correct category control is visible when the
            // rows first appear.
            // The sync handler is attached on every load (removed first, so only once): coming back
            // from a film or series screen reloads the list and keeps it following later syncs.
            Loaded += (_, _) =>
            {
                SenkronServisi.Tazelendi -= Tazelendi;
                SenkronServisi.Tazelendi += Tazelendi;
                DuzeniUygula(); Yukle(); SenkronServisi.Baslat(false);
            };
            // The handler is removed on unload so a closed screen is not reloaded by later syncs.
            Unloaded += (_, _) => SenkronServisi.Tazelendi -= Tazelendi;
            IlkOdak = _arama;
        }

        /// <summary>
        /// Builds the client once from the selected source and reuses it for later favourite
        /// addresses.
        /// </summary>
        private IIcerikIstemcisi? Istemci() => _istemci ??= IcerikIstemcileri.Olustur(_kaynak);

        /// <summary>
        /// Live items get a "ts" stream address, and films use their own extension. Every other
        /// type, and a missing client, gives an empty string.
        /// </summary>
        private string AdresUret(Icerik oge)
        {
            var istemci = Istemci();
            if (istemci == null) return "";
            return oge.Tur switch
            {
                IcerikTuru.Canli => istemci.CanliAdres(oge.Kimlik, "ts"),
                IcerikTuru.Film => istemci.FilmAdres(oge.Kimlik, oge.Uzanti),
                _ => ""
            };
        }

        private static string Baslik(IcerikTuru t) => t switch
        {
            IcerikTuru.Canli => DilServisi.M("canli_yayin"),
            IcerikTuru.Film => DilServisi.M("filmler"),
            _ => DilServisi.M("diziler")
        };

        /// <summary>
        /// Refresh events for other content types are dropped. `Dispatcher.Invoke` runs `Yukle` on
        /// this screen's UI thread, because it touches controls.
        /// </summary>
        private void Tazelendi(IcerikTuru tur)
        {
            if (tur != _tur) return;
            Dispatcher.Invoke(Yukle);
        }

        private void DuzeniUygula()
        {
            // At a width of exactly 1000 the layout is wide; at 999 it switches to the button and
            // picker window.
            _genis = ActualWidth >= GenisEsik;
            _kategoriSutunu.Visibility = _genis ? Visibility.Visible : Visibility.Collapsed;
            _kategoriDugmesi.Visibility = _genis ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// An async void event-style loader: the catalog read runs off the UI thread, and the code
        /// after the await resumes on the UI thread to update controls.
        /// </summary>
        private async void Yukle()
        {
            if (_kaynak == null)
            {
                _durum.Text = DilServisi.M("kaynak_secili_degil");
                return;
            }
            var katalog = await Task.Run(() => _depo.Oku(_kaynak.Kimlik, _tur));
            _hepsi = katalog.Icerikler;
            _kategoriler = katalog.Kategoriler;
            KategorileriCiz();

            // `VarMi` tells whether this source and type were ever synced. Together with an empty
            // catalog, it separates "still loading" (start a sync) from "synced but empty" (show
            // the empty state).
            bool varMi = _depo.Tazelik(_kaynak.Kimlik, _tur).VarMi;
            _esitlendiBos = varMi && _hepsi.Count == 0;
            if (_hepsi.Count == 0 && !varMi)
            {
                _durum.Text = DilServisi.M("yukleniyor");
                SenkronServisi.Baslat(false);
            }
            // `Suz` rewrites the status text itself; with an empty, unsynced catalog it shows the
            // loading text again.
            Suz();
        }

        /// <summary>
        /// Rebuilds the column and the button label after a reload. Replacing `ItemsSource` clears
        /// the selection, and setting `SelectedIndex` afterwards raises `SelectionChanged`, which
        /// filters again. If the stored id no longer exists, `FindIndex` returns -1, the index
        /// becomes 0, and the selection falls back to all categories.
        /// </summary>
        private void KategorileriCiz()
        {
            var isimler = new List<string> { DilServisi.M("tum_kategoriler") };
            isimler.AddRange(_kategoriler.Select(k => k.Ad));
            _kategoriSutunu.ItemsSource = isimler;
            // Kategori sırayla aranmaz, kimlikle bulunur: aynı listede aynı ad
            // iki kez geçebilir ve o zaman ilk bulunan, istenen değil başkasıdır.
            int imlec = string.IsNullOrEmpty(_seciliKategori) ? 0
                : _kategoriler.FindIndex(k => k.Kimlik == _seciliKategori) + 1;
            _kategoriSutunu.SelectedIndex = Math.Max(0, imlec);
            _kategoriDugmesi.Content = isimler[Math.Max(0, imlec)];
        }

        /// <summary>
        /// The picker opens on the current category, using the same index mapping as the column. A
        /// negative result means it was cancelled and nothing changes.
        /// </summary>
        private void KategoriSecPenceresi()
        {
            var isimler = new List<string> { DilServisi.M("tum_kategoriler") };
            isimler.AddRange(_kategoriler.Select(k => k.Ad));
            int imlec = string.IsNullOrEmpty(_seciliKategori) ? 0
                : _kategoriler.FindIndex(k => k.Kimlik == _seciliKategori) + 1;
            int secim = Pencere.Sec(DilServisi.M("kategori_sec"), isimler, Math.Max(0, imlec));
            if (secim < 0) return;
            _seciliKategori = secim == 0 ? "" : _kategoriler[secim - 1].Kimlik;
            _kategoriDugmesi.Content = isimler[secim];
            _kategoriSutunu.SelectedIndex = secim;   // geniş düzenle aynı seçimi paylaş; olay seçimi yeniden süzer
            Suz();
        }

        /// <summary>
        /// Rebuilds the visible list from `_hepsi`: first the category filter, then the search.
        /// Without a search term, the catalog order is kept.
        /// </summary>
        private void Suz()
        {
            IEnumerable<Icerik> suzgun = _hepsi;
            if (!string.IsNullOrEmpty(_seciliKategori))
                suzgun = suzgun.Where(x => x.KategoriKimlik == _seciliKategori);

            // Aranan metne göre önce alaka puanı, sonra eşleşme yeri, sonra ada göre sıralanır.
            var aranan = AramaMetni.Sadelestir(_arama.Text);
            if (aranan.Length > 0)
            {
                // A relevance score of `int.MaxValue` means no match, and those items are dropped.
                // A lower score ranks higher, and ties are broken by match position, then by name
                // ignoring case.
                suzgun = suzgun.Select(x => new { Oge = x, Puan = AramaMetni.Alaka(x.AdSade, aranan) })
                               .Where(x => x.Puan != int.MaxValue)
                               .OrderBy(x => x.Puan)
                               .ThenBy(x => AramaMetni.Yer(x.Oge.AdSade, aranan))
                               .ThenBy(x => x.Oge.Ad, StringComparer.CurrentCultureIgnoreCase)
                               .Select(x => x.Oge);
            }

            // Materialised once so that the control, the later playback queue and the count all
            // use the same ordered snapshot.
            var liste = suzgun.ToList();
            _gosterilen = liste;
            _icerikler.Doldur(liste);

            // Boş durum yalnız eşitleme yapılmış ve katalog gerçekten boşsa gösterilir.
            bool bos = _esitlendiBos && _hepsi.Count == 0;
            _bosDurum.Visibility = bos ? Visibility.Visible : Visibility.Collapsed;
            _icerikler.Visibility = bos ? Visibility.Collapsed : Visibility.Visible;
            // With results, the status shows only the count, for example "42". With none, it says
            // the search found nothing, the catalog is still loading, or the chosen category is
            // empty, in that order of precedence.
            _durum.Text = bos ? "" : liste.Count == 0
                ? (aranan.Length > 0 ? DilServisi.M("arama_sonuc_yok")
                    : _hepsi.Count == 0 ? DilServisi.M("yukleniyor") : DilServisi.M("bos_liste"))
                : $"{liste.Count}";
        }

        /// <summary>
        /// Films open their detail screen and series open their own screen. Any other type builds a
        /// queue from the visible list and starts playback of the chosen item.
        /// </summary>
        private void Ac(Icerik oge)
        {
            if (_kaynak == null) return;

            // Film ayrıntı ekranında, dizi kendi ekranında açılır; canlı doğrudan oynatılır.
            switch (oge.Tur)
            {
                case IcerikTuru.Film: AnaPencere.Ac(new AyrintiEkrani(_kaynak, oge)); return;
                case IcerikTuru.Dizi: AnaPencere.Ac(new DiziEkrani(_kaynak, oge)); return;
            }

            var istemci = IcerikIstemcileri.Olustur(_kaynak);

            // Oynatma sırası ekrandaki sırayla kurulur; diziler atlanır.
            var istekler = new List<OynatmaIstegi>(_gosterilen.Count);
            // `sira` stays -1 if the chosen item is not found by reference in the visible list. It
            // is counted in queue positions, so skipped series shift it. For example, with [A
            // live, S series, B live] and B chosen, the queue is [A, B] and `sira` is 1.
            int sira = -1;
            foreach (var x in _gosterilen)
            {
                if (x.Tur == IcerikTuru.Dizi) continue;
                if (ReferenceEquals(x, oge)) sira = istekler.Count;
                istekler.Add(new OynatmaIstegi
                {
                    Ad = x.Ad,
                    Adres = x.Tur == IcerikTuru.Film
                        ? istemci.FilmAdres(x.Kimlik, x.Uzanti) : istemci.CanliAdres(x.Kimlik, "ts"),
                    Tur = x.Tur,
                    Anahtar = x.Anahtar(_kaynak.Kimlik),
                    KaynakKimlik = _kaynak.Kimlik,
                    GorselAdres = x.GorselAdres,
                    Kunye = x.Kunye(),
                    ToplamSaniye = x.ToplamSaniye
                });
            }

            // The queue is set up before playback starts. The started request always uses a live
            // "ts" address, because films and series returned earlier.
            OynatmaSirasi.Kur(istekler, sira);
            OynatmaBaslatici.Baslat(new OynatmaIstegi
            {
                Ad = oge.Ad,
                Adres = istemci.CanliAdres(oge.Kimlik, "ts"),
                Tur = IcerikTuru.Canli,
                Anahtar = oge.Anahtar(_kaynak.Kimlik),
                KaynakKimlik = _kaynak.Kimlik,
                GorselAdres = oge.GorselAdres,
                Kunye = oge.Kunye()
            });
        }
    }
}
