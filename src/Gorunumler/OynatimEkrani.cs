using System.Windows.Controls;
using CyteNia.Servisler;

namespace CyteNia.Gorunumler;

/// <summary>libVLC ile oynatıcı; ana pencerenin oynatım katmanında durur.</summary>
public class OynatimEkrani : UserControl
{
    /// <summary>uzaktan: istek bu cihazı TV olarak kullanan bir telefondan ya da kopyadan geldi.</summary>
    public static void Ac(OynatmaIstegi istek, bool uzaktan) => throw new NotImplementedException();

    public string Anahtar => throw new NotImplementedException();
    public void SirayiTazele() => throw new NotImplementedException();

    // Alıcının ilettiği komutlar oynatıcının kendi eylemleridir.
    public YayinProtokolu.Durum Durum() => throw new NotImplementedException();
    public YayinProtokolu.Izler Izler() => throw new NotImplementedException();
    public void DuraklatDevam() => throw new NotImplementedException();
    public void EnBoyDegistir() => throw new NotImplementedException();
    public void Konumla(int saniye) => throw new NotImplementedException();
    public void Atla(int saniye) => throw new NotImplementedException();
    public void IzSec(string tur, string dil, bool kapat) => throw new NotImplementedException();
    public void SessizDegistir() => throw new NotImplementedException();
    public void SesAyarla(int adim, int yuzde) => throw new NotImplementedException();
}
