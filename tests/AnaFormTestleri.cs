/*
 * Runs AnaForm in its advanced mode against a temporary folder. The constructor redirects the
 * settings file, credential file, jobs root and logs root there, and Dispose shuts the form down
 * and restores the old paths. One test holds the SolidWorks queue busy, cancels a waiting part job
 * and checks that it stays CANCELLED, then checks that a mismatched extension is refused. The
 * other creates the window handle, waits for the sign-in status and sends raw HTTP to the local
 * port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TelreTix.Arayuz;
using TelreTix.Infrastructure;
using TelreTix.Models;
using TelreTix.Services;
using Xunit;

namespace TelreTix.Tests
{
    /// <summary>
    /// AnaForm, Program'ın --gelismis ile kurduğu gibi (new AnaForm(false, true)); ayar, kimlik, iş ve günlük yolları geçici klasörde.
    /// Tutamağı (açılış işleri) yalnız ikinci test oluşturur: YerelKapi bir süreçte bir kez dinleyebilir.
    /// </summary>
    public class AnaFormTestleri : IDisposable
    {
        readonly string _klasor = Path.Combine(Path.GetTempPath(), "anaform-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor changes them, so Dispose can restore the process-wide
        /// values for later tests.
        /// </summary>
        readonly string _eskiAyar = SettingsManager.Dosya, _eskiKimlik = SecureStore.Dosya;
        readonly string _eskiIsler = SettingsManager.Ayar.JobsRoot, _eskiLoglar = SettingsManager.Ayar.LogsRoot;
        readonly AnaForm _form;

        public AnaFormTestleri()
        {
            Directory.CreateDirectory(_klasor);
            SettingsManager.Dosya = Path.Combine(_klasor, "settings.json");
            SecureStore.Dosya = Path.Combine(_klasor, "fosi-kimlik.dat");
            SettingsManager.Ayar.JobsRoot = Path.Combine(_klasor, "Jobs");
            SettingsManager.Ayar.LogsRoot = Path.Combine(_klasor, "Logs");
            // Created after the paths are redirected, so whatever the form reads or writes during
            // construction lands in the temporary folder.
            _form = new AnaForm(false, true);
        }

        public void Dispose()
        {
            // Kapanis is called before Dispose; the folder delete that follows ignores any
            // failure, such as a file still held open.
            _form.Kapanis();
            _form.Dispose();
            SettingsManager.Dosya = _eskiAyar;
            SecureStore.Dosya = _eskiKimlik;
            SettingsManager.Ayar.JobsRoot = _eskiIsler;
            SettingsManager.Ayar.LogsRoot = _eskiLoglar;
            try { Directory.Delete(_klasor, true); } catch { }
        }

        [Fact]
        public void Parca_donusturme_iptalle_CANCELLED_biter_yanlis_tur_Olustur_mesajiyla_reddedilir()
        {
            string parca = Path.Combine(_klasor, "kutu.SLDPRT");
            File.WriteAllText(parca, "x");
            // SolidWorks kuyruğu meşgulken gelen iş sırada bekler; "İptal" onu hemen bitirir.
            var kapi = new ManualResetEvent(false);
            // Blocks the queue for up to 30 seconds, until kapi is set.
            SolidWorksService.Calistir(() => kapi.WaitOne(30000));
            try
            {
                // Null from Donustur means the job was accepted; a refusal returns the message
                // instead, as checked at the end.
                Assert.Null(_form.Donustur(JobAction.SLDPRT_TO_DXF, parca));
                ConversionJob is_ = JobService.Isler.Last();
                Assert.Equal(JobStatus.RECEIVED, is_.Durum);
                _form.IptalEt();
                Assert.Equal(JobStatus.CANCELLED, is_.Durum);
                kapi.Set();
                // A task queued after the cancelled job can only run once the queue has moved past
                // that job, so the final check sees any status change the job would have made.
                var bos = new ManualResetEvent(false);
                SolidWorksService.Calistir(() => bos.Set());
                Assert.True(bos.WaitOne(30000));
                Assert.Equal(JobStatus.CANCELLED, is_.Durum);
            }
            finally { kapi.Set(); }

            Assert.Equal("Bu eylem için .SLDASM bekleniyor, gelen: .SLDPRT", _form.Donustur(JobAction.SLDASM_TO_DXF, parca));
        }

        [Fact]
        public void Acilista_yerel_kapi_durum_verir_yabanci_Origin_403_ve_FOSI_durumu_pencerede()
        {
            // Application.Run'ın yaptığı gibi tutamak oluşur; açılış işleri orada başlar.
            Assert.NotEqual(IntPtr.Zero, _form.Handle);
            DateTime sinir = DateTime.Now.AddSeconds(30);
            // Waits up to 30 seconds for the status to show the not-signed-in text and drop the
            // searching text; DoEvents lets queued UI messages update the status on this thread.
            while ((!_form.DurumMetni.Contains("FOSI: Giriş yapılmadı") || _form.DurumMetni.Contains("aranıyor")) && DateTime.Now < sinir)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.Contains("FOSI: Giriş yapılmadı", _form.DurumMetni);
            Assert.DoesNotContain("aranıyor", _form.DurumMetni);

            // The request with no Origin and a loopback Host is the one expected to succeed.
            string durum = Iste(null, "127.0.0.1");
            Assert.StartsWith("HTTP/1.1 200", durum);
            Assert.Contains("\"agentVersion\":\"" + AgentSettings.AgentVersion + "\"", durum);
            Assert.StartsWith("HTTP/1.1 403", Iste("https://evil.example", "127.0.0.1"));
            // A name rebound to 127.0.0.1: the browser sends that name as Host and no Origin.
            Assert.StartsWith("HTTP/1.1 403", Iste(null, "sayfa.example:" + YerelKapi.Port));

            // Gelişmiş görünümün günlüğü yeni satırları izler.
            Log.Bilgi("günlük denemesi 42");
            TextBox gunluk = GunlukKutusu(_form);
            sinir = DateTime.Now.AddSeconds(10);
            while (!gunluk.Text.Contains("günlük denemesi 42") && DateTime.Now < sinir) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.Contains("günlük denemesi 42", gunluk.Text);
        }

        static TextBox GunlukKutusu(Control c)
        {
            var t = c as TextBox;
            // A depth-first search for the first multiline read-only TextBox, which is taken to be
            // the log view.
            return t != null && t.Multiline && t.ReadOnly ? t : c.Controls.Cast<Control>().Select(GunlukKutusu).FirstOrDefault(x => x != null);
        }

        static string Iste(string origin, string host)
        {
            using (var c = new TcpClient("127.0.0.1", YerelKapi.Port))
            {
                var akis = c.GetStream();
                byte[] istek = Encoding.ASCII.GetBytes("GET /durum HTTP/1.1\r\nHost: " + host + "\r\n"
                    + (origin == null ? "" : "Origin: " + origin + "\r\n") + "\r\n");
                akis.Write(istek, 0, istek.Length);
                // ReadToEnd returns only when the server closes the connection, so the whole reply
                // is read.
                return new StreamReader(akis, Encoding.UTF8).ReadToEnd();
            }
        }
    }
}
