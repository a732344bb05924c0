/*
 * Keeps an in-process list of conversion jobs and drives each one from creation to a final status.
 * Olustur validates the input, assigns an id and a working folder and registers the job. Baslat
 * queues Yurut on SolidWorksService; Yurut dispatches on the action, runs the export and maps its
 * result to a status through SonucuDegerlendir. Every status change passes through Durum, which
 * logs it and raises Degisti, and Yurut always ends by writing a job.txt summary. The list and
 * counter are shared under _kilit, while job fields are set without it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TelreTix.Infrastructure;
using TelreTix.Models;

namespace TelreTix.Services
{
    static class JobService
    {
        static readonly object _kilit = new object();
        static readonly List<ConversionJob> _isler = new List<ConversionJob>();
        /// <summary>
        /// Incremented for every job in this process and never reset, so two jobs created in the
        /// same second still get distinct ids.
        /// </summary>
        static int _sayac;

        public static event Action<ConversionJob, string> Degisti;

        public static IList<ConversionJob> Isler
        {
            // Returns a copy taken under the lock, so callers can iterate while jobs are being
            // added.
            get { lock (_kilit) return _isler.ToArray(); }
        }

        /// <summary>
        /// Returns the first unfinished job that has left WAITING, in creation order. It is null
        /// when every job is finished or still waiting.
        /// </summary>
        public static ConversionJob AktifIs
        {
            get
            {
                lock (_kilit)
                    return _isler.FirstOrDefault(i => !i.Bitti && i.Durum != JobStatus.WAITING);
            }
        }

        public static string JobsRoot
        {
            get { return SettingsManager.Ayar.JobsRoot; }
        }

        public static ConversionJob Olustur(JobAction eylem, string girdiYolu)
        {
            // Rejects numeric values cast to JobAction that name no member.
            if (!Enum.IsDefined(typeof(JobAction), eylem))
                throw new ArgumentException("Tanımsız eylem: " + eylem);

            // Only the two DXF actions take an input file; the others run with an empty GirdiYolu.
            string girdi = "";
            if (eylem == JobAction.SLDASM_TO_DXF || eylem == JobAction.SLDPRT_TO_DXF)
            {
                if (string.IsNullOrWhiteSpace(girdiYolu))
                    throw new ArgumentException("Girdi dosyası verilmedi.");
                // Surrounding spaces and double quotes are stripped, so a pasted quoted path
                // works; a relative path resolves against the current directory.
                girdi = Path.GetFullPath(girdiYolu.Trim().Trim('"'));
                // The extension is compared upper-cased, so .sldprt and .SLDPRT both pass. No
                // extension gives an empty string, reported as (uzantısız).
                string uz = Path.GetExtension(girdi).ToUpperInvariant();
                string bekle = eylem == JobAction.SLDASM_TO_DXF ? ".SLDASM" : ".SLDPRT";
                if (uz != bekle) throw new ArgumentException("Bu eylem için " + bekle + " bekleniyor, gelen: " + (uz == "" ? "(uzantısız)" : uz));
                // All checks throw before the job is registered, so bad input leaves nothing in
                // the list.
                if (!File.Exists(girdi)) throw new FileNotFoundException("Girdi dosyası bulunamadı: " + girdi);
            }

            var is_ = new ConversionJob { Action = eylem, GirdiYolu = girdi };
            lock (_kilit)
            {
                _sayac++;
                // Ids take the form JOB-yyyyMMdd-HHmmss-NNN. The counter is padded to three
                // digits, so the 7th job ends in -007 and the 1000th in -1000.
                is_.JobId = "JOB-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                            + "-" + _sayac.ToString("D3", CultureInfo.InvariantCulture);
                is_.Klasor = Path.Combine(JobsRoot, GuvenliKlasorAdi(is_.JobId));
                _isler.Add(is_);
            }
            Directory.CreateDirectory(is_.Klasor);
            Log.Bilgi(is_.JobId + " oluşturuldu: " + is_.Action + (girdi != "" ? " ← " + girdi : ""));
            Bildir(is_, "oluşturuldu");
            return is_;
        }

        static string GuvenliKlasorAdi(string ad)
        {
            // Replaces each character not allowed in a file name with '_'. Ids built by Olustur
            // contain none of them and pass through unchanged.
            foreach (char c in Path.GetInvalidFileNameChars()) ad = ad.Replace(c, '_');
            return ad;
        }

        /// <summary>İşi SolidWorks iş parçacığı kuyruğuna ekler (UI’yı dondurmadan sırayla çalışır).</summary>
        public static void Baslat(ConversionJob is_)
        {
            // Finished jobs are ignored. RECEIVED is set on the calling thread before queuing, so
            // listeners see it at once and Iptal can still cancel the job while it waits.
            if (is_ == null || is_.Bitti) return;
            Durum(is_, JobStatus.RECEIVED, null);
            SolidWorksService.Calistir(() => Yurut(is_));
        }

        /// <summary>
        /// Cancelling only sets a flag. A job that the worker has not started yet is marked CANCELLED
        /// at once.
        /// A running job sees the flag in the export callback and again in SonucuDegerlendir, so
        /// the current part finishes first.
        /// </summary>
        public static void Iptal(ConversionJob is_)
        {
            if (is_ == null || is_.Bitti) return;
            is_.IptalIstendi = true;
            Log.Uyari(is_.JobId + " için iptal istendi (sürmekte olan parça bitince durur).");
            // Yurut stamps BaslamaZamani before it reads the flag, so a started job is left to it.
            if ((is_.Durum == JobStatus.WAITING || is_.Durum == JobStatus.RECEIVED) && is_.BaslamaZamani == null)
                Durum(is_, JobStatus.CANCELLED, "Kullanıcı iptal etti.");
        }

        static void Yurut(ConversionJob is_)
        {
            // Stamped before anything else, which is how Iptal tells a started job from a queued
            // one.
            is_.BaslamaZamani = DateTime.Now;
            Log.Bilgi(is_.JobId + " received (" + is_.Action + ")");
            try
            {
                // This second check catches a cancel that arrived while the job sat in the queue.
                if (is_.IptalIstendi) { Durum(is_, JobStatus.CANCELLED, "Kullanıcı iptal etti."); return; }
                switch (is_.Action)
                {
                    // Both query actions share one check-and-connect path.
                    case JobAction.CHECK_SOLIDWORKS:
                    case JobAction.GET_SOLIDWORKS_VERSION:
                        SolidWorksKontrol(is_);
                        break;
                    case JobAction.SLDASM_TO_DXF:
                        MontajDonustur(is_);
                        break;
                    case JobAction.SLDPRT_TO_DXF:
                        ParcaDonustur(is_);
                        break;
                    default:
                        Hata(is_, "UNSUPPORTED_ACTION", "Eylem beyaz listede değil: " + is_.Action);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Hata(is_.JobId + " çöktü", ex);
                // Any exception from an action becomes a FAILED job with code EXCEPTION instead of
                // reaching the worker.
                Hata(is_, "EXCEPTION", ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // Runs for every outcome, cancel and failure included; a 12.34 s run is logged as
                // "12.3 sn". If the summary cannot be written, only a warning is logged.
                is_.BitisZamani = DateTime.Now;
                Log.Bilgi(is_.JobId + " " + is_.Durum
                          + (is_.BaslamaZamani != null
                             ? " (" + (is_.BitisZamani - is_.BaslamaZamani).Value.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " sn)"
                             : ""));
                try { YurutmeOzetiYaz(is_); }
                catch (Exception oe) { Log.Uyari("İş özeti yazılamadı: " + oe.Message); }
            }
        }

        // ---------------------------------------------------------------- eylemler

        static void SolidWorksKontrol(ConversionJob is_)
        {
            Durum(is_, JobStatus.STARTING_SOLIDWORKS, null);
            SolidWorksInfo tespit = SolidWorksDetector.Tespit();
            // Installation and COM registration are checked before any live connection; each
            // missing piece fails with its own code and the detector's message.
            if (!tespit.Kurulu) { Hata(is_, "SOLIDWORKS_NOT_INSTALLED", tespit.Mesaj); return; }
            if (!tespit.ComKaydiVar) { Hata(is_, "COM_NOT_REGISTERED", tespit.Mesaj); return; }

            // The result is attached before the connection test, so job.txt names the output
            // folder even when the test fails.
            var sonuc = new ConversionResult { MontajAdi = tespit.Ad, CiktiKlasoru = is_.Klasor };
            is_.Sonuc = sonuc;
            SolidWorksTestSonucu test = SolidWorksService.BaglantiTestiDogrudan(
                SettingsManager.Ayar.CloseSolidWorksAfterJob);
            // An empty error code from the test falls back to SOLIDWORKS_API_ERROR.
            if (!test.ApiHazir) { Hata(is_, test.HataKodu == "" ? "SOLIDWORKS_API_ERROR" : test.HataKodu, test.Hata); return; }
            sonuc.MontajAdi = test.Ad + " (" + test.RevizyonNo + ")";
            Durum(is_, JobStatus.COMPLETED, test.Ad);
        }

        static void MontajDonustur(ConversionJob is_)
        {
            Durum(is_, JobStatus.STARTING_SOLIDWORKS, null);
            AgentSettings ayar = SettingsManager.Ayar;
            Durum(is_, JobStatus.OPENING_ASSEMBLY, Path.GetFileName(is_.GirdiYolu));

            string dxfKlasoru = Path.Combine(is_.Klasor, "dxf");
            // A per-job PDF choice, when set, overrides the global ProducePdf setting.
            bool pdf = is_.PdfIstendi ?? ayar.ProducePdf;
            // Closes right after the export only when closing is on and no idle delay is set. With
            // CloseSolidWorksAfterJob on and an idle time of 10, this is false and the close is
            // scheduled 10 minutes out below. With closing off, neither happens.
            bool solidworksiKapat = ayar.CloseSolidWorksAfterJob && !(ayar.SolidWorksIdleCloseMinutes > 0);
            ConversionResult sonuc = DxfExportService.MontajdanHamDxfUret(is_.GirdiYolu, dxfKlasoru, pdf, solidworksiKapat,
                (i, toplam, ad) =>
                {
                    // The exporter reports i = 0 once with the part count, then i from 1 upward
                    // per part. The status switches to EXPORTING_DXF only at the first part; later
                    // parts just notify listeners.
                    if (i == 0)
                        Durum(is_, JobStatus.SCANNING_COMPONENTS, toplam + " parça");
                    else
                    {
                        if (i == 1) Durum(is_, JobStatus.EXPORTING_DXF, null);
                        Bildir(is_, i + "/" + toplam + " " + ad);
                    }
                },
                () => is_.IptalIstendi);
            is_.Sonuc = sonuc;
            if (ayar.CloseSolidWorksAfterJob && !solidworksiKapat)
                SolidWorksService.BostaKapatmayiPlanla(ayar.SolidWorksIdleCloseMinutes);
            SonucuDegerlendir(is_, sonuc);
        }

        static void ParcaDonustur(ConversionJob is_)
        {
            Durum(is_, JobStatus.STARTING_SOLIDWORKS, null);
            AgentSettings ayar = SettingsManager.Ayar;
            Durum(is_, JobStatus.EXPORTING_DXF, Path.GetFileName(is_.GirdiYolu));

            bool solidworksiKapat = ayar.CloseSolidWorksAfterJob && !(ayar.SolidWorksIdleCloseMinutes > 0);
            bool pdf = is_.PdfIstendi ?? ayar.ProducePdf;
            // Same flow as the assembly path but without progress or cancel callbacks, so a cancel
            // is seen only after the part finishes.
            ConversionResult sonuc = DxfExportService.ParcadanHamDxfUret(is_.GirdiYolu, Path.Combine(is_.Klasor, "dxf"), pdf, solidworksiKapat);
            is_.Sonuc = sonuc;
            if (ayar.CloseSolidWorksAfterJob && !solidworksiKapat)
                SolidWorksService.BostaKapatmayiPlanla(ayar.SolidWorksIdleCloseMinutes);
            SonucuDegerlendir(is_, sonuc);
        }

        static void SonucuDegerlendir(ConversionJob is_, ConversionResult s)
        {
            if (is_.IptalIstendi) { Durum(is_, JobStatus.CANCELLED, "Kullanıcı iptal etti."); return; }

            // Missing references are always recorded on the job. They fail it unless
            // ContinueOnMissingReference is on.
            var eksikler = s.EksikDosyalar;
            if (eksikler.Count > 0)
            {
                is_.EksikDosyalar.AddRange(eksikler);
                if (!SettingsManager.Ayar.ContinueOnMissingReference)
                {
                    Hata(is_, "MISSING_REFERENCE", "Montajın " + eksikler.Count + " parça referansı bulunamadı: "
                            + string.Join(", ", eksikler));
                    return;
                }
            }
            // An exporter error counts as failure only when no DXF came out; with some output, it
            // only downgrades the result to warnings.
            if (s.Hata != null && s.Uretilen == 0) { Hata(is_, "CONVERSION_FAILED", s.Hata); return; }
            // Separates the case where every part was skipped as not sheet metal. Toplam 5,
            // SacDegil 5, Uretilen 0 gives NO_SHEET_METAL, while Toplam 5, SacDegil 3, Hatali 2
            // gives NO_DXF.
            if (s.Uretilen == 0 && s.Toplam > 0 && s.SacDegil == s.Toplam)
            {
                Hata(is_, "NO_SHEET_METAL", "Montajda sac metal parça yok (" + s.Toplam + " parça, hepsi sac değil).");
                return;
            }
            if (s.Uretilen == 0)
            {
                Hata(is_, "NO_DXF", "Hiç DXF üretilemedi (" + s.Hatali + " hatalı, " + s.SacDegil + " sac değil).");
                return;
            }
            // For example, Toplam 10, Uretilen 7, Hatali 1, SacDegil 2 ends
            // COMPLETED_WITH_WARNINGS with the note "7 DXF, 1 hatalı, 2 sac değil". Skipped
            // non-sheet parts alone do not make the result partial.
            bool kismi = s.Hatali > 0 || eksikler.Count > 0 || s.Hata != null;
            Durum(is_, kismi ? JobStatus.COMPLETED_WITH_WARNINGS : JobStatus.COMPLETED,
                  s.Uretilen + " DXF" + (s.Hatali > 0 ? ", " + s.Hatali + " hatalı" : "") + (s.SacDegil > 0 ? ", " + s.SacDegil + " sac değil" : ""));
        }

        // ----------------------------------------------------------------- durumlar

        static void Hata(ConversionJob is_, string kod, string mesaj)
        {
            // Code and message are stored before the status change, so listeners notified through
            // Durum already see them.
            is_.HataKodu = kod;
            is_.Hata = mesaj;
            Log.Hata(is_.JobId + " FAILED [" + kod + "] " + mesaj);
            Durum(is_, JobStatus.FAILED, mesaj);
        }

        static void Durum(ConversionJob is_, JobStatus yeni, string not)
        {
            // The single place where status changes: each transition is logged and announced on
            // the thread that makes it.
            is_.Durum = yeni;
            Log.Bilgi(is_.JobId + " → " + yeni + (string.IsNullOrEmpty(not) ? "" : " · " + not));
            Bildir(is_, not);
        }

        static void Bildir(ConversionJob is_, string not)
        {
            var d = Degisti;
            if (d != null)
            {
                // A failing listener is logged and ignored, so it cannot abort the job.
                try { d(is_, not); }
                catch (Exception ex) { Log.Uyari("Durum dinleyicisi hata verdi: " + ex.Message); }
            }
        }

        static void YurutmeOzetiYaz(ConversionJob is_)
        {
            var sb = new StringBuilder();
            sb.AppendLine("JobId      : " + is_.JobId);
            sb.AppendLine("Action     : " + is_.Action);
            sb.AppendLine("Status     : " + is_.Durum);
            sb.AppendLine("Input      : " + is_.GirdiYolu);
            sb.AppendLine("Started    : " + (is_.BaslamaZamani != null ? is_.BaslamaZamani.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : ""));
            sb.AppendLine("Finished   : " + (is_.BitisZamani != null ? is_.BitisZamani.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : ""));
            if (is_.HataKodu != "") sb.AppendLine("Error      : " + is_.HataKodu + " — " + is_.Hata);
            if (is_.EksikDosyalar.Count > 0) sb.AppendLine("Missing    : " + string.Join("; ", is_.EksikDosyalar));
            ConversionResult s = is_.Sonuc;
            if (s != null)
            {
                sb.AppendLine("Parts      : " + s.Toplam + " (üretildi " + s.Uretilen + ", sac değil " + s.SacDegil + ", hatalı " + s.Hatali + ")");
                sb.AppendLine("Duration   : " + s.SureSn.ToString("0.0", CultureInfo.InvariantCulture) + " sn");
                // Thickness is printed only when positive, with up to two decimals, so 1.5 shows
                // as "1.5 mm" and 2 as "2 mm".
                foreach (PartResult r in s.Kayitlar)
                    sb.AppendLine("  " + r.Ad + " x" + r.Adet + " | " + r.Durum + (r.KalinlikMm > 0 ? " | " + r.KalinlikMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm" : "") + (r.DxfYolu != null ? " | " + Path.GetFileName(r.DxfYolu) : "") + (r.Not != null ? " | " + r.Not : ""));
            }
            // Overwrites job.txt in the job folder, written as UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(is_.Klasor, "job.txt"), sb.ToString(), new UTF8Encoding(false));
        }

        // --------------------------------------------------------------- temizlik/eski

        /// <summary>RetentionDays değerinden eski iş klasörlerini siler (çalışanlara dokunmaz).</summary>
        public static int EskiIsleriTemizle()
        {
            int gun = SettingsManager.Ayar.JobRetentionDays;
            // A retention of zero or less turns cleanup off.
            if (gun <= 0 || !Directory.Exists(JobsRoot)) return 0;
            int silinen = 0;
            DateTime sinir = DateTime.Now.AddDays(-gun);
            // Only folders named JOB-* are considered, so other content in JobsRoot is left alone.
            foreach (string klasor in Directory.GetDirectories(JobsRoot, "JOB-*"))
            {
                // Each folder is handled on its own; a failure is logged and the loop moves on.
                try
                {
                    var dz = new DirectoryInfo(klasor);
                    // Age is judged by the folder's last write time. With 7 days, a folder last
                    // written 8 days ago is deleted and one from 6 days ago is kept.
                    if (dz.LastWriteTime > sinir) continue;
                    bool calisiyor;
                    // Folders still owned by an unfinished job in memory are kept however old; the
                    // path match ignores case.
                    lock (_kilit) calisiyor = _isler.Any(i => !i.Bitti && string.Equals(i.Klasor, klasor, StringComparison.OrdinalIgnoreCase));
                    if (calisiyor) continue;
                    dz.Delete(true);
                    silinen++;
                }
                catch (Exception ex) { Log.Uyari("Eski iş klasörü silinemedi (" + klasor + "): " + ex.Message); }
            }
            if (silinen > 0) Log.Bilgi(silinen + " eski iş klasörü temizlendi (" + gun + " günden eski).");
            return silinen;
        }
    }
}
