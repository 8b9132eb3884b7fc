/*
 * Tests the static playback queue: Kur sets the list and the current index, KomsuVarMi reports
 * whether a step of -1 or 1 is possible, and Git moves there and returns the item, or null when
 * there is none.
 */
using CyteNia.Servisler;
using Xunit;

namespace CyteNia.Tests;

/// <summary>The playback queue the player steps through.</summary>
public class OynatmaSirasiTestleri : IDisposable
{
    /// <summary>
    /// Resets the static queue to empty with index -1 so no test inherits another's queue.
    /// </summary>
    public void Dispose() => OynatmaSirasi.Kur(new List<OynatmaIstegi>(), -1);

    [Fact]
    public void SiraOncekiVeSonrakiOgeyeGider()
    {
        var liste = new[] { "a", "b", "c" }.Select(x => new OynatmaIstegi { Ad = x }).ToList();

        // The playing item is not in the list: no neighbour either way.
        OynatmaSirasi.Kur(liste, -1);
        Assert.False(OynatmaSirasi.KomsuVarMi(-1) || OynatmaSirasi.KomsuVarMi(1));
        Assert.Null(OynatmaSirasi.Git(1));

        OynatmaSirasi.Kur(liste, 1);
        // Clearing the caller's list afterwards leaves the queue's items unchanged.
        liste.Clear();
        Assert.Equal("c", OynatmaSirasi.Git(1)!.Ad);
        Assert.False(OynatmaSirasi.KomsuVarMi(1));
        // At the last item Git(1) returns null and does not move, so the next Git(-1) still lands
        // on "b".
        Assert.Null(OynatmaSirasi.Git(1));
        Assert.Equal("b", OynatmaSirasi.Git(-1)!.Ad);
        Assert.Equal("a", OynatmaSirasi.Git(-1)!.Ad);
        Assert.False(OynatmaSirasi.KomsuVarMi(-1));
        Assert.True(OynatmaSirasi.KomsuVarMi(1));
    }
}
