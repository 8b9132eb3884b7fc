using System;
using System.Net.Http;

namespace CyteNia.Servisler;

/// <summary>Sunucuya giden HTTP istemcilerini üretmek için dışarıdan atanabilen kanca.</summary>
public static class AgKabugu
{
    /// <summary>
    /// Null unless something assigns it; each caller must handle the unset case.
    /// </summary>
    public static Func<string, HttpClient>? IstemciUreteci;
}
