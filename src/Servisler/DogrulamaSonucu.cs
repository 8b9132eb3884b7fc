namespace CyteNia.Servisler;

/// <summary>Kaynak doğrulama sonucu.</summary>
public record DogrulamaSonucu(bool Gecerli, string Mesaj, string Ozet = "", string Taban = "");
