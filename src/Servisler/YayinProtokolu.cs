using System.Collections.Generic;
using System.Text.Json;

namespace CyteNia.Servisler;

/// <summary>Akış Modu TV yayın protokolü. Telefon ile TV arasındaki tek, küçük
/// sözleşme: TV dinler, telefon komut gönderir.</summary>
public static class YayinProtokolu
{
    /// <summary>Komut ucunun dinlendiği port.</summary>
    public const int KomutKapisi = 8787;

    /// <summary>Cihaz keşfi için kullanılan port. Telefon keşif sorusunu bu porta
    /// gönderir, TV keşif cevabıyla yanıt verir.</summary>
    public const int KesifKapisi = 8788;
    /// <summary>
    /// Service type string used when the TV is advertised or looked up by name on the local
    /// network.
    /// </summary>
    public const string HizmetTuru = "_noxplayer._tcp.";
    /// <summary>
    /// The discovery question and answer must match byte for byte on both sides; changing either
    /// text breaks discovery between old and new builds.
    /// </summary>
    public const string KesifSorusu = "NOXPLAYER-KESIF-1";
    public const string KesifCevabi = "NOXPLAYER-CIHAZ-1";

    public sealed class Cihaz
    {
        public string Ad = "";
        public string Adres = "";
        public int Kapi = KomutKapisi;
        /// <summary>
        /// Base URL for commands; Adres holds a bare host, so it must not already carry a scheme or
        /// port.
        /// </summary>
        public string Kok => $"http://{Adres}:{Kapi}";
        public override string ToString() => Ad;
    }

    public sealed class Istek
    {
        /// <summary>
        /// Holds an IcerikTuru value as an int, so the enum order Canli, Film, Dizi must not
        /// change.
        /// </summary>
        public int Tur;            // IcerikTuru: 0 Canlı, 1 Film, 2 Dizi
        public string Ad = "";
        public string Adres = "";  // TV'de çalınacak akış URL'si
        public string Anahtar = ""; // geçmiş anahtarı / bölüm kimliği
        public int Konum;
        public int Toplam;
        public string Kaynak = ""; // hesap anahtarı
        public string Gorsel = ""; // poster/logo
        public string Kunye = "";  // tür • süre • yıl
    }

    public sealed class Durum
    {
        public bool Oynuyor;
        public bool IcerikVar;
        public string Ad = "";
        public string CihazAdi = "";
        public int Konum;
        public int Sure;
        public int Tur;
        public int Toplam;
        public string Adres = "";  // çalınan akış adresi
        public int SesYuzde;       // uygulamanın ses düzeyi 0..100
        public bool Sessiz;
        public string Anahtar = ""; // geçmiş anahtarı
        public string Kaynak = "";  // hesap anahtarı
        public string EnBoy = "";
        public bool Canli;
        public bool SistemSessiz;
        /// <summary>
        /// Negative one means the system volume is unknown; callers must check for it before
        /// showing a percentage.
        /// </summary>
        public int SistemSesYuzde = -1; // sistem sesi yüzdesi, -1: bilinmiyor
        public string Gorsel = "";
        public string Kunye = "";   // canlı kanalın Tür • Süre • Yıl kırıntısı
    }

    /// <summary>Çalan içeriğin altyazı ve ses seçenekleri.</summary>
    public sealed class Izler
    {
        /// <summary>
        /// When true, no subtitle track is active regardless of which entries are marked Secili.
        /// </summary>
        public bool AltyaziKapali;
        public List<Iz> Ses = [];
        public List<Iz> Altyazi = [];
    }

    public sealed class Iz
    {
        public bool Secili;
        public string Dil = "";    // dil kodu (ör. tur, en)
        public string Etiket = ""; // ekranda görünen ad
    }
}
