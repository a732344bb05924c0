/*
 * Tests the FOSI client and connection against a server started from stubs/Fosi on a free local
 * port, with one user and the empty lists 201 and 202. FosiSunucusu is an xUnit class fixture: it
 * starts the server once for every test in FosiTestleri and points settings, the credential file
 * and JobsRoot into its temp folder. On Dispose it restores those values and kills the server by
 * its pid file. Each FosiTestleri instance clears stored credentials and logs in a fresh
 * FosiClient. The tests use that client to seed rows and read them back while a FosiConnection
 * polls the queue and writes results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TelreTix.Infrastructure;
using TelreTix.Models;
using TelreTix.Services;
using Xunit;

namespace TelreTix.Tests
{
    /// <summary>
    /// FOSI stand-in'i (stubs/Fosi) boş bir portta, geçici veri klasörüyle baslat.sh üzerinden açar;
    /// ayar ve kimlik dosyalarını geçici klasöre yöneltir, sonunda hepsini geri alır.
    /// </summary>
    public sealed class FosiSunucusu : IDisposable
    {
        /// <summary>
        /// The one account written into veri.json below, which both the client and the connection
        /// log in with.
        /// </summary>
        public const string Eposta = "test@belvanix.local";
        public const string Parola = "parola-1";
        public readonly string Klasor = Path.Combine(Path.GetTempPath(), "fosi-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Alan;

        /// <summary>
        /// Captured before the constructor redirects them and restored in Dispose, so other test
        /// classes see the original values.
        /// </summary>
        readonly string _ayarDosyasi = SettingsManager.Dosya, _kimlikDosyasi = SecureStore.Dosya;
        readonly string _fosiAlan = SettingsManager.Ayar.FosiAlan, _kuyruk = SettingsManager.Ayar.FosiKuyrukID, _isler = SettingsManager.Ayar.JobsRoot;

        public FosiSunucusu()
        {
            string veri = Path.Combine(Klasor, "fosi");
            Directory.CreateDirectory(veri);
            // Seeds one user and two empty lists, which the tests use as queues 201 and 202.
            File.WriteAllText(Path.Combine(veri, "veri.json"),
                "{\"kullanicilar\":[{\"eposta\":\"" + Eposta + "\",\"parola\":\"" + Parola + "\"}],\"listeler\":{\"201\":[],\"202\":[]}}");
            // Binding to port 0 lets the operating system choose a free port; the listener is
            // stopped straight away so the server can bind that port.
            var dinleyici = new TcpListener(IPAddress.Loopback, 0);
            dinleyici.Start();
            int port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
            dinleyici.Stop();
            Alan = "localhost:" + port;

            // Walks up from the test binary folder to the one that holds TelreTix.slnx, where the
            // stubs folder sits.
            string kok = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(kok, "TelreTix.slnx"))) kok = Path.GetDirectoryName(kok);
            // The script returns while the server keeps running, which is why Dispose kills it by
            // pid.
            var p = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(kok, "stubs", "Fosi", "baslat.sh") + "\" " + port + " \"" + veri + "\"")
            { UseShellExecute = false, RedirectStandardError = true });
            // Reading stderr to the end before WaitForExit keeps a full pipe from blocking the
            // script, and a non-zero exit stops here with the script's error text.
            string hata = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("FOSI stand-in açılmadı: " + hata);

            // These are redirected only after the server is up, so a failed start leaves settings
            // untouched.
            SettingsManager.Dosya = Path.Combine(Klasor, "settings.json");
            SecureStore.Dosya = Path.Combine(Klasor, "fosi-kimlik.dat");
            SettingsManager.Ayar.FosiAlan = Alan;
            SettingsManager.Ayar.JobsRoot = Path.Combine(Klasor, "Jobs");
        }

        public void Dispose()
        {
            SettingsManager.Dosya = _ayarDosyasi;
            SecureStore.Dosya = _kimlikDosyasi;
            SettingsManager.Ayar.FosiAlan = _fosiAlan;
            SettingsManager.Ayar.FosiKuyrukID = _kuyruk;
            SettingsManager.Ayar.JobsRoot = _isler;
            // Kills the server by the pid in sunucu.pid, and ignores any error such as a missing
            // file.
            try { Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Klasor, "fosi", "sunucu.pid")).Trim())).Kill(); } catch { }
            try { Directory.Delete(Klasor, true); } catch { }
        }
    }

    /// <summary>
    /// IClassFixture shares one FosiSunucusu, and so one server and its data, across every test of
    /// this class.
    /// </summary>
    public class FosiTestleri : IClassFixture<FosiSunucusu>
    {
        readonly FosiSunucusu _s;
        readonly FosiClient _c;
        readonly string _makine = Environment.MachineName;

        public FosiTestleri(FosiSunucusu s)
        {
            _s = s;
            // Clears stored credentials so each test starts logged out unless it saves them
            // itself.
            SecureStore.Sil();
            // This client is the tests' own view of the server, separate from the FosiConnection
            // under test.
            _c = new FosiClient(s.Alan, FosiSunucusu.Eposta, FosiSunucusu.Parola);
            _c.Giris();
        }

        /// <summary>
        /// Adds a row with the fields the queue looks at: Item01 file path, Item02 JSON options,
        /// Item03 job type, Item04 status and Item07 e-mail.
        /// </summary>
        void Satir(string liste, string item01, string item02, string item03, string item04, string item07)
        {
            _c.SatirYaz(liste, null, new Dictionary<string, string>
                { { "Item01", item01 }, { "Item02", item02 }, { "Item03", item03 }, { "Item04", item04 }, { "Item07", item07 } });
        }

        Dictionary<string, object> Oku(string liste, string id)
        {
            // Reads the whole list and picks the row whose ID matches; Single fails if there is no
            // such row or more than one.
            return _c.ListeCek(liste).Single(r => FosiClient.Alan_(r, "ID") == id);
        }

        /// <summary>
        /// Polls every 200 ms and throws TimeoutException with the given text after 20 seconds.
        /// </summary>
        static void Bekle(Func<bool> kosul, string ne)
        {
            var sure = Stopwatch.StartNew();
            while (!kosul())
            {
                if (sure.Elapsed.TotalSeconds > 20) throw new TimeoutException(ne);
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void Kuyruk_durum_tur_eposta_cihaz_ve_dosyaya_gore_en_kucuk_IDli_isi_alir_sonucu_geri_yazar()
        {
            // Queue 201 holds only this test's rows; the other connection test uses 202.
            SettingsManager.Ayar.FosiKuyrukID = "201";
            // A model of the SolidWorks stand-in: the job is really converted, zipped and uploaded.
            SldWorks.Uygulama.Main(new[] { "/regserver" });
            // A 50 by 50 plate, the only part of the assembly, so the uploaded zip holds a single
            // DXF.
            File.WriteAllLines(Path.Combine(_s.Klasor, "PLAKA.SLDPRT"), new[] { "SAC 0.003", "CIZGI 0 0 50 0", "CIZGI 50 0 50 50", "CIZGI 50 50 0 50", "CIZGI 0 50 0 0" });
            string dosya = Path.Combine(_s.Klasor, "montaj.SLDASM");
            File.WriteAllText(dosya, "PLAKA.SLDPRT");
            string e = FosiSunucusu.Eposta;
            // Rows 1 to 5 each differ from a job that can be taken in one respect; rows 6 and 7
            // can both be taken.
            Satir("201", dosya, "", "NESTING", "BEKLIYOR", "baska@belvanix.local");             // 1 başka e-posta
            Satir("201", dosya, "", "NESTING", "URETILIYOR", e);                                // 2 başka durum
            Satir("201", dosya, "", "KESIM", "BEKLIYOR", e);                                    // 3 başka tür
            Satir("201", dosya, "{\"cihaz\":\"BASKA-PC\"}", "NESTING", "BEKLIYOR", e);         // 4 başka bilgisayar
            Satir("201", dosya + ".yok", "", "NESTING", "BEKLIYOR", e);                         // 5 hedefsiz, dosya yok
            // Row 6 is taken although its job type and e-mail differ in case, so those checks
            // ignore case; pdf false reaches the job as PdfIstendi false.
            Satir("201", dosya, "{\"pdf\":false,\"cihaz\":\"" + _makine + "\"}", "nesting", "BEKLIYOR", e.ToUpperInvariant()); // 6 alınır
            Satir("201", dosya, "", "NESTING", "BEKLIYOR", e);                                  // 7 daha büyük ID

            var baglanti = new FosiConnection();
            var gelenler = new List<ConversionJob>();
            // Collects jobs in the order the connection takes them.
            baglanti.IsGeldi += is_ => gelenler.Add(is_);
            try
            {
                // The constructor cleared stored credentials, so login happens only through the
                // Giris calls below.
                baglanti.Baslat(null);
                // A failed login sets the status text and stores nothing, while the successful
                // login below stores the password.
                baglanti.Giris(e, "yanlis");
                Assert.StartsWith("Giriş başarısız: E-posta veya parola hatalı", baglanti.DurumMetni);
                string kayitliE, kayitliP;
                Assert.False(SecureStore.Oku(out kayitliE, out kayitliP));

                baglanti.Giris(e, FosiSunucusu.Parola);
                Assert.StartsWith("Bağlı — " + _s.Alan, baglanti.DurumMetni);
                Assert.True(SecureStore.Oku(out kayitliE, out kayitliP));
                Assert.Equal(FosiSunucusu.Parola, kayitliP);

                // Waits until row 6 is neither waiting nor in production, then expects TAMAM with
                // the zip path in Item05.
                Bekle(() => FosiClient.Alan_(Oku("201", "6"), "Item04") != "URETILIYOR" && FosiClient.Alan_(Oku("201", "6"), "Item04") != "BEKLIYOR", "iş 6 geri yazılmadı");
                Assert.Equal("TAMAM", FosiClient.Alan_(Oku("201", "6"), "Item04"));
                string yol = FosiClient.Alan_(Oku("201", "6"), "Item05");
                // The zip name is built from the job ID, 6, and the input name, montaj.
                Assert.Equal("/files/1/zip/seer-is6-montaj.zip", yol);
                string zip = Path.Combine(_s.Klasor, "indirilen.zip");
                // Downloads the uploaded zip over HTTPS from the same host and checks that it
                // holds only PLAKA.dxf.
                using (var wc = new WebClient()) wc.DownloadFile("https://" + _s.Alan + yol, zip);
                using (var z = System.IO.Compression.ZipFile.OpenRead(zip))
                    Assert.Equal(new[] { "PLAKA.dxf" }, z.Entries.Select(x => x.FullName));
                // The lowest ID goes first; the next one is taken after it.
                Bekle(() => FosiClient.Alan_(Oku("201", "7"), "Item04") == "TAMAM", "iş 7 alınmadı");
                // Row 6 is taken before row 7, and rows 1 to 5 keep the status they were given.
                Assert.Equal(new[] { "6", "7" }, gelenler.Select(g => g.KaynakIsId));
                Assert.Equal(false, gelenler[0].PdfIstendi);
                Assert.Equal(new[] { "BEKLIYOR", "URETILIYOR", "BEKLIYOR", "BEKLIYOR", "BEKLIYOR" },
                    new[] { "1", "2", "3", "4", "5" }.Select(id => FosiClient.Alan_(Oku("201", id), "Item04")).ToArray());
            }
            finally
            {
                // Durdur runs even when an assertion fails, so the polling stops before the
                // fixture is disposed.
                baglanti.Durdur();
            }
            // Kalp atışı satırı bir kez oluşturulup güncellenir; kapanışta OFFLINE.
            var agent = Assert.Single(_c.ListeCek("201"), r => FosiClient.Alan_(r, "Item03") == "AGENT");
            Assert.Equal(_makine, FosiClient.Alan_(agent, "Item01"));
            Assert.Equal("OFFLINE", FosiClient.Alan_(agent, "Item04"));

            // Logging out removes the stored credentials.
            baglanti.CikisYap();
            string e2, p2;
            Assert.False(SecureStore.Oku(out e2, out p2));
        }

        [Fact]
        public void Bu_bilgisayara_ayrilmis_isin_dosyasi_yoksa_MISSING_FILE_yazilir()
        {
            SettingsManager.Ayar.FosiKuyrukID = "202";
            string e = FosiSunucusu.Eposta;
            // Var olan AGENT satırı bulunur (yeni satırın 3 sn beklemesi olmaz).
            _c.SatirYaz("202", null, new Dictionary<string, string> { { "Item01", _makine }, { "Item03", "AGENT" }, { "Item04", "READY" }, { "Item07", e } });
            // The row names this machine under cihaz but points to a file that does not exist.
            Satir("202", Path.Combine(_s.Klasor, "yok.SLDASM"), "{\"cihaz\":\"" + _makine + "\"}", "NESTING", "BEKLIYOR", e);
            // Kayıtlı kimlikle açılışta kendiliğinden giriş yapılır.
            SecureStore.Kaydet(e, FosiSunucusu.Parola);
            var baglanti = new FosiConnection();
            try
            {
                baglanti.Baslat(null);
                // Bagli is already true right after Baslat because of the saved credentials.
                Assert.True(baglanti.Bagli);
                Bekle(() => FosiClient.Alan_(Oku("202", "2"), "Item04") != "BEKLIYOR", "iş 2 geri yazılmadı");
                // The error code, machine name and reason are written into Item04 in place of a
                // status.
                Assert.StartsWith("HATA: MISSING_FILE — Dosya bu bilgisayarda (" + _makine + ") bulunamadı: ", FosiClient.Alan_(Oku("202", "2"), "Item04"));
            }
            finally
            {
                baglanti.Durdur();
            }
        }

        [Fact]
        public void Is_hedef_cihazi_Item02_cihaz_alanindan_okunur()
        {
            // Empty text, JSON without cihaz and text that does not parse all give an empty
            // target, and a present value is trimmed.
            Assert.Equal("", FosiConnection.IsHedefCihazi(""));
            Assert.Equal("", FosiConnection.IsHedefCihazi("{\"pdf\":false}"));
            Assert.Equal("", FosiConnection.IsHedefCihazi("bozuk"));
            Assert.Equal("PC-7", FosiConnection.IsHedefCihazi("{\"cihaz\":\" PC-7 \"}"));
        }

        [Fact]
        public void Ulasilamayan_sunucu_FosiAgHatasi_sunucu_reddi_siradan_hata()
        {
            // An unreachable port throws FosiAgHatasi, while a reachable server that rejects the
            // session throws a plain InvalidOperationException.
            Assert.Throws<FosiAgHatasi>(() => new FosiClient("localhost:1", "a@b", "c").Giris());
            var ret = Assert.Throws<InvalidOperationException>(() => new FosiClient(_s.Alan, "a@b", "c").ListeCek("201"));
            Assert.StartsWith("Oturum geçersiz", ret.Message);
        }
    }
}
