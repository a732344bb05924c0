/*
 * Plain data holders that carry installation detection, connection tests, agent state, per-part
 * outcomes and whole conversion jobs between the services. All fields are public and mutable, with
 * no locking. PartResult records one part, and its Durum string is the key that ConversionResult
 * filters on. ConversionResult derives every count and list by re-running LINQ over Kayitlar on
 * each read, so the values always reflect the list's current contents. ConversionJob holds one
 * job's lifecycle, and its Bitti turns true once Durum reaches a terminal status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TelreTix.Models
{
    // ---- SolidWorks tespiti ----
    public sealed class SolidWorksInfo
    {
        public bool Kurulu;
        public string Clsid = "";
        public string ExeYolu = "";
        public string DosyaSurumu = "";
        public int Yil;
        public string Ad = "";
        public string Kaynak = "";
        public bool ComKaydiVar;
        public string Mesaj = "";
    }

    public sealed class SolidWorksTestSonucu
    {
        public bool Basladi;
        public bool ApiHazir;
        public int Pid;
        public double SureSn;
        public string RevizyonNo = "";
        public string Ad = "";
        public string Hata = "";
        public string HataKodu = "";
    }

    public sealed class AgentStatus
    {
        public bool SolidWorksBulundu;
        public bool ApiHazir;
        public bool SunucuBagli;
        public AgentDurumu Durum;
        public string UserId = "";
        /// <summary>
        /// Filled with the machine name at construction time.
        /// </summary>
        public string DeviceId = Environment.MachineName;
        public string AgentVersion = "";
        public string SolidWorksVersion = "";
        public string AktifJobId = "";
    }

    // ---- Tek parça sonucu ----
    internal sealed class PartResult
    {
        public string Ad;
        public string Yol;
        public string Durum = "";    // üretildi | sac değil | hata
        public string DxfYolu;       // üretildi ise tam dosya yolu
        public string TeknikPdfYolu;
        public string AcilimDxfYolu;
        public int Sekil;
        public int BukumCizgisi;
        public double Genislik;
        public double Yukseklik;
        public string Not;
        public int ToplamUretimAdeti;
        public double KalinlikMm;
        public bool Solidsuz;
        public List<DalveDor.Cikti.DxfSekil> Sekiller;
        public string Malzeme;
        public bool? SacMi;
        /// <summary>
        /// Defaults to 1, so a record that never sets it still adds 1 to
        /// ConversionResult.ToplamOrnek.
        /// </summary>
        public int Adet = 1;

        /// <summary>
        /// True only for an "hata" record whose Not begins with that exact text, using a
        /// culture-sensitive StartsWith. If the note wording changes where it is produced, the
        /// record drops out of ConversionResult.EksikDosyalar.
        /// </summary>
        public bool DosyaBulunamadi
        {
            get
            {
                return Durum == "hata" && Not != null && Not.StartsWith("Dosya bulunamadı");
            }
        }

        public string SacTipi;
    }

    // ---- Bir iş (DXF çevirme) ----
    internal sealed class ConversionJob
    {
        public string JobId = "";
        public JobAction Action;
        public string GirdiYolu = "";        // seçilen dosya (SLDPRT/SLDASM)
        public string Klasor = "";
        public JobStatus Durum;
        public DateTime OlusturmaZamani = DateTime.Now;
        public DateTime? BaslamaZamani;
        public DateTime? BitisZamani;
        public string HataKodu = "";
        public string Hata = "";
        /// <summary>
        /// Readonly fixes the list reference only; its contents can still be added to and cleared.
        /// </summary>
        public readonly List<string> EksikDosyalar = new List<string>();
        public bool IptalIstendi;
        /// <summary>
        /// Program sets this from the absence of --pdfsiz before starting the job.
        /// </summary>
        public bool? PdfIstendi;
        public ConversionResult Sonuc;
        public string DownloadUrl = "";
        public string UploadUrl = "";
        public string KaynakIsId = "";
        public string SonucYolu = "";
        /// <summary>
        /// Program's headless modes wait on this; any of the four statuses counts as finished.
        /// </summary>
        public bool Bitti => Durum == JobStatus.COMPLETED || Durum == JobStatus.COMPLETED_WITH_WARNINGS
                             || Durum == JobStatus.FAILED || Durum == JobStatus.CANCELLED;
    }

    internal sealed class ConversionResult
    {
        public string MontajAdi = "";
        public string GirdiYolu = "";
        public string CiktiKlasoru = "";
        public bool SwKapatildi;
        public string Hata;                   // tüm işi durduran hata
        public readonly List<PartResult> Kayitlar = new List<PartResult>();
        /// <summary>
        /// Recomputed on every access by matching Durum exactly, Turkish characters included.
        /// Example: records "üretildi" (Adet 2), "hata" (Adet 1) and "" (Adet 1) give Uretilen 1,
        /// Hatali 1, SacDegil 0, Toplam 3, ToplamOrnek 4. A record with an unmatched Durum counts
        /// only in Toplam and ToplamOrnek.
        /// </summary>
        public int Uretilen     => Kayitlar.Count(k => k.Durum == "üretildi");
        public int SacDegil     => Kayitlar.Count(k => k.Durum == "sac değil");
        public int Hatali       => Kayitlar.Count(k => k.Durum == "hata");
        public int Toplam       => Kayitlar.Count;
        public int ToplamOrnek  => Kayitlar.Sum(k => k.Adet);
        public double SureSn;
        /// <summary>
        /// Holds file names only, taken from Yol, not full paths.
        /// </summary>
        public List<string> EksikDosyalar
            => Kayitlar.Where(k => k.DosyaBulunamadi).Select(k => Path.GetFileName(k.Yol)).ToList();
        /// <summary>
        /// A produced record with a null DxfYolu is left out, so this can hold fewer entries than
        /// Uretilen.
        /// </summary>
        public List<string> DxfDosyalari
            => Kayitlar.Where(k => k.Durum == "üretildi" && k.DxfYolu != null).Select(k => k.DxfYolu).ToList();
    }
}
