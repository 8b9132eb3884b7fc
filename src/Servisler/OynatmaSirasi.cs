namespace CyteNia.Servisler;

/// <summary>Oynatma sırası: önceki ve sonraki öge.</summary>
public static class OynatmaSirasi
{
    // The player steps through the queue from its own thread while screens set it; the lock keeps
    // the list and the position together.
    private static readonly object _kilit = new();
    private static List<OynatmaIstegi> _sira = new();
    private static int _aktif = -1;

    /// <summary>Sets the queue and the current item's position in it; -1 when the item is not in it.</summary>
    public static void Kur(List<OynatmaIstegi> sira, int aktif)
    {
        // A copy, so a caller that goes on changing its list does not move the queue.
        lock (_kilit) { _sira = new List<OynatmaIstegi>(sira); _aktif = aktif; }
    }

    /// <summary>Whether there is a previous (-1) or next (1) item. Without a current item (-1) there is neither.</summary>
    public static bool KomsuVarMi(int yon)
    {
        lock (_kilit) return Komsu(yon) >= 0;
    }

    /// <summary>Moves to the previous (-1) or next (1) item and returns it; null when there is none.</summary>
    public static OynatmaIstegi? Git(int yon)
    {
        lock (_kilit)
        {
            int i = Komsu(yon);
            if (i < 0) return null;
            _aktif = i;
            return _sira[i];
        }
    }

    // The neighbour's index, or -1.
    private static int Komsu(int yon)
    {
        if (_aktif < 0 || _aktif >= _sira.Count) return -1;
        int i = _aktif + Math.Sign(yon);
        return yon != 0 && i >= 0 && i < _sira.Count ? i : -1;
    }
}
