/*
 * Converts SolidWorks drawings (.SLDDRW) to PDF through an ISldWorks connection and returns one
 * DrwSonuc per drawing. PdfeCevir does each single conversion: open read-only, rebuild, optionally
 * stamp a note, count sheets, save as PDF and close. The folder overloads feed it the top-level
 * drawings in sorted order. The variant overload first copies each drawing to a work folder and
 * points its part references at same-named parts in the variant folder. It then converts that copy
 * and deletes it. The static _uyariDamgasi is read by every conversion, so it has to be set before
 * the folder calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DalveDor.Cekirdek;

namespace DalveDor.Kopru
{
    /// <summary>Çizim→PDF sonucu (toplu raporda tek satır).</summary>
    internal sealed class DrwSonuc
    {
        public string DrwYolu;
        public string PdfYolu;
        public string Hata;
        /// <summary>
        /// In variant mode Basarili can be true while Hata still holds the no-variant note.
        /// </summary>
        public bool Basarili;
        /// <summary>
        /// This is 0 when reading sheet names throws, and 1 when the names come back null.
        /// </summary>
        public int SayfaSayisi;
    }

    /// <summary>
    /// SLDDRW çizimlerini PDF'e çevirir: belge salt okunur açılır, yeniden oluşturulur ve
    /// SaveAs ile sessiz modda PDF olarak kaydedilir.
    /// </summary>
    internal static class DrwPdfKopru
    {
        /// <summary>Doluysa her çizime bu metin kırmızı not olarak basılıp PDF üretilir.</summary>
        public static string _uyariDamgasi;

        /// <summary>Varyantlı mod: çizimin kopyasında SLDPRT referansları varyant klasöründeki
        /// aynı adlı parçalarla değiştirilir → PDF → kopya silinir.</summary>
        public static List<DrwSonuc> KlasorPdfeCevir(string drwKlasoru, string hedefKlasor, TextWriter log, string varyantKlasoru)
        {
            // A null or empty variant folder falls back to converting the drawings in place, with
            // no copies.
            if (string.IsNullOrEmpty(varyantKlasoru)) return KlasorPdfeCevir(drwKlasoru, hedefKlasor, log);
            List<DrwSonuc> sonuclar = new List<DrwSonuc>();
            if (!Directory.Exists(drwKlasoru)) { log.WriteLine("✗ Çizim klasörü yok: " + drwKlasoru); return sonuclar; }
            if (!Directory.Exists(varyantKlasoru)) { log.WriteLine("✗ Varyant klasörü yok: " + varyantKlasoru); return sonuclar; }
            // Only the top folder is searched, and sorting without regard to case keeps the log
            // and result order stable.
            List<string> drwler = Directory.GetFiles(drwKlasoru, "*.SLDDRW", SearchOption.TopDirectoryOnly)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            if (drwler.Count == 0) { log.WriteLine("✗ SLDDRW bulunamadı."); return sonuclar; }
            Directory.CreateDirectory(hedefKlasor);
            // Each copy keeps its source file name, and File.Copy with overwrite replaces any copy
            // left from earlier.
            string calisma = Path.Combine(Yollar.CiktiAltKlasoru("gecici"), "drw");
            Directory.CreateDirectory(calisma);
            log.WriteLine(drwler.Count + " çizim bulundu. Varyant kaynağı: " + varyantKlasoru);
            log.WriteLine();
            // The connection is made once before the loop. If it is missing, the run ends with an
            // empty list.
            ISldWorks sw = SwBaglanti.Baglan();
            if (sw == null) { log.WriteLine("✗ SolidWorks bağlantısı kurulamadı."); return sonuclar; }
            foreach (string kaynak in drwler)
            {
                string ad = Path.GetFileNameWithoutExtension(kaynak);
                string kopya = Path.Combine(calisma, Path.GetFileName(kaynak));
                DrwSonuc s = new DrwSonuc { DrwYolu = kaynak };
                try
                {
                    File.Copy(kaynak, kopya, true);
                    // Clears attributes such as read-only so the copy can have its references
                    // replaced and be deleted later.
                    File.SetAttributes(kopya, FileAttributes.Normal);
                    int degisen = 0, yok = 0;
                    // The loop reads indices 1, 3, 5 and so on, taking the second entry of each
                    // pair as the referenced path.
                    string[] refler = sw.GetDocumentDependencies2(kopya, false, true, false) as string[];
                    if (refler != null)
                    {
                        for (int i = 1; i < refler.Length; i += 2)
                        {
                            string r = refler[i];
                            if (string.IsNullOrEmpty(r) || !r.EndsWith(".SLDPRT", StringComparison.OrdinalIgnoreCase)) continue;
                            string v = Path.Combine(varyantKlasoru, Path.GetFileName(r));
                            if (!File.Exists(v)) { yok++; continue; }   // varyant yoksa usta ölçüsüyle çevrilir
                            // A reference that already points at the variant file is not counted
                            // in degisen.
                            if (string.Equals(r, v, StringComparison.OrdinalIgnoreCase)) continue;
                            if (sw.ReplaceReferencedDocument(kopya, r, v)) degisen++;
                            else log.WriteLine("      ⚠ referans değiştirilemedi: " + Path.GetFileName(r));
                        }
                    }
                    // When nothing was replaced, the drawing is still converted with the master
                    // (USTA) dimensions.
                    if (degisen == 0)
                    {
                        log.WriteLine("  ⚠ " + Kisalt(ad, 44) + "  varyant BULUNAMADI → USTA ölçüsüyle çevriliyor");
                        s.Hata = "varyant yok (usta ölçüsü)";
                    }
                    // The label only appears on the success line of the log.
                    DrwSonuc p = PdfeCevir(kopya, hedefKlasor, log, degisen > 0 ? "varyant" : "USTA");
                    p.DrwYolu = kaynak;
                    // PdfeCevir returns a new object, so the no-variant note is copied over when the
                    // PDF was made; Basarili is then true while Hata is set. A failed conversion
                    // keeps its own error.
                    if (degisen == 0 && p.Basarili) p.Hata = s.Hata;
                    sonuclar.Add(p);
                }
                catch (Exception e) { s.Hata = e.Message; log.WriteLine("  ✖ " + ad + ": " + e.Message); sonuclar.Add(s); }
                finally { try { if (File.Exists(kopya)) File.Delete(kopya); } catch { } }
            }
            return sonuclar;
        }

        /// <summary>
        /// Converts each drawing from its own folder with no copying or reference changes.
        /// Connection failures surface separately for each drawing through PdfeCevir.
        /// </summary>
        public static List<DrwSonuc> KlasorPdfeCevir(string drwKlasoru, string hedefKlasor, TextWriter log)
        {
            List<DrwSonuc> sonuclar = new List<DrwSonuc>();
            if (!Directory.Exists(drwKlasoru)) { log.WriteLine("✗ Çizim klasörü yok: " + drwKlasoru); return sonuclar; }

            List<string> drwler = Directory.GetFiles(drwKlasoru, "*.SLDDRW", SearchOption.TopDirectoryOnly)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            if (drwler.Count == 0) { log.WriteLine("✗ SLDDRW bulunamadı: " + drwKlasoru); return sonuclar; }
            Directory.CreateDirectory(hedefKlasor);

            log.WriteLine(drwler.Count + " çizim bulundu.");
            log.WriteLine();
            foreach (string d in drwler)
            {
                DrwSonuc s = PdfeCevir(d, hedefKlasor, log);
                sonuclar.Add(s);
            }
            return sonuclar;
        }

        public static DrwSonuc PdfeCevir(string drwYolu, string hedefKlasor, TextWriter log) { return PdfeCevir(drwYolu, hedefKlasor, log, null); }
        /// <summary>
        /// etiket is only appended to the success log line; null prints nothing.
        /// </summary>
        public static DrwSonuc PdfeCevir(string drwYolu, string hedefKlasor, TextWriter log, string etiket)
        {
            DrwSonuc s = new DrwSonuc { DrwYolu = drwYolu };
            ModelDoc2 doc = null;
            string ad = Path.GetFileNameWithoutExtension(drwYolu);
            try
            {
                string hata;
                doc = SwBaglanti.BelgeAcSaltOkunur(drwYolu, out hata, true);
                // Each failure path returns with Basarili false and Hata set; the finally block
                // closes only when doc was opened.
                if (doc == null) { s.Hata = hata ?? "Çizim açılamadı."; log.WriteLine("  ✖ " + ad + ": " + s.Hata); return s; }

                // Rebuild failures are ignored and the conversion goes ahead.
                try { doc.ForceRebuild3(false); } catch { }

                // The note is inserted before SaveAs so that it appears in the PDF.
                if (!string.IsNullOrEmpty(_uyariDamgasi)) DamgaBas(doc, _uyariDamgasi, log);

                try
                {
                    DrawingDoc dd = doc as DrawingDoc;
                    // The sheet count is used only for the log and the report.
                    if (dd != null) { string[] sayfalar = dd.GetSheetNames() as string[]; s.SayfaSayisi = sayfalar != null ? sayfalar.Length : 1; }
                }
                catch { s.SayfaSayisi = 0; }

                s.PdfYolu = Path.Combine(hedefKlasor, ad + ".pdf");
                int hataKodu = 0, uyarıKodu = 0;
                // Success needs both a true SaveAs and the PDF actually existing on disk. The
                // error text carries both out codes.
                if (!doc.Extension.SaveAs(s.PdfYolu, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref hataKodu, ref uyarıKodu)
                    || !File.Exists(s.PdfYolu))
                { s.Hata = "SaveAs başarısız (hata " + hataKodu + ", uyarı " + uyarıKodu + ")"; log.WriteLine("  ✖ " + ad + ": " + s.Hata); return s; }

                s.Basarili = true;
                FileInfo fi = new FileInfo(s.PdfYolu);
                // The name is padded to 46 columns, the sheet count to 3, and the byte count uses
                // thousands separators.
                log.WriteLine(string.Format("  ✔ {0,-46} {1,3} sayfa  {2,8:N0} bayt  {3}", Kisalt(ad, 46), s.SayfaSayisi, fi.Length, etiket ?? ""));
            }
            catch (Exception ex) { s.Hata = ex.Message; log.WriteLine("  ✖ " + ad + ": " + ex.Message); }
            finally
            {
                // The document is closed by its file name through a new Baglan call, and any error
                // is ignored.
                try { if (doc != null) SwBaglanti.Baglan().CloseDoc(Path.GetFileName(drwYolu)); } catch { }
            }
            return s;
        }

        private static void DamgaBas(ModelDoc2 doc, string metin, TextWriter log)
        {
            try
            {
                INote note = doc.InsertNote(metin) as INote;
                if (note == null) { log.WriteLine("      ⚠ UYARI DAMGASI EKLENEMEDİ — pafta damgasız!"); return; }
                IAnnotation ann = note.IGetAnnotation();
                if (ann != null)
                {
                    // The note is placed 15 mm from the sheet origin in x and 280 mm in y.
                    ann.SetPosition(0.015, 0.280, 0);          // metre
                    // In this BGR layout 255 is pure red; a failure to set the colour leaves the
                    // note in its default colour.
                    try { ann.Color = 255; } catch { }         // kırmızı 0x00BBGGRR
                }
                doc.ClearSelection2(true);
            }
            catch (Exception e) { log.WriteLine("      ⚠ UYARI DAMGASI EKLENEMEDİ (" + e.Message + ") — pafta damgasız!"); }
        }

        /// <summary>
        /// With n=5, "abcdefg" becomes "abcd…", which is 5 characters; null becomes "".
        /// </summary>
        private static string Kisalt(string s, int n) { s = s ?? ""; return s.Length <= n ? s : s.Substring(0, n - 1) + "…"; }
    }
}
