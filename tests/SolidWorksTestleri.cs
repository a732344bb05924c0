/*
 * Tests SolidWorks detection, the connection test and the CHECK_SOLIDWORKS job through the
 * COM-registered SldWorks.Uygulama class. Each test runs against its own temporary folder, which
 * holds the settings file, Jobs and Logs. The constructor saves the global SettingsManager values,
 * redirects them to that folder and registers the COM server. Dispose re-registers the server and
 * restores the saved values. Asynchronous calls are awaited with Bekle, which polls a flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DalveDor.Cekirdek;
using TelreTix.Infrastructure;
using TelreTix.Models;
using TelreTix.Services;
using Xunit;

namespace TelreTix.Tests
{
    /// <summary>
    /// The SolidWorks check jobs through the stand-in (stubs/SldWorks), reached as on Windows: through
    /// its COM registration and the ProgID seam. Each test registers it and leaves it registered.
    /// </summary>
    public class SolidWorksTestleri : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives every test its own folder.
        /// </summary>
        readonly string _klasor = Path.Combine(Path.GetTempPath(), "telretix-sw-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the settings before
        /// the constructor overwrites them.
        /// </summary>
        readonly string _eskiAyarDosyasi = SettingsManager.Dosya;
        readonly string _eskiIsler = SettingsManager.Ayar.JobsRoot, _eskiLoglar = SettingsManager.Ayar.LogsRoot;
        readonly bool _eskiKapat = SettingsManager.Ayar.CloseSolidWorksAfterJob;

        public SolidWorksTestleri()
        {
            Directory.CreateDirectory(_klasor);
            SettingsManager.Dosya = Path.Combine(_klasor, "settings.json");
            SettingsManager.Ayar.JobsRoot = Path.Combine(_klasor, "Jobs");
            SettingsManager.Ayar.LogsRoot = Path.Combine(_klasor, "Logs");
            // Registering first lets SwBaglanti.ProgIdTipi resolve the ProgID to
            // SldWorks.Uygulama.
            SldWorks.Uygulama.Main(new[] { "/regserver" });
        }

        public void Dispose()
        {
            // Kayit_ProgId_dikisi_ve_tespit_kayitli_ve_kayitsiz unregisters the server, so
            // registering again here stops that from affecting later tests.
            SldWorks.Uygulama.Main(new[] { "/regserver" });
            SettingsManager.Dosya = _eskiAyarDosyasi;
            SettingsManager.Ayar.JobsRoot = _eskiIsler;
            SettingsManager.Ayar.LogsRoot = _eskiLoglar;
            SettingsManager.Ayar.CloseSolidWorksAfterJob = _eskiKapat;
            // A failed delete is ignored so that cleanup cannot fail the test.
            try { Directory.Delete(_klasor, true); } catch { }
        }

        /// <summary>
        /// Checks the condition every 20 ms and fails the assertion once 60 seconds pass, so a
        /// callback that never fires ends the test instead of hanging it.
        /// </summary>
        static void Bekle(Func<bool> kosul)
        {
            Stopwatch sure = Stopwatch.StartNew();
            while (!kosul())
            {
                Assert.True(sure.Elapsed.TotalSeconds < 60, "60 sn içinde bitmedi");
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void Kayit_ProgId_dikisi_ve_tespit_kayitli_ve_kayitsiz()
        {
            Assert.Equal(typeof(SldWorks.Uygulama), SwBaglanti.ProgIdTipi("SldWorks.Application"));
            SolidWorksInfo b = SolidWorksDetector.Tespit();
            Assert.True(b.Kurulu);
            Assert.True(b.ComKaydiVar);
            Assert.Equal("SolidWorks 2022 SP1", b.Ad);

            // Once unregistered, the ProgID lookup returns null and the direct connection test
            // reports COM_KAYDI_YOK.
            SldWorks.Uygulama.Main(new[] { "/unregserver" });
            Assert.Null(SwBaglanti.ProgIdTipi("SldWorks.Application"));
            b = SolidWorksDetector.Tespit();
            Assert.False(b.ComKaydiVar);
            Assert.Contains("SolidWorks kurulu değil ya da COM kaydı yok", b.Mesaj);
            Assert.Equal("COM_KAYDI_YOK", SolidWorksService.BaglantiTestiDogrudan(true).HataKodu);
        }

        [Fact]
        public void Baglanti_testi_ve_CHECK_SOLIDWORKS_isi_Kapat_sonrasi_yeniden_baglanir()
        {
            SolidWorksTestSonucu test = null;
            SolidWorksService.BaglantiTesti(true, t => test = t);
            Bekle(() => test != null);
            Assert.True(test.ApiHazir);
            Assert.Equal("30.1.0", test.RevizyonNo);
            // The connection test leaves no connection open, unlike the job below.
            Assert.False(SolidWorksService.Bagli);

            // With closing turned off, the job keeps its connection and Bagli is true. The second
            // round checks that a job reconnects after Kapat.
            SettingsManager.Ayar.CloseSolidWorksAfterJob = false;
            for (int tur = 0; tur < 2; tur++)
            {
                ConversionJob is_ = JobService.Olustur(JobAction.CHECK_SOLIDWORKS, null);
                JobService.Baslat(is_);
                Bekle(() => is_.Bitti);
                Assert.Equal(JobStatus.COMPLETED, is_.Durum);
                Assert.Equal("SolidWorks 2022 SP1 (30.1.0)", is_.Sonuc.MontajAdi);
                Assert.True(SolidWorksService.Bagli);

                bool kapandi = false;
                // Kapat finishes asynchronously and signals through the callback, so the test
                // waits on kapandi before checking Bagli.
                SolidWorksService.Kapat(() => kapandi = true);
                Bekle(() => kapandi);
                Assert.False(SolidWorksService.Bagli);
            }
        }
    }
}
