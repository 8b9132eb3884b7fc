namespace CyteNia.Servisler;

/// <summary>Bu programı bir telefon ya da başka bir kopyası için TV yapar.</summary>
public static class YayinAlicisi
{
    public static string? CihazAdi => Environment.MachineName;

    public static void Baslat() => throw new NotImplementedException();
}
