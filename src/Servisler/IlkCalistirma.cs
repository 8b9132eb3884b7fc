/*
 * Offers and performs a per-user install by copying the running executable into a Programs folder
 * under local application data and writing shortcuts. SoruGerekli decides whether to ask, from a
 * stored flag and from whether the current path already equals the install path; SorulduIsaretle
 * records that the question was asked. Kur returns the install path, or null on failure, and
 * KuruleniBaslat then starts that copy.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CyteNia.Servisler;

public static class IlkCalistirma
{
    private const string AyarSoruldu = "kurulum_soruldu";

    public static string KurulumKlasoru =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CyteNia");
    public static string KurulumExe => Path.Combine(KurulumKlasoru, "CyteNia.exe");

    public static bool KuruluMu()
    {
        try
        {
            var self = GuncellemeServisi.KendiYolu();
            // Both paths go through GetFullPath and are compared case-insensitively, so a relative
            // path or different casing still counts as installed; any exception counts as not
            // installed.
            return !string.IsNullOrEmpty(self)
                && string.Equals(Path.GetFullPath(self), Path.GetFullPath(KurulumExe), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static bool Soruldu => Ayarlar.Bayrak(AyarSoruldu, false);

    // Bir kez sorulur: soru gosterilmediyse ve kurulu degilse.
    public static bool SoruGerekli() => !Soruldu && !KuruluMu();
    public static void SorulduIsaretle() => Ayarlar.BayrakYaz(AyarSoruldu, true);

    // Calisan kopyayi %LocalAppData%'e kopyalar + baslat menusu (ve istenirse masaustu) kisayolu yazar.
    // Basariyla kurulduysa yeni yol, aksi halde null doner.
    public static string? Kur(bool masaustune)
    {
        try
        {
            var self = GuncellemeServisi.KendiYolu();
            if (string.IsNullOrEmpty(self) || !File.Exists(self)) return null;

            Directory.CreateDirectory(KurulumKlasoru);
            // The copy is skipped when already running from the install path, because copying a
            // file onto itself fails.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(KurulumExe), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, KurulumExe, overwrite: true);

            // Shortcuts are written after the copy so their target exists; a shortcut failure is
            // only logged and Kur still returns the path.
            KisayolYaz(BaslatMenusuYolu());
            if (masaustune) KisayolYaz(MasaustuYolu());

            return KurulumExe;
        }
        catch (Exception ex)
        {
            Gunluk.Uyari($"Kurulum yapilamadi: {ex.Message}");
            TaniServisi.Bildir("depo", $"kurulum {ex.GetType().Name}", "hata");
            return null;
        }
    }

    static string BaslatMenusuYolu()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
        // The folder is created first so that saving the shortcut into it does not fail.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "CyteNia.lnk");
    }

    static string MasaustuYolu() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CyteNia.lnk");

    // WScript.Shell ile .lnk yazar (COM, ek NuGet paketi gerektirmez). Hata yalniz gunluge yazilir: kisayol eksigi
    // kurulumu bozmaz, kopya yine de dogru klasorde durur.
    static void KisayolYaz(string lnk)
    {
        try
        {
            var shellTur = Type.GetTypeFromProgID("WScript.Shell");
            // Without a WScript.Shell registration, no shortcut is written and nothing is logged.
            if (shellTur is null) return;

            dynamic shell = Activator.CreateInstance(shellTur);
            if (shell == null) return;
            dynamic s = shell.CreateShortcut(lnk);
            s.TargetPath = KurulumExe;
            s.WorkingDirectory = KurulumKlasoru;
            s.Description = "CyteNia";
            s.Save();
        }
        catch (Exception ex) { Gunluk.Uyari($"Kisayol yazilamadi: {ex.Message}"); }
    }

    public static bool KuruleniBaslat(string exe)
    {
        try
        {
            // Whatever exe is passed, the working directory is always the install folder.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = KurulumKlasoru });
            return true;
        }
        catch (Exception ex)
        {
            Gunluk.Uyari($"Kurulan kopya baslatilamadi: {ex.Message}");
            return false;
        }
    }
}
