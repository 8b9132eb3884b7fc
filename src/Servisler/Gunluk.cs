/*
 * Appends timestamped lines to gunluk.txt in a CyteNia folder under local application data. A lock
 * stops concurrent writers from interleaving, the file is dropped once it passes 2 MB, and write
 * failures are swallowed. Uyari adds a warning prefix.
 */
using System.IO;

namespace CyteNia.Servisler
{
    // Uygulamanin kendi gunlugu.
    public static class Gunluk
    {
        private static readonly object _kilit = new();

        /// <summary>
        /// Computed on each read and created if missing, so callers such as the update download can
        /// use the folder directly.
        /// </summary>
        public static string Klasor
        {
            get
            {
                string d = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CyteNia");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        private static string Dosya => Path.Combine(Klasor, "gunluk.txt");

        public static void Yaz(string metin)
        {
            string satir = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {metin}";
            try
            {
                lock (_kilit)
                {
                    var fi = new FileInfo(Dosya);
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024) File.Delete(Dosya); // 2 MB üstünde sil
                    File.AppendAllText(Dosya, satir + Environment.NewLine);
                }
            }
            catch { }
        }

        public static void Uyari(string metin) => Yaz("UYARI  " + metin);
    }
}
