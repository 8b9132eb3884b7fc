/*
 * Plain data holders for an account summary and its linked devices, filled from a server response
 * or from the local cache. KalanGun is -1 when unknown, and EmanetBilinir tells whether EmanetVar
 * was actually reported.
 */
using System.Collections.Generic;

namespace CyteNia.Servisler
{
    // Hesap durumu bilgisi
    public sealed class HesapBilgisi
    {
        public int Durum;
        public int CihazSiniri;
        public int CihazSayisi;
        public DateTime? LisansBitis;
        public bool EmanetVar;
        public bool EmanetBilinir;
        public string Eposta = "";
        public string Ad = "";
        public string MusteriKodu = "";
        public int KalanGun = -1;
        public List<HesapCihazi> Cihazlar = new();
        public string AnahtarOzeti = "";
    }

    // Hesaba bagli bir cihaz
    public sealed class HesapCihazi
    {
        public int Id;
        public bool BuCihaz;
        public DateTime? SonGorulme;
        public string Ad = "";
        public string Platform = "";
    }
}
