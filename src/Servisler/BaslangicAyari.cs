/*
 * Keeps the per-user Windows Run entry that starts the program at sign-in in step with three
 * settings; App's startup compares its arguments to ArkaplanArgumani to decide whether to start
 * hidden in the tray.
 */
namespace CyteNia.Servisler;

public static class BaslangicAyari
{
    private const string AnahtarYolu = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string KayitAdi = "CyteNia";
    public const string ArkaplanArgumani = "--arkaplan";

    private const string AyarAcilista = "acilista_baslat";
    private const string AyarKip = "acilis_kipi";
    private const string AyarKapatinca = "kapatinca_arkaplan";

    public static bool AcilistaBaslat => Ayarlar.Bayrak(AyarAcilista);

    /// <summary>
    /// An unset mode counts as background; any stored text other than arkaplan means a window
    /// start.
    /// </summary>
    public static bool ArkaplanKipi => Ayarlar.Metin(AyarKip, "arkaplan") == "arkaplan";

    public static bool KapatincaArkaplan => Ayarlar.Bayrak(AyarKapatinca);

    /// <summary>
    /// Each of the three writes saves the settings file on its own; the Run entry is then synced at
    /// once.
    /// </summary>
    public static void Yaz(bool acilista, bool arkaplan, bool kapatincaArkaplan)
    {
        Ayarlar.BayrakYaz(AyarAcilista, acilista);
        Ayarlar.MetinYaz(AyarKip, arkaplan ? "arkaplan" : "pencere");
        Ayarlar.BayrakYaz(AyarKapatinca, kapatincaArkaplan);
        KaydiUygula();
    }

    // Her acilista gercek kayitla disk ayari esitlenir: kullanici Windows'tan
    // uygulamayi kaldirdiysa kaydimiz sessizce gitmis olabilir; acilirken yenisi kurulur.
    public static void KaydiUygula()
    {
        try
        {
            using var anahtar = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AnahtarYolu, true)
                                ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AnahtarYolu);
            if (anahtar == null) return;

            if (!AcilistaBaslat)
            {
                anahtar.DeleteValue(KayitAdi, throwOnMissingValue: false);
                return;
            }

            var exe = GuncellemeServisi.KendiYolu();
            // The path is quoted so spaces survive; in background mode the value reads "<path>"
            // --arkaplan. It is rewritten only when it differs, which also updates it after the
            // program moves.
            var deger = $"\"{exe}\"" + (ArkaplanKipi ? $" {ArkaplanArgumani}" : "");
            if (anahtar.GetValue(KayitAdi) as string != deger)
                anahtar.SetValue(KayitAdi, deger);
        }
        catch (Exception ex)
        {
            Gunluk.Uyari("Acilis kaydi yazilamadi: " + ex.Message);
            if (TaniServisi.BirKez("depo acilis-kaydi"))
                TaniServisi.Bildir("depo", "acilis-kaydi " + ex.GetType().Name, "hata");
        }
    }
}
