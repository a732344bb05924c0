/*
 * Keeps one static SolidWorks COM connection per process: it connects to or starts an instance,
 * opens and closes documents, and decides when an instance may be closed, handed over or killed.
 * Baglan is the entry point; it records whether this process launched the instance, its PID, start
 * time and job count, which the idle, refresh and shutdown paths later read. Documents opened here
 * are tracked by full path, and untitled ones by title, so that only those are closed; if visible
 * foreign documents remain, the instance is handed to the user and reclaimed once they are gone. A
 * line-based ownership file, guarded by one named mutex, maps each owned SolidWorks PID to its
 * host process, so YetimleriTemizle and YetimiDevral can kill or adopt instances whose host has
 * died. A second named mutex makes concurrent hosts start SolidWorks one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DalveDor.Cekirdek
{
    /// <summary>
    /// All state is static. Only the collections are accessed under locks; the scalar fields are
    /// plain statics shared by every caller.
    /// </summary>
    internal static class SwBaglanti
    {
        /// <summary>
        /// Resolved through ProgIdTipi before Activator.CreateInstance is called.
        /// </summary>
        private const string ProgID = "SldWorks.Application";

        /// <summary>
        /// Null means not connected. _bizBaslattik true means this process launched the instance or
        /// has taken ownership of it, and only then may it be closed or killed.
        /// </summary>
        private static SolidWorks.Interop.sldworks.ISldWorks _swApp;
        private static bool _bizBaslattik;

        /// <summary>
        /// Set on every Baglan call; nothing in this class clears it.
        /// </summary>
        public static volatile bool TurdaKullanildi;
        /// <summary>
        /// 0 when the PID is unknown or there is no connection; PID-based checks are skipped for
        /// values of 0 or below.
        /// </summary>
        private static int _ornekPid;
        /// <summary>
        /// Counts IsBitti calls since the current COM object was created. Baglan resets it to 0,
        /// and YenilenmeliMi compares it with YenilemeIsSayisi.
        /// </summary>
        private static int _ornekIsSayisi;
        /// <summary>
        /// When this is null or empty, every ownership-file helper returns without doing anything,
        /// and the exit hook takes its simpler branch.
        /// </summary>
        public static string SahiplikDosyasi;
        /// <summary>
        /// Documents under this folder count as this program's own. Methods use it when no root
        /// folder is passed.
        /// </summary>
        public static string UretimKoku;
        /// <summary>
        /// The "Local\" prefix places both mutexes in the current session's namespace. The first
        /// guards the ownership file; the second serialises launches in Baglan.
        /// </summary>
        private const string SahiplikKilidiAdi = "Local\\DalveDor-SwSahiplik";
        private const string BaslatmaKilidiAdi = "Local\\BelvaNix-SwBaslatma";
        /// <summary>
        /// Baglan treats a call made while this is false as the start of a job. Nothing in this
        /// class sets it back to false.
        /// </summary>
        public static volatile bool IsteKullanildi;
        /// <summary>
        /// A refresh is due after 25 finished jobs or 3 hours since the instance was created,
        /// whichever comes first.
        /// </summary>
        public const int YenilemeIsSayisi = 25;
        public const double YenilemeSaat = 3.0;
        /// <summary>
        /// Ensures the ProcessExit handler is attached only once, however many times Baglan
        /// reconnects.
        /// </summary>
        private static bool _cikisKancasiKuruldu;
        /// <summary>
        /// Managed thread that created the COM object. The exit hook makes COM calls only when it
        /// runs on this same thread.
        /// </summary>
        private static int _swIsParcacigi;
        /// <summary>
        /// Cached identity of this process: PID and start time in UTC ticks. A PID of 0 means it
        /// has not been read yet.
        /// </summary>
        private static int _benimPid;
        private static long _benimBaslangic;

        /// <summary>
        /// SolidWorks processes this process owns, mapped PID to local start time.
        /// DateTime.MinValue means the start time could not be read.
        /// </summary>
        private static readonly Dictionary<int, DateTime> _sahipSurecler = new Dictionary<int, DateTime>();
        /// <summary>
        /// DateTime.MinValue until the first Baglan call.
        /// </summary>
        private static DateTime _sonKullanim = DateTime.MinValue;
        private static DateTime _ornekBaslangic = DateTime.MinValue;
        /// <summary>
        /// Titles of documents without a path that callers registered through UretimBelgesiKaydet.
        /// </summary>
        private static readonly HashSet<string> _adsizUretimBelgeleri = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full paths opened through BelgeAcSaltOkunur, compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> _acilanBelgeler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Instances handed over to the user, mapped PID to start time. They are not killed, and
        /// GeriSahiplenmeyiDene checks them for reclaiming.
        /// </summary>
        private static readonly Dictionary<int, DateTime> _birakilanlar = new Dictionary<int, DateTime>();
        /// <summary>
        /// PIDs already warned about in YetimleriTemizle, so each orphan's warning is printed once
        /// per run.
        /// </summary>
        private static readonly HashSet<int> _yetimUyarildi = new HashSet<int>();

        public static bool BagliMi { get { return _swApp != null; } }
        public static bool BizBaslattik { get { return _bizBaslattik; } }

        /// <summary>
        /// True only while connected to an instance this process does not own and whose PID was
        /// handed over through Sahipsizlestir or YetimiDevral.
        /// </summary>
        public static bool KullaniciyaBirakildi
        {
            get
            {
                if (_swApp == null || _bizBaslattik || _ornekPid <= 0) return false;
                lock (_birakilanlar)
                    return _birakilanlar.ContainsKey(_ornekPid);
            }
        }

        /// <summary>
        /// Example: after 25 IsBitti calls this is true whatever the age; with 10 jobs done and an
        /// instance created 3.5 hours ago it is also true.
        /// </summary>
        public static bool YenilenmeliMi
        {
            get
            {
                if (_swApp == null) return false;
                if (_ornekIsSayisi >= YenilemeIsSayisi) return true;
                if (_ornekBaslangic == DateTime.MinValue) return false;
                return (DateTime.Now - _ornekBaslangic).TotalHours >= YenilemeSaat;
            }
        }

        /// <summary>
        /// Returns -1 when there is no connection or no recorded use; otherwise the minutes since
        /// the last Baglan or IsBitti call.
        /// </summary>
        public static double BostaDakika
        {
            get
            {
                if (_swApp == null || _sonKullanim == DateTime.MinValue) return -1;
                return (DateTime.Now - _sonKullanim).TotalMinutes;
            }
        }

        /// <summary>
        /// Returns the live connection, or null if SolidWorks is not registered or cannot be
        /// started. At the start of a job it first checks that an owned instance is not hung. It
        /// then reuses a live COM object, or creates a new one and works out from PIDs whether that
        /// object is a new, own, orphaned or foreign instance.
        /// </summary>
        public static SolidWorks.Interop.sldworks.ISldWorks Baglan()
        {
            // Read before IsteKullanildi is set, so only the first call of a job runs the hang
            // check and the job-start document check.
            bool isBasi = !IsteKullanildi;
            TurdaKullanildi = true;
            IsteKullanildi = true;
            _sonKullanim = DateTime.Now;

            // This check covers owned instances only, and SurecYanitVeriyor can block about 10
            // seconds. If the window title shows no document, the instance is killed and _swApp
            // becomes null, so the code below connects afresh. If a document shows, the stale
            // connection is kept.
            if (isBasi && _swApp != null && _bizBaslattik && _ornekPid > 0 && !SurecYanitVeriyor(_ornekPid))
            {
                string baslik = null;
                bool belgeVar = false;
                try
                {
                    using (Process surec = Process.GetProcessById(_ornekPid))
                        belgeVar = BelgeAcikGorunuyor(surec, out baslik);
                }
                catch { }
                if (!belgeVar)
                {
                    Console.WriteLine("⚠ Sıcak tutulan SolidWorks (PID " + _ornekPid + ") ~10 sn yanıt vermiyor, içinde belge yok — sonlandırılıp yeni örnek açılıyor.");
                    YanitsizOrnegiBirak();
                }
                else
                {
                    Console.WriteLine("⚠ Sıcak tutulan SolidWorks (PID " + _ornekPid + ") ~10 sn yanıt vermiyor ama penceresinde belge var (" + baslik + ") — sonlandırılmadı; yanıt vermesi bekleniyor.");
                }
            }

            // For a live connection at the start of a job, a shared instance is first offered for
            // reclaim, then tracked documents are closed and foreign ones checked.
            if (_swApp != null && CanliMi(_swApp))
            {
                if (isBasi)
                {
                    if (!_bizBaslattik)
                        GeriSahiplenmeyiDene(UretimKoku);
                    IsBasiDenetimi();
                }
                return _swApp;
            }

            // The tracked document sets belong to the old instance, so they are cleared before
            // another one is attached.
            _swApp = null;
            _bizBaslattik = false;
            _ornekPid = 0;
            lock (_acilanBelgeler)
                _acilanBelgeler.Clear();
            lock (_adsizUretimBelgeleri)
                _adsizUretimBelgeleri.Clear();

            HashSet<int> oncekiler = null;
            Mutex baslatmaKilidi = null;
            bool kilitAlindi = false;
            try
            {
                Type tip = ProgIdTipi(ProgID);
                if (tip == null)
                {
                    Console.WriteLine("✗ SolidWorks kurulu değil veya COM kaydı yok (SldWorks.Application).");
                    return null;
                }

                try
                {
                    // Waits up to 3 minutes. An abandoned mutex means the previous holder died, so
                    // it is treated as acquired. On a timeout or failure the method carries on
                    // without the ordering.
                    baslatmaKilidi = new Mutex(false, BaslatmaKilidiAdi);
                    try { kilitAlindi = baslatmaKilidi.WaitOne(TimeSpan.FromMinutes(3)); }
                    catch (AbandonedMutexException) { kilitAlindi = true; }
                    if (!kilitAlindi)
                        Console.WriteLine("  ⚠ SolidWorks başlatma sırası 3 dk içinde gelmedi — sırasız devam ediliyor.");
                }
                catch (Exception hata)
                {
                    Console.WriteLine("  ⚠ SolidWorks başlatma kilidi kurulamadı (" + hata.Message + ") — sırasız devam ediliyor.");
                }

                // Runs before the snapshot, so PIDs killed here are not counted among the
                // pre-existing processes.
                YetimleriTemizle();
                // A PID returned by COM that is not in this snapshot is treated as newly launched
                // by this call.
                oncekiler = SldworksPidleri();
                Console.WriteLine(oncekiler.Count == 0
                    ? "SolidWorks: yeni örnek başlatılıyor… (ilk açılış uzun sürebilir)"
                    : "SolidWorks'e bağlanılıyor… (çalışan " + oncekiler.Count + " SolidWorks var — COM onlardan birini paylaştırır)");

                _swApp = Activator.CreateInstance(tip) as SolidWorks.Interop.sldworks.ISldWorks;
                if (_swApp == null)
                    return null;

                int pid = GuvenliPid(_swApp);
                // Example: the snapshot is {4100}. If COM reports 4100, yeni is false; if it
                // reports 5200, yeni is true and 5200 is recorded as owned. An unreadable PID (0)
                // also counts as new.
                bool yeni = pid <= 0 || !oncekiler.Contains(pid);
                _bizBaslattik = yeni;
                _ornekPid = pid;
                _ornekBaslangic = DateTime.Now;
                _ornekIsSayisi = 0;
                _swIsParcacigi = Thread.CurrentThread.ManagedThreadId;

                if (pid > 0)
                {
                    if (yeni)
                        SahipKaydet(pid);
                }
                else
                {
                    // Without a PID, every SLDWORKS process absent from the snapshot is recorded
                    // as owned, so the exit and kill paths can still clean it up.
                    YeniSurecleriKaydet(oncekiler, "PID'i okunamayan");
                }

                _swApp.Visible = true;
                CikistaKapatmayiKur();

                if (yeni)
                {
                    Console.WriteLine("SolidWorks: başlatıldı (süreç bitince kapatılır; PID " + pid + ").");
                }
                else if (KendiSurecimizMi(pid))
                {
                    _bizBaslattik = true;
                    Console.WriteLine("SolidWorks: bu sürecin kendi örneğine (PID " + pid + ") yeniden bağlanıldı.");
                }
                else
                {
                    Console.WriteLine("⚠ SolidWorks: ZATEN ÇALIŞAN bir örneğe bağlanıldı (PID " + pid + ") — SolidWorks çalışırken COM yeni süreç açmıyor, onu paylaştırıyor; bu örnek bu sürecin DEĞİL: kapatılmayacak, yalnız DalveDor'nun kendi belgeleri kapatılacak.");
                    // First tries to adopt the instance as an orphan from the ownership file. If
                    // it is not an orphan, it tries to reclaim a handed-over instance.
                    if (!YetimiDevral(pid))
                        GeriSahiplenmeyiDene(UretimKoku);
                }

                // A freshly launched instance skips the job-start document check.
                if (isBasi && !yeni)
                    IsBasiDenetimi();
                return _swApp;
            }
            catch (Exception hata)
            {
                Console.WriteLine("✗ SolidWorks başlatılamadı: " + hata.Message);
                if (oncekiler != null)
                    YeniSurecleriKaydet(oncekiler, "yarım başlamış");
                return null;
            }
            finally
            {
                if (baslatmaKilidi != null)
                {
                    // ReleaseMutex is called only when the wait succeeded. The same thread
                    // acquired it in this method, so the release happens on the owning thread.
                    if (kilitAlindi)
                    {
                        try { baslatmaKilidi.ReleaseMutex(); } catch { }
                    }
                    baslatmaKilidi.Dispose();
                }
            }
        }

        /// <summary>
        /// Type.GetTypeFromProgID. Where the runtime has no COM activation (Mono throws
        /// NotImplementedException), the registration is followed as COM would: HKCR\&lt;ProgID&gt;\CLSID,
        /// then CLSID\{guid}\LocalServer32; that file is loaded and its class with the same ProgId is
        /// returned. Null when nothing is registered or found.
        /// </summary>
        internal static Type ProgIdTipi(string progId)
        {
            try { return Type.GetTypeFromProgID(progId); }
            catch (NotImplementedException) { }

            string clsid;
            using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(progId + "\\CLSID"))
                clsid = k == null ? null : k.GetValue(null) as string;
            if (string.IsNullOrEmpty(clsid)) return null;
            // A null or missing path makes File.Exists false, so null is returned.
            string exe = TelreTix.Services.SolidWorksDetector.LocalServerOku(clsid);
            if (!File.Exists(exe)) return null;
            // LoadFrom loads the server file into this domain. The first exported type whose
            // ProgIdAttribute equals progId, by ordinal case-sensitive comparison, is returned.
            foreach (Type t in System.Reflection.Assembly.LoadFrom(exe).GetExportedTypes())
            {
                var p = (System.Runtime.InteropServices.ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(System.Runtime.InteropServices.ProgIdAttribute));
                if (p != null && p.Value == progId) return t;
            }
            return null;
        }

        /// <summary>
        /// Closes tracked documents under UretimKoku. Then, for an owned instance, it hands the
        /// instance to the user if visible foreign documents remain. An unreadable count (-1)
        /// leaves ownership unchanged.
        /// </summary>
        private static void IsBasiDenetimi()
        {
            if (_swApp == null || string.IsNullOrEmpty(UretimKoku)) return;
            UretimBelgeleriniKapat(UretimKoku);
            if (!_bizBaslattik) return;
            string ornek;
            int disBelge = GorunurDisBelgeSayisi(UretimKoku, out ornek);
            if (disBelge > 0)
                Sahipsizlestir(disBelge, ornek);
        }

        /// <summary>
        /// Any COM failure yields 0, which callers treat as an unknown PID.
        /// </summary>
        private static int GuvenliPid(SolidWorks.Interop.sldworks.ISldWorks app)
        {
            try { return app.GetProcessID(); }
            catch { return 0; }
        }

        /// <summary>
        /// The exit handler kills owned processes with a 1.5-second total wait budget.
        /// </summary>
        private static void CikistaKapatmayiKur()
        {
            if (_cikisKancasiKuruldu) return;
            _cikisKancasiKuruldu = true;
            AppDomain.CurrentDomain.ProcessExit += (gonderen, e) =>
            {
                int atlanan;
                // Without an ownership file: Kapat(false) closes only an owned instance, and then
                // every recorded owned process is killed without the window-title check, because
                // belgeliyseDokunma is false.
                if (string.IsNullOrEmpty(SahiplikDosyasi))
                {
                    try { Kapat(false); } catch { }
                    try { SahipSurecleriSonlandir(0, false, 1500, out atlanan); } catch { }
                    return;
                }

                int dogrulananPid = 0;
                try
                {
                    // COM documents are inspected only on the thread that created the connection.
                    // With no foreign documents, the current PID becomes validated, so it is
                    // killed even if its title shows a document; an unreadable count (-1) leaves
                    // it unvalidated.
                    if (_swApp != null && _bizBaslattik && !string.IsNullOrEmpty(UretimKoku)
                        && Thread.CurrentThread.ManagedThreadId == _swIsParcacigi)
                    {
                        string ornek;
                        int disBelge = GorunurDisBelgeSayisi(UretimKoku, out ornek);
                        if (disBelge > 0)
                            Sahipsizlestir(disBelge, ornek);
                        else if (disBelge == 0)
                            dogrulananPid = _ornekPid;
                    }
                }
                catch { }
                // Other owned processes whose titles show a document are spared, and their records
                // stay in the file so a later run can adopt them.
                try { SahipSurecleriSonlandir(dogrulananPid, true, 1500, out atlanan); } catch { }
            };
        }

        /// <summary>
        /// Reading Visible serves as a cheap round trip to the server. Any exception means the
        /// object is no longer usable; the value read is ignored.
        /// </summary>
        private static bool CanliMi(SolidWorks.Interop.sldworks.ISldWorks app)
        {
            try
            {
                bool gorunur = app.Visible;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Connects, maps the extension to a document type of 1, 2 or 3, and opens with option 1,
        /// adding 2 when saltOkunur is true. If SolidWorks returns an already open document with
        /// the same name but another path, that document is closed and the open is tried once more.
        /// A second mismatch returns null with a message.
        /// </summary>
        public static SolidWorks.Interop.sldworks.ModelDoc2 BelgeAcSaltOkunur(string yol, out string hataMetni, bool saltOkunur = true)
        {
            hataMetni = null;
            SolidWorks.Interop.sldworks.ISldWorks sw = Baglan();
            if (sw == null)
            {
                hataMetni = "SolidWorks bağlantısı kurulamadı.";
                return null;
            }

            int belgeTuru;
            // Upper-casing makes the extension match case-insensitive. Any other extension,
            // including none, is rejected before SolidWorks is called.
            string uzanti = Path.GetExtension(yol).ToUpperInvariant();
            if (uzanti == ".SLDPRT") belgeTuru = 1;
            else if (uzanti == ".SLDASM") belgeTuru = 2;
            else if (uzanti == ".SLDDRW") belgeTuru = 3;
            else
            {
                hataMetni = "Desteklenmeyen uzantı: " + uzanti;
                return null;
            }

            int secenekler = 1 | (saltOkunur ? 2 : 0);
            int hata = 0;
            int uyari = 0;
            SolidWorks.Interop.sldworks.ModelDoc2 model = sw.OpenDoc6(yol, belgeTuru, secenekler, "", ref hata, ref uyari);
            for (int deneme = 0; model != null && deneme < 2; deneme++)
            {
                string acikYol = null;
                try { acikYol = model.GetPathName(); } catch { }
                // An empty path cannot be compared, so it is accepted as the requested document.
                if (string.IsNullOrEmpty(acikYol) ||
                    string.Equals(Path.GetFullPath(acikYol), Path.GetFullPath(yol), StringComparison.OrdinalIgnoreCase))
                    break;

                Console.WriteLine("  ⚠ Aynı adlı AÇIK belge yakalandı (" + acikYol + ") — kapatılıp istenen yoldan yeniden açılıyor.");
                try { sw.CloseDoc(model.GetTitle()); } catch { }
                model = null;

                if (deneme == 0)
                {
                    hata = 0;
                    uyari = 0;
                    model = sw.OpenDoc6(yol, belgeTuru, secenekler, "", ref hata, ref uyari);
                    if (model == null)
                        break;
                    string yeniYol = null;
                    try { yeniYol = model.GetPathName(); } catch { }
                    if (string.IsNullOrEmpty(yeniYol) ||
                        string.Equals(Path.GetFullPath(yeniYol), Path.GetFullPath(yol), StringComparison.OrdinalIgnoreCase))
                        break;
                    try { sw.CloseDoc(model.GetTitle()); } catch { }
                    model = null;
                    hataMetni = "İstenen yol yerine başka bir açık belge geliyor: " + yeniYol + " — SolidWorks'teki açık belgeleri kapatın.";
                    return null;
                }
            }

            // The codes reported by OpenDoc6 are kept in the message so the caller can tell why
            // the open failed.
            if (model == null && hataMetni == null)
                hataMetni = string.Format("Belge açılamadı. Hata={0} Uyarı={1}", hata, uyari);
            // Only successful opens are recorded, by full path, so the close passes treat them as
            // this program's documents.
            if (model != null)
                AcilanBelgeKaydet(yol);
            return model;
        }

        /// <summary>
        /// Closes by title and only logs errors. The path stays in _acilanBelgeler until
        /// IzlenenleriAcikKalanlaraIndir finds the document gone.
        /// </summary>
        public static void BelgeKapat(SolidWorks.Interop.sldworks.ModelDoc2 model)
        {
            if (model == null || _swApp == null) return;
            try { _swApp.CloseDoc(model.GetTitle()); }
            catch (Exception hata) { Console.WriteLine("Belge kapatma uyarısı: " + hata.Message); }
        }

        /// <summary>
        /// Drops the connection without closing anything. Records in _sahipSurecler and in the
        /// ownership file remain.
        /// </summary>
        public static void Birak()
        {
            _swApp = null;
            _bizBaslattik = false;
            _ornekPid = 0;
        }

        public static void IsBitti()
        {
            if (_swApp == null) return;
            _ornekIsSayisi++;
            _sonKullanim = DateTime.Now;
        }

        /// <summary>
        /// A hung owned instance is killed instead. Without a root folder, only an owned instance
        /// gets CloseAllDocuments. With a root, tracked documents are closed; a shared instance
        /// stops there. An owned instance is handed over if foreign documents are visible and left
        /// alone if they cannot be read; otherwise everything still open is closed.
        /// </summary>
        public static void BelgeleriKapat(string kokKlasor = null)
        {
            if (_swApp == null) return;
            if (string.IsNullOrEmpty(kokKlasor))
                kokKlasor = UretimKoku;

            if (_bizBaslattik && _ornekPid > 0 && !SurecYanitVeriyor(_ornekPid))
            {
                Console.WriteLine("⚠ SolidWorks ~10 sn yanıt vermedi — belgeler kapatılamadı, bu sürecin örneği sonlandırılıyor.");
                YanitsizOrnegiBirak();
                return;
            }

            if (string.IsNullOrEmpty(kokKlasor))
            {
                if (!_bizBaslattik) return;
                try { _swApp.CloseAllDocuments(true); }
                catch (Exception hata) { Console.WriteLine("  Belgeler kapatılırken uyarı: " + hata.Message); }
                return;
            }

            int kapanan = UretimBelgeleriniKapat(kokKlasor);
            if (!_bizBaslattik)
            {
                Console.WriteLine("  (paylaşılan SolidWorks PID " + _ornekPid + ") yalnız DalveDor'nun " + kapanan + " belgesi kapatıldı.");
                return;
            }

            string ornek;
            int disBelge = GorunurDisBelgeSayisi(kokKlasor, out ornek);
            if (disBelge > 0)
            {
                Sahipsizlestir(disBelge, ornek);
                return;
            }
            if (disBelge < 0)
            {
                Console.WriteLine("  ⚠ SolidWorks belge durumu okunamadı (" + ornek + ") — DalveDor'nun " + kapanan + " belgesi kapatıldı, kalanlara dokunulmadı.");
                return;
            }
            // Every visible document left is this program's at this point, so closing all also
            // removes hidden ones, which GorunurDisBelgeSayisi never counts.
            try { _swApp.CloseAllDocuments(true); }
            catch (Exception hata) { Console.WriteLine("  Belgeler kapatılırken uyarı: " + hata.Message); }
        }

        /// <summary>
        /// Makes up to 4 passes over the open documents. Pass 0 closes only this program's
        /// assemblies (.SLDASM); later passes close any of its documents. It stops when the list
        /// cannot be read or is empty, or when a later pass closes nothing. Example: pass 0 closes
        /// 2 assemblies, pass 1 closes 3 parts, pass 2 closes none, so it returns 5.
        /// </summary>
        private static int UretimBelgeleriniKapat(string kokKlasor)
        {
            string onEk = KokOnEki(kokKlasor);
            int kapanan = 0;
            bool okundu = false;
            for (int tur = 0; tur < 4; tur++)
            {
                object[] belgeler;
                try
                {
                    belgeler = _swApp.GetDocuments() as object[];
                    okundu = true;
                }
                catch
                {
                    break;
                }
                if (belgeler == null || belgeler.Length == 0)
                    break;

                int buTur = 0;
                foreach (object nesne in belgeler)
                {
                    var belge = nesne as SolidWorks.Interop.sldworks.ModelDoc2;
                    if (belge == null) continue;
                    string yol = null;
                    string baslik = null;
                    try
                    {
                        yol = belge.GetPathName();
                        baslik = belge.GetTitle();
                    }
                    catch
                    {
                        continue;
                    }
                    if (!BizimBelgeMi(yol, baslik, onEk)) continue;
                    // Untitled documents have an empty path, so they wait until pass 1 or later.
                    if (tur != 0 || (!string.IsNullOrEmpty(yol) && yol.EndsWith(".SLDASM", StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            _swApp.CloseDoc(baslik);
                            buTur++;
                        }
                        catch { }
                    }
                }
                kapanan += buTur;
                if (tur > 0 && buTur == 0)
                    break;
            }
            // Pruning runs only if the document list was read at least once.
            if (okundu)
                IzlenenleriAcikKalanlaraIndir();
            return kapanan;
        }

        /// <summary>
        /// Builds the sets of open full paths and, for documents without a path, open titles.
        /// Tracked entries no longer open are then dropped. Any failure while reading leaves both
        /// tracked sets unchanged.
        /// </summary>
        private static void IzlenenleriAcikKalanlaraIndir()
        {
            var acikYollar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var acikBasliklar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                object[] belgeler = _swApp.GetDocuments() as object[];
                if (belgeler != null)
                {
                    foreach (object nesne in belgeler)
                    {
                        var belge = nesne as SolidWorks.Interop.sldworks.ModelDoc2;
                        if (belge == null) continue;
                        string yol = belge.GetPathName();
                        string baslik = belge.GetTitle();
                        if (!string.IsNullOrEmpty(yol))
                        {
                            string tamYol;
                            try { tamYol = Path.GetFullPath(yol); } catch { tamYol = yol; }
                            acikYollar.Add(tamYol);
                        }
                        else if (!string.IsNullOrEmpty(baslik))
                        {
                            acikBasliklar.Add(baslik);
                        }
                    }
                }
            }
            catch
            {
                return;
            }

            lock (_acilanBelgeler)
                _acilanBelgeler.RemoveWhere(y => !acikYollar.Contains(y));

            bool adsizVardi;
            bool adsizKaldi;
            lock (_adsizUretimBelgeleri)
            {
                adsizVardi = _adsizUretimBelgeleri.Count > 0;
                _adsizUretimBelgeleri.RemoveWhere(t => !acikBasliklar.Contains(t));
                adsizKaldi = _adsizUretimBelgeleri.Count > 0;
            }
            // When the last untitled title disappears from an owned instance, the titles field is
            // removed from this process's line in the file too.
            if (adsizVardi && !adsizKaldi && _bizBaslattik && _ornekPid > 0)
                KayitAdsizTemizle(_ornekPid);
        }

        /// <summary>
        /// Counts hidden documents as well. Returns 0 when not connected and -1 when the list
        /// cannot be read.
        /// </summary>
        private static int ToplamBelgeSayisi()
        {
            if (_swApp == null) return 0;
            try
            {
                object[] belgeler = _swApp.GetDocuments() as object[];
                return belgeler == null ? 0 : belgeler.Length;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// A document without a path is this program's only if its title was registered. A document
        /// with a path counts if it lies under the root prefix or its full path was opened here.
        /// The prefix ends in a separator, so "C:\Out\" does not match "C:\Output\x".
        /// </summary>
        private static bool BizimBelgeMi(string yol, string baslik, string kokOnEki)
        {
            if (string.IsNullOrEmpty(yol))
            {
                if (string.IsNullOrEmpty(baslik)) return false;
                lock (_adsizUretimBelgeleri)
                    return _adsizUretimBelgeleri.Contains(baslik);
            }

            if (kokOnEki != null && yol.StartsWith(kokOnEki, StringComparison.OrdinalIgnoreCase))
                return true;

            string tamYol;
            try { tamYol = Path.GetFullPath(yol); } catch { tamYol = yol; }
            lock (_acilanBelgeler)
                return _acilanBelgeler.Contains(tamYol);
        }

        /// <summary>
        /// Counts visible documents that BizimBelgeMi rejects, and puts the first one's path or
        /// title in ornek. Returns 0 when not connected or when the root is empty or invalid, and
        /// -1 with the error text in ornek if COM fails.
        /// </summary>
        private static int GorunurDisBelgeSayisi(string kokKlasor, out string ornek)
        {
            ornek = null;
            if (_swApp == null || string.IsNullOrEmpty(kokKlasor)) return 0;
            string onEk = KokOnEki(kokKlasor);
            if (onEk == null) return 0;

            int sayi = 0;
            try
            {
                object[] belgeler = _swApp.GetDocuments() as object[];
                if (belgeler == null) return 0;
                foreach (object nesne in belgeler)
                {
                    var belge = nesne as SolidWorks.Interop.sldworks.ModelDoc2;
                    if (belge == null || !belge.Visible) continue;
                    string yol = belge.GetPathName();
                    string baslik = belge.GetTitle();
                    if (!BizimBelgeMi(yol, baslik, onEk))
                    {
                        sayi++;
                        if (ornek == null)
                            ornek = string.IsNullOrEmpty(yol) ? baslik : yol;
                    }
                }
            }
            catch (Exception hata)
            {
                ornek = "belge durumu okunamadı: " + hata.Message;
                return -1;
            }
            return sayi;
        }

        /// <summary>
        /// Treats " - " in the main window title as a sign of an open document. Any error returns
        /// true, so a process that cannot be read is assumed to have a document and is spared.
        /// </summary>
        private static bool BelgeAcikGorunuyor(Process surec, out string baslik)
        {
            baslik = null;
            try
            {
                surec.Refresh();
                baslik = surec.MainWindowTitle ?? "";
                return baslik.IndexOf(" - ", StringComparison.Ordinal) >= 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Example: both "C:\Work" and "C:\Work\" become "C:\Work\". Returns null for a path
        /// GetFullPath rejects.
        /// </summary>
        private static string KokOnEki(string kokKlasor)
        {
            if (string.IsNullOrEmpty(kokKlasor)) return null;
            try
            {
                return Path.GetFullPath(kokKlasor).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Falls back to the raw path if it cannot be normalised, so the entry still matches
        /// BizimBelgeMi's same fallback.
        /// </summary>
        private static void AcilanBelgeKaydet(string yol)
        {
            if (string.IsNullOrEmpty(yol)) return;
            string tamYol;
            try { tamYol = Path.GetFullPath(yol); } catch { tamYol = yol; }
            lock (_acilanBelgeler)
                _acilanBelgeler.Add(tamYol);
        }

        /// <summary>
        /// For an owned instance, the title is also appended to this process's line in the file, so
        /// a process that adopts the orphan can recognise the document. Failures are ignored.
        /// </summary>
        public static void UretimBelgesiKaydet(object belge)
        {
            var model = belge as SolidWorks.Interop.sldworks.IModelDoc2;
            if (model == null) return;
            try
            {
                string baslik = model.GetTitle();
                if (string.IsNullOrEmpty(baslik)) return;
                lock (_adsizUretimBelgeleri)
                    _adsizUretimBelgeleri.Add(baslik);
                if (_bizBaslattik && _ornekPid > 0)
                    KayitAdsizEkle(_ornekPid, baslik);
            }
            catch { }
        }

        /// <summary>
        /// Does nothing until the connection has been idle at least dakika minutes; for example, 10
        /// with the last use 12 minutes ago proceeds. A shared instance is first offered for
        /// reclaim. If it is still handed over, the idle timer is reset and the connection kept;
        /// otherwise only the connection is dropped. Returns true only when KendiniKapat ran.
        /// </summary>
        public static bool BostaysaKapat(int dakika, string kokKlasor = null, bool yalnizBossa = false)
        {
            if (dakika <= 0 || _swApp == null) return false;
            if ((DateTime.Now - _sonKullanim).TotalMinutes < dakika) return false;
            if (string.IsNullOrEmpty(kokKlasor))
                kokKlasor = UretimKoku;

            if (!_bizBaslattik)
            {
                GeriSahiplenmeyiDene(kokKlasor);
                if (!_bizBaslattik)
                {
                    if (KullaniciyaBirakildi)
                    {
                        _sonKullanim = DateTime.Now;
                        return false;
                    }
                    Console.WriteLine("SolidWorks " + dakika + " dk boş — bağlı olunan örnek bu sürecin değil, yalnız bağlantı bırakıldı.");
                    Birak();
                    return false;
                }
            }

            KendiniKapat(dakika + " dk boş kaldı", kokKlasor, yalnizBossa);
            return true;
        }

        /// <summary>
        /// Returns the number of processes killed. Returns 0 early when there is neither a
        /// connection nor any owned process.
        /// </summary>
        public static int KendiniKapat(string neden, string kokKlasor = null, bool yalnizBossa = false)
        {
            if (string.IsNullOrEmpty(kokKlasor))
                kokKlasor = UretimKoku;
            if (_swApp != null && !_bizBaslattik)
                GeriSahiplenmeyiDene(kokKlasor);

            int sahipSayisi;
            lock (_sahipSurecler)
                sahipSayisi = _sahipSurecler.Count;
            if (_swApp == null && sahipSayisi == 0)
                return 0;

            // With yalnizBossa, an owned instance holding any document, or one whose count cannot
            // be read, is kept; only the connection is dropped, and the ownership records remain.
            if (yalnizBossa && _swApp != null && _bizBaslattik)
            {
                int acik = ToplamBelgeSayisi();
                if (acik != 0)
                {
                    Console.WriteLine("SolidWorks (PID " + _ornekPid + ") kapatılmadı (" + neden + "): bu pencere FOSI kuyruğunu çekmiyor ve örnekte "
                        + (acik < 0 ? "belge durumu okunamadı" : acik + " belge var")
                        + " — kuyruğu çeken DalveDor kullanıyor olabilir; yalnız bağlantı bırakıldı.");
                    Birak();
                    return 0;
                }
            }

            Console.WriteLine("SolidWorks kapatılıyor (" + neden + ") — yalnız bu sürecin başlattığı örnek.");

            bool birakildi = false;
            bool kapatildi = false;
            int dogrulananPid = 0;

            if (_swApp != null)
            {
                if (!_bizBaslattik)
                {
                    Console.WriteLine(KullaniciyaBirakildi
                        ? "  Örnek (PID " + _ornekPid + ") kullanıcıya bırakılmış (içinde kullanıcı belgesi var) — kapatılmadı, bağlantı bırakıldı."
                        : "  Bağlı olunan örnek (PID " + _ornekPid + ") bu sürecin değil — kapatılmadı, yalnız bağlantı bırakıldı.");
                }
                else if (_ornekPid > 0 && !SurecYanitVeriyor(_ornekPid))
                {
                    Console.WriteLine("  SolidWorks ~10 sn yanıt vermedi (PID " + _ornekPid + ") — ExitApp atlandı; penceresinde belge görünmüyorsa süreç sonlandırılır (belge görünüyorsa kullanıcının uzun bir işlemi olabilir: dokunulmaz).");
                }
                else
                {
                    string ornek;
                    int disBelge = GorunurDisBelgeSayisi(kokKlasor, out ornek);
                    if (disBelge > 0)
                    {
                        Sahipsizlestir(disBelge, ornek);
                        birakildi = true;
                    }
                    else if (disBelge < 0)
                    {
                        Console.WriteLine("  ⚠ SolidWorks belge durumu okunamadı (" + ornek + ") — ExitApp atlandı; penceresinde belge görünmüyorsa süreç sonlandırılır, görünüyorsa dokunulmaz.");
                    }
                    else
                    {
                        // Validated only when no foreign document is visible, so the kill pass may
                        // kill it even if its title still shows a document.
                        dogrulananPid = _ornekPid;
                        // zorla is true because the foreign-document check was just made here.
                        try { Kapat(true); } catch { }
                        kapatildi = true;
                    }
                }
            }

            _swApp = null;
            _bizBaslattik = false;
            _ornekPid = 0;

            int atlanan;
            // The 15-second wait is a total budget shared by all killed processes, not a
            // per-process limit.
            int sonlandirilan = SahipSurecleriSonlandir(dogrulananPid, true, 15000, out atlanan);

            if (birakildi)
                Console.WriteLine(sonlandirilan > 0
                    ? "✔ Bu sürecin kalan " + sonlandirilan + " SolidWorks süreci sonlandırıldı (kullanıcıya bırakılan örnek hariç)."
                    : "✔ SolidWorks kullanıcıya bırakıldı, kapatılmadı.");
            else if (atlanan > 0)
                Console.WriteLine("⚠ " + atlanan + " SolidWorks süreci penceresinde belge göründüğü için sonlandırılmadı (kaydı duruyor; sonraki bağlanmada belgeleri incelenip devralınır)."
                    + (sonlandirilan > 0 ? " Sonlandırılan: " + sonlandirilan + "." : ""));
            else if (kapatildi || sonlandirilan > 0)
                Console.WriteLine(sonlandirilan > 0
                    ? "✔ SolidWorks kapatıldı (" + sonlandirilan + " süreç sonlandırıldı)."
                    : "✔ SolidWorks kapatıldı.");
            else
                Console.WriteLine("✔ Bu sürecin kapatılacak SolidWorks'ü yoktu.");

            return sonlandirilan;
        }

        /// <summary>
        /// Kills all processes named SLDWORKS that GetProcessesByName returns, owned or not,
        /// waiting up to 15 seconds for each. It then clears the owned map and this process's file
        /// lines. Returns the number of Kill calls that did not throw.
        /// </summary>
        public static int ZorlaKapat()
        {
            try
            {
                if (_swApp != null)
                    Kapat(true);
            }
            catch { }
            _swApp = null;
            _bizBaslattik = false;
            _ornekPid = 0;

            int sonlandirilan = 0;
            try
            {
                foreach (Process surec in Process.GetProcessesByName("SLDWORKS"))
                {
                    try
                    {
                        Console.WriteLine("  SolidWorks sureci zorla sonlandiriliyor (PID " + surec.Id + ").");
                        surec.Kill();
                        surec.WaitForExit(15000);
                        sonlandirilan++;
                    }
                    catch (Exception hata)
                    {
                        Console.WriteLine("  Surec sonlandirilamadi (PID " + surec.Id + "): " + hata.Message);
                    }
                    finally
                    {
                        surec.Dispose();
                    }
                }
            }
            catch (Exception hata)
            {
                Console.WriteLine("  Surec listesi alinamadi: " + hata.Message);
            }

            lock (_sahipSurecler)
                _sahipSurecler.Clear();
            KayitlarimiSil();
            Console.WriteLine(sonlandirilan > 0
                ? "✔ SolidWorks zorla kapatildi (" + sonlandirilan + " surec)."
                : "SolidWorks sureci yok — kapatilacak bir sey kalmadi.");
            return sonlandirilan;
        }

        /// <summary>
        /// Refuses an instance that is not owned unless zorla is true. Without zorla, visible
        /// foreign documents under UretimKoku or an unreadable count also block it. It then closes
        /// everything and calls ExitApp, waits 3 seconds, kills, and waits 10 more seconds.
        /// </summary>
        public static bool Kapat(bool zorla = false)
        {
            if (_swApp == null) return false;
            if (!_bizBaslattik && !zorla)
            {
                Console.WriteLine("SolidWorks zaten açıktı (biz başlatmadık) — KAPATILMADI.");
                Console.WriteLine("  Kaydedilmemiş çalışmanız olabilir; kapatmak veri kaybı riski taşır.");
                return false;
            }

            if (!zorla)
            {
                string ornek;
                int disBelge = GorunurDisBelgeSayisi(UretimKoku, out ornek);
                if (disBelge > 0)
                {
                    Sahipsizlestir(disBelge, ornek);
                    return false;
                }
                if (disBelge < 0)
                {
                    Console.WriteLine("⚠ SolidWorks belge durumu okunamadı (" + ornek + ") — kullanıcının belgesi olabilir, KAPATILMADI.");
                    return false;
                }
            }

            try
            {
                Console.WriteLine("SolidWorks kapatılıyor…");
                try { _swApp.CloseAllDocuments(true); }
                catch (Exception hata) { Console.WriteLine("  Belgeler kapatılırken uyarı: " + hata.Message); }

                int pid = 0;
                // The PID is read before ExitApp, while the COM object can still answer.
                try { pid = _swApp.GetProcessID(); } catch { }
                _swApp.ExitApp();
                _swApp = null;
                _bizBaslattik = false;
                _ornekPid = 0;

                if (pid > 0)
                {
                    bool cikti = false;
                    try
                    {
                        using (Process surec = Process.GetProcessById(pid))
                        {
                            if (surec.WaitForExit(3000))
                            {
                                cikti = true;
                            }
                            else
                            {
                                Console.WriteLine("  SolidWorks yanıt vermedi, süreç sonlandırılıyor (PID " + pid + ").");
                                surec.Kill();
                                cikti = surec.WaitForExit(10000);
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                        // GetProcessById throws ArgumentException when the PID is gone, which
                        // counts as exited.
                        cikti = true;
                    }
                    catch (Exception hata)
                    {
                        Console.WriteLine("  Süreç kontrolü: " + hata.Message);
                    }

                    // Records are removed only after the exit is confirmed, so a process that
                    // survived can still be found by the kill pass.
                    if (cikti)
                    {
                        lock (_sahipSurecler)
                            _sahipSurecler.Remove(pid);
                        KayitSil(pid);
                    }
                }

                Console.WriteLine("✔ SolidWorks kapatıldı.");
                return true;
            }
            catch (Exception hata)
            {
                // Any failure from ExitApp or the steps above drops the connection, but the PID
                // records stay for later cleanup.
                Console.WriteLine("✗ SolidWorks kapatılamadı: " + hata.Message);
                _swApp = null;
                _bizBaslattik = false;
                _ornekPid = 0;
                return false;
            }
        }

        /// <summary>
        /// Returns an empty set if listing processes fails.
        /// </summary>
        private static HashSet<int> SldworksPidleri()
        {
            var pidler = new HashSet<int>();
            try
            {
                foreach (Process surec in Process.GetProcessesByName("SLDWORKS"))
                {
                    try { pidler.Add(surec.Id); }
                    finally { surec.Dispose(); }
                }
            }
            catch { }
            return pidler;
        }

        /// <summary>
        /// The start time stays DateTime.MinValue if it cannot be read; the file line then stores 0
        /// ticks.
        /// </summary>
        private static void SahipKaydet(int pid)
        {
            DateTime baslangic = DateTime.MinValue;
            try
            {
                using (Process surec = Process.GetProcessById(pid))
                    baslangic = surec.StartTime;
            }
            catch { }
            lock (_sahipSurecler)
                _sahipSurecler[pid] = baslangic;
            KayitEkle(pid, baslangic);
        }

        private static void YeniSurecleriKaydet(HashSet<int> onceki, string neden)
        {
            foreach (int pid in SldworksPidleri())
            {
                if (onceki.Contains(pid)) continue;
                SahipKaydet(pid);
                Console.WriteLine("  (" + neden + " SolidWorks PID " + pid + " bu sürece kaydedildi — kapanışta temizlenir)");
            }
        }

        /// <summary>
        /// Checks up to 3 times with 5-second sleeps in between, so a hung process returns false
        /// after about 10 seconds. A missing PID gives false, and any other error gives true.
        /// </summary>
        private static bool SurecYanitVeriyor(int pid)
        {
            try
            {
                using (Process surec = Process.GetProcessById(pid))
                {
                    for (int deneme = 0; deneme < 3; deneme++)
                    {
                        if (deneme > 0)
                        {
                            Thread.Sleep(5000);
                            surec.Refresh();
                        }
                        if (surec.HasExited) return false;
                        if (surec.Responding) return true;
                    }
                    return false;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Keeps the connection but gives up ownership. The PID moves from the owned map to
        /// _birakilanlar with its start time, and its file line is deleted, so no kill pass or
        /// orphan cleanup touches it.
        /// </summary>
        private static void Sahipsizlestir(int disBelge, string ornek)
        {
            int pid = _ornekPid;
            Yaz("⚠ SolidWorks (PID " + pid + ") içinde DalveDor dışından " + disBelge + " açık belge var (" + ornek + ") — kaydedilmemiş çalışma kaybolmasın diye bu örnek KULLANICIYA BIRAKILDI: DalveDor onu kapatmayacak, orada yalnız kendi belgelerini kapatır; o belgeler kapanınca örneği yeniden sahiplenir.");
            try
            {
                if (_swApp != null)
                    _swApp.UserControl = true;
            }
            catch { }

            if (pid > 0)
            {
                DateTime baslangic = DateTime.MinValue;
                lock (_sahipSurecler)
                {
                    _sahipSurecler.TryGetValue(pid, out baslangic);
                    _sahipSurecler.Remove(pid);
                }
                lock (_birakilanlar)
                    _birakilanlar[pid] = baslangic;
                KayitSil(pid);
            }
            _bizBaslattik = false;
        }

        /// <summary>
        /// Applies only to the current PID if it is in _birakilanlar. A dead or restarted process
        /// (start time more than 2 seconds off) just loses its entry. Any visible foreign document,
        /// or an unreadable count (-1), keeps it handed over; otherwise it is owned and recorded
        /// again.
        /// </summary>
        private static void GeriSahiplenmeyiDene(string kokKlasor)
        {
            if (_swApp == null || _bizBaslattik || _ornekPid <= 0) return;
            int pid = _ornekPid;
            DateTime baslangic;
            lock (_birakilanlar)
            {
                if (!_birakilanlar.TryGetValue(pid, out baslangic))
                    return;
            }

            // An unknown start time becomes 0, which makes SurecYasiyor skip the time comparison.
            if (!SurecYasiyor(pid, "SLDWORKS", baslangic == DateTime.MinValue ? 0L : baslangic.ToUniversalTime().Ticks))
            {
                lock (_birakilanlar)
                    _birakilanlar.Remove(pid);
                return;
            }

            string ornek;
            if (GorunurDisBelgeSayisi(kokKlasor, out ornek) != 0)
                return;

            lock (_birakilanlar)
                _birakilanlar.Remove(pid);
            _bizBaslattik = true;
            SahipKaydet(pid);
            Yaz("SolidWorks (PID " + pid + ") kullanıcıya bırakılmıştı; içinde artık başka belge yok — DalveDor yeniden sahiplendi.");
        }

        /// <summary>
        /// Drops the connection. If the instance was owned, the kill pass treats its PID as
        /// validated, so it is killed whatever its window title, while other owned processes with
        /// documents are spared.
        /// </summary>
        private static void YanitsizOrnegiBirak()
        {
            bool bizimdi = _bizBaslattik;
            int pid = _ornekPid;
            _swApp = null;
            _bizBaslattik = false;
            _ornekPid = 0;
            if (bizimdi)
            {
                int atlanan;
                SahipSurecleriSonlandir(pid, true, 15000, out atlanan);
            }
        }

        public static void BirakilanlariUnut()
        {
            lock (_birakilanlar)
                _birakilanlar.Clear();
        }

        /// <summary>
        /// Works on a snapshot of the owned map. Missing, renamed, restarted or exited processes
        /// lose their records; the rest are killed, unless belgeliyseDokunma is set, the PID is not
        /// validated, and the title shows a document (counted in atlanan). Waits share one budget:
        /// with 15000 ms, a first wait of 9000 ms leaves 6000 for the next. Returns the Kill count,
        /// including processes that had not exited when the budget ran out.
        /// </summary>
        private static int SahipSurecleriSonlandir(int dogrulananPid, bool belgeliyseDokunma, int toplamBeklemeMs, out int atlanan)
        {
            atlanan = 0;
            List<KeyValuePair<int, DateTime>> kayitlar;
            lock (_sahipSurecler)
                kayitlar = new List<KeyValuePair<int, DateTime>>(_sahipSurecler);

            var sonlandirilanlar = new List<KeyValuePair<int, Process>>();
            var bitenler = new List<int>();

            foreach (KeyValuePair<int, DateTime> kayit in kayitlar)
            {
                Process surec;
                try
                {
                    surec = Process.GetProcessById(kayit.Key);
                }
                catch (ArgumentException)
                {
                    bitenler.Add(kayit.Key);
                    continue;
                }
                catch (Exception hata)
                {
                    Yaz("  Süreç okunamadı (PID " + kayit.Key + "): " + hata.Message);
                    continue;
                }

                bool tutuldu = false;
                try
                {
                    // A recorded start time of DateTime.MinValue makes the name the only identity
                    // check.
                    bool ayniSurec = string.Equals(surec.ProcessName, "SLDWORKS", StringComparison.OrdinalIgnoreCase)
                        && (kayit.Value == DateTime.MinValue || Math.Abs((surec.StartTime - kayit.Value).TotalSeconds) < 2);
                    if (!ayniSurec || surec.HasExited)
                    {
                        bitenler.Add(kayit.Key);
                        continue;
                    }

                    string baslik;
                    if (belgeliyseDokunma && kayit.Key != dogrulananPid && BelgeAcikGorunuyor(surec, out baslik))
                    {
                        atlanan++;
                        Yaz("  SolidWorks PID " + kayit.Key + " penceresinde belge görünüyor (" + baslik + ") — sonlandırılmadı, kaydı duruyor.");
                        continue;
                    }

                    surec.Kill();
                    Yaz("  SolidWorks süreci sonlandırıldı (PID " + kayit.Key + ", bu sürecin).");
                    sonlandirilanlar.Add(new KeyValuePair<int, Process>(kayit.Key, surec));
                    tutuldu = true;
                }
                catch (Exception hata)
                {
                    Yaz("  Süreç sonlandırılamadı (PID " + kayit.Key + "): " + hata.Message);
                }
                finally
                {
                    // Killed processes stay open for the wait loop and are disposed there.
                    if (!tutuldu)
                        surec.Dispose();
                }
            }

            Stopwatch sure = Stopwatch.StartNew();
            foreach (KeyValuePair<int, Process> oge in sonlandirilanlar)
            {
                bool cikti = false;
                try { cikti = oge.Value.WaitForExit(Math.Max(0, toplamBeklemeMs - (int)sure.ElapsedMilliseconds)); } catch { }
                oge.Value.Dispose();
                if (cikti)
                    bitenler.Add(oge.Key);
            }

            foreach (int pid in bitenler)
            {
                lock (_sahipSurecler)
                    _sahipSurecler.Remove(pid);
                KayitSil(pid);
            }
            return sonlandirilanlar.Count;
        }

        /// <summary>
        /// True only if the PID is in the owned map and that same process is still running.
        /// </summary>
        private static bool KendiSurecimizMi(int pid)
        {
            if (pid <= 0) return false;
            DateTime baslangic;
            lock (_sahipSurecler)
            {
                if (!_sahipSurecler.TryGetValue(pid, out baslangic))
                    return false;
            }
            return SurecYasiyor(pid, "SLDWORKS", baslangic == DateTime.MinValue ? 0L : baslangic.ToUniversalTime().Ticks);
        }

        /// <summary>
        /// Returns true whenever a matching orphan record existed, whatever the outcome, so Baglan
        /// does not also try a reclaim. This needs the record's SolidWorks start time to match and
        /// its host process to be dead. The record's untitled titles are loaded and its documents
        /// closed. Then, with no foreign documents, the instance is adopted; with foreign
        /// documents, the record is removed and the instance handed to the user; when the count
        /// cannot be read, the record stays for a later try.
        /// </summary>
        private static bool YetimiDevral(int pid)
        {
            if (pid <= 0 || _swApp == null || string.IsNullOrEmpty(SahiplikDosyasi) || string.IsNullOrEmpty(UretimKoku))
                return false;

            string satir = KayitBul(pid);
            int swPid, sahipPid;
            long swBaslangic, sahipBaslangic;
            if (satir == null || !KayitCoz(satir, out swPid, out swBaslangic, out sahipPid, out sahipBaslangic))
                return false;
            // Without a recorded start time the process cannot be identified, so it is not
            // adopted.
            if (swBaslangic <= 0L || !SurecYasiyor(pid, "SLDWORKS", swBaslangic))
                return false;
            if (SurecYasiyor(sahipPid, null, sahipBaslangic))
                return false;

            foreach (string baslik in KayitAdsizlari(satir))
            {
                lock (_adsizUretimBelgeleri)
                    _adsizUretimBelgeleri.Add(baslik);
            }

            int kapanan = UretimBelgeleriniKapat(UretimKoku);
            string ornek;
            int disBelge = GorunurDisBelgeSayisi(UretimKoku, out ornek);
            // UTC ticks are turned back into local time to match Process.StartTime values stored
            // in _sahipSurecler.
            DateTime baslangic = new DateTime(swBaslangic, DateTimeKind.Utc).ToLocalTime();

            if (disBelge == 0)
            {
                _bizBaslattik = true;
                lock (_sahipSurecler)
                    _sahipSurecler[pid] = baslangic;
                // KayitEkle replaces the dead host's line for this PID with one naming this
                // process.
                KayitEkle(pid, baslangic);
                Console.WriteLine("SolidWorks yetim örneği (PID " + pid + ", ölen DalveDor PID " + sahipPid + ") DEVRALINDI — yarım kalmış " + kapanan + " DalveDor belgesi kapatıldı.");
            }
            else if (disBelge > 0)
            {
                // Removes exactly this line and returns null when it is absent, so the file is not
                // rewritten.
                KayitIsle(l => l.Remove(satir) ? l : null);
                lock (_birakilanlar)
                    _birakilanlar[pid] = baslangic;
                try { _swApp.UserControl = true; } catch { }
                Console.WriteLine("⚠ SolidWorks yetim örneğinde (PID " + pid + ") DalveDor dışından " + disBelge + " açık belge var (" + ornek + ") — KULLANICIYA BIRAKILDI, öldürülmeyecek; DalveDor'nun yarım kalmış " + kapanan + " belgesi kapatıldı.");
            }
            else
            {
                Console.WriteLine("⚠ SolidWorks yetim örneğinin (PID " + pid + ") belge durumu okunamadı (" + ornek + ") — dokunulmadı, yabancı kipte kullanılıyor; sonraki bağlanmada yeniden denenir.");
            }
            return true;
        }

        /// <summary>
        /// Console errors are swallowed because these messages are also written from the
        /// ProcessExit handler.
        /// </summary>
        private static void Yaz(string metin)
        {
            try { Console.WriteLine(metin); } catch { }
        }

        /// <summary>
        /// Cached after the first read. If reading fails, both values stay 0 and the read is
        /// retried on the next call.
        /// </summary>
        private static void BenimKimligim(out int pid, out long baslangicUtc)
        {
            if (_benimPid == 0)
            {
                try
                {
                    using (Process surec = Process.GetCurrentProcess())
                    {
                        _benimBaslangic = surec.StartTime.ToUniversalTime().Ticks;
                        _benimPid = surec.Id;
                    }
                }
                catch { }
            }
            pid = _benimPid;
            baslangicUtc = _benimBaslangic;
        }

        /// <summary>
        /// Line format: swPid|swStartTicks|hostPid|hostStartTicks, with an optional fifth titles
        /// field that is ignored here. Example: "5200|0|3100|0" parses with zero start times. Fewer
        /// than 4 fields, non-numeric fields or PIDs of 0 or below give false.
        /// </summary>
        private static bool KayitCoz(string satir, out int swPid, out long swBaslangic, out int sahipPid, out long sahipBaslangic)
        {
            swPid = 0;
            sahipPid = 0;
            swBaslangic = 0L;
            sahipBaslangic = 0L;
            string[] parcalar = (satir ?? "").Split('|');
            return parcalar.Length >= 4
                && int.TryParse(parcalar[0], out swPid)
                && long.TryParse(parcalar[1], out swBaslangic)
                && int.TryParse(parcalar[2], out sahipPid)
                && long.TryParse(parcalar[3], out sahipBaslangic)
                && swPid > 0 && sahipPid > 0;
        }

        /// <summary>
        /// Example: a fifth field "A;;B" gives [A, B]. Lines with only 4 fields give an empty list.
        /// </summary>
        private static List<string> KayitAdsizlari(string satir)
        {
            var basliklar = new List<string>();
            string[] parcalar = (satir ?? "").Split('|');
            if (parcalar.Length >= 5)
            {
                foreach (string baslik in parcalar[4].Split(';'))
                {
                    if (baslik.Length > 0)
                        basliklar.Add(baslik);
                }
            }
            return basliklar;
        }

        /// <summary>
        /// Matches both the host PID and its start ticks, so a line whose host PID was reused by
        /// another process is not taken as this process's own.
        /// </summary>
        private static bool BenimKaydimMi(string satir, int swPid)
        {
            int kayitPid, sahipPid;
            long kayitBaslangic, sahipBaslangic;
            if (!KayitCoz(satir, out kayitPid, out kayitBaslangic, out sahipPid, out sahipBaslangic) || kayitPid != swPid)
                return false;
            int ben;
            long benBas;
            BenimKimligim(out ben, out benBas);
            return sahipPid == ben && sahipBaslangic == benBas;
        }

        /// <summary>
        /// The trailing "|" keeps PID 52 from matching a line for 5200. The callback returns null,
        /// so the file is only read.
        /// </summary>
        private static string KayitBul(int swPid)
        {
            string bulunan = null;
            string onEk = swPid + "|";
            KayitIsle(l =>
            {
                foreach (string satir in l)
                {
                    if (satir.StartsWith(onEk, StringComparison.Ordinal))
                    {
                        bulunan = satir;
                        break;
                    }
                }
                return null;
            });
            return bulunan;
        }

        /// <summary>
        /// "|" and ";" are separators in the line, so they are removed from the title. Duplicates
        /// are skipped, and only this process's own line for the PID is changed.
        /// </summary>
        private static void KayitAdsizEkle(int swPid, string baslik)
        {
            if (string.IsNullOrEmpty(SahiplikDosyasi) || swPid <= 0 || string.IsNullOrEmpty(baslik)) return;
            string temiz = baslik.Replace("|", "").Replace(";", "");
            if (temiz.Length == 0) return;

            KayitIsle(l =>
            {
                int sira = l.FindIndex(s => BenimKaydimMi(s, swPid));
                if (sira < 0) return null;
                string[] parcalar = l[sira].Split('|');
                List<string> adsizlar = KayitAdsizlari(l[sira]);
                if (adsizlar.Contains(temiz)) return null;
                adsizlar.Add(temiz);
                l[sira] = parcalar[0] + "|" + parcalar[1] + "|" + parcalar[2] + "|" + parcalar[3] + "|" + string.Join(";", adsizlar.ToArray());
                return l;
            });
        }

        /// <summary>
        /// Removes the fifth field from this process's line; lines that have no fifth field are
        /// left unwritten.
        /// </summary>
        private static void KayitAdsizTemizle(int swPid)
        {
            if (string.IsNullOrEmpty(SahiplikDosyasi) || swPid <= 0) return;

            KayitIsle(l =>
            {
                int sira = l.FindIndex(s => BenimKaydimMi(s, swPid));
                if (sira < 0) return null;
                string[] parcalar = l[sira].Split('|');
                if (parcalar.Length < 5) return null;
                l[sira] = parcalar[0] + "|" + parcalar[1] + "|" + parcalar[2] + "|" + parcalar[3];
                return l;
            });
        }

        /// <summary>
        /// Read-modify-write under the named mutex, waiting at most 5 seconds. Blank lines are
        /// dropped and the rest trimmed before the callback sees them. A null return means no
        /// write. Errors are logged, not thrown, so callers cannot tell whether the change was
        /// saved.
        /// </summary>
        private static void KayitIsle(Func<List<string>, List<string>> islem)
        {
            string dosya = SahiplikDosyasi;
            if (string.IsNullOrEmpty(dosya)) return;

            Mutex kilit = null;
            bool kilitAlindi = false;
            try
            {
                kilit = new Mutex(false, SahiplikKilidiAdi);
                try { kilitAlindi = kilit.WaitOne(5000); }
                catch (AbandonedMutexException) { kilitAlindi = true; }
                if (!kilitAlindi)
                {
                    Yaz("  ⚠ SolidWorks sahiplik kaydı 5 sn meşgul kaldı — bu adım atlandı.");
                    return;
                }

                var satirlar = new List<string>();
                if (File.Exists(dosya))
                {
                    foreach (string satir in File.ReadAllLines(dosya))
                    {
                        if (!string.IsNullOrWhiteSpace(satir))
                            satirlar.Add(satir.Trim());
                    }
                }

                List<string> yeniSatirlar = islem(satirlar);
                if (yeniSatirlar == null) return;

                string klasor = Path.GetDirectoryName(dosya);
                if (!string.IsNullOrEmpty(klasor))
                    Directory.CreateDirectory(klasor);

                // The new content goes to a ".yeni" file and then replaces the original, so the
                // file is swapped in whole rather than written in place. If Replace fails, it
                // falls back to copy and delete.
                string gecici = dosya + ".yeni";
                File.WriteAllLines(gecici, yeniSatirlar);
                if (!File.Exists(dosya))
                {
                    File.Move(gecici, dosya);
                }
                else
                {
                    try
                    {
                        File.Replace(gecici, dosya, null);
                    }
                    catch
                    {
                        File.Copy(gecici, dosya, true);
                        File.Delete(gecici);
                    }
                }
            }
            catch (Exception hata)
            {
                Yaz("  ⚠ SolidWorks sahiplik kaydı işlenemedi: " + hata.Message);
            }
            finally
            {
                if (kilit != null)
                {
                    if (kilitAlindi)
                    {
                        try { kilit.ReleaseMutex(); } catch { }
                    }
                    kilit.Dispose();
                }
            }
        }

        /// <summary>
        /// Any existing line for this SolidWorks PID, whoever owns it, is replaced by one naming
        /// this process. An unknown start time is written as 0.
        /// </summary>
        private static void KayitEkle(int swPid, DateTime swBaslangic)
        {
            if (string.IsNullOrEmpty(SahiplikDosyasi) || swPid <= 0) return;
            int ben;
            long benBas;
            BenimKimligim(out ben, out benBas);
            long swTicks = swBaslangic == DateTime.MinValue ? 0L : swBaslangic.ToUniversalTime().Ticks;
            string satir = swPid + "|" + swTicks + "|" + ben + "|" + benBas;
            string onEk = swPid + "|";
            KayitIsle(l =>
            {
                l.RemoveAll(s => s.StartsWith(onEk, StringComparison.Ordinal));
                l.Add(satir);
                return l;
            });
        }

        /// <summary>
        /// Removes only this process's line for the PID. Nothing is written when no line matched.
        /// </summary>
        private static void KayitSil(int swPid)
        {
            if (string.IsNullOrEmpty(SahiplikDosyasi) || swPid <= 0) return;
            KayitIsle(l => l.RemoveAll(s => BenimKaydimMi(s, swPid)) <= 0 ? null : l);
        }

        /// <summary>
        /// Removes every line whose host is this exact process, whatever the SolidWorks PID.
        /// </summary>
        private static void KayitlarimiSil()
        {
            if (string.IsNullOrEmpty(SahiplikDosyasi)) return;
            int ben;
            long benBas;
            BenimKimligim(out ben, out benBas);
            KayitIsle(l => l.RemoveAll(s =>
            {
                int swPid, sahipPid;
                long swBaslangic, sahipBaslangic;
                return KayitCoz(s, out swPid, out swBaslangic, out sahipPid, out sahipBaslangic)
                    && sahipPid == ben && sahipBaslangic == benBas;
            }) <= 0 ? null : l);
        }

        /// <summary>
        /// 20,000,000 ticks is 2 seconds of allowed start-time difference. A null name skips the
        /// name check, and a start of 0 or below skips the time check. A missing PID gives false;
        /// other errors, such as denied access, give true.
        /// </summary>
        private static bool SurecYasiyor(int pid, string ad, long baslangicUtc)
        {
            try
            {
                using (Process surec = Process.GetProcessById(pid))
                {
                    if (surec.HasExited) return false;
                    if (ad != null && !string.Equals(surec.ProcessName, ad, StringComparison.OrdinalIgnoreCase)) return false;
                    if (baslangicUtc <= 0L) return true;
                    return Math.Abs(surec.StartTime.ToUniversalTime().Ticks - baslangicUtc) < 20000000L;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Phase one runs under the file lock. Unparsable lines and dead SolidWorks processes are
        /// dropped; lines with a live host are kept; a dead host with no recorded start is dropped
        /// without a kill; the rest become candidates. Phase two runs outside the lock and kills
        /// candidates whose window shows no document, within one shared 15-second wait. Returns how
        /// many were confirmed to have exited.
        /// </summary>
        public static int YetimleriTemizle()
        {
            if (string.IsNullOrEmpty(SahiplikDosyasi)) return 0;

            var adaylar = new List<string>();
            KayitIsle(l =>
            {
                var kalanlar = new List<string>();
                bool degisti = false;
                foreach (string satir in l)
                {
                    int swPid, sahipPid;
                    long swBaslangic, sahipBaslangic;
                    if (!KayitCoz(satir, out swPid, out swBaslangic, out sahipPid, out sahipBaslangic))
                    {
                        degisti = true;
                    }
                    else if (!SurecYasiyor(swPid, "SLDWORKS", swBaslangic))
                    {
                        degisti = true;
                    }
                    else if (SurecYasiyor(sahipPid, null, sahipBaslangic))
                    {
                        kalanlar.Add(satir);
                    }
                    else if (swBaslangic <= 0L)
                    {
                        degisti = true;
                        Yaz("  ⚠ Sahipsiz SolidWorks PID " + swPid + " kaydının başlangıç zamanı yok — güvenle tanınamadı, öldürülmedi (kayıt silindi).");
                    }
                    else
                    {
                        adaylar.Add(satir);
                        kalanlar.Add(satir);
                    }
                }
                return degisti ? kalanlar : null;
            });

            int kapanan = 0;
            var sonlandirilanlar = new List<KeyValuePair<string, Process>>();
            var silinecekler = new List<string>();

            foreach (string satir in adaylar)
            {
                int swPid, sahipPid;
                long swBaslangic, sahipBaslangic;
                KayitCoz(satir, out swPid, out swBaslangic, out sahipPid, out sahipBaslangic);
                // If another process rewrote this PID's line between the phases, for example by
                // adopting the instance, the line no longer matches and it is skipped.
                if (KayitBul(swPid) != satir) continue;

                Process surec;
                try
                {
                    surec = Process.GetProcessById(swPid);
                }
                catch (ArgumentException)
                {
                    silinecekler.Add(satir);
                    continue;
                }
                catch (Exception hata)
                {
                    Yaz("  ⚠ Yetim SolidWorks okunamadı (PID " + swPid + "): " + hata.Message);
                    continue;
                }

                bool tutuldu = false;
                try
                {
                    // Exceptions while reading the process go to the catch below, which leaves it
                    // running; this is stricter than SurecYasiyor's fallback to true.
                    bool ayniSurec = !surec.HasExited
                        && string.Equals(surec.ProcessName, "SLDWORKS", StringComparison.OrdinalIgnoreCase)
                        && Math.Abs(surec.StartTime.ToUniversalTime().Ticks - swBaslangic) < 20000000L;
                    if (!ayniSurec)
                    {
                        silinecekler.Add(satir);
                        continue;
                    }

                    string baslik;
                    if (BelgeAcikGorunuyor(surec, out baslik))
                    {
                        bool ilkUyari;
                        lock (_yetimUyarildi)
                            ilkUyari = _yetimUyarildi.Add(swPid);
                        if (ilkUyari)
                            Yaz("⚠ SolidWorks yetim örneği (PID " + swPid + ", ölen DalveDor PID " + sahipPid + ") penceresinde belge görünüyor (" + baslik + ") — öldürülmedi; DalveDor ona bağlanınca belgeleri incelenip devralınacak.");
                        continue;
                    }

                    Yaz("SolidWorks yetim örneği kapatılıyor (PID " + swPid + ") — onu başlatan DalveDor (PID " + sahipPid + ") artık çalışmıyor, penceresinde belge yok; açık kalırsa kopya dosyalarını kilitler.");
                    surec.Kill();
                    sonlandirilanlar.Add(new KeyValuePair<string, Process>(satir, surec));
                    tutuldu = true;
                }
                catch (Exception hata)
                {
                    Yaz("  ⚠ Yetim SolidWorks sonlandırılamadı (PID " + swPid + "): " + hata.Message);
                }
                finally
                {
                    if (!tutuldu)
                        surec.Dispose();
                }
            }

            Stopwatch sure = Stopwatch.StartNew();
            foreach (KeyValuePair<string, Process> oge in sonlandirilanlar)
            {
                bool cikti = false;
                try { cikti = oge.Value.WaitForExit(Math.Max(0, 15000 - (int)sure.ElapsedMilliseconds)); } catch { }
                oge.Value.Dispose();
                if (cikti)
                {
                    kapanan++;
                    silinecekler.Add(oge.Key);
                }
            }

            // Removes only exact lines, so a line changed in the meantime by another process is
            // kept.
            if (silinecekler.Count > 0)
            {
                KayitIsle(l =>
                {
                    int silinen = 0;
                    foreach (string satir in silinecekler)
                    {
                        if (l.Remove(satir))
                            silinen++;
                    }
                    return silinen > 0 ? l : null;
                });
            }
            return kapanan;
        }
    }
}
