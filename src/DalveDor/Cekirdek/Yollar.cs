using System;
using System.IO;

namespace DalveDor.Cekirdek
{
    /// <summary>Programın kök ve çıktı klasörleri.</summary>
    internal static class Yollar
    {
        /// <summary>Programın çalıştığı klasör (DalveDor\Makro burada aranır).</summary>
        public static string ProjeKoku
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }

        public static string CiktiKoku
        {
            get { return Path.Combine(ProjeKoku, "Cikti"); }
        }

        /// <summary>Çıktı kökü altında verilen adlı klasör; yoksa oluşturulur.</summary>
        public static string CiktiAltKlasoru(string ad)
        {
            string klasor = Path.Combine(CiktiKoku, ad);
            Directory.CreateDirectory(klasor);
            return klasor;
        }
    }
}
