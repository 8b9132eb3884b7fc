namespace CyteNia.Servisler;

/// <summary>Oynatma sırası: önceki ve sonraki öge.</summary>
public static class OynatmaSirasi
{
    public static void Kur(List<OynatmaIstegi> sira, int aktif) => throw new NotImplementedException();
    public static bool KomsuVarMi(int yon) => throw new NotImplementedException();
    /// <summary>Moves to the previous (-1) or next (1) item and returns it; null when there is none.</summary>
    public static OynatmaIstegi? Git(int yon) => throw new NotImplementedException();
}
