/*
 * Produces flat-pattern DXF files for sheet-metal parts, either for every part of an assembly or
 * for a single part, and fills a ConversionResult with one PartResult per part. Both entry points
 * use the same frame. IsiBaslat points the shared SwBaglanti state at the jobs root and creates
 * the output folder, the scan marks which parts are sheet metal, and ParcaUret exports each one
 * and reads it back. IsiBitir runs from finally, ends the SolidWorks session and logs the totals.
 * A failure in one part is recorded on its PartResult and does not stop the job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TelreTix.Infrastructure;
using TelreTix.Models;
using DalveDor.Cekirdek;
using DalveDor.Cikti;
using DalveDor.Kopru;

namespace TelreTix.Services
{
    /// <summary>
    /// Montaj ve parçadan ham açılım DXF'i (SolidWorks sac metal dışa aktarımı). SolidWorks iş
    /// kuyruğunun iş parçacığında çalışır; her çevirme buradan başlar ve burada biter.
    /// </summary>
    internal static class DxfExportService
    {
        public static ConversionResult MontajdanHamDxfUret(string sldasmYolu, string dxfKlasoru, bool pdf, bool solidworksiKapat,
            Action<int, int, string> ilerleme, Func<bool> iptal)
        {
            Stopwatch sure = Stopwatch.StartNew();
            ConversionResult sonuc = IsiBaslat(sldasmYolu, dxfKlasoru);
            try
            {
                string hata;
                List<PartResult> parcalar = AssemblyScanner.ParcalariTopla(sldasmYolu, out hata);
                // A null list means the assembly could not be read; the early return still passes
                // through finally, so IsiBitir runs.
                if (parcalar == null) { sonuc.Hata = hata ?? "Montaj okunamadı."; return sonuc; }
                sonuc.Kayitlar.AddRange(parcalar);

                // Progress starts with the count of all parts, but later calls use the count of
                // sheet parts: 10 parts of which 4 are sheet gives (0,10,null), then (1,4,name)
                // through (4,4,name).
                if (ilerleme != null) ilerleme(0, parcalar.Count, null);
                AssemblyScanner.SacTara(parcalar, null, iptal);

                // Taramada sac metal çıkan parçalar sırayla üretilir; iptal parçalar arasında denetlenir.
                List<PartResult> saclar = parcalar.Where(p => p.Durum == "" && p.SacMi == true).ToList();
                // If cancel is seen before the third of five sheet parts, the log reads 2/5 and no
                // further progress is reported.
                for (int i = 0; i < saclar.Count; i++)
                {
                    if (iptal != null && iptal()) { Log.Uyari("Çevirme iptal edildi (" + i + "/" + saclar.Count + " parça üretildi)."); break; }
                    if (ilerleme != null) ilerleme(i + 1, saclar.Count, saclar[i].Ad);
                    ParcaUret(saclar[i], dxfKlasoru, pdf);
                }
            }
            finally
            {
                IsiBitir(sonuc, sure, solidworksiKapat);
            }
            return sonuc;
        }

        public static ConversionResult ParcadanHamDxfUret(string sldprtYolu, string dxfKlasoru, bool pdf, bool solidworksiKapat)
        {
            Stopwatch sure = Stopwatch.StartNew();
            ConversionResult sonuc = IsiBaslat(sldprtYolu, dxfKlasoru);
            try
            {
                // A single part goes through the same scan as a one-item list, with no progress
                // callback and no cancel check.
                var p = new PartResult { Ad = Path.GetFileNameWithoutExtension(sldprtYolu), Yol = sldprtYolu };
                sonuc.Kayitlar.Add(p);
                AssemblyScanner.SacTara(sonuc.Kayitlar, null, null);
                if (p.Durum == "" && p.SacMi == true) ParcaUret(p, dxfKlasoru, pdf);
            }
            finally
            {
                IsiBitir(sonuc, sure, solidworksiKapat);
            }
            return sonuc;
        }

        /// <summary>
        /// İşin çerçevesi: üretim kökü ve sahiplik dosyası iş köküne bağlanır, iş başı denetimi
        /// (SwBaglanti.Baglan) bu işin ilk bağlantısında yeniden çalışsın diye bayrak sıfırlanır.
        /// </summary>
        static ConversionResult IsiBaslat(string girdi, string dxfKlasoru)
        {
            string kok = SettingsManager.Ayar.JobsRoot;
            // SwBaglanti holds these as static state, so each job overwrites what the previous job
            // set.
            SwBaglanti.UretimKoku = kok;
            SwBaglanti.SahiplikDosyasi = Path.Combine(kok, "solidworks-sahiplik.txt");
            SwBaglanti.IsteKullanildi = false;
            // Created up front so the export call can write into it; a folder that already exists
            // is left as it is.
            Directory.CreateDirectory(dxfKlasoru);
            return new ConversionResult
            {
                MontajAdi = Path.GetFileNameWithoutExtension(girdi),
                GirdiYolu = girdi,
                CiktiKlasoru = dxfKlasoru
            };
        }

        static void IsiBitir(ConversionResult sonuc, Stopwatch sure, bool solidworksiKapat)
        {
            SwBaglanti.IsBitti();
            // SwKapatildi keeps its default value unless closing SolidWorks was asked for.
            if (solidworksiKapat) sonuc.SwKapatildi = SwBaglanti.Kapat(false);
            sonuc.SureSn = sure.Elapsed.TotalSeconds;
            Log.Bilgi("Çevirme bitti: " + sonuc.MontajAdi + " — " + sonuc.Uretilen + " DXF, " + sonuc.SacDegil + " sac değil, "
                      + sonuc.Hatali + " hatalı" + (sonuc.Hata != null ? " · " + sonuc.Hata : ""));
        }

        /// <summary>
        /// Sac parçanın açılımını SolidWorks'ün sac metal dışa aktarımıyla &lt;dxfKlasoru&gt;\&lt;ad&gt;.dxf
        /// dosyasına yazar, yazılanı geri okuyup sonucu doldurur. Hata yalnız bu parçayı etkiler.
        /// </summary>
        static void ParcaUret(PartResult p, string dxfKlasoru, bool pdf)
        {
            SolidWorks.Interop.sldworks.ModelDoc2 d = null;
            try
            {
                string e;
                d = SwBaglanti.BelgeAcSaltOkunur(p.Yol, out e, true);
                // On failure the part is marked "hata" with the reason in Not, and the early
                // return still goes through finally.
                if (d == null) { p.Durum = "hata"; p.Not = e ?? "Parça açılamadı."; return; }

                string dxf = Path.Combine(dxfKlasoru, p.Ad + ".dxf");
                var parca = d as SolidWorks.Interop.sldworks.PartDoc;
                // A document that is not a PartDoc makes yazildi false without calling the export;
                // the options mask comes from the saved export settings.
                bool yazildi = parca != null && parca.ExportToDWG2(dxf, p.Yol,
                    (int)SolidWorks.Interop.swconst.swExportToDWG_e.swExportToDWG_ExportSheetMetal, true, null, false, false,
                    SettingsManager.Ayar.Export.SacMaskesi(), null);
                // The file is checked as well, so a call that reports success without writing the
                // file still counts as a failure.
                if (!yazildi || !File.Exists(dxf)) { p.Durum = "hata"; p.Not = "Açılım DXF'i yazılamadı (ExportToDWG2)."; return; }

                p.Durum = "üretildi";
                p.DxfYolu = dxf;
                // Reads the written DXF back, so the counts and shapes reflect what was actually
                // exported.
                DxfParca okunan = DxfOkuyucu.Oku(dxf, false);
                p.Sekil = okunan.Kesim.Count;
                p.BukumCizgisi = okunan.Bukum.Count;
                p.Sekiller = okunan.Kesim.Concat(okunan.Bukum).ToList();
                var sinir = new DxfSonuc();
                // Width and height come from the cut geometry only, so bend lines cannot widen
                // them; when no bound is found, both are left unchanged.
                DxfYazici.SinirHesapla(okunan.Kesim, sinir);
                if (sinir.SinirVar) { p.Genislik = sinir.Genislik; p.Yukseklik = sinir.Yukseklik; }
                Console.WriteLine("  ✔ " + p.Ad + ".dxf (" + p.Sekil + " şekil, " + p.BukumCizgisi + " büküm)");
            }
            catch (Exception ex)
            {
                // Caught here so that one failing part does not end the assembly loop.
                p.Durum = "hata";
                p.Not = ex.Message;
                Log.Hata(p.Ad + " DXF'i üretilemedi", ex);
            }
            finally
            {
                // Runs on every path, including both early returns, and before the drawing step
                // below.
                SwBaglanti.BelgeKapat(d);
            }

            // Only parts that exported successfully get a drawing; a drawing failure only adds a
            // note and leaves Durum as "üretildi".
            if (pdf && p.Durum == "üretildi") TeknikResimUret(p, dxfKlasoru);
        }

        /// <summary>Teknik resim PDF'i ve açılım çıktıları &lt;dxfKlasoru&gt;\teknik altına; olmazsa parçaya not düşülür.</summary>
        static void TeknikResimUret(PartResult p, string dxfKlasoru)
        {
            try
            {
                // Output goes to a teknik subfolder of the DXF folder, with files named after the
                // part.
                TeknikResimSonucu t = TeknikResimKopru.Uret(p.Yol, Path.Combine(dxfKlasoru, "teknik"), p.Ad,
                    true, true, true, true, true);
                p.TeknikPdfYolu = t.PdfYolu;
                p.AcilimDxfYolu = t.AcilimDxfYolu;
                // Not is overwritten, not appended to.
                if (!t.Basarili) p.Not = "Teknik PDF üretilemedi: " + t.Hata;
            }
            catch (Exception ex)
            {
                p.Not = "Teknik PDF üretilemedi: " + ex.Message;
            }
        }
    }
}
