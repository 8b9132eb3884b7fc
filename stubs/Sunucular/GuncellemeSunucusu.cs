// Skeleton: the owning issue fills it in.
namespace Sunucular;

public sealed class GuncellemeSunucusu
{
    public static void Calistir(int kapi) => throw new NotImplementedException();
}
