/*
 * Tries to find a part file whose recorded path does not exist on this machine, and reports in a
 * CozumSonucu whether it was found and how. Coz first tests the path as given. If that fails, it
 * strips the root (a drive letter, or a UNC server and share) and tries the rest under each local
 * drive's root. KardesKlasordenCoz instead looks for the bare file name in the folders of sibling
 * paths that were already found. Neither method throws for a missing file; a fresh result with
 * Bulundu false means not found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace DalveDor.Cekirdek
{
    /// <summary>
    /// A newly created instance means "not found": Bulundu is false, Yontem stays Bulunamadi and
    /// CozulenYol is null.
    /// </summary>
    internal sealed class CozumSonucu
    {
        public bool Bulundu;
        public CozumYolu Yontem = CozumYolu.Bulunamadi;
        public string CozulenYol;
    }

    /// <summary>
    /// Montajın kaydettiği parça yolu bu bilgisayarda yoksa dosyayı bulmaya çalışır.
    /// </summary>
    internal static class YolEsleme
    {
        /// <summary>
        /// Dogrudan: yol olduğu gibi var. Onek: yolun kökü (sürücü harfi ya da \\sunucu\paylaşım)
        /// bu bilgisayardaki sürücülerden biriyle değiştirilince var.
        /// </summary>
        public static CozumSonucu Coz(string yol)
        {
            if (string.IsNullOrWhiteSpace(yol)) return new CozumSonucu();
            if (File.Exists(yol)) return Bulundu(yol, CozumYolu.Dogrudan);

            // Example: "P:\a\b.SLDPRT" becomes "a\b.SLDPRT", and then C:\a\b.SLDPRT, D:\a\b.SLDPRT
            // and so on are tried in the order GetDrives returns the drives.
            string kalan = KoksuzYol(yol);
            // A path that was only a root leaves nothing to try under the drives.
            if (kalan.Length > 0)
            {
                foreach (DriveInfo surucu in DriveInfo.GetDrives())
                {
                    string aday;
                    // Any exception while building a candidate skips that drive instead of ending
                    // the whole search.
                    try { aday = Path.Combine(surucu.RootDirectory.FullName, kalan); }
                    catch { continue; }
                    if (File.Exists(aday)) return Bulundu(aday, CozumYolu.Onek);
                }
            }
            return new CozumSonucu();
        }

        /// <summary>DosyaAdi: aynı adlı dosya, bulunan parçaların klasörlerinden birinde var.</summary>
        public static CozumSonucu KardesKlasordenCoz(string yol, IEnumerable<string> kardesler)
        {
            string ad = DosyaAdi(yol);
            if (ad.Length == 0 || kardesler == null) return new CozumSonucu();
            // The set ignores case, so a folder shared by several siblings is probed only once.
            var bakilan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string kardes in kardesler)
            {
                string klasor = Path.GetDirectoryName(kardes);
                if (string.IsNullOrEmpty(klasor) || !bakilan.Add(klasor)) continue;
                string aday = Path.Combine(klasor, ad);
                if (File.Exists(aday)) return Bulundu(aday, CozumYolu.DosyaAdi);
            }
            return new CozumSonucu();
        }

        static CozumSonucu Bulundu(string yol, CozumYolu yontem)
        {
            return new CozumSonucu { Bulundu = true, Yontem = yontem, CozulenYol = yol };
        }

        /// <summary>"P:\a\b.SLDPRT" ve "\\sunucu\pay\a\b.SLDPRT" → "a/b.SLDPRT" (bu sistemin ayracıyla).</summary>
        static string KoksuzYol(string yol)
        {
            // The alternation removes only the first match at the start: a drive letter with its
            // colon and slashes, or two slashes plus server and share, or any run of leading
            // slashes.
            string y = Regex.Replace(yol.Trim(), @"^([A-Za-z]:[\\/]*|[\\/]{2}[^\\/]+[\\/]+[^\\/]+[\\/]*|[\\/]+)", "");
            return y.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>Windows ayracıyla yazılmış yollarda da dosya adı.</summary>
        static string DosyaAdi(string yol)
        {
            if (string.IsNullOrWhiteSpace(yol)) return "";
            // Both separators are searched, so a Windows-style path also yields its name on a
            // system that uses '/'; a path ending in a separator gives an empty name.
            int i = yol.LastIndexOfAny(new[] { '\\', '/' });
            return i >= 0 ? yol.Substring(i + 1) : yol;
        }
    }
}
