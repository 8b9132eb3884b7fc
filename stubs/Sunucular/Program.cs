// Stand-ins for the servers and devices the program talks to, for tests and tries on this machine.
// Each runs on 127.0.0.1: dotnet run --project stubs/Sunucular -- <panel|tv|merkez|guncelleme|tani> [port]
// Each file says at its top what it stands in for.
using Sunucular;

var kapi = args.Length > 1 && int.TryParse(args[1], out var k) ? k : 0;
switch (args.FirstOrDefault())
{
    case "panel": PanelSunucusu.Calistir(kapi); break;
    case "tv": TvSunucusu.Calistir(kapi); break;
    case "merkez": MerkezSunucusu.Calistir(kapi); break;
    case "guncelleme": GuncellemeSunucusu.Calistir(kapi); break;
    case "tani": TaniSunucusu.Calistir(kapi); break;
    default:
        Console.Error.WriteLine("usage: Sunucular <panel|tv|merkez|guncelleme|tani> [port]");
        return 2;
}
return 0;
