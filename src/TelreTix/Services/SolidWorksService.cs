/*
 * Front end for SolidWorks work. It submits COM actions to the SwIsKuyrugu queue and reads
 * connection state from SwBaglanti. It can warm SolidWorks up ahead of a job by connecting and
 * opening, then closing, a drawing from the default template. It also keeps a one-shot idle timer
 * that closes SolidWorks after a configured number of minutes without work, and runs a connection
 * test that returns a SolidWorksTestSonucu. Calistir disarms the idle timer before queuing work,
 * and Isit's completion callback or BostaKapatmayiPlanla arms it. Each tick re-checks the queue
 * and defers itself by a minute while work remains.
 */
using System;
using System.Diagnostics;
using System.Threading;
using TelreTix.Infrastructure;
using TelreTix.Models;

namespace TelreTix.Services
{
    /// <summary>
    /// Connector'ün SolidWorks arayüzü. Tüm SolidWorks COM çağrıları
    /// <c>SwIsKuyrugu</c> üzerinden sırayla çalışır; ortak SolidWorks oturumu
    /// <c>SwBaglanti</c> üzerinden paylaşılır.
    /// </summary>
    static class SolidWorksService
    {
        /// <summary>İş kuyruğunda şu an bir iş çalışıyor mu.</summary>
        public static bool Mesgul
        {
            get { return DalveDor.Cekirdek.SwIsKuyrugu.Mesgul; }
        }

        /// <summary>Sırada bekleyen iş sayısı.</summary>
        public static int Bekleyen
        {
            get { return DalveDor.Cekirdek.SwIsKuyrugu.Bekleyen; }
        }

        /// <summary>SolidWorks zaten açık mı? Yalnız görünüm/açıklama için — YENİ BAŞLATMA yapmaz.</summary>
        public static bool Bagli
        {
            get { return DalveDor.Cekirdek.SwBaglanti.BagliMi; }
        }

        /// <summary>
        /// Disarming first keeps an idle close from firing while this job waits in the queue.
        /// </summary>
        public static void Calistir(Action is_, Action bitince = null)
        {
            // Yeni iş geldi: boşta kapatma zamanlayıcısı iptal
            BostaKapatmayiIptalEt();
            DalveDor.Cekirdek.SwIsKuyrugu.Calistir(is_, bitince);
        }

        // ---- Dosya seçilince SolidWorks'ü ısıt (arka plan) ----------------
        // SolidWorks iş gelmeden önce açılır ve çizim modülü yüklenir; böylece
        // asıl iş geldiğinde bağlantı hazır olur.
        static Timer _bostaZamanlayici;
        /// <summary>
        /// Used only in the log message when the idle close fires.
        /// </summary>
        static int _bostaDakika;          // boşta kapatma süresi (log için)
        /// <summary>
        /// volatile because it is set by the caller of Isit and cleared inside the queued job.
        /// </summary>
        static volatile bool _isitmeSuruyor;

        /// <summary>Isıtma işi sürüyor mu.</summary>
        public static bool IsitmeSuruyor { get { return _isitmeSuruyor; } }

        public static void Isit(TelreTix.Infrastructure.AgentSettings ayar)
        {
            // Skips when warm-up is disabled, already pending, SolidWorks is connected, busy or
            // has queued work, or the ProgId is not registered.
            if (ayar == null || !ayar.SolidWorksIsit) return;
            if (_isitmeSuruyor || Bagli || Mesgul || Bekleyen > 0) return;   // zaten açık/meşgul/sırada → ısıtmaya gerek yok
            if (DalveDor.Cekirdek.SwBaglanti.ProgIdTipi("SldWorks.Application") == null) return;

            // Set before queuing so a repeated call returns early. The finally inside the job
            // clears it whatever happens.
            _isitmeSuruyor = true;
            Log.Bilgi("SolidWorks ısıtılıyor (dosya seçildi; iş gelmeden açılış + çizim modülü yüklenir)…");
            // Isıtmanın dönüş değeri yok — sonucu IsitmeSuruyor/log'dan izlenir.
            DalveDor.Cekirdek.SwIsKuyrugu.Calistir(
                delegate
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    // -1 marks a phase that was not reached; the log then shows "—" or "atlandı".
                    double acilis = -1.0, cizim = -1.0;
                    try
                    {
                        SolidWorks.Interop.sldworks.ISldWorks app = DalveDor.Cekirdek.SwBaglanti.Baglan();
                        acilis = sw.Elapsed.TotalSeconds;
                        if (app != null)
                        {
                            // Çizim şablonu açılarak çizim modülü önceden yüklenir
                            cizim = CizimModulunuIsit(app) ? sw.Elapsed.TotalSeconds - acilis : -1.0;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Uyari("SolidWorks ısıtma: " + ex.Message);
                    }
                    finally
                    {
                        _isitmeSuruyor = false;
                        Log.Bilgi("SolidWorks ısıtma bitti: açılış " + (acilis >= 0 ? acilis.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " sn" : "—")
                                  + " · çizim modülü " + (cizim >= 0 ? cizim.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " sn" : "atlandı"));
                    }
                },
                // Isıtma bittiğinde sırada iş yoksa boşta kapatma planlanır.
                ()=>
                {
                    // Arms the idle close only if SolidWorks is still connected, nothing is
                    // waiting, CloseSolidWorksAfterJob is on and the minutes are positive. A value
                    // of 0 therefore never reaches BostaKapatmayiPlanla from here, so no immediate
                    // close happens.
                    if (Bagli && Bekleyen == 0 && ayar.CloseSolidWorksAfterJob
                        && ayar.SolidWorksIdleCloseMinutes > 0)
                        BostaKapatmayiPlanla(ayar.SolidWorksIdleCloseMinutes);
                });
        }

        /// <summary>Çizim şablonu açarak ilk çizim geçişinin yükleyeceği modülleri yükler (kaydedilmez, kapatılır).</summary>
        static bool CizimModulunuIsit(SolidWorks.Interop.sldworks.ISldWorks app)
        {
            string sablon = null;
            try { sablon = app.GetUserPreferenceStringValue((int)SolidWorks.Interop.swconst.swUserPreferenceStringValue_e.swDefaultTemplateDrawing); }
            catch { }
            // Returns false without opening anything when the default drawing template setting is
            // empty, unreadable or points to a missing file.
            if (string.IsNullOrWhiteSpace(sablon) || !System.IO.File.Exists(sablon)) return false;

            bool gorunurDegistirildi = false;
            SolidWorks.Interop.sldworks.ModelDoc2 m = null;
            try
            {
                // Drawing documents are hidden while the template opens. Visibility is restored in
                // finally only if hiding succeeded.
                try { app.DocumentVisible(false, (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING); gorunurDegistirildi = true; } catch { }
                // Success only means a document came back. It is closed by its title in finally
                // either way.
                m = app.NewDocument(sablon, (int)SolidWorks.Interop.swconst.swDwgPaperSizes_e.swDwgPaperAsize, 0, 0) as SolidWorks.Interop.sldworks.ModelDoc2;
                return m != null;
            }
            finally
            {
                if (m != null)
                {
                    try { app.CloseDoc(m.GetTitle()); } catch (Exception cx) { Log.Uyari("Isıtma çizimi kapatılamadı: " + cx.Message); }
                }
                if (gorunurDegistirildi) { try { app.DocumentVisible(true, (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING); } catch { } }
            }
        }

        static readonly object _bostaKilit = new object();

        /// <summary>
        /// SolidWorks verilen dakika kadar boş kalırsa kapatılmak üzere zamanlayıcı kurar.
        /// Süre 0 ya da altındaysa hemen kapatır.
        /// </summary>
        public static void BostaKapatmayiPlanla(int dakika)
        {
            if (dakika <= 0) { Kapat(null); return; }
            _bostaDakika = dakika;
            lock (_bostaKilit)
            {
                // The timer is created once and reused. Change re-arms it as one-shot, so each
                // call restarts the countdown, for example 10 minutes → 600000 ms.
                if (_bostaZamanlayici == null)
                    _bostaZamanlayici = new Timer(BostaTik, null, Timeout.Infinite, Timeout.Infinite);
                _bostaZamanlayici.Change(dakika * 60 * 1000, Timeout.Infinite);
            }
            Log.Bilgi("SolidWorks açık bırakıldı — " + dakika + " dk boş kalırsa kapatılacak (SolidWorksIdleCloseMinutes).");
        }

        public static void BostaKapatmayiIptalEt()
        {
            lock (_bostaKilit)
            {
                // Disarms without disposing, so the same timer can be armed again later.
                if (_bostaZamanlayici != null) _bostaZamanlayici.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        static void BostaTik(object _)
        {
            // If SolidWorks is no longer connected, the tick does nothing and the timer stays
            // disarmed.
            if (!Bagli) return;
            if (Mesgul || Bekleyen > 0)
            {
                // Hâlâ iş var — bir dakika sonra yeniden bak
                lock (_bostaKilit)
                {
                    if (_bostaZamanlayici != null) _bostaZamanlayici.Change(60 * 1000, Timeout.Infinite);
                }
                return;
            }
            Log.Bilgi("SolidWorks " + _bostaDakika + " dk boşta kaldı, kapatılıyor.");
            // The close is queued rather than called directly, so it runs in queue order after any
            // job that was already queued.
            DalveDor.Cekirdek.SwIsKuyrugu.Calistir(delegate { DalveDor.Cekirdek.SwBaglanti.Kapat(false); });
        }

        // ---- ARKA PLAN TESTİ ------------------------------------------
        /// <summary>
        /// İş kuyruğu üzerinden API'ye bağlanıp revizyon numarasını okur; sonuç <paramref name="bitince"/> ile döner.
        /// RevisionNumber() metin döner.
        /// </summary>
        public static void BaglantiTesti(bool bitinceKapat, Action<SolidWorksTestSonucu> bitince)
        {
            // The result callback runs inside the queued job, not on the caller's thread.
            DalveDor.Cekirdek.SwIsKuyrugu.Calistir(delegate
            {
                SolidWorksTestSonucu s = BaglantiTestiSTA(bitinceKapat);
                if (bitince != null) bitince(s);
            });
        }

        /// <summary>Aynı testi ÇAĞIRAN thread üzerinde yapar — zaten STA olan durumlar için.</summary>
        public static SolidWorksTestSonucu BaglantiTestiDogrudan(bool bitinceKapat)
        {
            return BaglantiTestiSTA(bitinceKapat);
        }

        /// <summary>
        /// Classifies failures into HataKodu: COM_KAYDI_YOK, LISANS or BASLATILAMADI when starting
        /// fails, and YANIT_YOK when the API fails after start. ApiHazir is true only for a
        /// non-empty revision.
        /// </summary>
        static SolidWorksTestSonucu BaglantiTestiSTA(bool bitinceKapat)
        {
            SolidWorksTestSonucu s = new SolidWorksTestSonucu();
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                if (DalveDor.Cekirdek.SwBaglanti.ProgIdTipi("SldWorks.Application") == null)
                {
                    s.HataKodu = "COM_KAYDI_YOK";
                    s.Hata = "SolidWorks COM kaydı bulunamadı (SldWorks.Application).";
                    return s;
                }

                Log.Bilgi("SolidWorks başlatma testi…");
                SolidWorks.Interop.sldworks.ISldWorks app;
                try
                {
                    app = DalveDor.Cekirdek.SwBaglanti.Baglan();
                }
                catch (Exception ex)
                {
                    s.HataKodu = LisansMi(ex) ? "LISANS" : "BASLATILAMADI";
                    s.Hata = ex.Message;
                    return s;
                }

                if (app == null)
                {
                    s.HataKodu = "BASLATILAMADI";
                    s.Hata = "SolidWorks başlatılamadı (COM CreateInstance null döndü — lisans ya da kurulum sorunu olabilir; ayrıntı logda).";
                    return s;
                }

                s.Basladi = true;
                // The PID is optional; if reading it fails, the default value stays.
                try { s.Pid = app.GetProcessID(); } catch { }

                try
                {
                    s.RevizyonNo = app.RevisionNumber() ?? "";
                    s.Ad = SolidWorksDetector.RevizyondanAd(s.RevizyonNo);
                    bool gorunur = app.Visible;
                    s.ApiHazir = s.RevizyonNo.Length > 0;
                    Log.Basari("SolidWorks API hazır: " + s.Ad + " (revizyon " + s.RevizyonNo + ", PID " + s.Pid + ", görünür " + gorunur + ")");
                }
                catch (Exception ex)
                {
                    s.HataKodu = "YANIT_YOK";
                    s.Hata = "SolidWorks başladı ama API yanıt vermiyor: " + ex.Message;
                    Log.Hata(s.Hata);
                }
            }
            finally
            {
                // Elapsed time is recorded on every path, including early returns. SolidWorks is
                // closed afterwards only if it started and the caller asked for it.
                sw.Stop();
                s.SureSn = sw.Elapsed.TotalSeconds;
                if (bitinceKapat && s.Basladi)
                {
                    try { DalveDor.Cekirdek.SwBaglanti.Kapat(false); }
                    catch (Exception ex) { Log.Uyari("Test sonrası kapatma: " + ex.Message); }
                }
            }
            return s;
        }

        static bool LisansMi(Exception ex)
        {
            // Classification looks at the message text only, for example a message containing
            // "License" maps to LISANS.
            string m = (ex.Message ?? "").ToLowerInvariant();
            return m.Contains("lisans") || m.Contains("license") || m.Contains("licence");
        }


        /// <summary>SolidWorks'ü iş kuyruğu üzerinden kapatır.</summary>
        public static void Kapat(Action bitince)
        {
            // bitince is handed to the queue as the completion callback of the close job.
            DalveDor.Cekirdek.SwIsKuyrugu.Calistir(delegate
            {
                DalveDor.Cekirdek.SwBaglanti.Kapat(false);
            }, bitince);
        }

        public static void Durdur()
        {
            DalveDor.Cekirdek.SwIsKuyrugu.Durdur();
        }
    }
}
