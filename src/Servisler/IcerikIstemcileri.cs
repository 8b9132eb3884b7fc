/*
 * Returns null for a null source, an M3u client for M3u sources, otherwise an Xtream client.
 */
using CyteNia.Modeller;

namespace CyteNia.Servisler;

public static class IcerikIstemcileri
{
    public static IIcerikIstemcisi? Olustur(Kaynak kaynak)
        => kaynak is null ? null
            : kaynak.Tur == KaynakTuru.M3u ? new M3uIstemcisi(kaynak) : new XtreamIstemcisi(kaynak);
}
