/*
 * Builds technical drawing outputs from a part by talking to a SolidWorks macro through files. C#
 * writes a seven-line parameter file into a temp folder and runs a uniquely named copy of the
 * macro's Macro11.main. It then reads the result lines that the macro writes into the output
 * folder. A named global mutex makes Uret run one at a time across processes. Lines starting "OK
 * <kind> " fill in the output paths. Success needs a "BITTI" line plus a PDF, flat-pattern DXF or
 * full PDF path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DalveDor.Cekirdek;

namespace DalveDor.Kopru
{
    /// <summary>Parçadan teknik resim üretiminin sonucu.</summary>
    internal sealed class TeknikResimSonucu
    {
        public string PdfYolu;
        public string AcilimDxfYolu;
        public string AcilimPdfYolu;
        public string TamPdfYolu;
        public string TamDrwYolu;
        public List<string> Satirlar = new List<string>();
        public bool Basarili;
        public string Hata;
    }

    /// <summary>
    /// C# → param dosyası → SeerTeknikResim.swp (Macro11!main) → parçadan çizim + PDF + açılım DXF.
    /// Makro sonuç satırlarını "&lt;tabanAd&gt;.sonuc.txt" dosyasına yazar.
    /// </summary>
    internal static class TeknikResimKopru
    {
        /// <summary>
        /// Code page 1254 is used both to write the parameter file and to read the result file.
        /// </summary>
        private static readonly Encoding Ansi = Encoding.GetEncoding(1254);

        public static string SwpYolu
        {
            get
            {
                // SEER_SWP_DENEME overrides the macro path only when it names a file that exists.
                string gec = Environment.GetEnvironmentVariable("SEER_SWP_DENEME");
                if (!string.IsNullOrEmpty(gec) && File.Exists(gec)) return gec;
                return Path.Combine(Yollar.ProjeKoku, "DalveDor", "Makro", "SeerTeknikResim.swp");
            }
        }

        /// <summary>Param dosyası ve makro kopyaları için geçici klasör.</summary>
        private static string ParamKlasoru { get { return Path.Combine(Path.GetTempPath(), "seer-teknikresim"); } }

        /// <summary>
        /// Same as the full overload with tam false and no tamBukum.
        /// </summary>
        public static TeknikResimSonucu Uret(string sldprtYolu, string ciktiKlasoru, string tabanAd,
            bool pdf, bool acilim, bool olcu, bool acilimPdf, bool parcayiKapat)
        { return Uret(sldprtYolu, ciktiKlasoru, tabanAd, pdf, acilim, olcu, acilimPdf, parcayiKapat, false, null); }

        public static TeknikResimSonucu Uret(string sldprtYolu, string ciktiKlasoru, string tabanAd,
            bool pdf, bool acilim, bool olcu, bool acilimPdf, bool parcayiKapat, bool tam, string tamBukum)
        {
            // Aynı anda tek makro: global mutex ile süreçler arası seri çalışır.
            Mutex kilit = null; bool alindi = false;
            try
            {
                // The Global\ prefix makes the name shared across sessions, not just within this
                // process.
                kilit = new Mutex(false, @"Global\SeerTeknikResimMakro");
                // An abandoned mutex passes ownership to this thread, so it is treated as
                // acquired.
                try { alindi = kilit.WaitOne(TimeSpan.FromMinutes(10)); }
                catch (AbandonedMutexException) { alindi = true; }
                if (!alindi) return new TeknikResimSonucu
                { Hata = "Başka bir süreç SolidWorks makrosunu 10 dk'dır kullanıyor (kilit alınamadı)." };
                return UretKilitli(sldprtYolu, ciktiKlasoru, tabanAd, pdf, acilim, olcu, acilimPdf, parcayiKapat, tam, tamBukum);
            }
            finally
            {
                // The mutex is released only if it was acquired, and Dispose always runs.
                if (kilit != null) { try { if (alindi) kilit.ReleaseMutex(); } catch { } kilit.Dispose(); }
            }
        }
        private static TeknikResimSonucu UretKilitli(string sldprtYolu, string ciktiKlasoru, string tabanAd,
            bool pdf, bool acilim, bool olcu, bool acilimPdf, bool parcayiKapat, bool tam, string tamBukum)
        {
            TeknikResimSonucu s = new TeknikResimSonucu();
            try
            {
                if (!File.Exists(sldprtYolu)) { s.Hata = "Parça yok: " + sldprtYolu; return s; }
                if (!File.Exists(SwpYolu))
                { s.Hata = "Makro paketi yok: " + SwpYolu + " — Makro\\swp-uret.ps1 ile üretin."; return s; }

                ISldWorks sw = SwBaglanti.Baglan();
                if (sw == null) { s.Hata = "SolidWorks bağlantısı kurulamadı."; return s; }

                // Şablon + sayfa formatı yolu makroya param dosyasıyla verilir; SolidWorks'ün varsayılan çizim şablonu esas.
                string sablon = null;
                // An exception here leaves sablon null, which the next check reports as a missing
                // template.
                try { sablon = sw.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing); }
                catch { }
                if (string.IsNullOrWhiteSpace(sablon) || !File.Exists(sablon))
                { s.Hata = "SolidWorks varsayılan çizim şablonu yok (Araçlar→Seçenekler→Dosya Konumları→Belge Şablonları)."; return s; }
                // This may return "", and that value is passed on to the macro as it is.
                string sayfa = SayfaFormatiBul(sablon);

                Directory.CreateDirectory(ciktiKlasoru);
                Directory.CreateDirectory(ParamKlasoru);
                string sonucDosyasi = Path.Combine(ciktiKlasoru, tabanAd + ".sonuc.txt");
                // The old result file is removed first so that leftover lines from a previous run
                // cannot be read as this run's output.
                if (File.Exists(sonucDosyasi)) File.Delete(sonucDosyasi);

                // Job codes are joined with ';'; pdf and acilim alone give "PDF;ACILIM".
                List<string> isler = new List<string>();
                if (pdf) isler.Add("PDF");
                if (acilim) isler.Add("ACILIM");
                if (olcu) isler.Add("OLCU");
                if (acilimPdf) isler.Add("ACILIMPDF");
                if (tam) isler.Add("TAM");
                if (parcayiKapat) isler.Add("KAPAT");

                // The macro relies on this line order: part path, output folder, base name, jobs,
                // template, sheet format, then tamBukum ("" when null). The file name comes from
                // SEER_PARAM_ADI, or param.txt if that is unset.
                File.WriteAllLines(
                    Path.Combine(ParamKlasoru, Environment.GetEnvironmentVariable("SEER_PARAM_ADI") ?? "param.txt"),
                    new[] { sldprtYolu, ciktiKlasoru, tabanAd, string.Join(";", isler.ToArray()), sablon, sayfa, tamBukum ?? "" },
                    Ansi);

                // Makro benzersiz adlı bir kopyadan çalıştırılır; 6 saatten eski kopyalar silinir.
                string sonucMesaj; string swpDosya = SwpYolu;
                try
                {
                    // A new copy each run uses 8 hex characters of a GUID as a suffix.
                    swpDosya = Path.Combine(ParamKlasoru, "SeerTeknikResim_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".swp");
                    File.Copy(SwpYolu, swpDosya, true);
                    // Copies older than six hours are deleted, except the one just made, and
                    // deletion errors are skipped.
                    foreach (string eski in Directory.GetFiles(ParamKlasoru, "SeerTeknikResim_*.swp"))
                        try { if (eski != swpDosya && File.GetLastWriteTimeUtc(eski) < DateTime.UtcNow.AddHours(-6)) File.Delete(eski); } catch { }
                }
                catch { swpDosya = SwpYolu; }

                // Any failure to make the copy has left swpDosya pointing at the packaged macro
                // itself.
                bool tamam = MakroKopru.Calistir(swpDosya, "Macro11", "main", out sonucMesaj);
                // Only a temporary copy is deleted, never the packaged macro.
                if (swpDosya != SwpYolu) { try { File.Delete(swpDosya); } catch { } }

                if (File.Exists(sonucDosyasi))
                {
                    // The result lines are read before tamam is judged, so the macro's output is
                    // kept even when RunMacro2 fails.
                    s.Satirlar.AddRange(File.ReadAllLines(sonucDosyasi, Ansi));
                    try { File.Delete(sonucDosyasi); } catch { }
                }

                if (!tamam) s.Hata = sonucMesaj;
                // No result lines means failure whatever tamam says, and any RunMacro2 message is
                // kept in front.
                if (s.Satirlar.Count == 0)
                {
                    s.Hata = (s.Hata == null ? "" : s.Hata + " ") + "Makro hiç çalışmadı (sonuç dosyası yok).";
                    return s;
                }
                foreach (string l in s.Satirlar)
                {
                    // "OK PDF " is 7 characters, so "OK PDF <path>" yields <path>. A later line of
                    // the same kind overwrites an earlier one.
                    if (l.StartsWith("OK PDF ")) s.PdfYolu = l.Substring(7).Trim();
                    else if (l.StartsWith("OK ACILIM-DXF ")) s.AcilimDxfYolu = l.Substring("OK ACILIM-DXF ".Length).Trim();
                    else if (l.StartsWith("OK ACILIM-PDF ")) s.AcilimPdfYolu = l.Substring("OK ACILIM-PDF ".Length).Trim();
                    else if (l.StartsWith("OK TAM-PDF ")) s.TamPdfYolu = l.Substring("OK TAM-PDF ".Length).Trim();
                    else if (l.StartsWith("OK TAM-DRW ")) s.TamDrwYolu = l.Substring("OK TAM-DRW ".Length).Trim();
                }
                bool bitti = s.Satirlar.Contains("BITTI");
                // The flat-pattern PDF and the full drawing path do not count toward success.
                s.Basarili = bitti && (s.PdfYolu != null || s.AcilimDxfYolu != null || s.TamPdfYolu != null);
                // A RunMacro2 error message, if present, takes precedence over these texts.
                if (!s.Basarili && s.Hata == null)
                    s.Hata = bitti ? "Makro bitti ama çıktı üretmedi — sonuç satırlarına bakın."
                                   : "Makro BITTI yazmadan kesildi.";
                return s;
            }
            catch (Exception e) { s.Hata = e.Message; return s; }
        }

        /// <summary>Şablonun iki üst klasöründe lang\&lt;dil&gt;\sheetformat\a3 - iso.slddrt aranır.
        /// Bulunamazsa boş döner.</summary>
        private static string SayfaFormatiBul(string sablon)
        {
            try
            {
                // For "<root>\templates\t.drwdot", kok is <root>, and the candidate becomes
                // <root>\lang\turkish\sheetformat\a3 - iso.slddrt.
                string kok = Path.GetDirectoryName(Path.GetDirectoryName(sablon));
                // The turkish folder is tried before english; the first file that exists wins.
                foreach (string dil in new[] { "turkish", "english" })
                {
                    string aday = Path.Combine(kok, "lang", dil, "sheetformat", "a3 - iso.slddrt");
                    if (File.Exists(aday)) return aday;
                }
            }
            catch { }
            // Any exception, or no matching file, gives "".
            return "";
        }
    }
}
