namespace CyteNia.Servisler;

public sealed class DestekTalebi
{
    public int Id;
    public string TalepNo = "";
    public string Konu = "";
    public int Durum;
    public DateTime Tarih;
    public DateTime? Guncelleme;
}

public sealed class DestekMesaji
{
    /// <summary>
    /// True when the message was sent from this side of the ticket.
    /// </summary>
    public bool Biz;
    public string Gonderen = "";
    public string Metin = "";
    public DateTime Tarih;
}

public sealed class DestekYazismasi
{
    public int Id;
    public string TalepNo = "";
    public string Konu = "";
    public int Durum;
    public List<DestekMesaji> Mesajlar = [];
}
