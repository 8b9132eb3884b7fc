/*
 * Declares a five-value status enum whose members number from zero in declaration order.
 */
namespace CyteNia.Servisler;

public enum KayitDurumu
{
    Planli,
    Kaydediliyor,
    Tamam,
    Hata,
    Iptal
}
