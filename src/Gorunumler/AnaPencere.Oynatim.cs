namespace CyteNia.Gorunumler;

/// <summary>Ana pencerenin oynatım katmanı ve küçük oynatıcı.</summary>
public partial class AnaPencere
{
    public static OynatimEkrani? Oynatim => throw new NotImplementedException();
    public static bool KucukMu => throw new NotImplementedException();

    public static void OynatimKapat() => throw new NotImplementedException();
    public static void TamEkranaDon() => throw new NotImplementedException();
}
