/*
 * Decides whether SolidWorks is installed by reading its COM registration under HKEY_CLASSES_ROOT.
 * When that gives no existing executable, it falls back to a manually configured path and then
 * derives a display name from the file version. Tespit fills a SolidWorksInfo step by step: ProgId
 * lookup, CLSID, LocalServer32 path, manual path, then version. It ends with a message in every
 * branch and writes one log line. RevizyondanAd applies the same year mapping to an API revision
 * string.
 */
using System;
using System.IO;
using Microsoft.Win32;
using TelreTix.Infrastructure;
using TelreTix.Models;

namespace TelreTix.Services
{
    /// <summary>SolidWorks kurulum tespiti — salt okunur. Tüm durumlarda değer döner, hiçbir istisna dışarı çıkmaz.</summary>
    static class SolidWorksDetector
    {
        public const string ProgId = "SldWorks.Application";

        public static SolidWorksInfo Tespit()
        {
            SolidWorksInfo b = new SolidWorksInfo();
            try
            {
                // A missing ProgId registration is recorded but does not stop the search, because
                // the manual path can still supply the executable.
                Type t = DalveDor.Cekirdek.SwBaglanti.ProgIdTipi(ProgId);
                b.ComKaydiVar = t != null;
                b.Clsid = ClsidOku();

                // Installed means the resolved file exists. A registered path that is missing on
                // disk falls through to the manual setting.
                b.ExeYolu = LocalServerOku(b.Clsid);
                if (!string.IsNullOrEmpty(b.ExeYolu) && File.Exists(b.ExeYolu))
                {
                    b.Kurulu = true;
                    b.Kaynak = "COM kaydı";
                }
                else
                {
                    // Manuel yol denemesi
                    string elle = SettingsManager.Ayar.SolidWorksExePath;
                    if (!string.IsNullOrWhiteSpace(elle) && File.Exists(elle))
                    {
                        b.ExeYolu = elle;
                        b.Kurulu = true;
                        b.Kaynak = "Manuel yol";
                    }
                }

                if (b.Kurulu)
                {
                    // The version is read only once an executable was found. The message below
                    // distinguishes a found executable without COM registration, where automation
                    // cannot work.
                    SurumOku(b);
                    b.Mesaj = b.ComKaydiVar
                        ? b.Ad + " bulundu (" + b.Kaynak + ")."
                        : "SolidWorks EXE bulundu ama COM kaydı yok — otomasyon çalışmaz. "
                          + "SolidWorks'ü bir kez yönetici olarak açmak ya da "
                          + "\"SLDWORKS.exe /regserver\" kaydı yeniler.";
                }
                else
                {
                    b.Mesaj = b.ComKaydiVar
                        ? "COM kaydı var ama SLDWORKS.exe yolu çözülemedi — kurulum bozuk olabilir."
                        : "SolidWorks kurulu değil ya da COM kaydı yok (SldWorks.Application).";
                }
            }
            catch (Exception ex)
            {
                b.Mesaj = "Tespit sırasında hata: " + ex.Message;
            }
            Log.Bilgi("SolidWorks tespiti: " + b.Mesaj + (b.ExeYolu != "" ? " [" + b.ExeYolu + "]" : ""));
            return b;
        }

        /// <summary>HKCR\SldWorks.Application\CLSID varsayılan değeri.</summary>
        static string ClsidOku()
        {
            try
            {
                // Reads the default value of the CLSID subkey. A missing key, a non-string value
                // or a registry error yields an empty string.
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(ProgId + "\\CLSID"))
                {
                    return k == null ? "" : (k.GetValue(null) as string ?? "");
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// CLSID\{guid}\LocalServer32 varsayılan değeri, örneğin:
        ///   "C:\Program Files\SOLIDWORKS Corp\SOLIDWORKS\SLDWORKS.exe" /SubSystem:EditCS /Module:EditCS
        /// Bu yüzden ilk .exe'ye kadar kes.
        /// </summary>
        internal static string LocalServerOku(string clsid)
        {
            if (string.IsNullOrEmpty(clsid)) return "";
            // Tries the native view first and then the WOW6432Node view; the first entry that
            // yields a non-empty path wins.
            string[] yollar = new string[]
            {
                "CLSID\\" + clsid + "\\LocalServer32",
                "WOW6432Node\\CLSID\\" + clsid + "\\LocalServer32"
            };
            foreach (string y in yollar)
            {
                try
                {
                    using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(y))
                    {
                        if (k == null) continue;
                        string ham = k.GetValue(null) as string;
                        string exe = ExeYoluAyikla(ham);
                        if (!string.IsNullOrEmpty(exe)) return exe;
                    }
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// For a quoted value, returns the text between the first pair of quotes, for example
        /// "\"C:\A\SLDWORKS.exe\" /x" → C:\A\SLDWORKS.exe. For an unquoted value, cuts after the
        /// first ".exe". With no ".exe" at all, the trimmed text is returned as it is.
        /// </summary>
        static string ExeYoluAyikla(string deger)
        {
            if (string.IsNullOrWhiteSpace(deger)) return "";
            string s = deger.Trim();
            if (s.StartsWith("\""))
            {
                int kapanis = s.IndexOf('"', 1);
                return kapanis > 1 ? s.Substring(1, kapanis - 1) : s.Trim('"');
            }
            int idx = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return idx > 0 ? s.Substring(0, idx + 4) : s;
        }

        /// <summary>
        /// Dosya sürümünden yıl: FileMajorPart + 1992 (ör. 30 → 2022). FileMinorPart > 0 ise SP olarak eklenir.
        /// </summary>
        static void SurumOku(SolidWorksInfo b)
        {
            try
            {
                System.Diagnostics.FileVersionInfo vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(b.ExeYolu);
                b.DosyaSurumu = vi.FileVersion ?? "";
                // For example, FileMajorPart 31 with FileMinorPart 0 gives "SolidWorks 2023". A
                // major part of 0 gives year 0 and the "not read" name.
                b.Yil = vi.FileMajorPart > 0 ? vi.FileMajorPart + 1992 : 0;
                string sp = vi.FileMinorPart > 0 ? " SP" + vi.FileMinorPart : "";
                b.Ad = b.Yil > 0 ? "SolidWorks " + b.Yil + sp : "SolidWorks (sürüm okunamadı)";
            }
            catch (Exception ex)
            {
                b.Ad = "SolidWorks (sürüm okunamadı)";
                b.Mesaj = "Sürüm okunamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// API revizyon numarasından ad türetir: ilk hane + 1992, ikinci hane > 0 ise SP.
        /// Sayı çözülemezse revizyon olduğu gibi eklenir.
        /// </summary>
        public static string RevizyondanAd(string revizyon)
        {
            // Split always returns at least one element. For example, "30.2.0" → "SolidWorks 2022
            // SP2", "31.0" → "SolidWorks 2023" and "abc" → "SolidWorks abc".
            if (string.IsNullOrWhiteSpace(revizyon)) return "";
            string[] p = revizyon.Split('.');
            int major;
            if (p.Length == 0 || !int.TryParse(p[0], out major)) return "SolidWorks " + revizyon;
            int minor;
            string sp = p.Length > 1 && int.TryParse(p[1], out minor) && minor > 0 ? " SP" + minor : "";
            return "SolidWorks " + (major + 1992) + sp;
        }
    }
}
