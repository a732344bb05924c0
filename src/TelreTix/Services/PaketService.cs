using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace TelreTix.Services
{
    /// <summary>ZIP üretimi: DXF klasöründeki dosyaları boyut sınırlı kutulara böler
    /// (en büyük önce, ilk sığan kutu) ve her kutuyu bir ZIP yapar.
    /// - ZIP entry adı DXF klasörüne göre görelidir.
    /// </summary>
    internal static class PaketService
    {
        /// <summary>
        /// 19,456 × 1024 = 19,922,944 bytes. Uncompressed file sizes are compared, and a single
        /// larger file still gets a box of its own that exceeds this.
        /// </summary>
        internal const long KutuSiniri = 19_456 * 1024L;   // 19 MiB

        /// <summary>DXF klasörünü sınırlı kutulara böler, her kutuyu geçici
        /// klasöre ZIP yapar. Dönen liste: (ZIP dosya adı, tam ZIP yolu).</summary>
        public static List<KeyValuePair<string, string>> KutulariOlustur(
            string isID, string montajAdi, string dxfKlasoru, string geciciKlasor)
        {
            if (!Directory.Exists(dxfKlasoru))
                throw new InvalidOperationException("DXF klasörü yok: " + dxfKlasoru);

            var kok = new DirectoryInfo(dxfKlasoru);
            // Exactly one trailing separator, so the substring below gives the relative path:
            // C:\j\dxf\ + teknik\a.pdf yields "teknik/a.pdf".
            string dosyaKokuPrefix = kok.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // Dosyaları büyükten küçüğe sırala, "ilk sığan kutu" (First Fit) yerleştirmesi
            var tumu = new List<FileInfo>(kok.GetFiles("*", SearchOption.AllDirectories));
            // Largest first, and ties have no fixed order.
            tumu.Sort((a, b) => b.Length.CompareTo(a.Length));

            var kutular = new List<List<FileInfo>>();      // her kutuda bir liste
            var boyutlar = new List<long>();
            foreach (var f in tumu)
            {
                int yer = -1;
                // First fit with a 19 MiB limit and files of 12, 10 and 6 MiB: 12 goes to box 1,
                // 10 opens box 2, and 6 joins box 1 for 18 MiB.
                for (int k = 0; k < kutular.Count; k++)
                    if (boyutlar[k] + f.Length <= KutuSiniri) { yer = k; break; }
                // An empty folder produces no boxes, so an empty list is returned and no ZIP is
                // written.
                if (yer < 0) { kutular.Add(new List<FileInfo>()); boyutlar.Add(0); yer = kutular.Count - 1; }
                kutular[yer].Add(f);
                boyutlar[yer] += f.Length;
            }

            string slug = AsciiSlug(montajAdi);
            Directory.CreateDirectory(geciciKlasor);
            var sonuc = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < kutular.Count; i++)
            {
                // A lone box gets no "-p" suffix. Otherwise the names run -p1, -p2 and so on.
                string dosyaAdi = kutular.Count == 1
                    ? "seer-is" + isID + "-" + slug + ".zip"
                    : "seer-is" + isID + "-" + slug + "-p" + (i + 1) + ".zip";
                string yol = Path.Combine(geciciKlasor, dosyaAdi);
                // ZipArchiveMode.Create does not open an existing file, so a leftover one from an
                // earlier run is removed first.
                if (File.Exists(yol)) File.Delete(yol);
                using (var zip = ZipFile.Open(yol, ZipArchiveMode.Create))
                    foreach (var f in kutular[i])
                        zip.CreateEntryFromFile(f.FullName,
                            f.FullName.Substring(dosyaKokuPrefix.Length).Replace('\\', '/'));
                sonuc.Add(new KeyValuePair<string, string>(dosyaAdi, yol));
            }
            return sonuc;
        }

        /// <summary>Türkçe harfleri ASCII'ye çevirip [A-Za-z0-9-] dışını "-"ye indirir;
        /// ardışık tireleri teker eder, baş/sondaki tireleri siler, ≤40 karakter.</summary>
        public static string AsciiSlug(string ad)
        {
            // Null or empty input gives "montaj", as does input with no letters or digits.
            if (string.IsNullOrEmpty(ad)) return "montaj";
            var sb = new StringBuilder();
            foreach (char c0 in ad)
            {
                char c = c0;
                switch (c)
                {
                    case 'ç': c = 'c'; break; case 'Ç': c = 'C'; break;
                    case 'ğ': c = 'g'; break; case 'Ğ': c = 'G'; break;
                    case 'ı': c = 'i'; break; case 'İ': c = 'I'; break;
                    case 'ö': c = 'o'; break; case 'Ö': c = 'O'; break;
                    case 'ş': c = 's'; break; case 'Ş': c = 'S'; break;
                    case 'ü': c = 'u'; break; case 'Ü': c = 'U'; break;
                }
                // Any other character, including non-Turkish accented letters, turns into a single
                // dash: "Çelik Şase 2" gives "Celik-Sase-2".
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                    sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-')
                    sb.Append('-');
            }
            string s = sb.ToString().Trim('-');
            // Cutting at 40 can leave a trailing dash, so it is trimmed again and the result may
            // be shorter than 40.
            if (s.Length > 40) s = s.Substring(0, 40).TrimEnd('-');
            return s.Length == 0 ? "montaj" : s;
        }
    }
}
