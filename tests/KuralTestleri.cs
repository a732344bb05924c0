/*
 * Checks the program's rules that need neither SolidWorks nor FOSI: loading and saving settings,
 * switching the log folder, storing credentials, resolving moved model paths, reading Item02 JSON,
 * locking the culture, the export bit mask, naming versions, packing zips and creating jobs. The
 * constructor points the settings and credential files and JobsRoot into a temp folder for each
 * test, and Dispose restores the two file paths and deletes the folder. The assembly attribute
 * turns off parallel runs for every test class, because they all change the same static state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DalveDor.Cekirdek;
using TelreTix.Infrastructure;
using TelreTix.Models;
using TelreTix.Services;
using Xunit;

// The program keeps its state in static classes (settings, job list, SolidWorks queue): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelreTix.Tests
{
    /// <summary>Rules of the program that need no SolidWorks and no FOSI.</summary>
    public class KuralTestleri : IDisposable
    {
        readonly string _klasor = Path.Combine(Path.GetTempPath(), "telretix-kural-" + Guid.NewGuid().ToString("N"));
        readonly string _eskiAyarDosyasi = SettingsManager.Dosya;
        readonly string _eskiKimlikDosyasi = SecureStore.Dosya;

        public KuralTestleri()
        {
            Directory.CreateDirectory(_klasor);
            SettingsManager.Dosya = Path.Combine(_klasor, "settings.json");
            SecureStore.Dosya = Path.Combine(_klasor, "fosi-kimlik.dat");
            // Loads from a path where no file exists yet, so each test starts from defaults.
            SettingsManager.Yukle();
            SettingsManager.Ayar.JobsRoot = Path.Combine(_klasor, "Jobs");
        }

        public void Dispose()
        {
            SettingsManager.Dosya = _eskiAyarDosyasi;
            SecureStore.Dosya = _eskiKimlikDosyasi;
            try { Directory.Delete(_klasor, true); } catch { }
        }

        [Fact]
        public void Ayarlar_eksik_uyeler_varsayilan_alir_kayit_geri_okunur_bozuk_dosya_varsayilana_doner()
        {
            // Only two members are given; every other member keeps its default, and the load note
            // names the file.
            File.WriteAllText(SettingsManager.Dosya, "{\"JobsRoot\":\"/srv/isler\",\"PollSeconds\":45}");
            SettingsManager.Yukle();
            Assert.Equal("/srv/isler", SettingsManager.Ayar.JobsRoot);
            Assert.Equal(45, SettingsManager.Ayar.PollSeconds);
            Assert.Equal(7, SettingsManager.Ayar.JobRetentionDays);
            Assert.Equal("106", SettingsManager.Ayar.FosiKuyrukID);
            Assert.True(SettingsManager.Ayar.Export.FlatGeometry);
            Assert.Equal(47131, SettingsManager.Ayar.YerelKapiPort);
            Assert.Equal("", SettingsManager.Ayar.SonSecimKlasoru);
            Assert.Contains(SettingsManager.Dosya, SettingsManager.SonYuklemeNotu);

            // Changed values survive a save and reload, and BendLines on top of the default
            // FlatGeometry gives mask 1 + 4 = 5.
            SettingsManager.Ayar.HeartbeatSeconds = 123;
            SettingsManager.Ayar.Export.BendLines = true;
            SettingsManager.Kaydet();
            SettingsManager.Yukle();
            Assert.Equal(123, SettingsManager.Ayar.HeartbeatSeconds);
            Assert.Equal(5, SettingsManager.Ayar.Export.SacMaskesi());

            // A file that cannot be read falls back to defaults, so HeartbeatSeconds is 300 again,
            // and the note says so.
            File.WriteAllText(SettingsManager.Dosya, "{bozuk");
            SettingsManager.Yukle();
            Assert.Equal(300, SettingsManager.Ayar.HeartbeatSeconds);
            Assert.Contains("okunamadı", SettingsManager.SonYuklemeNotu);

            // A missing file gets a load note of its own.
            File.Delete(SettingsManager.Dosya);
            SettingsManager.Yukle();
            Assert.Contains("yok", SettingsManager.SonYuklemeNotu);
        }

        [Fact]
        public void Log_Baslat_ayni_gun_yazilmis_satirlardan_sonra_da_yeni_klasore_yazar()
        {
            // Log.Klasor can be null when Log was never started, so the temp folder is the
            // fallback that finally restores.
            string eski = Log.Klasor ?? Path.GetTempPath();
            try
            {
                // After lines are written to one folder, a second Baslat on the same day must
                // still move Log.Dosya to the new folder.
                Log.Baslat(Path.Combine(_klasor, "once"));
                Log.Bilgi("önceki klasör");
                Log.Baslat(Path.Combine(_klasor, "Logs"));
                Log.Bilgi("ayarlı klasör");
                Assert.Equal(Path.Combine(_klasor, "Logs"), Path.GetDirectoryName(Log.Dosya));
                Assert.Contains("ayarlı klasör", File.ReadAllText(Log.Dosya));
            }
            finally { Log.Baslat(eski); }
        }

        [Fact]
        public void SecureStore_kimligi_sifreli_saklar_ve_siler()
        {
            string e, p;
            Assert.False(SecureStore.Oku(out e, out p));
            // The password holds a colon and a newline to check that separators inside values
            // survive the round trip.
            SecureStore.Kaydet("usta@atolye.example", "gizli:parola\nikinci");
            // The stored bytes, read as UTF-8, must not contain the password as plain text.
            Assert.DoesNotContain("gizli", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(SecureStore.Dosya)));
            Assert.True(SecureStore.Oku(out e, out p));
            Assert.Equal("usta@atolye.example", e);
            Assert.Equal("gizli:parola\nikinci", p);
            SecureStore.Sil();
            Assert.False(SecureStore.Oku(out e, out p));
        }

        [Fact]
        public void YolEsleme_dogrudan_onek_kardes_klasor_ve_bulunamadi()
        {
            string parca = Path.Combine(_klasor, "proje", "kapak.SLDPRT");
            string kardes = Path.Combine(_klasor, "proje", "yan.SLDPRT");
            Directory.CreateDirectory(Path.GetDirectoryName(parca));
            File.WriteAllText(parca, "");
            File.WriteAllText(kardes, "");

            // A path that exists resolves directly.
            CozumSonucu r = YolEsleme.Coz(parca);
            Assert.True(r.Bulundu);
            Assert.Equal(CozumYolu.Dogrudan, r.Yontem);

            // Saved on another machine under a drive letter: the same path under a drive of this one.
            r = YolEsleme.Coz("P:" + parca.Replace('/', '\\'));
            Assert.True(r.Bulundu);
            Assert.Equal(CozumYolu.Onek, r.Yontem);
            Assert.Equal(Path.GetFullPath(parca), Path.GetFullPath(r.CozulenYol));

            // This network path does not resolve on its own; given a sibling file from the
            // project, KardesKlasordenCoz finds kapak.SLDPRT next to it by file name.
            string baskaYer = @"\\sunucu\arsiv\eski\kapak.SLDPRT";
            Assert.False(YolEsleme.Coz(baskaYer).Bulundu);
            r = YolEsleme.KardesKlasordenCoz(baskaYer, new[] { kardes });
            Assert.True(r.Bulundu);
            Assert.Equal(CozumYolu.DosyaAdi, r.Yontem);
            Assert.Equal(parca, r.CozulenYol);

            // A file name that does not exist beside the sibling is not found.
            Assert.False(YolEsleme.KardesKlasordenCoz(@"\\sunucu\arsiv\yok.SLDPRT", new[] { kardes }).Bulundu);
        }

        [Fact]
        public void JsonOku_Item02_ayarlarini_okur()
        {
            // Nesne returns the object's members by key, with JSON false as a bool, and returns
            // null for a JSON array.
            var k = DalveDor.Uretim.JsonOku.Nesne(DalveDor.Uretim.JsonOku.Ayristir("{\"cihaz\":\"PC1\",\"pdf\":false}"));
            Assert.Equal("PC1", k["cihaz"]);
            Assert.Equal(false, k["pdf"]);
            Assert.Null(DalveDor.Uretim.JsonOku.Nesne(DalveDor.Uretim.JsonOku.Ayristir("[1,2]")));
        }

        [Fact]
        public void Kultur_kilidi_sayilari_nokta_ile_yazar_yeni_is_parcaciklarinda_da()
        {
            // Turkish culture uses a comma as its decimal separator; after Kilitle, numbers use a
            // dot both on this thread and on a thread created afterwards.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
            Seer.Ortak.Kultur.Kilitle();
            Assert.Equal("0.5", 0.5.ToString());
            string baska = null;
            var t = new Thread(() => baska = 1.25.ToString());
            t.Start();
            t.Join();
            Assert.Equal("1.25", baska);
            Assert.Null(Seer.Ortak.Birim.Sigorta());
        }

        [Fact]
        public void SacMaskesi_bitleri_alan_sirasina_degil_ExportToDWG2_degerlerine_gore()
        {
            // FlatGeometry is on by default and gives 1 on its own; all five flags give 31 and
            // BendLines alone gives 4, so each flag has a bit of its own.
            Assert.Equal(1, new DxfExportOptions().SacMaskesi());
            var hepsi = new DxfExportOptions { FlatGeometry = true, HiddenEdges = true, BendLines = true, Sketches = true, BoundingBox = true };
            Assert.Equal(31, hepsi.SacMaskesi());
            Assert.Equal(4, new DxfExportOptions { FlatGeometry = false, BendLines = true }.SacMaskesi());
        }

        [Fact]
        public void RevizyondanAd_yil_ve_SP_turetir()
        {
            // 30.1.0 gives 2022 SP1, and 32.0.0 gives 2024 with no SP because its minor part is 0;
            // non-numeric text is kept after the product name, and blank text gives an empty
            // string.
            Assert.Equal("SolidWorks 2022 SP1", SolidWorksDetector.RevizyondanAd("30.1.0"));
            Assert.Equal("SolidWorks 2024", SolidWorksDetector.RevizyondanAd("32.0.0"));
            Assert.Equal("SolidWorks beta", SolidWorksDetector.RevizyondanAd("beta"));
            Assert.Equal("", SolidWorksDetector.RevizyondanAd(" "));
        }

        [Fact]
        public void Paketler_kutulara_ilk_sigan_yerlesir_ve_adlanir()
        {
            string dxf = Path.Combine(_klasor, "dxf");
            Directory.CreateDirectory(Path.Combine(dxf, "teknik"));
            // Files of 12, 10 and 6 MB are placed first-fit: a.dxf opens box 1, b.dxf does not fit
            // beside it and opens box 2, and c.pdf fits back into box 1.
            foreach (var d in new[] { Tuple.Create("a.dxf", 12), Tuple.Create("b.dxf", 10), Tuple.Create(Path.Combine("teknik", "c.pdf"), 6) })
                using (var f = File.Create(Path.Combine(dxf, d.Item1))) f.SetLength(d.Item2 * 1024L * 1024L);

            // The Turkish title becomes an ASCII slug, Celik-Sase-2, and with two boxes the names
            // end in -p1 and -p2.
            var kutular = PaketService.KutulariOlustur("42", "Çelik Şase 2", dxf, Path.Combine(_klasor, "zip"));
            Assert.Equal(new[] { "seer-is42-Celik-Sase-2-p1.zip", "seer-is42-Celik-Sase-2-p2.zip" }, kutular.Select(k => k.Key));
            using (var z = System.IO.Compression.ZipFile.OpenRead(kutular[0].Value))
                Assert.Equal(new[] { "a.dxf", "teknik/c.pdf" }, z.Entries.Select(x => x.FullName).OrderBy(x => x));

            File.Delete(Path.Combine(dxf, "a.dxf"));
            File.Delete(Path.Combine(dxf, "b.dxf"));
            // A single box gets no -p suffix, and an empty title falls back to montaj, as does a
            // title of only dashes.
            Assert.Equal("seer-is7-montaj.zip", PaketService.KutulariOlustur("7", "", dxf, Path.Combine(_klasor, "zip")).Single().Key);

            Assert.Equal("montaj", PaketService.AsciiSlug("---"));
            // A 41-character input comes back as its first 39 letters, without the dash that
            // follows them.
            Assert.Equal(new string('a', 39), PaketService.AsciiSlug(new string('a', 39) + "-b"));
        }

        [Fact]
        public void Olustur_girdiyi_denetler_ve_isi_bekleyen_olarak_acar()
        {
            string parca = Path.Combine(_klasor, "kapak.SLDPRT");
            File.WriteAllText(parca, "");

            // An unknown action, a blank path, the wrong extension and a missing file are each
            // rejected before any job exists.
            Assert.Throws<ArgumentException>(() => JobService.Olustur((JobAction)99, parca));
            Assert.Throws<ArgumentException>(() => JobService.Olustur(JobAction.SLDPRT_TO_DXF, "  "));
            var yanlis = Assert.Throws<ArgumentException>(() => JobService.Olustur(JobAction.SLDASM_TO_DXF, parca));
            Assert.Contains(".SLDASM bekleniyor", yanlis.Message);
            Assert.Throws<FileNotFoundException>(() => JobService.Olustur(JobAction.SLDPRT_TO_DXF, Path.Combine(_klasor, "yok.sldprt")));

            // Surrounding quotes and trailing space are stripped from the path, and the new job
            // starts as WAITING with its folder already created.
            ConversionJob is_ = JobService.Olustur(JobAction.SLDPRT_TO_DXF, "\"" + parca + "\" ");
            Assert.Equal(parca, is_.GirdiYolu);
            Assert.Equal(JobStatus.WAITING, is_.Durum);
            Assert.Matches(@"^JOB-\d{8}-\d{6}-\d{3,}$", is_.JobId);
            Assert.True(Directory.Exists(is_.Klasor));
            // CHECK_SOLIDWORKS takes no input and gets an empty GirdiYolu.
            Assert.Equal("", JobService.Olustur(JobAction.CHECK_SOLIDWORKS, null).GirdiYolu);
            // A job that was never started can still be cancelled.
            JobService.Iptal(is_);
            Assert.Equal(JobStatus.CANCELLED, is_.Durum);
        }
    }
}
