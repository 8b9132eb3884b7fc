/*
 * A form for adding or editing a source: the constructor builds a scrollable column with two type
 * buttons, name and address boxes, and user and password fields that show only for Xtream, then
 * fills them in from a source when one is passed. The `_tur` field is set only through `TurSec`,
 * so the button borders, visible fields and address hint always match the type that `DeneVeKaydet`
 * later checks. On save, the address is checked, account details are taken from an Xtream link,
 * and the draft is tested with `KaynakDogrulayici.DeneAsync`. Only when that test succeeds is the
 * source written to `KaynakDeposu`, sync started and the screen closed. The password sits in
 * either a `PasswordBox` or a plain `TextBox`, depending on the show checkbox, and `ParolaMetni`
 * reads whichever one is current.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyteNia.Arayuz;
using CyteNia.Modeller;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler
{
    /// <summary>IPTV kaynağı ekleme/düzenleme ekranı. Kaydetmeden önce bağlantı gerçekten sınanır.
    /// Kaydeden sade; doğrulama <see cref="KaynakDogrulayici"/>'da.</summary>
    public class KaynakEkleEkrani : Ekran
    {
        private readonly KaynakDeposu _depo = new KaynakDeposu();

        private readonly TextBox _ad = Duzen.Alan();
        private readonly TextBox _adres = Duzen.Alan();
        private readonly TextBox _kullanici = Duzen.Alan();
        private readonly PasswordBox _parola = Duzen.ParolaAlani();
        private readonly TextBox _parolaAcik = Duzen.Alan();   // parolayı göster seçilince bu gösterilir
        private readonly TextBlock _adresIpucu = Duzen.Etiket("");
        private readonly StackPanel _xtreamAlanlari = new StackPanel();
        private readonly TextBlock _sonuc = new TextBlock();

        private readonly Button _xtream;
        private readonly Button _m3u;
        private readonly CheckBox _parolaGoster;
        private readonly Button _kaydet;

        /// <summary>
        /// Current source type, read by `DeneVeKaydet` to decide which fields are required and
        /// whether the resolved address from the test is used.
        /// </summary>
        private KaynakTuru _tur;
        /// <summary>
        /// A null value means add mode; otherwise edit mode, which picks the title, prefills the
        /// form and carries this source's identity and dates onto the saved draft.
        /// </summary>
        private readonly Kaynak? _duzenlenen;

        public KaynakEkleEkrani() : this(null) { }

        public KaynakEkleEkrani(Kaynak? duzenlenecek)
            : base(duzenlenecek == null ? DilServisi.M("ekle_baslik") : DilServisi.M("kaynak_duzenle_baslik"), true)
        {
            _duzenlenen = duzenlenecek;

            var icerik = new StackPanel { MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };

            icerik.Children.Add(new TextBlock
            {
                Text = DilServisi.M("ekle_aciklama"),
                Foreground = Tema.Firca(Tema.YaziSoft), FontSize = 14,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18),
            });

            // Tür seçimi
            var turKutu = new Grid { Margin = new Thickness(0, 0, 0, 20) };
            turKutu.ColumnDefinitions.Add(new ColumnDefinition());
            turKutu.ColumnDefinitions.Add(new ColumnDefinition());
            _xtream = TurDugmesi(DilServisi.M("tur_xtream"), DilServisi.M("tur_xtream_aciklama"));
            _m3u = TurDugmesi(DilServisi.M("tur_m3u"), DilServisi.M("tur_m3u_aciklama"));
            _xtream.Click += (_, _) => TurSec(KaynakTuru.Xtream);
            _m3u.Click += (_, _) => TurSec(KaynakTuru.M3u);
            _m3u.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(_xtream, 0); Grid.SetColumn(_m3u, 1);
            turKutu.Children.Add(_xtream); turKutu.Children.Add(_m3u);
            icerik.Children.Add(turKutu);

            icerik.Children.Add(Duzen.Etiket(DilServisi.M("alan_ad")));
            icerik.Children.Add(_ad);

            icerik.Children.Add(Duzen.Etiket(DilServisi.M("alan_adres")));
            icerik.Children.Add(_adres);
            // The negative top margin pulls the hint up under the address box.
            _adresIpucu.Margin = new Thickness(0, -8, 0, 14);
            icerik.Children.Add(_adresIpucu);

            // Xtream'e özel: kullanıcı ve parola (M3U türünde gizlenir)
            _xtreamAlanlari.Children.Add(Duzen.Etiket(DilServisi.M("alan_kullanici")));
            _xtreamAlanlari.Children.Add(_kullanici);
            _xtreamAlanlari.Children.Add(Duzen.Etiket(DilServisi.M("alan_parola")));
            _xtreamAlanlari.Children.Add(_parola);
            _parolaAcik.Visibility = Visibility.Collapsed;
            _xtreamAlanlari.Children.Add(_parolaAcik);
            _parolaGoster = new CheckBox
            {
                Content = DilServisi.M("parolayi_goster"),
                Foreground = Tema.Firca(Tema.YaziSoft),
                Margin = new Thickness(0, -6, 0, 16),
            };
            _parolaGoster.Checked += (_, _) => ParolaGorunumu(true);
            _parolaGoster.Unchecked += (_, _) => ParolaGorunumu(false);
            _xtreamAlanlari.Children.Add(_parolaGoster);
            icerik.Children.Add(_xtreamAlanlari);

            // Sonuç satırı
            _sonuc.TextWrapping = TextWrapping.Wrap;
            _sonuc.FontSize = 14;
            _sonuc.Margin = new Thickness(0, 0, 0, 14);
            _sonuc.Visibility = Visibility.Collapsed;
            icerik.Children.Add(_sonuc);

            // The async handler awaits the whole test-and-save sequence, so the button's text and
            // enabled state change while the test runs.
            _kaydet = Duzen.Dugme(DilServisi.M("dene_kaydet"), async (_, _) => await DeneVeKaydet(), birincil: true);
            _kaydet.HorizontalAlignment = HorizontalAlignment.Left;
            _kaydet.MinWidth = 220;
            _kaydet.HorizontalContentAlignment = HorizontalAlignment.Center;
            icerik.Children.Add(_kaydet);

            icerik.Children.Add(new TextBlock
            {
                Text = DilServisi.M("gizlilik_notu"),
                Foreground = Tema.Firca(Tema.YaziSoft), FontSize = 13,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 20, 0, 0),
            });

            var kaydiriciIcerik = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = icerik,
            };
            Govde(kaydiriciIcerik);

            // Selecting Xtream first gives a new source a default type and sets up the borders and
            // hint; in edit mode, the `TurSec` call below replaces it with the stored type.
            TurSec(KaynakTuru.Xtream);
            IlkOdak = _ad;

            // Düzenleme modu: mevcut değerlerle doldur
            if (_duzenlenen != null)
            {
                _ad.Text = _duzenlenen.Ad;
                _adres.Text = _duzenlenen.Adres;
                _kullanici.Text = _duzenlenen.KullaniciAdi;
                // The checkbox starts unchecked, so the hidden `PasswordBox` is the current
                // password field and this is the one to fill.
                _parola.Password = _duzenlenen.Parola;
                TurSec(_duzenlenen.Tur);
            }
        }

        private static Button TurDugmesi(string baslik, string aciklama)
        {
            var ic = new StackPanel();
            ic.Children.Add(new TextBlock { Text = baslik, FontSize = 15, FontWeight = FontWeights.SemiBold });
            ic.Children.Add(new TextBlock { Text = aciklama, Opacity = 0.8, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            var d = new Button { Content = ic, Style = (Style)Application.Current.Resources["NoxDugme"], HorizontalContentAlignment = HorizontalAlignment.Left };
            d.Padding = new Thickness(16, 14, 16, 14);
            return d;
        }

        private void TurSec(KaynakTuru tur)
        {
            _tur = tur;
            bool xtream = tur == KaynakTuru.Xtream;
            // The selected button gets a 2-wide `Celik` border and the other a 1-wide `Hairline`
            // one; for example, choosing M3u sets `_xtream` to `Hairline`/1 and `_m3u` to
            // `Celik`/2, and collapses the user and password fields.
            _xtream.BorderBrush = Tema.Firca(xtream ? Tema.Celik : Tema.Hairline);
            _xtream.BorderThickness = new Thickness(xtream ? 2 : 1);
            _m3u.BorderBrush = Tema.Firca(xtream ? Tema.Hairline : Tema.Celik);
            _m3u.BorderThickness = new Thickness(xtream ? 1 : 2);
            _xtreamAlanlari.Visibility = xtream ? Visibility.Visible : Visibility.Collapsed;
            _adresIpucu.Text = xtream ? DilServisi.M("alan_adres_ipucu_xtream") : DilServisi.M("alan_adres_ipucu_m3u");
        }

        private void ParolaGorunumu(bool acik)
        {
            // The text is copied into the field about to appear before the visibility is swapped,
            // so edits made in the visible field carry over. Without the copy, switching the
            // checkbox would bring back an old password.
            if (acik)
            {
                _parolaAcik.Text = _parola.Password;
                _parolaAcik.Visibility = Visibility.Visible;
                _parola.Visibility = Visibility.Collapsed;
            }
            else
            {
                _parola.Password = _parolaAcik.Text;
                _parola.Visibility = Visibility.Visible;
                _parolaAcik.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// After showing, edits go only to `_parolaAcik`, while `_parola` still holds the value
        /// from when the box was checked; so the checkbox decides which field to trust.
        /// </summary>
        private string ParolaMetni() => _parolaGoster.IsChecked == true ? _parolaAcik.Text : _parola.Password;

        private async System.Threading.Tasks.Task DeneVeKaydet()
        {
            var adres = _adres.Text.Trim();
            // An empty address, counted after trimming, stops the save for both types.
            if (adres.Length == 0)
            {
                SonucYaz(false, DilServisi.M("zorunlu_alan"));
                _adres.Focus();
                return;
            }

            // Bağlantıdaki hesabı doğrudan çıkar — ayrı girişle uğraşmasın.
            if (_tur == KaynakTuru.Xtream)
            {
                // Values from the link fill only empty fields, so anything the user typed wins.
                // The password is written into whichever control is visible, so `ParolaMetni` sees
                // it.
                var (kullanici, parola) = KaynakDogrulayici.BaglantidakiHesap(adres);
                if (_kullanici.Text.Trim().Length == 0 && kullanici.Length > 0) _kullanici.Text = kullanici;
                if (ParolaMetni().Length == 0 && parola.Length > 0)
                {
                    if (_parolaGoster.IsChecked == true) _parolaAcik.Text = parola; else _parola.Password = parola;
                }
            }

            // Even after extraction, Xtream needs both a user and a password. Focus goes to the
            // user box even when only the password is missing.
            if (_tur == KaynakTuru.Xtream && (_kullanici.Text.Trim().Length == 0 || ParolaMetni().Length == 0))
            {
                SonucYaz(false, DilServisi.M("zorunlu_alan"));
                _kullanici.Focus();
                return;
            }

            // Name, address and user are trimmed, but the password is kept exactly as typed.
            var taslak = new Kaynak
            {
                Ad = _ad.Text.Trim(),
                Tur = _tur,
                Adres = adres,
                KullaniciAdi = _kullanici.Text.Trim(),
                Parola = ParolaMetni(),
            };
            // With no name given, the name falls back to `AdresiDuzelt` applied to the address.
            if (taslak.Ad.Length == 0) taslak.Ad = KaynakDogrulayici.AdresiDuzelt(adres);

            // Disabling the button during the test stops a second press from starting another
            // `DeneVeKaydet`. It is re-enabled once the await returns, before the result is
            // checked.
            _kaydet.IsEnabled = false;
            _kaydet.Content = DilServisi.M("deneniyor");
            // A null status uses the plain soft colour, which marks the attempt as in progress.
            SonucYaz(null, DilServisi.M("deneniyor"));

            var sonuc = await KaynakDogrulayici.DeneAsync(taslak);

            _kaydet.IsEnabled = true;
            _kaydet.Content = DilServisi.M("dene_kaydet");

            if (!sonuc.Gecerli)
            {
                SonucYaz(false, sonuc.Mesaj);
                return;
            }

            // Xtream'de çözülmüş çalışma adresi döner.
            if (_tur == KaynakTuru.Xtream && sonuc.Taban.Length > 0)
            {
                // The draft and the address box both take the resolved base, so what is saved and
                // what is shown agree.
                taslak.Adres = sonuc.Taban;
                _adres.Text = sonuc.Taban;
            }
            taslak.SonDurumOzeti = sonuc.Ozet;

            if (_duzenlenen != null)
            {
                // Bağlantı temelinde bir şey değiştiyse (tür / adres / kullanıcı) indirilmiş kataloğu sil,
                // eski liste karışmasın.
                bool yenidenIndir = _duzenlenen.Tur != taslak.Tur
                    || !string.Equals(KaynakDogrulayici.AdresiDuzelt(_duzenlenen.Adres), KaynakDogrulayici.AdresiDuzelt(taslak.Adres), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(_duzenlenen.KullaniciAdi.Trim(), taslak.KullaniciAdi.Trim(), StringComparison.Ordinal);

                // Copying `Kimlik`, the selection and both dates makes `Guncelle` replace this
                // record and keep its state. `Temizle` below needs this copied `Kimlik`, so the
                // copy must come first.
                taslak.Kimlik = _duzenlenen.Kimlik;
                taslak.Secili = _duzenlenen.Secili;
                taslak.EklenmeTarihi = _duzenlenen.EklenmeTarihi;
                taslak.SonKullanim = _duzenlenen.SonKullanim;
                if (yenidenIndir) new KatalogDeposu().Temizle(taslak.Kimlik);
                _depo.Guncelle(taslak);
            }
            else
            {
                // The new source is added and then made the selected one through the `Kimlik` the
                // draft holds after `Ekle`.
                _depo.Ekle(taslak);
                _depo.Sec(taslak.Kimlik);
            }

            // The summary is joined with " · " only when it is not empty.
            SonucYaz(true, sonuc.Mesaj + (string.IsNullOrEmpty(sonuc.Ozet) ? "" : " · " + sonuc.Ozet));

            // Yeni/güncel kaynak için senkronu başlat.
            SenkronServisi.Baslat(true);

            // Going back happens right after the success text is set, once storage and sync start
            // have been called.
            AnaPencere.Geri();
        }

        private void SonucYaz(bool? basarili, string mesaj)
        {
            _sonuc.Visibility = Visibility.Visible;
            _sonuc.Text = mesaj;
            // True and null both give the soft colour, and only false gives `Hata`.
            _sonuc.Foreground = Tema.Firca(basarili == true ? Tema.YaziSoft : basarili switch
            {
                false => Tema.Hata,
                _ => Tema.YaziSoft,
            });
        }
    }
}
