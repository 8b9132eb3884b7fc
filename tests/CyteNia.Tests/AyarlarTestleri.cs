using CyteNia.Servisler;
using Xunit;

namespace CyteNia.Tests;

public class AyarlarTestleri
{
    [Fact]
    public void SifrelenenMetinCozulur()
    {
        var sifreli = Ayarlar.Sifrele("gizli parola");
        Assert.NotEqual("gizli parola", sifreli);
        Assert.Equal("gizli parola", Ayarlar.Coz(sifreli));
    }
}
