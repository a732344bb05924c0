/*
 * Entry point with three modes picked from the first argument: --cevir runs a windowless
 * conversion and exits with a process code, --test runs an end-to-end check, and otherwise the
 * window UI starts under a single-instance mutex. The Birim.Sigorta result is taken before any
 * mode, and a non-null value stops each of them. Both windowless modes create a job with
 * JobService.Olustur, subscribe to JobService.Degisti, call Baslat and block on a ManualResetEvent
 * until that job's Bitti is true. They then map COMPLETED or COMPLETED_WITH_WARNINGS to 0 and
 * everything else to 1.
 */
using System;
using System.Windows.Forms;
using TelreTix.Arayuz;
using TelreTix.Infrastructure;
using DalveDor.Cekirdek;
using Seer.Ortak;

namespace TelreTix
{
    internal static class Program
    {
        /// <summary>
        /// The Local\ prefix puts the named mutex in the session namespace, so the single-instance
        /// check is per user session.
        /// </summary>
        private const string TekOrnekAdi     = @"Local\TelreTix-3B5F4E8A";
        /// <summary>--cevir kipinin kendi kilidi: aynı anda iki çevirme koşmasın.</summary>
        private const string CevirKilidiAdi  = @"Local\TelreTix-Cevir-3B5F4E8A";

        [STAThread]
        static void Main(string[] args)
        {
            Kultur.Kilitle();
            // Sayı biçimlendirme sigortası: kültür katmanı bozuksa bu oturumda DXF üretilmez.
            string kulturSigorta = Birim.Sigorta();
            // --cevir is handled before the single-instance mutex, so it can run while the UI is
            // open; it uses CevirKilidiAdi instead.
            if (args.Length > 0 && string.Equals(args[0], "--cevir", StringComparison.OrdinalIgnoreCase))
            {
                // Starts at 1, so a blown fuse or any exception ends the process with exit code 1.
                int kod = 1;
                try { kod = kulturSigorta != null ? 1 : CevirKos(args); }
                catch (Exception ex) { try { Log.Hata("Çevir: beklenmeyen hata", ex); } catch { } }
                // Runs on every --cevir outcome, with errors swallowed so Environment.Exit is
                // always reached.
                try { TelreTix.Services.SolidWorksService.Durdur(); } catch { }
                Environment.Exit(kod);
                return;
            }
            // createdNew (birinci) is false when the name already exists in another process. The
            // mutex is held until the using block disposes it after the UI closes.
            using (var tekOrnek = new System.Threading.Mutex(true, TekOrnekAdi, out bool birinci))
            {
                if (!birinci)
                {
                    MessageBox.Show("BelvaNix Connector zaten çalışıyor (sistem tepsisine bakın).",
                        "BelvaNix Connector", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Settings must load before Log.Baslat because the log root comes from them.
                SettingsManager.Yukle();
                Log.Baslat(SettingsManager.Ayar.LogsRoot);
                Log.KonsolYonlendir();
                Log.Bilgi("══════════ BelvaNix Connector " + AgentSettings.AgentVersion + " başlıyor ══════════");
                Log.Bilgi(SettingsManager.SonYuklemeNotu);
                Log.Bilgi(Kultur.DurumMetni());
                // The fuse failure is logged here, once logging exists; the message box and return
                // follow after the handlers are registered.
                if (kulturSigorta != null)
                {
                    Log.Hata("Birim sigortası: " + kulturSigorta + " — DXF üretimi güvenli değil, uygulama kapatılıyor.");
                }

                // Both handlers only log, and they are attached before any mode that runs jobs or
                // the form.
                System.Windows.Forms.Application.ThreadException += (s, e) => Log.Hata("Arayüz iş parçacığında yakalanmamış hata", e.Exception);
                AppDomain.CurrentDomain.UnhandledException       += (s, e) => Log.Hata("Yakalanmamış hata: " + (e.ExceptionObject == null ? "?" : e.ExceptionObject.ToString()));

                // Returns before --test or the UI, so nothing is converted in this session.
                if (kulturSigorta != null)
                {
                    MessageBox.Show("Sayı biçimlendirme sigortası düştü:\n" + kulturSigorta,
                        "BelvaNix Connector", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Uçtan uca sınama kipi:
                //   --test <montaj.SLDASM>   bağlantı testi + dosyanın DXF'i
                //   --test                   yalnızca bağlantı testi
                if (args.Length > 0 && string.Equals(args[0], "--test", StringComparison.OrdinalIgnoreCase))
                {
                    // The exit code is passed through Environment.ExitCode because Main returns
                    // void.
                    Environment.ExitCode = SinamaKos(args.Length > 1 ? args[1] : null);
                    TelreTix.Services.SolidWorksService.Durdur();
                    return;
                }

                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                // These flags are matched anywhere in args, case-insensitively. If both --gelismis
                // and --basit are given, --gelismis wins; with neither, zorlaEk stays null.
                bool tepsidenBasla = Array.Exists(args, a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));
                bool? zorlaEk = null;
                if (Array.Exists(args, a => string.Equals(a, "--gelismis", StringComparison.OrdinalIgnoreCase)))
                    zorlaEk = true;
                else if (Array.Exists(args, a => string.Equals(a, "--basit", StringComparison.OrdinalIgnoreCase)))
                    zorlaEk = false;
                // Blocks until the form's message loop ends; the closing log line and the mutex
                // disposal follow.
                System.Windows.Forms.Application.Run(new AnaForm(tepsidenBasla, zorlaEk));
                Log.Bilgi("BelvaNix Connector kapandı.");
            }
        }

        /// <summary>--test kipi. Yol verilmezse yalnız SolidWorks bağlantısı sınanır.</summary>
        private static int SinamaKos(string sldasm)
        {
            // Without an installation or COM registration, the check fails with 1 before anything
            // is started.
            Models.SolidWorksInfo info = TelreTix.Services.SolidWorksDetector.Tespit();
            if (!info.Kurulu || !info.ComKaydiVar)
            {
                Log.Hata("Sınama: " + info.Mesaj);
                return 1;
            }

            var bitti = new System.Threading.ManualResetEvent(false);
            Models.SolidWorksTestSonucu test = null;
            // The callback stores the result and signals; the first argument is true only when no
            // file was given.
            TelreTix.Services.SolidWorksService.BaglantiTesti(sldasm == null, t => { test = t; bitti.Set(); });
            if (!bitti.WaitOne(TimeSpan.FromMinutes(5)))
            {
                Log.Hata("Sınama: SolidWorks başlatma testi 5 dakikada bitmedi.");
                return 1;
            }
            // test is non-null here because the event is set only after the callback assigns it.
            if (!test.ApiHazir)
            {
                Log.Hata("Sınama: API hazır değil [" + test.HataKodu + "] " + test.Hata);
                return 1;
            }
            if (sldasm == null) return 0;

            Models.ConversionJob is_;
            try
            {
                // Only a .SLDPRT suffix (any case) selects the part action; any other path, e.g.
                // "x.step", is treated as an assembly.
                Models.JobAction kip = sldasm.EndsWith(".SLDPRT", StringComparison.OrdinalIgnoreCase)
                    ? Models.JobAction.SLDPRT_TO_DXF : Models.JobAction.SLDASM_TO_DXF;
                is_ = TelreTix.Services.JobService.Olustur(kip, sldasm);
            }
            catch (Exception ex)
            {
                Log.Hata("Sınama: iş oluşturulamadı — " + ex.Message);
                return 1;
            }
            // The event is still set from the connection test; without Reset, the wait below would
            // return at once.
            bitti.Reset();
            // Subscribed before Baslat so a job that finishes quickly is not missed;
            // ReferenceEquals ignores events from other jobs.
            TelreTix.Services.JobService.Degisti += (j, not) => { if (ReferenceEquals(j, is_) && j.Bitti) bitti.Set(); };
            TelreTix.Services.JobService.Baslat(is_);
            if (!bitti.WaitOne(TimeSpan.FromMinutes(60)))
            {
                Log.Hata("Sınama: iş 60 dakikada bitmedi.");
                return 1;
            }
            Log.Bilgi("Sınama bitti: " + is_.JobId + " " + is_.Durum + " → " + is_.Klasor);
            return is_.Durum == Models.JobStatus.COMPLETED || is_.Durum == Models.JobStatus.COMPLETED_WITH_WARNINGS
                ? 0 : 1;
        }

        /// <summary>--cevir kipi: montajdan iş oluşturur, çıktı DXF ve teknik PDF'leri
        /// hedef klasörün DXF/ ve PDF/ alt klasörlerine kopyalar. Pencere açılmaz.</summary>
        private static int CevirKos(string[] args)
        {
            // This path skips Main's settings and log setup, so it does its own.
            SettingsManager.Yukle();
            // Çevirme işleri ve günlükleri ayrı "cevir" alt klasörlerine yazılır.
            string ustLog = SettingsManager.Ayar.LogsRoot;
            string ustIs  = SettingsManager.Ayar.JobsRoot;
            // Changed in memory only, before any job is created, so jobs land under a "cevir"
            // subfolder, e.g. X becomes X\cevir; logs get the same treatment.
            SettingsManager.Ayar.JobsRoot = System.IO.Path.Combine(ustIs, "cevir");
            Log.Baslat(System.IO.Path.Combine(ustLog, "cevir"));
            Log.KonsolYonlendir();
            Log.Bilgi("══════════ BelvaNix Connector " + AgentSettings.AgentVersion + " — komut kipi (--cevir) ══════════");
            if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
            {
                Log.Hata("Çevir: montaj yolu verilmedi. Kullanım: --cevir <montaj.SLDASM> [hedef klasör]");
                return 1;
            }
            // Whitespace is trimmed first, then quotes, then the path is resolved against the
            // current directory. Without a second path, output goes next to the assembly.
            string sldasm  = System.IO.Path.GetFullPath(args[1].Trim().Trim('"'));
            string hedef   = args.Length > 2 && !string.IsNullOrWhiteSpace(args[2])
                ? System.IO.Path.GetFullPath(args[2].Trim().Trim('"'))
                : System.IO.Path.GetDirectoryName(sldasm);
            Log.Bilgi("Çevir: " + sldasm + " → " + hedef);

            // Süreçler arası kilit: aynı anda yalnız bir çevirme koşar.
            using (var cevirKilidi = new System.Threading.Mutex(false, CevirKilidiAdi))
            {
                // An AbandonedMutexException means the previous holder exited without releasing;
                // WaitOne still grants ownership, so it counts as acquired.
                bool kilitAlindi;
                try { kilitAlindi = cevirKilidi.WaitOne(TimeSpan.FromMinutes(90)); }
                catch (System.Threading.AbandonedMutexException) { kilitAlindi = true; }
                if (!kilitAlindi)
                {
                    Log.Hata("Çevir: önceki çevirme 90 dakikada bitmedi, vazgeçildi.");
                    return 1;
                }
                // The finally releases the lock on every return below, as well as on exceptions.
                try
                {
                Models.ConversionJob is_;
                // Cleanup failures are ignored so they never block the conversion.
                try { TelreTix.Services.JobService.EskiIsleriTemizle(); } catch { }

                Models.SolidWorksInfo swInfo = TelreTix.Services.SolidWorksDetector.Tespit();
                if (!swInfo.Kurulu || !swInfo.ComKaydiVar)
                {
                    Log.Hata("Çevir: " + swInfo.Mesaj);
                    return 1;
                }

                // Always the assembly action here, whatever the file extension.
                try { is_ = TelreTix.Services.JobService.Olustur(Models.JobAction.SLDASM_TO_DXF, sldasm); }
                catch (Exception ex) { Log.Hata("Çevir: iş oluşturulamadı — " + ex.Message); return 1; }
                // --pdfsiz verilmezse teknik PDF'ler de istenir.
                is_.PdfIstendi = !Array.Exists(args, a => string.Equals(a, "--pdfsiz", StringComparison.OrdinalIgnoreCase));

                // Subscribed before Baslat for the same reason as in SinamaKos.
                var bitti = new System.Threading.ManualResetEvent(false);
                TelreTix.Services.JobService.Degisti += (j, not) => { if (ReferenceEquals(j, is_) && j.Bitti) bitti.Set(); };
                TelreTix.Services.JobService.Baslat(is_);
                if (!bitti.WaitOne(TimeSpan.FromMinutes(120)))
                {
                    Log.Hata("Çevir: iş 120 dakikada bitmedi.");
                    return 1;
                }
                if (is_.Durum != Models.JobStatus.COMPLETED && is_.Durum != Models.JobStatus.COMPLETED_WITH_WARNINGS)
                {
                    Log.Hata("Çevir: iş " + is_.Durum + " — " + is_.HataKodu + " " + is_.Hata);
                    return 1;
                }

                // job.txt is written on the SolidWorks queue just after the final status: the copy
                // below waits until that job has left the queue.
                var ozetYazildi = new System.Threading.ManualResetEvent(false);
                SwIsKuyrugu.Calistir(() => ozetYazildi.Set());
                // After one minute, copying goes on even if the marker has not run; the summary is
                // then copied only if it already exists.
                ozetYazildi.WaitOne(TimeSpan.FromMinutes(1));
                // Layout read from the job folder: DXFs in "dxf", PDFs in "dxf/teknik", top level
                // only.
                string dxfKaynak   = System.IO.Path.Combine(is_.Klasor, "dxf");
                string pdfKaynak   = System.IO.Path.Combine(dxfKaynak, "teknik");
                string dxfHedef    = System.IO.Path.Combine(hedef, "DXF");
                string pdfHedef    = System.IO.Path.Combine(hedef, "PDF");
                int dxfSayi = 0, pdfSayi = 0;
                System.IO.Directory.CreateDirectory(dxfHedef);
                // If the dxf folder is missing, GetFiles throws; the finally releases the lock and
                // Main's catch leaves exit code 1.
                foreach (string dosya in System.IO.Directory.GetFiles(dxfKaynak, "*.dxf", System.IO.SearchOption.TopDirectoryOnly))
                {
                    // Same-named files from earlier runs are replaced.
                    System.IO.File.Copy(dosya, System.IO.Path.Combine(dxfHedef, System.IO.Path.GetFileName(dosya)), overwrite: true);
                    dxfSayi++;
                }
                // _acilim PDF'leri kopyalanmaz; PDF/ klasörü yalnız kopyalanacak PDF varsa oluşur.
                if (System.IO.Directory.Exists(pdfKaynak))
                    foreach (string pdf in System.IO.Directory.GetFiles(pdfKaynak, "*.pdf", System.IO.SearchOption.TopDirectoryOnly))
                    {
                        // Example: "p1_acilim.pdf" is skipped, while "p1.pdf" is copied.
                        if (System.IO.Path.GetFileNameWithoutExtension(pdf).EndsWith("_acilim", StringComparison.OrdinalIgnoreCase))
                            continue;
                        System.IO.Directory.CreateDirectory(pdfHedef);
                        System.IO.File.Copy(pdf, System.IO.Path.Combine(pdfHedef, System.IO.Path.GetFileName(pdf)), overwrite: true);
                        pdfSayi++;
                    }
                // The job summary is copied to the target root under a fixed name, replacing any
                // earlier copy.
                string ozetKaynak  = System.IO.Path.Combine(is_.Klasor, "job.txt");
                if (System.IO.File.Exists(ozetKaynak))
                    System.IO.File.Copy(ozetKaynak, System.IO.Path.Combine(hedef, "cevirme-ozeti.txt"), overwrite: true);

                Log.Bilgi("Çevir bitti: " + is_.JobId + " " + is_.Durum + " · " + dxfSayi + " DXF → " + dxfHedef + " · " + pdfSayi + " PDF → " + pdfHedef);
                // Zero copied DXFs counts as failure even when the job status was successful.
                if (dxfSayi == 0) { Log.Hata("Çevir: hedefe hiç DXF kopyalanmadı."); return 1; }
                return 0;
                }
                finally { try { cevirKilidi.ReleaseMutex(); } catch { } }
            }
        }
    }
}
