namespace CyteNia.Servisler;

/// <summary>Yerel ağdaki TV'leri bulur.</summary>
public sealed class YayinBulucu : IDisposable
{
    public event Action<List<YayinProtokolu.Cihaz>>? Degisti;

    public void Baslat() { Degisti?.Invoke([]); throw new NotImplementedException(); }
    public void Dispose() { }
}
