using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace CyteNia.Arayuz;

/// <summary>Metnin karekodunu çizer.</summary>
public static class Karekod
{
    /// <summary>QRCoder's module matrix carries a 4-module quiet zone on each side; the caller draws its own.</summary>
    private const int SessizBolge = 4;

    /// <summary>
    /// Metnin karekodu, en çok <paramref name="boyut"/> piksel. Her modül tam sayıda piksel
    /// olduğundan kenarlar keskin kalır; ara boyutlara ölçekleme çağıranın (NearestNeighbor) işidir.
    /// </summary>
    public static ImageSource Ciz(string icerik, int boyut)
    {
        using var uretec = new QRCodeGenerator();
        using var veri = uretec.CreateQrCode(icerik, QRCodeGenerator.ECCLevel.M);
        var matris = veri.ModuleMatrix;
        var modul = matris.Count - 2 * SessizBolge;
        var olcek = Math.Max(1, boyut / modul);
        var en = modul * olcek;

        // Gray8: 0 is a dark module, 255 a light one.
        var pikseller = new byte[en * en];
        for (var y = 0; y < en; y++)
        {
            var satir = matris[y / olcek + SessizBolge];
            for (var x = 0; x < en; x++)
                pikseller[y * en + x] = satir[x / olcek + SessizBolge] ? (byte)0 : (byte)255;
        }

        var resim = BitmapSource.Create(en, en, 96, 96, PixelFormats.Gray8, null, pikseller, en);
        resim.Freeze();
        return resim;
    }
}
