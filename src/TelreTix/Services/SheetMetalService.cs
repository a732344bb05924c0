/*
 * Collects the part files of an assembly and then inspects each part for a sheet-metal feature
 * through the SolidWorks API, opening every document read-only. AssemblyScanner.ParcalariTopla
 * opens the assembly and merges its components by path into PartResult entries. It resolves paths
 * missing on disk through YolEsleme. SacTara then opens each entry in turn, runs
 * SheetMetalService.Incele, copies the result into the entry and records Durum and Not on failure.
 * Each document it opens is closed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TelreTix.Infrastructure;
using TelreTix.Models;
using DalveDor.Cekirdek;

namespace TelreTix.Services
{
    /// <summary>
    /// Sac metal parça incelemesi (SolidWorks API). Salt okunur.
    /// </summary>
    internal static class SheetMetalService
    {
        /// <summary>Bir sac parçanın özellik ağacından okunan bilgi. Salt okunur — hiçbir şey değiştirmez.</summary>
        public static SacBilgisi Incele(SolidWorks.Interop.sldworks.ModelDoc2 parca)
        {
            // A null document yields this empty result: SacMi false, Tip null, thickness 0 and an
            // empty material.
            SacBilgisi b = new SacBilgisi();
            if (parca == null) return b;

            // Walks the feature tree from FirstFeature through GetNextFeature. A feature whose
            // type name cannot be read is skipped.
            for (SolidWorks.Interop.sldworks.Feature f = parca.FirstFeature() as SolidWorks.Interop.sldworks.Feature; f != null; f = f.GetNextFeature() as SolidWorks.Interop.sldworks.Feature)
            {
                string tur = null;
                try { tur = f.GetTypeName2(); } catch { }
                if (tur == null) continue;

                // The match is a case-insensitive substring test, so any type name containing
                // "SheetMetal" or "SMBase" counts.
                bool sacMi = tur.IndexOf("SheetMetal", StringComparison.OrdinalIgnoreCase) >= 0
                          || tur.IndexOf("SMBase", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!sacMi) continue;

                b.SacMi = true;
                b.Tip = tur;
                try
                {
                    SolidWorks.Interop.sldworks.SheetMetalFeatureData smd = f.GetDefinition() as SolidWorks.Interop.sldworks.SheetMetalFeatureData;
                    // The API gives thickness in metres, which is stored in millimetres, for
                    // example 0.002 → 2.0. A non-positive or unreadable value leaves 0.
                    if (smd != null && smd.Thickness > 0) b.KalinlikMm = smd.Thickness * 1000.0;
                }
                catch { }
                // Only the first matching feature is used, so Tip and the thickness describe that
                // feature alone.
                break;
            }

            // Malzeme
            SolidWorks.Interop.sldworks.PartDoc pd = parca as SolidWorks.Interop.sldworks.PartDoc;
            if (pd != null)
            {
                // The material lookup runs only for part documents. The database name from the out
                // parameter is discarded, a null name becomes empty, and errors leave the default.
                try { string db; b.Malzeme = pd.GetMaterialPropertyName2("", out db) ?? ""; } catch { }
            }
            return b;
        }

    }

    /// <summary>
    /// Plain result holder filled by Incele. Tip stays null when no sheet-metal feature was found.
    /// </summary>
    public sealed class SacBilgisi
    {
        public bool SacMi;
        public string Tip;
        /// <summary>mm. Okunamadıysa 0.</summary>
        public double KalinlikMm;
        public string Malzeme = "";
    }

    /// <summary>
    /// Montaj içindeki parçaları topla. Salt okunur — hiçbir component'e dokunmaz.
    /// </summary>
    internal static class AssemblyScanner
    {
        /// <summary>
        /// Montajın parça listesini topla. Diskte bulunmayan parça yolları YolEsleme ile,
        /// gerekirse kardeş klasörlerde dosya adına göre çözülmeye çalışılır.
        /// </summary>
        public static List<PartResult> ParcalariTopla(string sldasmYolu, out string hata)
        {
            // Returns null with hata set on any failure. On success the list can still contain
            // entries with Durum "hata" for files that could not be located.
            hata = null;
            SolidWorks.Interop.sldworks.ModelDoc2 m = null;
            try
            {
                Console.WriteLine("Montaj açılıyor (salt okunur)…");
                // The opener reports its own error through hata, which is returned unchanged when
                // it gives back null.
                m = DalveDor.Cekirdek.SwBaglanti.BelgeAcSaltOkunur(sldasmYolu, out hata, true);
                if (m == null) return null;

                SolidWorks.Interop.sldworks.AssemblyDoc asm = m as SolidWorks.Interop.sldworks.AssemblyDoc;
                if (asm == null) { hata = "Bu dosya bir montaj değil."; return null; }

                // Passing false requests components at every level. That is why sub-assembly
                // entries are only counted: their parts appear in the array themselves.
                object[] components = asm.GetComponents(false) as object[];
                if (components == null || components.Length == 0)
                {
                    hata = "Montajda bileşen bulunamadı.";
                    return null;
                }

                // Keyed by path ignoring case, so repeated instances of one part file collapse
                // into a single entry whose Adet is incremented per extra instance.
                Dictionary<string, PartResult> sayac = new Dictionary<string, PartResult>(StringComparer.OrdinalIgnoreCase);
                int altMontaj = 0, bastirilmis = 0, lightweight = 0;

                foreach (object o in components)
                {
                    SolidWorks.Interop.sldworks.Component2 comp = o as SolidWorks.Interop.sldworks.Component2;
                    if (comp == null) continue;

                    string cp;
                    try { cp = comp.GetPathName(); }
                    catch { continue; }
                    if (string.IsNullOrWhiteSpace(cp)) continue;

                    // Paths that are neither .SLDASM nor .SLDPRT are dropped without being
                    // counted.
                    if (cp.EndsWith(".SLDASM", StringComparison.OrdinalIgnoreCase)) { altMontaj++; continue; }
                    if (!cp.EndsWith(".SLDPRT", StringComparison.OrdinalIgnoreCase)) continue;

                    int sup;
                    // An unreadable suppression state becomes -1, so the part is kept like a
                    // resolved one.
                    try { sup = comp.GetSuppression(); }
                    catch { sup = -1; }
                    if (sup == 0) { bastirilmis++; continue; }               // Suppressed — layoutta zaten yok
                    if (sup == 1 || sup == 4) lightweight++;                // Lightweight varyantları — dosya diskten ayrı açılır

                    PartResult p;
                    if (sayac.TryGetValue(cp, out p)) p.Adet++;
                    else sayac[cp] = new PartResult { Ad = Path.GetFileNameWithoutExtension(cp), Yol = cp };
                }

                Console.WriteLine("  Bileşen kaydı  : {0}", components.Length);
                Console.WriteLine("  Alt montaj     : {0}  (içindeki parçalar zaten listede)", altMontaj);
                if (bastirilmis > 0) Console.WriteLine("  Bastırılmış    : {0}  (atlandı)", bastirilmis);
                if (lightweight > 0) Console.WriteLine("  Lightweight    : {0}  (parça dosyası ayrıca açılır)", lightweight);

                List<PartResult> sonuc = new List<PartResult>();
                // Kardeş klasör araması için diskte bulunan parça yolları
                List<string> kardesler = sayac.Values.Where(x => File.Exists(x.Yol)).Select(x => x.Yol).ToList();

                // Output is sorted by name ignoring case. Every collected entry ends up in the
                // result, whether or not it was found.
                foreach (PartResult p in sayac.Values.OrderBy(x => x.Ad, StringComparer.OrdinalIgnoreCase))
                {
                    if (File.Exists(p.Yol))
                    {
                        sonuc.Add(p);
                        continue;
                    }

                    // YolEsleme.Coz is tried first, then the sibling-folder search. A successful
                    // result replaces the entry's path, and resolution by file name also prints a
                    // star line.
                    CozumSonucu r = DalveDor.Cekirdek.YolEsleme.Coz(p.Yol);
                    if (!r.Bulundu) r = DalveDor.Cekirdek.YolEsleme.KardesKlasordenCoz(p.Yol, kardesler);
                    if (r.Bulundu)
                    {
                        if (r.Yontem == CozumYolu.DosyaAdi)
                            Console.WriteLine($"  ★ Kardeş klasörde bulundu: {p.Ad}");
                        p.Yol = r.CozulenYol;
                        sonuc.Add(p);
                    }
                    else
                    {
                        // Unresolved parts stay in the list marked "hata", so SacTara skips
                        // opening them.
                        p.Durum = "hata";
                        p.Not = "Dosya bulunamadı: " + p.Yol;
                        sonuc.Add(p);
                        Console.WriteLine("  ⚠ Bulunamadı: " + p.Ad);
                    }
                }

                return sonuc;
            }
            catch (Exception ex)
            {
                hata = ex.Message;
                return null;
            }
            finally
            {
                // The assembly is closed on every path, including early returns. It is passed as
                // null when opening failed.
                DalveDor.Cekirdek.SwBaglanti.BelgeKapat(m);
            }
        }

        /// <summary>
        /// Her parçayı açıp sac metal özelliği ara, sonra kapat.
        /// Bu nedenle parça sayısına göre uzun sürebilir — ilerleme geri çağrıyla bildirilir.
        /// </summary>
        public static void SacTara(List<PartResult> parcalar, Action<int, int, string> ilerleme, Func<bool> iptal)
        {
            // Updates the entries in place. Cancellation is checked before each part, so a part
            // already being inspected finishes. Progress is 1-based and is reported even for
            // entries skipped afterwards, for example (1, 20, name) for the first of 20.
            int sira = 0;
            foreach (PartResult p in parcalar)
            {
                sira++;
                if (iptal != null && iptal()) { Console.WriteLine("Tarama iptal edildi."); return; }
                if (ilerleme != null) ilerleme(sira, parcalar.Count, p.Ad);

                if (p.Durum == "hata") continue;

                SolidWorks.Interop.sldworks.ModelDoc2 d = null;
                try
                {
                    string e;
                    d = DalveDor.Cekirdek.SwBaglanti.BelgeAcSaltOkunur(p.Yol, out e, true);
                    // If opening fails, the part is marked "hata" with the opener's message or a
                    // default text, and the loop moves to the next part.
                    if (d == null) { p.Durum = "hata"; p.Not = e ?? "Parça açılamadı."; Console.WriteLine("  ✗ " + p.Ad + ": " + p.Not); continue; }

                    SacBilgisi sac = SheetMetalService.Incele(d);
                    p.SacMi = sac.SacMi;
                    p.SacTipi = sac.Tip;
                    p.KalinlikMm = sac.KalinlikMm;
                    // An empty material name is replaced by "Sac Metal", even for parts found not
                    // to be sheet metal.
                    p.Malzeme = string.IsNullOrWhiteSpace(sac.Malzeme) ? "Sac Metal" : sac.Malzeme;

                    if (!sac.SacMi)
                    {
                        p.Durum = "sac değil";
                        p.Not = "Sac metal özelliği yok.";
                    }

                    // Thickness is printed with up to two decimals in the invariant culture, for
                    // example 1.5 → "1.5 mm". A value of 0 prints that the thickness could not be
                    // read.
                    Console.WriteLine("  [{0}/{1}] {2}: {3}",
                        sira, parcalar.Count, p.Ad, sac.SacMi
                            ? "sac metal (" + sac.Tip + (sac.KalinlikMm > 0 ? ", " + sac.KalinlikMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm" : ", kalınlık okunamadı") + ")"
                            : "sac değil");
                }
                catch (Exception ex)
                {
                    // An exception marks only this part; the scan continues with the next entry.
                    p.Durum = "hata";
                    p.Not = ex.Message;
                    Log.Hata(p.Ad + " taranamadı", ex);
                }
                finally
                {
                    // The part is closed even after an exception, so documents do not accumulate
                    // during long scans.
                    if (d != null) DalveDor.Cekirdek.SwBaglanti.BelgeKapat(d);
                }
            }
        }
    }
}
