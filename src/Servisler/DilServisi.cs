namespace CyteNia.Servisler;

/// <summary>Arayüz metinleri, etkin dilde.</summary>
public static class DilServisi
{
    public static (string Kod, string? Ad)[] Diller { get; } = [("", null), ("tr", "Türkçe"), ("en", "English")];

    public static event Action? Degisti;

    public static string M(string anahtar, params object[] degerler) => throw new NotImplementedException();
    public static string EtkinKod() => throw new NotImplementedException();
    public static string? SeciliKod() => throw new NotImplementedException();
    public static void Sec(string? kod) { Degisti?.Invoke(); throw new NotImplementedException(); }
    public static string SunucuMetni(string kod, string mesaj) => throw new NotImplementedException();
}
