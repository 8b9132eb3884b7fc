/*
 * Carries one play request to the local player or a cast device: its title, address, kind, key,
 * source, image and seconds.
 */
using CyteNia.Modeller;

namespace CyteNia.Servisler;

public class OynatmaIstegi
{
    public IcerikTuru Tur;
    public int ToplamSaniye;
    public int BaslangicSaniye;
    public string Ad = "";
    public string Adres = "";
    public string Anahtar = "";
    public string KaynakKimlik = "";
    public string GorselAdres = "";
    public string Kunye = "";
}
