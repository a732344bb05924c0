/*
 * Runs one procedure of a SolidWorks .swp macro through RunMacro2 and unloads the macro
 * afterwards. It returns true only when the file exists, the connection works and RunMacro2
 * reports success. Otherwise the reason is put in hata.
 */
using System;
using System.IO;
using SolidWorks.Interop.sldworks;
using DalveDor.Cekirdek;

namespace DalveDor.Kopru
{
    /// <summary>
    /// SolidWorks makrolarını (.swp) RunMacro2 ile çalıştıran tek köprü.
    /// RunMacro2 false dönerse hata kodu swRunMacroError_e değeridir.
    /// </summary>
    internal static class MakroKopru
    {
        public static bool Calistir(string swpYolu, string modul, string prosedur, out string hata)
        {
            hata = null;
            // Failures are reported through hata rather than as exceptions.
            if (!File.Exists(swpYolu)) { hata = "Makro dosyası yok: " + swpYolu; return false; }

            ISldWorks sw = SwBaglanti.Baglan();
            if (sw == null) { hata = "SolidWorks bağlantısı kurulamadı."; return false; }

            int sonuc = 0;
            bool tamam;
            try
            {
                // 1 = swRunMacroUnloadAfterRun
                tamam = sw.RunMacro2(swpYolu, modul, prosedur, 1, out sonuc);
            }
            catch (Exception e) { hata = "RunMacro2 istisna: " + e.Message; return false; }

            // The numeric code is kept in the message; when the call succeeds, hata stays null.
            if (!tamam) hata = "RunMacro2 false — hata kodu " + sonuc + " (swRunMacroError_e)";
            return tamam;
        }
    }
}
