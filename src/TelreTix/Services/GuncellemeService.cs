/*
 * Checks a version file on the configured site host and updates the program when that file names a
 * newer assembly version. An update also needs no active job and approval from the supplied
 * callback. It then downloads the installer over HTTPS, checks its SHA256 when one is given, and
 * starts a hidden cmd process that runs the installer silently and relaunches the executable.
 * Baslat stores the callback and creates a single timer that first fires after 20 s and then every
 * 4 h. Durdur disposes that timer. Each tick runs Kontrol, which an Interlocked flag guards
 * against overlap, and Kontrol logs its failures instead of throwing them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TelreTix.Infrastructure;

namespace TelreTix.Services
{
    // ============================================================
    // CONNECTOR OTOMATİK GÜNCELLEME
    //
    // Açılıştan kısa süre sonra, ardından 4 saatte bir sitedeki
    // connector-surum.js dosyasını okur. Sürüm daha yeniyse, bir iş sürmüyorsa
    // ve kullanıcı onay verirse kurucuyu indirip sessiz kurar. Dosya HTTPS
    // üzerinden gelir; sha256 verilmişse kurucunun SHA256'sı ayrıca doğrulanır.
    //
    // Kurulum küçük bir cmd betiğiyle yapılır: kurucu sessiz çalışır, bitince
    // Connector yeniden açılır.
    // ============================================================
    static class GuncellemeService
    {
        /// <summary>
        /// Null means not started. Baslat creates the timer only while this is null, so later calls
        /// only swap the callback.
        /// </summary>
        static Timer _zamanlayici;
        static int _calisiyor;   // 0/1 — üst üste binmeyi önler
        static Func<string, string, bool> _sor;

        public static void Baslat(Func<string, string, bool> sor)
        {
            // The callback is replaced on every call, even when the timer already exists. It
            // receives the remote version text and the notes (empty when absent) and returns true
            // to allow the install.
            _sor = sor;
            if (_zamanlayici != null) return;
            // İlk denetim açılıştan kısa süre sonra, sonrası 4 saatte bir
            _zamanlayici = new Timer(delegate { Kontrol(); }, null,
                20 * 1000, 4 * 3600 * 1000);
        }

        public static void Durdur()
        {
            // The field is cleared before disposing so a later Baslat can create a fresh timer.
            // Disposing does not stop a Kontrol run that has already started.
            var z = _zamanlayici;
            _zamanlayici = null;
            if (z != null) z.Dispose();
        }

        static Version Kurulu
        {
            // This is the executing assembly's version. The remote "surum" value is compared
            // against it.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// Maps the JSON keys of the version file. A key missing from the JSON leaves its field
        /// null.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        class SurumBilgisi
        {
            [System.Runtime.Serialization.DataMember(Name = "surum")]
            public string Surum;
            [System.Runtime.Serialization.DataMember(Name = "dosya")]
            public string Dosya;
            [System.Runtime.Serialization.DataMember(Name = "sha256")]
            public string Sha256;
            [System.Runtime.Serialization.DataMember(Name = "notlar")]
            public string Notlar;
        }

        static void Kontrol()
        {
            // Aynı anda iki denetim olmasın
            if (Interlocked.Exchange(ref _calisiyor, 1) == 1) return;
            try
            {
                // With no configured host nothing is checked. The same host is the base URL of the
                // version file and the host a relative installer path must stay on.
                string fosi = SettingsManager.Ayar.FosiAlan;
                if (string.IsNullOrEmpty(fosi)) return;
                // The TLS 1.2 flag set below is OR-ed into the process-wide ServicePointManager
                // setting, so it also applies to later HTTPS calls made elsewhere in the process.
                string kok = "https://" + fosi;

                // Tüm HTTPS işlemlerinde TLS 1.2 zorunlu
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;

                string json;
                using (var wc = new System.Net.WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[System.Net.HttpRequestHeader.CacheControl] = "no-cache";
                    // Önbellekteki eski dosya okunmasın diye hem Cache-Control
                    // hem de benzersiz URL kullanılır.
                    json = wc.DownloadString(kok +
                        "/files/1/js/page/47/connector-surum.js?t=" +
                        DateTime.UtcNow.Ticks);
                }
                SurumBilgisi bilgi;
                // Surrounding whitespace and a leading U+FEFF character are removed before the
                // text is re-encoded as UTF-8 for the serializer. Malformed JSON throws from
                // ReadObject and ends in the general catch.
                using (var ms = new MemoryStream(
                    Encoding.UTF8.GetBytes(json.Trim().TrimStart('\uFEFF'))))
                {
                    var ser = new System.Runtime.Serialization.Json
                        .DataContractJsonSerializer(typeof(SurumBilgisi));
                    bilgi = (SurumBilgisi)ser.ReadObject(ms);
                }
                if (bilgi == null)
                {
                    Log.Uyari("Güncelleme: sürüm dosyası okunamadı.");
                    return;
                }
                Version uzak;
                // A parseable version and a non-empty installer path are both required.
                // Version.TryParse needs at least two components, so a bare "2" is rejected here.
                if (!Version.TryParse(bilgi.Surum, out uzak) || string.IsNullOrEmpty(bilgi.Dosya))
                {
                    Log.Uyari("Güncelleme: sürüm dosyası okunamadı.");
                    return;
                }

                Version kurulu = Kurulu;
                if (uzak <= kurulu)
                {
                    Log.Bilgi("Güncelleme: Connector güncel (" + kurulu + ").");
                    return;
                }

                // İş varsa şimdi kapatma; bir sonraki denetimde yeniden denenir.
                if (JobService.AktifIs != null)
                {
                    Log.Bilgi("Güncelleme: yeni sürüm " + uzak + " var; iş sürdüğü için sonraya bırakıldı.");
                    return;
                }

                Log.Bilgi("Güncelleme: yeni sürüm " + uzak + " bulundu (kurulu " + kurulu + ").");
                // A missing callback counts as refusal. The callback runs on the timer thread, and
                // the overlap flag stays set until it answers.
                if (_sor == null || !_sor(bilgi.Surum, bilgi.Notlar ?? ""))
                {
                    Log.Bilgi("Güncelleme: kullanıcı sonraya bıraktı.");
                    return;
                }
                _sonSorulan = bilgi.Surum;

                // ---- İndir ----
                string klasor = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "BelvaNix", "Update");
                // The installer is saved in the machine-wide application data folder under a name
                // built from the remote version. Downloading the same version again overwrites
                // that file.
                Directory.CreateDirectory(klasor);
                string yol = Path.Combine(klasor,
                    "BelvaNixConnector-Kurulum-" + uzak + ".exe");

                // Dosya yolu mutlak da olabilir, göreli de
                bool mutlak = bilgi.Dosya.StartsWith("http",
                    StringComparison.OrdinalIgnoreCase);
                // Values starting with "http" (in any case) are used as they are. Any other value
                // is appended directly after the https root, so a relative path needs its own
                // leading slash.
                string kaynak = mutlak ? bilgi.Dosya : kok + bilgi.Dosya;
                Uri kaynakUri;
                if (!Uri.TryCreate(kaynak, UriKind.Absolute, out kaynakUri)
                    || !string.Equals(kaynakUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Hata("Güncelleme: kurucu adresi HTTPS değil — kurulum YAPILMADI.");
                    return;
                }
                // For a relative path, the combined URI must still resolve to the configured host.
                // Text appended after the host therefore cannot redirect the download to another
                // host.
                if (!mutlak)
                {
                    Uri kokUri;
                    if (!Uri.TryCreate(kok, UriKind.Absolute, out kokUri)
                        || !string.Equals(kokUri.Host, kaynakUri.Host, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Hata("Güncelleme: kurucu adresi geçersiz — kurulum YAPILMADI.");
                        return;
                    }
                }
                Log.Bilgi("Güncelleme: indiriliyor " + kaynak);
                using (var wc = new System.Net.WebClient())
                {
                    wc.Headers[System.Net.HttpRequestHeader.CacheControl] = "no-cache";
                    wc.DownloadFile(kaynakUri, yol);
                }

                // ---- Bütünlük: SHA256 ----
                if (!string.IsNullOrEmpty(bilgi.Sha256))
                {
                    string hash;
                    // BitConverter produces uppercase hex; removing the dashes leaves 64
                    // characters. The case-insensitive compare against the trimmed expected value
                    // accepts either hex case. On a mismatch the file is deleted, and any error
                    // from the delete is ignored.
                    using (var fs = File.OpenRead(yol))
                    using (var sha = SHA256.Create())
                        hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                    if (!string.Equals(hash, bilgi.Sha256.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Hata("Güncelleme: indirilen dosyanın SHA256 değeri tutmuyor — kurulum YAPILMADI.");
                        try { File.Delete(yol); } catch { }
                        return;
                    }
                }

                // ---- Kapan → kur → yeniden başlat (betik, kendi sürecimizden bağımsız) ----
                string exe = Assembly.GetExecutingAssembly().Location;
                // Önce kurulum çalışır; bittikten sonra Connector yeniden başlatılır.
                string args = "/c \"\"" + yol + "\" "
                            + "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS "
                            + "& start \"\" \"" + exe + "\" --tray\"";
                // Process.Start returns as soon as cmd.exe is launched hidden. Inside cmd, "&"
                // runs the start command only after the installer command returns, which
                // relaunches the executable with --tray.
                Log.Bilgi("Güncelleme: kurulum başlatılıyor (Connector kapanıp yeniden açılacak).");
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("cmd.exe", args)
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WindowStyle     = System.Diagnostics.ProcessWindowStyle.Hidden
                    });
            }
            catch (System.Net.WebException wexc)
            {
                // 404 = henüz yayımlanmamış: sessizce bekle
                var r = wexc.Response as System.Net.HttpWebResponse;
                // A WebException from either download ends up here. The numeric HTTP status is
                // logged when a response exists (for example 404); otherwise the
                // WebExceptionStatus name is logged.
                Log.Bilgi("Güncelleme: sürüm dosyasına ulaşılamadı (" +
                    (r != null ? ((int)r.StatusCode).ToString() : wexc.Status.ToString()) + ").");
            }
            catch (Exception ex)
            {
                Log.Hata("Güncelleme hatası", ex);
            }
            finally
            {
                // This runs on every exit path, including the early returns inside try, so the
                // next timer tick can run a check again.
                Interlocked.Exchange(ref _calisiyor, 0);
            }
        }


        static string _sonSorulan = "";
    }
}
