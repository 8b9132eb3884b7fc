/*
 * Decides where a play request runs and, for locally played series, builds an episode queue in the
 * background. With no selected cast device, or with a key carrying the store prefix, the request
 * opens locally. Otherwise the device state is queried first, and the user is asked how to proceed
 * when the device is unreachable or already playing. A successful send closes the local player and
 * opens a remote-control screen. After local opening, SirayiTamamla fetches the series' seasons
 * and queues the current season's episodes so previous and next work.
 */
using System.Collections.Generic;
using System.Globalization;
using CyteNia.Arayuz;
using CyteNia.Gorunumler;
using CyteNia.Modeller;

namespace CyteNia.Servisler;

/// <summary>Oynatmayı yerelde ya da seçili cihazda başlatır; hatalar yakalanıp bildirilir.</summary>
public static class OynatmaBaslatici
{
    /// <summary>
    /// Key of the last request a queue was attempted for, so the same episode does not trigger
    /// repeated lookups; it is cleared on failure.
    /// </summary>
    private static string _sirasiDenenen = "";

    /// <summary>
    /// async void entry for UI callers, so every exception must be caught here because no caller
    /// can observe it.
    /// </summary>
    public static async void Baslat(OynatmaIstegi istek)
    {
        try
        {
            await BaslatAsync(istek);
        }
        catch (Exception hata)
        {
            TaniServisi.Bildir("oynatma", "baslatici " + hata.GetType().Name, "hata");
            Pencere.Bilgi(DilServisi.M("hata_oynatilamadi"), DilServisi.M("hata_bilinmeyen"));
        }
    }

    private static async Task BaslatAsync(OynatmaIstegi istek)
    {
        YayinProtokolu.Cihaz? cihaz = YayinKomutu.Secili();
        // Keys with the store prefix always open locally, even with a device selected.
        if (cihaz is null || istek.Anahtar.StartsWith(KayitDeposu.AnahtarOneki, StringComparison.Ordinal))
        {
            OynatimEkrani.Ac(istek, false);
            SirayiTamamla(istek);
            return;
        }

        YayinProtokolu.Durum? durum = await YayinKomutu.DurumAsync(cihaz);
        if (durum is null)
        {
            // Choice 0 plays locally and keeps the device, choice 1 disconnects and then plays
            // locally, and any other choice does nothing.
            int secim = Pencere.Sor(DilServisi.M("tvde_oynat"),
                DilServisi.M("cihaza_ulasilamadi") + "\n\n" + cihaz.Ad,
                [DilServisi.M("devam_et"), DilServisi.M("baglantiyi_kes"), DilServisi.M("vazgec")], 0);
            if (secim == 0)
            {
                OynatimEkrani.Ac(istek, false);
                SirayiTamamla(istek);
            }
            else if (secim == 1)
            {
                YayinKomutu.Birak();
                OynatimEkrani.Ac(istek, false);
                SirayiTamamla(istek);
            }

            return;
        }

        // Confirmation is asked only when the device reports named content; declining returns
        // without sending.
        if (durum.IcerikVar && !string.IsNullOrEmpty(durum.Ad))
        {
            string metin = DilServisi.M("tvde_yayin_var_metin", durum.Ad, istek.Ad);
            if (Pencere.Sor(DilServisi.M("tvde_yayin_var"), metin,
                    [DilServisi.M("durdur_ve_ac"), DilServisi.M("vazgec")], 0) != 0)
            {
                return;
            }
        }

        // The kind is sent as its integer value, and the start position is sent as Konum.
        bool yollandi = await YayinKomutu.OynatAsync(cihaz, new YayinProtokolu.Istek
        {
            Ad = istek.Ad, Adres = istek.Adres, Tur = (int)istek.Tur, Anahtar = istek.Anahtar,
            Kaynak = istek.KaynakKimlik, Gorsel = istek.GorselAdres, Kunye = istek.Kunye,
            Toplam = istek.ToplamSaniye, Konum = istek.BaslangicSaniye,
        });
        if (!yollandi)
        {
            TaniServisi.Bildir("yayin-gonder", "oynat-ulasilamadi", "bilgi");
            Pencere.Bilgi(DilServisi.M("tvde_oynat"), DilServisi.M("cihaza_ulasilamadi"));
            return;
        }

        AnaPencere.OynatimKapat();
        AnaPencere.Ac(new KumandaEkrani(cihaz));
    }
    private static async void SirayiTamamla(OynatmaIstegi istek)
    {
        try
        {
            if (istek.Tur != IcerikTuru.Dizi)
            {
                return;
            }

            // Either neighbour being present means a queue already exists.
            if (OynatmaSirasi.KomsuVarMi(-1) || OynatmaSirasi.KomsuVarMi(1))
            {
                return;
            }

            if (string.Equals(_sirasiDenenen, istek.Anahtar, StringComparison.Ordinal))
            {
                return;
            }

            _sirasiDenenen = istek.Anahtar;

            string[] parca = istek.Anahtar.Split('|');
            // The key must have four |-separated parts, with the integer of IcerikTuru.Dizi
            // second; for x|n|42|1001 the series id is 42 and the episode id is 1001.
            if (parca.Length != 4 || parca[1] != ((int)IcerikTuru.Dizi).ToString(CultureInfo.InvariantCulture))
            {
                return;
            }

            string diziKimlik = parca[2];
            string bolumKimlik = parca[3];
            if (diziKimlik.Length == 0 || bolumKimlik.Length == 0)
            {
                return;
            }

            Kaynak? kaynak = new KaynakDeposu().Listele()
                .FirstOrDefault(x => string.Equals(x.Kimlik, istek.KaynakKimlik, StringComparison.Ordinal));
            IIcerikIstemcisi? istemci = IcerikIstemcileri.Olustur(kaynak!);
            if (kaynak is null || istemci is null)
            {
                return;
            }

            List<Sezon> sezonlar = await istemci.SezonlarAsync(diziKimlik);

            // Sezonlar yüklenirken oynatıcı kapandıysa ya da başka içeriğe geçildiyse sıra kurulmaz.
            if (AnaPencere.Oynatim is not { } pencerem
                || !string.Equals(pencerem.Anahtar, istek.Anahtar, StringComparison.Ordinal))
            {
                return;
            }

            // Only the season containing the current episode is queued.
            Sezon? hedef = sezonlar.FirstOrDefault(s => s.Bolumler.Any(b =>
                string.Equals(b.Kimlik, bolumKimlik, StringComparison.Ordinal)));
            if (hedef is null)
            {
                return;
            }

            // The title is the text before the last " · ", so Show · 1x03 gives Show, and names
            // without it are used whole; queued names then take the form Show · 2x05.
            int kesen = istek.Ad.LastIndexOf(" · ", StringComparison.Ordinal);
            string baslik = kesen > 0 ? istek.Ad[..kesen] : istek.Ad;
            var sira = new List<OynatmaIstegi>();
            int aktif = -1;
            foreach (Bolum bolum in hedef.Bolumler)
            {
                if (string.Equals(bolum.Kimlik, bolumKimlik, StringComparison.Ordinal))
                {
                    // Records where the current episode sits in the queue.
                    aktif = sira.Count;
                }

                sira.Add(new OynatmaIstegi
                {
                    Ad = $"{baslik} · {bolum.SezonNo}x{bolum.BolumNo:00}",
                    Adres = istemci.BolumAdres(bolum.Kimlik, bolum.Uzanti), Tur = IcerikTuru.Dizi,
                    Anahtar = bolum.Anahtar(kaynak.Kimlik, diziKimlik),
                    KaynakKimlik = kaynak.Kimlik, GorselAdres = istek.GorselAdres, Kunye = istek.Kunye,
                    ToplamSaniye = bolum.ToplamSaniye,
                });
            }

            // Without the current episode in the list, no queue is set.
            if (aktif < 0)
            {
                return;
            }

            OynatmaSirasi.Kur(sira, aktif);
            pencerem.SirayiTazele();
        }
        catch (Exception hata)
        {
            // Arama geçici başarısız olursa bölüm tekrar denenebilsin.
            _sirasiDenenen = "";
            TaniServisi.Bildir("sira-kur", "tamamla " + hata.GetType().Name, "bilgi");
        }
    }
}
