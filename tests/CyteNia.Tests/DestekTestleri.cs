/*
 * Runs the support-ticket flow of IletisimServisi against the account server that MerkezTesti
 * starts for each test: there is no ticket list before an account is linked, then one ticket is
 * opened, listed, replied to and read back.
 */
using CyteNia.Servisler;
using Xunit;

namespace CyteNia.Tests;

public class DestekTestleri : MerkezTesti
{
    [Fact]
    public async Task TalepAcilirListelenirOkunurYanitlanir()
    {
        // Tickets belong to an account: without a linked device there are none to ask for.
        Assert.False((await IletisimServisi.TaleplerAsync()).ok);
        await HesapServisi.KayitAsync("ada@ornek.test", Parola, "Ada");

        // The subject is sent with spaces at both ends and comes back trimmed in the list.
        var (ok, _, id) = await IletisimServisi.TalepAcAsync(" Yayın donuyor ", "Akşamları donuyor");
        Assert.True(ok);
        var talep = Assert.Single((await IletisimServisi.TaleplerAsync()).talepler);
        Assert.Equal((id, "Yayın donuyor"), (talep.Id, talep.Konu));

        Assert.True((await IletisimServisi.YanitlaAsync(id, "Ek bilgi")).ok);
        var yazisma = (await IletisimServisi.YazismaAsync(id)).yazisma!;
        Assert.Equal(talep.TalepNo, yazisma.TalepNo);
        Assert.Equal(["Akşamları donuyor", "Ek bilgi"], yazisma.Mesajlar.Select(m => m.Metin));
        // Both messages were written from this side, the opening text and the reply, so each is
        // marked Biz.
        Assert.All(yazisma.Mesajlar, m => Assert.True(m.Biz));
        // An id one past the only ticket is unknown and its conversation is refused.
        Assert.False((await IletisimServisi.YazismaAsync(id + 1)).ok);
    }
}
