/*
 * Connects this agent to a FOSI list that serves as a job queue. It logs in, polls the list on a
 * one-shot timer that reschedules itself, claims one pending nesting job at a time, runs it
 * through JobService, uploads the result, and keeps an AGENT heartbeat row up to date. Control
 * runs from Baslat or Giris through GirisDene, which creates the timer, to Tik, which sends the
 * heartbeat and calls KuyrukYokla. From there JobService.Baslat runs the job, Job_Degisti reacts
 * when it finishes, and SonucuBildir runs on the thread pool, clears the active job and
 * reschedules. _c and _timer are guarded by _kilit, _fosiIsi marks the single active job, and the
 * window and retry timestamps decide each delay in YenidenKur.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using TelreTix.Infrastructure;
using TelreTix.Models;
using TelreTix.Services;
using DalveDor.Uretim;

namespace TelreTix.Infrastructure
{
    internal sealed class FosiConnection : IServerConnection
    {
        /// <summary>
        /// Current logged-in client; it is read into a local under _kilit before each use, so a
        /// concurrent logout or re-login does not change it mid-operation.
        /// </summary>
        private FosiClient _c;
        /// <summary>
        /// One-shot timer (no period); each Tik ends by calling YenidenKur, which arms it again,
        /// and a null timer stops all further scheduling.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Set while Tik runs so an overlapping timer callback returns at once and
        /// YerelKapi_DosyaSecildi does not reschedule under a running tick.
        /// </summary>
        private volatile bool _tikCalisiyor;
        /// <summary>
        /// The FOSI job currently being processed; non-null means BUSY and blocks further queue
        /// polling until SonucuBildir clears it.
        /// </summary>
        private ConversionJob _fosiIsi;
        private AgentStatus _durum;
        /// <summary>
        /// Cached ID of this machine's AGENT row; null means KalpAtisiGonder must look it up (or
        /// create it) on the next heartbeat.
        /// </summary>
        private string _agentSatirId;
        private bool _bagli;
        /// <summary>
        /// Poll rhythm constants: 10 s intervals for 3 minutes after login or job end, 5 s
        /// intervals for 3 minutes after a file selection, and at most 2 minutes between retries
        /// after network errors.
        /// </summary>
        private const int HizliYoklamaSn = 10;
        private const int HizliPencereDk = 3;
        private const int SecimYoklamaSn = 5;
        private const int SecimPencereDk = 3;
        private const int AgHataEnCokDk = 2;
        /// <summary>
        /// Consecutive failed ticks; drives the backoff in HataBekle and forces a heartbeat on
        /// every retry while non-zero.
        /// </summary>
        private int _ardisikHata;

        public bool Bagli { get { return _bagli; } }
        public string DurumMetni { get { return _durumMetni; } }
        /// <summary>
        /// Returns an empty string rather than null when no client is logged in.
        /// </summary>
        public string Eposta { get { return _c == null ? "" : _c.Eposta; } }

        public event Action<ConversionJob> IsGeldi;
        public event Action<bool, string> BaglantiDegisti;

        /// <summary>Kuyruk tablo ID'si şirket ayarından (Settings FosiKuyrukID).</summary>
        private string ListeID { get { return SettingsManager.Ayar.FosiKuyrukID; } }

        /// <summary>
        /// Must be called first: it subscribes to job changes and file selections, then tries the
        /// stored credentials without saving them again.
        /// </summary>
        public void Baslat(AgentStatus durum)
        {
            _durum = durum;
            JobService.Degisti += Job_Degisti;
            // CAD Link köprüsü: dosya seçilince FOSI kuyruğu kısa bir süre sık yoklanır.
            YerelKapi.DosyaSecildi += YerelKapi_DosyaSecildi;

            string e, p;
            // With no stored credentials, no timer is created, so nothing polls until Giris
            // succeeds.
            if (!SecureStore.Oku(out e, out p))
            {
                DurumAyarla(false, "Giriş yapılmadı — FOSI e-posta/parola girin");
                return;
            }
            // kaydet is false here because these credentials came from SecureStore already.
            GirisDene(e, p, false);
        }

        public void Giris(string eposta, string parola)
        {
            // Manual login; on success the credentials are stored and the e-mail is saved in the
            // settings.
            GirisDene(eposta, parola, true);
        }

        private void GirisDene(string eposta, string parola, bool kaydet)
        {
            // Client is built for the FosiAlan setting; Giris throws on failure, and that is the
            // only failure path handled here.
            var c = new FosiClient(SettingsManager.Ayar.FosiAlan, eposta, parola);
            try
            {
                c.Giris();
            }
            catch (Exception ex)
            {
                DurumAyarla(false, "Giriş başarısız: " + ex.Message);
                Log.Hata("FOSI girişi başarısız (" + eposta + ")", ex);
                return;
            }
            // The client is replaced only after a successful login; a failed attempt leaves the
            // previous client in place. The cached AGENT row belonged to the previous client's
            // e-mail, so it is looked up again.
            lock (_kilit) { _c = c; _agentSatirId = null; }
            if (kaydet)
            {
                SecureStore.Kaydet(eposta, parola);
                SettingsManager.Ayar.FosiEposta = eposta;
                SettingsManager.Kaydet();
            }
            DurumAyarla(true, "Bağlı — " + SettingsManager.Ayar.FosiAlan + " (" + eposta + "), kuyruk " + ListeID);
            // Opens the 3-minute fast-poll window so a job queued right after login is picked up
            // within about 10 seconds.
            HizliPencereAc();
            lock (_kilit)
            {
                // Created only once; the first tick runs after 1 second, and a repeated login
                // reuses the existing timer.
                if (_timer == null) _timer = new Timer(Tik, null, 1000, Timeout.Infinite);
            }
        }

        private void HizliPencereAc()
        {
            // Only moves the end time; YenidenKur reads it when it picks the next delay.
            _hizliPencereBitisUtc = DateTime.UtcNow.AddMinutes(HizliPencereDk);
        }


        // Dosya seçilince FOSI kuyruğu kısa bir süre sık yoklansın, SolidWorks da o an ısıtılsın
        // (dosya burada olduğuna göre iş yakında gelecek).
        private void YerelKapi_DosyaSecildi(string[] yollar)
        {
            // Ignored when not logged in, so a file selection before login neither shortens
            // polling nor warms SolidWorks.
            FosiClient c;
            lock (_kilit) c = _c;
            if (c == null) return;
            _secimPencereBitisUtc = DateTime.UtcNow.AddMinutes(SecimPencereDk);
            Log.Bilgi("Dosya seçildi — " + SecimPencereDk + " dk boyunca FOSI kuyruğuna " + SecimYoklamaSn + " sn'de bir bakılacak (iş alınınca biter).");
            // SolidWorks is warmed when its presence is still unknown (no status yet) or it was
            // found.
            if (_durum == null || _durum.SolidWorksBulundu) SolidWorksService.Isit(SettingsManager.Ayar);
            // At least 5 s, so the selection window's 5 s rhythm starts right away instead of
            // waiting for the normal poll interval.
            if (!_tikCalisiyor) YenidenKur(5000);
        }

        /// <summary>
        /// Picks the next delay in priority order: pending error backoff, selection window, fast
        /// window, then normal polling. For example, PollSeconds = 20 gives max(30, 20) = 30 000
        /// ms, and a retry due 90 s from now gives 90 500 ms.
        /// </summary>
        private void YenidenKur(int enAzMs)
        {
            int bekle;
            DateTime simdi = DateTime.UtcNow;
            // The extra 500 ms makes the timer fire just after _sonrakiDenemeUtc, so Tik's
            // early-return check does not fire again; the int.MaxValue / 2 cap keeps the cast in
            // range.
            if (_sonrakiDenemeUtc > simdi)
                bekle = (int)Math.Min(int.MaxValue / 2, (_sonrakiDenemeUtc - simdi).TotalMilliseconds) + 500;
            else if (simdi < _secimPencereBitisUtc) bekle = SecimYoklamaSn * 1000;
            else if (simdi < _hizliPencereBitisUtc) bekle = HizliYoklamaSn * 1000;
            else bekle = Math.Max(30, SettingsManager.Ayar.PollSeconds) * 1000;
            // enAzMs is a floor: the 1000 ms from Tik keeps a busy loop from forming even when a
            // window asks for less.
            if (bekle < enAzMs) bekle = enAzMs;
            lock (_kilit)
            {
                // After CikisYap or Durdur the timer is null, so late callers such as a finishing
                // SonucuBildir cannot restart polling.
                if (_timer == null) return;
                // Change can race with Dispose from another thread; the disposed case is swallowed
                // because a stopped timer needs no rescheduling.
                try { _timer.Change(bekle, Timeout.Infinite); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>Çıkış: kayıtlı kimlik silinir — yeniden elle giriş gerekir.</summary>
        public void CikisYap()
        {
            lock (_kilit)
            {
                // Stops polling before the client is dropped; the event subscriptions from Baslat
                // stay in place.
                if (_timer != null) { _timer.Dispose(); _timer = null; }
                _c = null;
            }
            // Stored credentials are deleted, so the next Baslat reports "not logged in" instead
            // of logging in again.
            SecureStore.Sil();
            Log.Bilgi("Çıkış yapıldı — kayıtlı FOSI kimliği silindi (pencereden \"Çıkış yap\"); yeniden \"Bağlan\" gerekir.");
            DurumAyarla(false, "Çıkış yapıldı — kimlik silindi");
        }

        /// <summary>
        /// Single place that updates the Bagli and DurumMetni state, the shared AgentStatus flag
        /// and listeners; a throwing handler is swallowed so it cannot break the poll loop.
        /// </summary>
        private void DurumAyarla(bool bagli, string metin)
        {
            _bagli = bagli;
            _durumMetni = metin;
            if (_durum != null) _durum.SunucuBagli = bagli;
            var h = BaglantiDegisti;
            if (h != null) { try { h(bagli, metin); } catch { } }
        }

        public void DurumBildir(AgentStatus durum)
        {
            _durum = durum;
            // Resetting the last heartbeat time makes the next Tik send a heartbeat with the new
            // status at once.
            _sonKalpAtisi = DateTime.MinValue;
        }

        public void IsDurumuBildir(ConversionJob is_)
        {
        }

        /// <summary>
        /// The timer is disposed before the OFFLINE heartbeat so no tick can overwrite it with
        /// READY or BUSY afterwards.
        /// </summary>
        public void Durdur()
        {
            lock (_kilit)
            {
                if (_timer != null) { _timer.Dispose(); _timer = null; }
            }
            JobService.Degisti -= Job_Degisti;
            YerelKapi.DosyaSecildi -= YerelKapi_DosyaSecildi;
            // Runs on the caller's thread and can block on network I/O; any failure is only logged
            // so shutdown continues.
            try { KalpAtisiGonder("OFFLINE"); }
            catch (Exception ex) { Log.Uyari("Kapanış kalp atışı gönderilemedi: " + ex.Message); }
        }

        // ------------------------------ ana döngü ------------------------------
        private void Tik(object o)
        {
            // Skips a callback that overlaps a running tick; the running tick reschedules in its
            // finally block.
            if (_tikCalisiyor) return;
            // During an error backoff, the tick only reschedules; YenidenKur then waits out the
            // remaining time plus 500 ms.
            if (DateTime.UtcNow < _sonrakiDenemeUtc) { YenidenKur(1000); return; }
            _tikCalisiyor = true;
            try
            {
                FosiClient c;
                lock (_kilit) c = _c;
                // The return still passes through finally, which clears the flag and reschedules.
                if (c == null) return;

                // KALP ATIŞI: en az 60 sn'de bir (hatadan sonra her denemede) — Item03 = AGENT
                if (_ardisikHata > 0 || (DateTime.UtcNow - _sonKalpAtisi).TotalSeconds >= Math.Max(60, SettingsManager.Ayar.HeartbeatSeconds))
                {
                    // BUSY wins over everything while a FOSI job is active or SolidWorks is busy;
                    // NO_SOLIDWORKS is sent only when a status is known and reports it missing.
                    KalpAtisiGonder(_fosiIsi != null || SolidWorksService.Mesgul ? "BUSY"
                                   : _durum != null && !_durum.SolidWorksBulundu ? "NO_SOLIDWORKS" : "READY");
                    _sonKalpAtisi = DateTime.UtcNow;
                }

                // Polls only with no active FOSI job and SolidWorks free (a warm-up counts as
                // free), and never when SolidWorks is known to be missing.
                if (_fosiIsi == null && (!SolidWorksService.Mesgul || SolidWorksService.IsitmeSuruyor)
                    && (_durum == null || _durum.SolidWorksBulundu))
                    KuyrukYokla(c);

                // Reached only if the heartbeat and the poll did not throw, so a successful tick
                // ends any backoff.
                if (_ardisikHata > 0)
                    Log.Basari("FOSI bağlantısı yeniden kuruldu (" + _ardisikHata + " başarısız yoklamadan sonra).");
                _ardisikHata = 0;
                _sonrakiDenemeUtc = DateTime.MinValue;
                // Restores the connected state after HataBekle marked it down.
                if (!_bagli) DurumAyarla(true, "Bağlı — " + c.Alan + " (" + c.Eposta + "), kuyruk " + ListeID);
            }
            catch (FosiAgHatasi agEx)
            {
                // İnternet/FOSI geçici erişilemez: en çok 2 dk'da bir dene
                HataBekle(agEx.Message, "Ağ erişilemiyor", true);
            }
            catch (Exception ex)
            {
                // Diğer hatalar — 1/2/4 dk bekleme basamağı
                HataBekle(ex.Message, "Bağlantı hatası", false);
            }
            finally
            {
                _tikCalisiyor = false;
                // Rescheduling in finally keeps the loop alive after any exception caught above.
                YenidenKur(1000);
            }
        }

        /// <summary>
        /// Deneme sayacını artırır, sonraki denemeyi planlar ve kullanıcıya bilgilendirir.
        /// Ağ hataları ≤2 dk'da bir; diğer hatalar 1/2/4 dk basamağı.
        /// Log yalnızca ilk hatada ve her 10. ardışık hatada yazılır.
        /// </summary>
        private void HataBekle(string mesaj, string baslik, bool agHatasi)
        {
            // Network errors back off 1, 2, 2, 2 … minutes; other errors step through RedBeklemeDk
            // as 1, 2, 4, 4 … minutes.
            _ardisikHata++;
            int dk = agHatasi
                ? Math.Min(AgHataEnCokDk, _ardisikHata)
                : RedBeklemeDk[Math.Min(_ardisikHata, RedBeklemeDk.Length) - 1];
            _sonrakiDenemeUtc = DateTime.UtcNow.AddMinutes(dk);
            // HizliYoklamaSn is used here as the value 10: with 25 failures in a row, failures 1,
            // 10 and 20 are logged.
            if (_ardisikHata == 1 || _ardisikHata % HizliYoklamaSn == 0)
                Log.Uyari("FOSI yoklama hatası (" + _ardisikHata + ". ardışık): " + mesaj + " — " + dk + " dk sonra yeniden denenecek.");
            DurumAyarla(false, baslik + ": " + mesaj + " (" + dk + " dk sonra tekrar)");
        }

        /// <summary>
        /// Kuyruktan bu bilgisayara uygun, bekleyen en küçük ID'li iş alınır: Item04="BEKLIYOR", Item03="NESTING",
        /// Item07=giriş yapılan e-posta, Item02 içindeki "cihaz" alanı boş veya bu bilgisayarın adı.
        /// Hedefsiz olup dosyası bu bilgisayarda bulunmayan işler başka Connector'a bırakılır.
        /// </summary>
        private void KuyrukYokla(FosiClient c)
        {
            // Scans the whole list and keeps the eligible row with the smallest numeric ID, for
            // example ID 7 before ID 12.
            var satirlar = c.ListeCek(ListeID);
            Dictionary<string, object> ilk = null;
            long enKucukId = long.MaxValue;
            string buBilgisayar = Environment.MachineName;
            foreach (var satir in satirlar)
            {
                // Unlike the other checks, the status match is case-sensitive.
                if (FosiClient.Alan_(satir, "Item04") != "BEKLIYOR") continue;
                if (!string.Equals(FosiClient.Alan_(satir, "Item03"), "NESTING", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(FosiClient.Alan_(satir, "Item07").Trim(), c.Eposta.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                long id;
                // Rows whose ID is not a valid long are never picked.
                if (!long.TryParse(FosiClient.Alan_(satir, "ID"), out id)) continue;
                string hedef = IsHedefCihazi(FosiClient.Alan_(satir, "Item02"));
                if (hedef.Length > 0 && !string.Equals(hedef, buBilgisayar, StringComparison.OrdinalIgnoreCase)) continue;  // başka bilgisayara ayrılmış
                // Quotes and whitespace are stripped from the path before the existence check, the
                // same way as for the chosen row below.
                if (hedef.Length == 0 && !File.Exists(FosiClient.Alan_(satir, "Item01").Trim().Trim('"')))
                {
                    // HashSet.Add returns false for IDs already seen, so each skipped job is
                    // logged once per session while it stays skipped.
                    if (_atlananIsler.Add(FosiClient.Alan_(satir, "ID")))
                        Log.Bilgi("FOSI iş " + FosiClient.Alan_(satir, "ID") + " hedefsiz ve dosya bu bilgisayarda yok — başka Connector'a bırakıldı.");
                    continue;
                }
                if (id < enKucukId) { enKucukId = id; ilk = satir; }
            }
            if (ilk == null) return; // bekleyen iş yok

            string satirId = FosiClient.Alan_(ilk, "ID");
            string dosya = FosiClient.Alan_(ilk, "Item01").Trim().Trim('"');
            Log.Bilgi("FOSI iş " + satirId + " bulundu: " + dosya);

            // Jobs targeted at this machine skip the file check in the loop, so a missing file is
            // reported here as a job error.
            if (!File.Exists(dosya))
            {
                c.DurumYaz(ListeID, satirId, "HATA: MISSING_FILE — Dosya bu bilgisayarda (" + Environment.MachineName + ") bulunamadı: " + dosya, null);
                Log.Hata("FOSI iş " + satirId + ": dosya yok — " + dosya);
                return;
            }

            // İşe başlamadan önce satır URETILIYOR olarak işaretlenir; doğrulanamazsa işe geçilmez,
            // sonraki yoklamada tekrar bakılır.
            if (!c.DurumYaz(ListeID, satirId, "URETILIYOR", null))
            {
                Log.Uyari("FOSI iş " + satirId + " alınamadı (durum doğrulanamadı) — bir sonraki yoklamada tekrar bakılır.");
                return;
            }

            // null means Item02 does not specify PDF output and the agent's own setting applies.
            bool? pdfIst = null;
            string item02Ozel = FosiClient.Alan_(ilk, "Item02");
            if (!String.IsNullOrEmpty(item02Ozel))
            {
                try
                {
                    var k = DalveDor.Uretim.JsonOku.Nesne(DalveDor.Uretim.JsonOku.Ayristir(item02Ozel));
                    object pv;
                    if (k != null && k.TryGetValue("pdf", out pv) && pv != null)
                    {
                        // "False" veya "0" PDF'i kapatır; diğer her değer açık kabul edilir.
                        string sp = Convert.ToString(pv, CultureInfo.InvariantCulture);
                        // Convert.ToString of a JSON boolean false gives "False", and a numeric 0
                        // gives "0"; both turn PDF off, and anything else, such as "yes", turns it
                        // on.
                        pdfIst = !(string.Equals(sp, "False", StringComparison.OrdinalIgnoreCase) ||
                                   sp == "0");
                    }
                }
                catch (Exception ex)
                {
                    // Item02 "ayar" sözlüğü eksik/bozuksa işlem durmamalı; agent kendi PDF ayarıyla devam eder.
                    Log.Uyari("Item02 okunamadı, agent ayarı geçerli: " + ex.Message);
                }
            }
            ConversionJob is_;
            try
            {
                // Only a .SLDPRT extension (any case) gives SLDPRT_TO_DXF; every other file is treated
                // as an assembly.
                is_ = JobService.Olustur(
                    dosya.EndsWith(".SLDPRT", StringComparison.OrdinalIgnoreCase)
                        ? JobAction.SLDPRT_TO_DXF : JobAction.SLDASM_TO_DXF, dosya);
            }
            catch (Exception ex)
            {
                c.DurumYaz(ListeID, satirId, "HATA: INVALID_INPUT — " + ex.Message, null);
                Log.Hata("FOSI iş " + satirId + " reddedildi", ex);
                return;
            }
            // KaynakIsId ties the local job back to its FOSI row for status writes and the
            // heartbeat's activeJob field.
            is_.KaynakIsId = satirId;
            is_.PdfIstendi = pdfIst;
            // Set before JobService.Baslat so that Job_Degisti, which compares by reference, sees
            // this job when its changes arrive.
            _fosiIsi = is_;
            _secimPencereBitisUtc = DateTime.MinValue; // iş alındı — seçim penceresi sona erdir
            var h = IsGeldi;
            // Listener exceptions are swallowed so a faulty subscriber cannot stop the job from
            // starting.
            if (h != null) { try { h(is_); } catch { } }
            JobService.Baslat(is_);
        }

        /// <summary>
        /// Returns the trimmed "cihaz" value from the Item02 JSON, or an empty string for empty
        /// input, unparseable JSON, or a missing or null key; an empty result means the job has no
        /// target machine.
        /// </summary>
        internal static string IsHedefCihazi(string param)
        {
            if (string.IsNullOrEmpty(param)) return "";
            try
            {
                var o = DalveDor.Uretim.JsonOku.Nesne(DalveDor.Uretim.JsonOku.Ayristir(param));
                object cv;
                if (o != null && o.TryGetValue("cihaz", out cv) && cv != null)
                    return Convert.ToString(cv, CultureInfo.InvariantCulture).Trim();
            }
            catch { }
            return "";
        }

        // ------------------------------ sonuç bildirimi ------------------------------
        private void Job_Degisti(ConversionJob is_, string not)
        {
            // Sonuç gönderimi uzun süren ZIP yüklemesi yapar — olay iş parçacığını
            // bloklamamak için iş havuzunda çalışır
            var b = _fosiIsi;
            // Only the finished active FOSI job is reported; changes to other jobs and
            // intermediate states are ignored.
            if (b == null || !ReferenceEquals(is_, b) || !is_.Bitti) return;
            ThreadPool.QueueUserWorkItem(_ => SonucuBildir(is_));
        }

        private void SonucuBildir(ConversionJob is_)
        {
            FosiClient c;
            lock (_kilit) c = _c;
            try
            {
                // Thrown inside the try so a logout during the job ends in the catch path, which
                // still clears the active job.
                if (c == null) throw new InvalidOperationException("FOSI bağlantısı yok.");
                if (is_.Durum == JobStatus.COMPLETED || is_.Durum == JobStatus.COMPLETED_WITH_WARNINGS)
                {
                    // UPLOADING is set for the upload only; afterwards the status goes back to
                    // COMPLETED or COMPLETED_WITH_WARNINGS based on the failed-item count.
                    is_.Durum = JobStatus.UPLOADING;
                    Log.Bilgi(is_.JobId + " → UPLOADING (FOSI iş " + is_.KaynakIsId + ")");
                    string zipKlasoru = Path.Combine(is_.Klasor, "zip");
                    // Packages are written to a "zip" folder inside the job folder and may be
                    // split into several archives; each one is uploaded separately.
                    var paketler = PaketService.KutulariOlustur(is_.KaynakIsId, is_.Sonuc.MontajAdi, is_.Sonuc.CiktiKlasoru, zipKlasoru);
                    if (paketler.Count > 1)
                        Log.Bilgi("Paket " + paketler.Count + " zip'e bölündü (FOSI istek sınırı ~21 MB).");
                    var yollar = new List<string>();
                    foreach (var paket in paketler)
                        yollar.Add(c.DosyaGonder("zip", paket.Key, paket.Value));
                    // The uploaded paths are joined with ";" and written to the FOSI row along
                    // with TAMAM.
                    is_.SonucYolu = string.Join(";", yollar.ToArray());
                    is_.Durum = is_.Sonuc.Hatali > 0 ? JobStatus.COMPLETED_WITH_WARNINGS : JobStatus.COMPLETED;
                    c.DurumYaz(ListeID, is_.KaynakIsId, "TAMAM", is_.SonucYolu);
                    Log.Basari("FOSI iş " + is_.KaynakIsId + " TAMAM → " + is_.SonucYolu);
                }
                else
                {
                    // With an empty HataKodu the status name is used instead, so Durum FAILED with
                    // Hata "x" gives "HATA: FAILED — x".
                    string hata = "HATA: " + (is_.HataKodu == "" ? is_.Durum.ToString() : is_.HataKodu) + " — " + is_.Hata;
                    if (is_.EksikDosyalar.Count > 0)
                        hata = hata + " [" + string.Join(", ", is_.EksikDosyalar.ToArray()) + "]";
                    c.DurumYaz(ListeID, is_.KaynakIsId, hata, null);
                    Log.Hata("FOSI iş " + is_.KaynakIsId + " " + hata);
                }
            }
            catch (Exception ex)
            {
                Log.Hata(is_.JobId + " sonucu FOSI'ye yazılamadı", ex);
                // A failed status write here is ignored, since the exception being handled is
                // already logged.
                try { if (c != null) c.DurumYaz(ListeID, is_.KaynakIsId, "HATA: UPLOAD_FAILED — " + ex.Message, null); } catch { }
                is_.Durum = JobStatus.FAILED;
                is_.HataKodu = "UPLOAD_FAILED"; is_.Hata = ex.Message;
            }
            finally
            {
                // Clearing the active job re-enables polling; the heartbeat reset makes the next
                // tick report READY instead of BUSY.
                _fosiIsi = null;
                _sonKalpAtisi = DateTime.MinValue; // BUSY → READY hemen bildir
                // The fast window is reopened so the next queued job is picked up within about 10
                // seconds.
                HizliPencereAc();
                YenidenKur(1000);
            }
        }

        // ------------------------------ agent durumu (kalp atışı) ------------------------------

        /// <summary>
        /// Ajan kalp atışı: listede Item03="AGENT" + Item01=bu makine satırı varsa GÜNCELLER, yoksa oluşturur.
        /// Item07 = giriş yapılan e-posta; Item02 şema: { "agentVersion", "solidWorksVersion", "solidWorksFound",
        /// "apiReady", "downloadPath", "localPort", "activeJob" }.
        /// </summary>
        private void KalpAtisiGonder(string durum)
        {
            FosiClient c;
            lock (_kilit) c = _c;
            if (c == null) return;

            string buBilgisayar = Environment.MachineName;

            // The row is matched by AGENT type, this machine's name and the logged-in e-mail, all
            // three required.
            if (_agentSatirId == null)
            {
                // satır ID'si yoksa: aynı makine + aynı e-posta'lı var olan AGENT satırını bul
                foreach (var satir in c.ListeCek(ListeID))
                    if (FosiClient.Alan_(satir, "Item03") == "AGENT" &&
                        string.Equals(FosiClient.Alan_(satir, "Item01"), buBilgisayar, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(FosiClient.Alan_(satir, "Item07").Trim(), c.Eposta.Trim(), StringComparison.OrdinalIgnoreCase))
                    { _agentSatirId = FosiClient.Alan_(satir, "ID"); break; }
            }

            // ajan bilgisi (Item02)
            string item02 = "{\"agentVersion\":\"" + FosiClient.J(AgentSettings.AgentVersion)
                + "\",\"solidWorksVersion\":\"" + FosiClient.J(_durum != null ? _durum.SolidWorksVersion : "")
                + "\",\"solidWorksFound\":" + (_durum != null && _durum.SolidWorksBulundu ? "true" : "false")
                + ",\"apiReady\":" + (_durum != null && _durum.ApiHazir ? "true" : "false")
                + ",\"downloadPath\":\"" + FosiClient.J(SettingsManager.Ayar.AgentIndirmeYolu) + "\""
                + ",\"localPort\":" + YerelKapi.Port.ToString(CultureInfo.InvariantCulture)
                + ",\"activeJob\":\"" + FosiClient.J(_fosiIsi != null ? _fosiIsi.KaynakIsId : "") + "\""
                + "}";
            // Item06 holds the heartbeat time as a UTC ISO-8601 string; Item04 holds the status
            // passed in, such as READY, BUSY or OFFLINE.
            var degerler = new Dictionary<string, string>
            {
                { "Item01", buBilgisayar },
                { "Item02", item02 },
                { "Item03", "AGENT" },
                { "Item04", durum },
                { "Item06", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
                { "Item07", c.Eposta }
            };

            // A null row ID here means no matching row was found, and per the summary above the
            // row is then created.
            c.SatirYaz(ListeID, _agentSatirId, degerler);

            // The new row's ID is not returned by the write, so the list is re-read after 3
            // seconds; this blocks the calling thread for that time.
            if (_agentSatirId == null)
            {
                // yeni kayıt: sunucunun verdiği ID 3 sn sonra listeden bulunur
                System.Threading.Thread.Sleep(3000);
                foreach (var satir in c.ListeCek(ListeID))
                    if (FosiClient.Alan_(satir, "Item03") == "AGENT" &&
                        string.Equals(FosiClient.Alan_(satir, "Item01"), buBilgisayar, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(FosiClient.Alan_(satir, "Item07").Trim(), c.Eposta.Trim(), StringComparison.OrdinalIgnoreCase))
                    { _agentSatirId = FosiClient.Alan_(satir, "ID"); break; }
                // If the row still cannot be found, the ID stays null and the next heartbeat
                // repeats the lookup.
                Log.Bilgi("Kalp atışı satırı " + (_agentSatirId == null ? "OLUŞTURULAMADI" : "oluşturuldu: ID " + _agentSatirId) + " (" + buBilgisayar + ")");
            }
        }

        /// <summary>
        /// Guards _c and _timer, which are swapped by login, logout and stop while the timer and
        /// thread-pool callbacks read them.
        /// </summary>
        private readonly object _kilit = new object();
        /// <summary>
        /// MinValue makes the first tick after login send a heartbeat at once.
        /// </summary>
        private DateTime _sonKalpAtisi = DateTime.MinValue;
        private string _durumMetni = "Giriş yapılmadı";
        // Yoklama ritmi: girişten veya iş bitiminden sonra 3 dk boyunca 10 sn'de bir, dosya seçilince
        // 3 dk boyunca 5 sn'de bir; sonra PollSeconds.
        private DateTime _hizliPencereBitisUtc = DateTime.MinValue;
        /// <summary>
        /// The selection window comes before the fast window in YenidenKur and is cut short once a
        /// job is claimed.
        /// </summary>
        private DateTime _secimPencereBitisUtc = DateTime.MinValue;
        /// <summary>
        /// Earliest time the next tick may do work; MinValue means no backoff is pending.
        /// </summary>
        private DateTime _sonrakiDenemeUtc = DateTime.MinValue;
        // Bu oturumda başka Connector'a bırakılan işlerin ID'leri (her biri için tek log)
        private readonly HashSet<string> _atlananIsler = new HashSet<string>();
        /// <summary>
        /// Backoff steps in minutes for non-network errors; the last step repeats for every later
        /// failure.
        /// </summary>
        private static readonly int[] RedBeklemeDk = { 1, 2, 4 };
    }
}
