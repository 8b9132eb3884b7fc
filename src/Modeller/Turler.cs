/*
 * Declares enums classifying content and the source format it is loaded from.
 */
namespace CyteNia.Modeller;

public enum IcerikTuru
{
    Canli,
    Film,
    Dizi
}

public enum KaynakTuru
{
    Xtream,
    M3u
}
