/*
 * Runs whole conversions through JobService against the SolidWorks component registered in the
 * constructor, using small text model files written to a temp folder that each test gets for
 * itself. The constructor moves SettingsManager's file and JobsRoot into that folder, and Dispose
 * points settings back at the previous file. Calistir creates and starts a job, then polls until
 * the job is done and the SolidWorks queue is empty, so each test reads finished results. The
 * tests check DXF output, per-part results, the job.txt summary, failure codes, cancellation, the
 * command-line entry points reached by reflection, and idle shutdown with old job-folder cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TelreTix.Infrastructure;
using TelreTix.Models;
using TelreTix.Services;
using Xunit;

namespace TelreTix.Tests
{
    /// <summary>
    /// Conversions as the program runs them: JobService on the SolidWorks queue, DxfExportService,
    /// and the SolidWorks stand-in (stubs/SldWorks) reached through its registration, over model files.
    /// </summary>
    public class DonusumTestleri : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder and no
        /// model files or job output are shared.
        /// </summary>
        readonly string _klasor = Path.Combine(Path.GetTempPath(), "telretix-donusum-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor redirects it, so Dispose can point SettingsManager back
        /// at the original settings file.
        /// </summary>
        readonly string _eskiAyarDosyasi = SettingsManager.Dosya;

        public DonusumTestleri()
        {
            Directory.CreateDirectory(_klasor);
            SettingsManager.Dosya = Path.Combine(_klasor, "settings.json");
            // Loads from a path where no file exists yet, so no values from earlier settings carry
            // over before JobsRoot is moved into the temp folder.
            SettingsManager.Yukle();
            SettingsManager.Ayar.JobsRoot = Path.Combine(_klasor, "Jobs");
            // SolidWorks is closed straight after each job.
            SettingsManager.Ayar.SolidWorksIdleCloseMinutes = 0;
            // Registers the SolidWorks component so the conversion services can reach it; the
            // model files below are plain text lines in the form these tests give them.
            SldWorks.Uygulama.Main(new[] { "/regserver" });

            // KAPAK has a 120 by 40 outline of four lines, one circle and one bend line; the first
            // test expects 0.002 to read as 2.0 mm and 4 lines plus 1 circle to give 5 shapes.
            Yaz("KAPAK.SLDPRT", "SAC 0.002", "MALZEME DKP", "CIZGI 0 0 120 0", "CIZGI 120 0 120 40", "CIZGI 120 40 0 40",
                "CIZGI 0 40 0 0", "DAIRE 60 20 5", "BUKUM 0 20 120 20");
            Yaz("AYAK.SLDPRT", "SAC 0.0015", "CIZGI 0 0 30 0", "CIZGI 30 0 30 30", "CIZGI 30 30 0 30", "CIZGI 0 30 0 0");
            // MIL has no SAC line, and the tests expect it to be reported as not sheet metal.
            Yaz("MIL.SLDPRT", "MALZEME C45");
            // AYAK is listed twice plainly and once with a leading !; the first test expects a
            // count of 2, so the ! entry is not counted.
            Yaz("montaj.SLDASM", "KAPAK.SLDPRT", "AYAK.SLDPRT", "AYAK.SLDPRT", "MIL.SLDPRT", "!AYAK.SLDPRT");
        }

        /// <summary>
        /// Reloads the original settings so values changed here, such as idle close and JobsRoot,
        /// do not reach later tests.
        /// </summary>
        public void Dispose()
        {
            SettingsManager.Dosya = _eskiAyarDosyasi;
            SettingsManager.Yukle();
            // Deletion errors are swallowed so that a locked file cannot fail a test whose
            // assertions already passed.
            try { Directory.Delete(_klasor, true); } catch { }
        }

        /// <summary>
        /// Writes one model file into the temp folder and returns its full path, so callers can
        /// pass the result straight to Calistir.
        /// </summary>
        string Yaz(string ad, params string[] satirlar)
        {
            string yol = Path.Combine(_klasor, ad);
            File.WriteAllLines(yol, satirlar);
            return yol;
        }

        /// <summary>Olustur + Baslat as the window and the command line do; waits until the queue is idle again.</summary>
        static ConversionJob Calistir(JobAction eylem, string yol, Action<ConversionJob> dinleyici = null, bool? pdf = null)
        {
            ConversionJob is_ = JobService.Olustur(eylem, yol);
            // Set before Baslat so the job already has it when it runs.
            is_.PdfIstendi = pdf;
            // Degisti fires for every job, so the handler passes a change to the listener only
            // when it concerns this job; the cancellation test relies on this to react to a
            // status.
            Action<ConversionJob, string> h = (j, not) => { if (ReferenceEquals(j, is_) && dinleyici != null) dinleyici(j); };
            JobService.Degisti += h;
            try
            {
                JobService.Baslat(is_);
                Stopwatch sure = Stopwatch.StartNew();
                // Bitti alone is not enough: the loop also waits until SolidWorksService is idle
                // with nothing pending, so the close that follows each job with idle close 0 has
                // finished before SwKapatildi is checked or the next job starts.
                while (!is_.Bitti || SolidWorksService.Mesgul || SolidWorksService.Bekleyen > 0)
                {
                    // After 60 seconds the test fails and reports the last status, so it does not
                    // hang.
                    Assert.True(sure.Elapsed.TotalSeconds < 60, "60 sn içinde bitmedi: " + is_.Durum);
                    Thread.Sleep(20);
                }
            }
            finally { JobService.Degisti -= h; }
            return is_;
        }

        [Fact]
        public void Montaj_sac_parcalari_DXF_olur_ozet_her_parcayi_sayar()
        {
            ConversionJob is_ = Calistir(JobAction.SLDASM_TO_DXF, Path.Combine(_klasor, "montaj.SLDASM"));

            Assert.Equal(JobStatus.COMPLETED, is_.Durum);
            // Only the two sheet-metal parts produce files, and both AYAK entries share one
            // AYAK.dxf.
            Assert.Equal(new[] { "AYAK.dxf", "KAPAK.dxf" },
                Directory.GetFiles(Path.Combine(is_.Klasor, "dxf"), "*.dxf").Select(Path.GetFileName).OrderBy(x => x));
            ConversionResult s = is_.Sonuc;
            Assert.True(s.SwKapatildi);
            PartResult kapak = s.Kayitlar.Single(k => k.Ad == "KAPAK");
            Assert.Equal("üretildi", kapak.Durum);
            Assert.Equal(2.0, kapak.KalinlikMm, 6);
            Assert.Equal("DKP", kapak.Malzeme);
            Assert.Equal(5, kapak.Sekil);
            Assert.Equal(120.0, kapak.Genislik, 6);
            Assert.Equal(40.0, kapak.Yukseklik, 6);
            // AYAK has a count of 2 because the ! line of the assembly is left out.
            Assert.Equal(2, s.Kayitlar.Single(k => k.Ad == "AYAK").Adet);
            Assert.Equal("sac değil", s.Kayitlar.Single(k => k.Ad == "MIL").Durum);

            // Each part line of the summary reads name x count | status | thickness | DXF name;
            // for AYAK, 0.0015 becomes 1.5 mm.
            string ozet = File.ReadAllText(Path.Combine(is_.Klasor, "job.txt"));
            Assert.Contains("Status     : COMPLETED", ozet);
            Assert.Contains("AYAK x2 | üretildi | 1.5 mm | AYAK.dxf", ozet);
            Assert.Contains("MIL x1 | sac değil", ozet);
        }

        [Fact]
        public void Parca_DXF_olur_teknik_PDF_istenince_nedeni_nota_duser()
        {
            ConversionJob is_ = Calistir(JobAction.SLDPRT_TO_DXF, Path.Combine(_klasor, "KAPAK.SLDPRT"), pdf: true);

            Assert.Equal(JobStatus.COMPLETED, is_.Durum);
            PartResult p = is_.Sonuc.Kayitlar.Single();
            Assert.True(File.Exists(Path.Combine(is_.Klasor, "dxf", "KAPAK.dxf")));
            Assert.Equal(Path.Combine(is_.Klasor, "dxf", "KAPAK.dxf"), p.DxfYolu);
            // The PDF was asked for, but the note gives the reason no technical PDF was made and
            // TeknikPdfYolu stays null, while the DXF is still written.
            Assert.StartsWith("Teknik PDF üretilemedi: Makro paketi yok", p.Not);
            Assert.Null(p.TeknikPdfYolu);

            // A lone part without sheet metal gives one result marked as not sheet metal.
            Assert.Equal("sac değil", Calistir(JobAction.SLDPRT_TO_DXF, Path.Combine(_klasor, "MIL.SLDPRT")).Sonuc.Kayitlar.Single().Durum);
        }

        [Fact]
        public void Sonuc_degerlendirme_eksik_referans_sac_yok_DXF_yok_bos_montaj_ve_iptal()
        {
            // One reference exists and the other points to a file that does not exist.
            string eksikli = Yaz("eksikli.SLDASM", "KAPAK.SLDPRT", @"alt\YOK.SLDPRT");
            ConversionJob is_ = Calistir(JobAction.SLDASM_TO_DXF, eksikli);
            Assert.Equal(JobStatus.FAILED, is_.Durum);
            Assert.Equal("MISSING_REFERENCE", is_.HataKodu);
            Assert.Contains("YOK.SLDPRT", is_.Hata);
            Assert.Contains("Missing    : YOK.SLDPRT", File.ReadAllText(Path.Combine(is_.Klasor, "job.txt")));

            // With ContinueOnMissingReference on, the same assembly ends with warnings instead; an
            // assembly whose only reference is missing still fails, as NO_DXF.
            SettingsManager.Ayar.ContinueOnMissingReference = true;
            Assert.Equal(JobStatus.COMPLETED_WITH_WARNINGS, Calistir(JobAction.SLDASM_TO_DXF, eksikli).Durum);
            is_ = Calistir(JobAction.SLDASM_TO_DXF, Yaz("hepsi-eksik.SLDASM", "YOK.SLDPRT"));
            Assert.Equal("NO_DXF", is_.HataKodu);

            // An assembly made only of non-sheet parts fails as NO_SHEET_METAL; one holding only a
            // comment line has no components and fails as CONVERSION_FAILED.
            Assert.Equal("NO_SHEET_METAL", Calistir(JobAction.SLDASM_TO_DXF, Yaz("milli.SLDASM", "MIL.SLDPRT")).HataKodu);
            is_ = Calistir(JobAction.SLDASM_TO_DXF, Yaz("bos.SLDASM", "# bileşen yok"));
            Assert.Equal("CONVERSION_FAILED", is_.HataKodu);
            Assert.Equal("Montajda bileşen bulunamadı.", is_.Hata);

            // Cancelled while the parts are scanned: the job stops between parts.
            is_ = Calistir(JobAction.SLDASM_TO_DXF, Path.Combine(_klasor, "montaj.SLDASM"),
                j => { if (j.Durum == JobStatus.SCANNING_COMPONENTS) JobService.Iptal(j); });
            // The listener cancels as soon as the job reports SCANNING_COMPONENTS, so no DXF is
            // written.
            Assert.Equal(JobStatus.CANCELLED, is_.Durum);
            Assert.Empty(Directory.GetFiles(Path.Combine(is_.Klasor, "dxf"), "*.dxf"));
        }
        [Fact]
        public void Komut_satiri_cevir_hedefe_DXF_ve_ozet_kopyalar_test_baglantiyi_ve_dosyayi_sinar()
        {
            // As Program.Main runs --cevir and --test (Main itself ends the process with Environment.Exit).
            string isler = Path.Combine(_klasor, "Jobs"), loglar = Path.Combine(_klasor, "Logs");
            // The command-line code loads this file itself, so JobsRoot, LogsRoot and idle close 0
            // must be in it rather than only in memory.
            File.WriteAllText(SettingsManager.Dosya, "{\"JobsRoot\":\"" + isler + "\",\"LogsRoot\":\"" + loglar + "\",\"SolidWorksIdleCloseMinutes\":0}");
            // Program's methods are non-public and static, so they are reached by reflection, and
            // each returns its exit code as an int.
            Type program = typeof(JobService).Assembly.GetType("TelreTix.Program");
            Func<string, object, int> kos = (ad, arg) => (int)program.GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { arg });
            // Restored in finally so that anything the command-line methods do to console output
            // does not reach later tests.
            TextWriter konsol = Console.Out;
            try
            {
                string hedef = Path.Combine(_klasor, "cikti");
                // With --pdfsiz no PDF folder is created; the DXFs and the summary are copied to
                // the target, and 0 means success.
                Assert.Equal(0, kos("CevirKos", new[] { "--cevir", Path.Combine(_klasor, "montaj.SLDASM"), hedef, "--pdfsiz" }));
                Assert.Equal(new[] { "AYAK.dxf", "KAPAK.dxf" }, Directory.GetFiles(Path.Combine(hedef, "DXF")).Select(Path.GetFileName).OrderBy(x => x));
                Assert.False(Directory.Exists(Path.Combine(hedef, "PDF")));
                Assert.Contains("KAPAK x1 | üretildi", File.ReadAllText(Path.Combine(hedef, "cevirme-ozeti.txt")));
                // The job itself still runs under JobsRoot, in a folder named cevir.
                Assert.True(Directory.Exists(Path.Combine(isler, "cevir")));

                // An assembly with no sheet metal and a call with no input path both exit with 1.
                Assert.Equal(1, kos("CevirKos", new[] { "--cevir", Yaz("milli.SLDASM", "MIL.SLDPRT"), hedef }));
                Assert.Equal(1, kos("CevirKos", new[] { "--cevir" }));

                // With no file, only the connection is checked; AYAK also passes, and MIL, which
                // has no sheet metal, gives 1.
                Assert.Equal(0, kos("SinamaKos", null));
                Assert.Equal(0, kos("SinamaKos", Path.Combine(_klasor, "AYAK.SLDPRT")));
                Assert.Equal(1, kos("SinamaKos", Path.Combine(_klasor, "MIL.SLDPRT")));
            }
            finally { Console.SetOut(konsol); }
        }

        [Fact]
        public void Isitma_SolidWorksu_acar_bosta_kapatma_kapatir_eski_is_klasorleri_temizlenir()
        {
            // Isit opens SolidWorks before any job, and the loop waits for warm-up and any work to
            // end before Bagli is checked.
            SolidWorksService.Isit(SettingsManager.Ayar);
            Stopwatch sure = Stopwatch.StartNew();
            while (SolidWorksService.IsitmeSuruyor || SolidWorksService.Mesgul) { Assert.True(sure.Elapsed.TotalSeconds < 30); Thread.Sleep(20); }
            Assert.True(SolidWorksService.Bagli);
            // An idle close with 0 minutes shuts SolidWorks straight away, and the loop waits for
            // Bagli to drop.
            SolidWorksService.BostaKapatmayiPlanla(0);
            while (SolidWorksService.Bagli) { Assert.True(sure.Elapsed.TotalSeconds < 30); Thread.Sleep(20); }

            string eski = Path.Combine(SettingsManager.Ayar.JobsRoot, "JOB-20200101-000000-001");
            string yeni = Path.Combine(SettingsManager.Ayar.JobsRoot, "JOB-20991231-000000-001");
            Directory.CreateDirectory(eski);
            Directory.CreateDirectory(yeni);
            // Only the folder last written 8 days ago passes the default 7-day retention, so
            // cleanup removes exactly one folder.
            Directory.SetLastWriteTime(eski, DateTime.Now.AddDays(-8));
            Assert.Equal(1, JobService.EskiIsleriTemizle());
            Assert.False(Directory.Exists(eski));
            Assert.True(Directory.Exists(yeni));
        }
    }
}
