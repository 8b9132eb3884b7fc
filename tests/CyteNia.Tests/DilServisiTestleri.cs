using System.Globalization;
using System.Reflection;
using CyteNia.Servisler;
using Xunit;

namespace CyteNia.Tests;

public class DilServisiTestleri
{
    [Fact]
    public void MetinlerSecilenDildenGelirEksikOlanOtekiDildenYaDaAnahtardan()
    {
        // Every key is in both language files, so the fallback to the other language is reached
        // only by taking a text out of the private table (no public path removes one).
        var metinler = (Dictionary<string, Dictionary<string, string>>)typeof(DilServisi)
            .GetField("Metinler", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var ingilizce = metinler["en"]["tamam"];
        try
        {
            DilServisi.Sec("tr");
            Assert.Equal("Tamam", DilServisi.M("tamam"));
            Assert.Equal("Bağlı cihaz: Salon TV", DilServisi.M("bagli_cihaz", "Salon TV"));
            Assert.Equal("yok_boyle_anahtar", DilServisi.M("yok_boyle_anahtar"));

            DilServisi.Sec("en");
            Assert.Equal("OK", DilServisi.M("tamam"));
            Assert.Equal("2 of 5 devices in use", DilServisi.M("cihaz_kullanim", 2, 5));
            // A key missing in English is taken from Turkish.
            metinler["en"].Remove("tamam");
            Assert.Equal("Tamam", DilServisi.M("tamam"));
        }
        finally
        {
            metinler["en"]["tamam"] = ingilizce;
            DilServisi.Sec("");
        }
    }

    [Fact]
    public void EtkinDilSecimdenSonraSistemDilindenSonraIngilizcedenGelir()
    {
        var kultur = CultureInfo.CurrentUICulture;
        var sayac = 0;
        Action say = () => sayac++;
        DilServisi.Degisti += say;
        try
        {
            DilServisi.Sec("");
            Assert.Null(DilServisi.SeciliKod());
            CultureInfo.CurrentUICulture = new CultureInfo("tr-TR");
            Assert.Equal("tr", DilServisi.EtkinKod());
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal("en", DilServisi.EtkinKod());
            DilServisi.Sec("tr");
            Assert.Equal("tr", DilServisi.SeciliKod());
            Assert.Equal("tr", DilServisi.EtkinKod());
            Assert.Equal(2, sayac);

            // Server replies: a code with its own text, else the server's message, else a general error.
            Assert.Equal(DilServisi.M("sunucu_oturum_gecersiz"), DilServisi.SunucuMetni("oturum_gecersiz", "session invalid"));
            Assert.Equal("Kod bulunamadı", DilServisi.SunucuMetni("kod_yok", "Kod bulunamadı"));
            Assert.Equal(DilServisi.M("hata_bilinmeyen"), DilServisi.SunucuMetni("", ""));
        }
        finally
        {
            DilServisi.Degisti -= say;
            CultureInfo.CurrentUICulture = kultur;
            DilServisi.Sec("");
        }
    }
}
