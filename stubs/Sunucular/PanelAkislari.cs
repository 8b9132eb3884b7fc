// Skeleton: issue 8 fills it in (the panel's stream addresses).
using System.Net;

namespace Sunucular;

public sealed partial class PanelSunucusu
{
    private partial Task<bool> AkisYanitlaAsync(HttpListenerContext baglam) => Task.FromResult(false);
}
