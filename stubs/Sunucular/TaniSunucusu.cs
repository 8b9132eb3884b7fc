// Skeleton: the owning issue fills it in.
namespace Sunucular;

public sealed class TaniSunucusu
{
    public static void Calistir(int kapi) => throw new NotImplementedException();
}
