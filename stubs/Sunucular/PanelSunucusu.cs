// Skeleton: issue 4 fills it in (the catalogue: player_api.php and the M3U playlist).
using System.Net;

namespace Sunucular;

public sealed partial class PanelSunucusu : Sunucu
{
    public PanelKatalogu Katalog { get; }

    public PanelSunucusu(PanelKatalogu katalog, int kapi = 0) : base(kapi) => Katalog = katalog;

    public static void Calistir(int kapi) => throw new NotImplementedException();

    protected override async Task YanitlaAsync(HttpListenerContext baglam)
    {
        if (await AkisYanitlaAsync(baglam)) return;
        throw new NotImplementedException();
    }

    /// <summary>Serves the stream addresses (/live, /movie, /series, HLS); false when the path is not one (PanelAkislari.cs).</summary>
    private partial Task<bool> AkisYanitlaAsync(HttpListenerContext baglam);
}

/// <summary>The catalogue the panel serves.</summary>
public sealed class PanelKatalogu
{
}
