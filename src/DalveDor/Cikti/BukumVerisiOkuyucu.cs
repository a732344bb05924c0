/*
 * Reads the bend data for one part from its XML parameter file into a ParcaBukumVerisi, which
 * holds a list of Bukum entries and a list of warnings. Oku finds the file and reads the sheet
 * thickness, inner radius and K-factor first. It then adds bends from edge-flange features, with
 * YonBelirle choosing each direction, and from the corners of an open base-flange sketch profile.
 * The sheet values must be read first, because both bend readers fall back to v.IcYaricapMm and
 * v.KFaktor. A part whose name contains "Aynalama" and has no bends of its own borrows them from
 * the unmirrored part with directions flipped, and failures become warnings rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DalveDor.Cekirdek;

namespace DalveDor.Cikti
{
    /// <summary>
    /// One bend, with its angle, radius, K-factor, flange and edge lengths, and midpoint; EtiketYon
    /// lets a label direction override the direction that was computed into Yon.
    /// </summary>
    internal sealed class Bukum
    {
        public string FeatureAdi;
        public double AciDeg;
        public int Yon;            // +1 yukarı, -1 aşağı
        public int EtiketYon;      // 0 ise Yon kullanılır
        public double YaricapMm;
        public double KFaktor;
        public double FlansUzunlugu;
        public double KenarUzunlugu;
        public string KenarYonu;         // X, Y veya Z
        public double[] OrtaNokta;
        public bool AciHesaplandi;       // Açı geometriden hesaplandıysa true
        public int EtiketYonu { get { return EtiketYon != 0 ? EtiketYon : Yon; } }
        /// <summary>
        /// When both Yon and EtiketYon are zero, EtiketYonu is 0, which is not positive, so the
        /// text is AŞAĞI.
        /// </summary>
        public string YonMetni { get { return EtiketYonu > 0 ? "YUKARI" : "AŞAĞI"; } }
    }

    /// <summary>
    /// Bir parçanın XML parametre dosyasından okunan büküm verisi.
    /// </summary>
    internal sealed class ParcaBukumVerisi
    {
        public string ParcaAdi;
        public string Kaynak; // kullanılan xml yolu
        public double KalinlikMm;
        public double IcYaricapMm; // İç büküm yarıçapı
        public double KFaktor;
        public string BukumPayiTipi;
        public readonly List<Bukum> Bukumler = new List<Bukum>();
        public readonly List<string> Uyarilar = new List<string>();
        /// <summary>
        /// Kaynak is assigned only after XDocument.Load succeeds, so a file that exists but fails
        /// to load still leaves VeriVar false.
        /// </summary>
        public bool VeriVar { get { return Kaynak != null; } }

        /// <summary>Tüm bükümler aynı açıdaysa onu döner, değilse null.</summary>
        public double? TekAci
        {
            get
            {
                // Rounding to two decimals merges near-equal angles: 90.001 and 89.999 both become
                // 90.0, so TekAci is 90. An empty bend list gives a count of 0, so the result is
                // null.
                var distinct = Bukumler.Select(b => Math.Round(b.AciDeg, 2)).Distinct().ToList();
                return distinct.Count == 1 ? (double?)distinct[0] : null;
            }
        }
    }

    internal static class BukumVerisiOkuyucu
    {
        /// <summary>
        /// Never throws: every early exit and any caught exception returns v with a warning,
        /// keeping whatever was already filled in.
        /// </summary>
        public static ParcaBukumVerisi Oku(string parcaAdi)
        {
            var v = new ParcaBukumVerisi { ParcaAdi = parcaAdi };
            try
            {
                string dir = Path.Combine(Yollar.CiktiKoku, "xml");
                if (!Directory.Exists(dir)) { v.Uyarilar.Add("xml klasörü yok."); return v; }
                string yol = Path.Combine(dir, parcaAdi + "_parametreler.xml");
                // With no exact file name match, the first file that starts with the part name,
                // ignoring case, is used in the order Directory.GetFiles returns. For "Kapak" this
                // means "Kapak2_parametreler.xml" would also qualify.
                if (!File.Exists(yol))
                    yol = Directory.GetFiles(dir, "*_parametreler.xml").FirstOrDefault(f => Path.GetFileName(f).StartsWith(parcaAdi, StringComparison.OrdinalIgnoreCase));
                if (yol == null) { v.Uyarilar.Add("Parametre XML'i alınmamış — açı/yön verisi yok."); return v; }
                var doc = XDocument.Load(yol);
                v.Kaynak = yol;
                // Only the first SacLevhaParametreleri element is read; without one, thickness,
                // radius and K-factor stay 0 and the bend readers get 0 fallbacks.
                var sac = doc.Descendants("SacLevhaParametreleri").FirstOrDefault();
                if (sac != null)
                {
                    v.KalinlikMm = D(sac, "Kalinlik_mm");
                    v.IcYaricapMm = D(sac, "IcBukumYaricapi_mm");
                    v.KFaktor = D(sac, "KFactor");
                    v.BukumPayiTipi = (string)sac.Attribute("BukumPayiTipi") ?? "";
                }
                // Edge-flange bends are added before base-profile bends, so Bukumler keeps that
                // order.
                EdgeFlangeleriOku(doc, v);
                TabanProfiliniOku(doc, v);

                // Aynalanmış varyantta büküm verisi yoksa aynalanan orijinalden, yönler ters çevrilerek alınır.
                if (v.Bukumler.Count == 0)
                {
                    // The recursive Oku removes one "Aynalama" per call, so the recursion ends
                    // once the name no longer contains it.
                    string kaynak = AynaKaynagi(parcaAdi);
                    if (kaynak != null)
                    {
                        var orijinal = Oku(kaynak);
                        if (orijinal.VeriVar && orijinal.Bukumler.Count > 0)
                        {
                            foreach (var b in orijinal.Bukumler)
                                v.Bukumler.Add(new Bukum
                                {
                                    FeatureAdi = b.FeatureAdi + " (ayna)",
                                    AciDeg = b.AciDeg, Yon = -b.Yon, // ayna → yönler ters
                                    YaricapMm = b.YaricapMm, KFaktor = b.KFaktor,
                                    FlansUzunlugu = b.FlansUzunlugu, KenarUzunlugu = b.KenarUzunlugu,
                                    KenarYonu = b.KenarYonu, OrtaNokta = b.OrtaNokta,
                                    AciHesaplandi = b.AciHesaplandi
                                });
                            // The sheet values are copied from the original only when the mirrored
                            // file gave no positive thickness.
                            if (v.KalinlikMm <= 0) { v.KalinlikMm = orijinal.KalinlikMm; v.IcYaricapMm = orijinal.IcYaricapMm; v.KFaktor = orijinal.KFaktor; v.BukumPayiTipi = orijinal.BukumPayiTipi; }
                            v.Uyarilar.Add("Büküm verisi aynalanan orijinalden alındı: " + kaynak + " (yönler ters çevrildi).");
                        }
                    }
                }
                if (v.Bukumler.Count == 0) v.Uyarilar.Add("XML'de büküm feature'ı bulunamadı (düz parça olabilir).");
            }
            catch (Exception ex) { v.Uyarilar.Add("XML okunamadı: " + ex.Message); }
            return v;
        }

        /// <summary>"Aynalama" eki varsa eki çıkarılmış orijinal parça adını döner, yoksa null.</summary>
        private static string AynaKaynagi(string ad)
        {
            // For "Kapak Aynalama", removing the suffix gives "Kapak ", which trims to "Kapak".
            // The name "Aynalama" alone trims to empty and gives null. Only the first occurrence
            // is removed.
            if (string.IsNullOrEmpty(ad)) return null;
            int i = ad.IndexOf("Aynalama", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            string kok = ad.Remove(i, "Aynalama".Length).Trim();
            if (kok.Length == 0 || kok.Equals(ad, StringComparison.OrdinalIgnoreCase)) return null;
            return kok;
        }

        /// <summary>
        /// Adds one Bukum for each FlansKenar under every EdgeFlange feature with a positive angle.
        /// Angle, flange length and the "ters" flag are shared across those edges, while edge
        /// length, axis, midpoint and direction are per edge.
        /// </summary>
        private static void EdgeFlangeleriOku(XDocument doc, ParcaBukumVerisi v)
        {
            foreach (var fp in doc.Descendants("FeatureParametreleri"))
            {
                if ((string)fp.Attribute("Tip") != "EdgeFlange") continue;
                double aci = D(fp, "FlansAcisi_derece");
                if (aci <= 0) continue;
                double flansUz = D(fp, "FlansUzunlugu_mm"), yaricap = D(fp, "BukumYaricapi_mm"), kf = D(fp, "KFaktor");
                // Any value other than "True", ignoring case, including a missing attribute,
                // counts as not reversed.
                bool ters = string.Equals((string)fp.Attribute("FlansYonuTers"), "True", StringComparison.OrdinalIgnoreCase);
                string ad = (string)fp.Parent.Attribute("Ad") ?? "EdgeFlange";
                foreach (var k in fp.Descendants("FlansKenar"))
                {
                    v.Bukumler.Add(new Bukum
                    {
                        FeatureAdi = ad, AciDeg = aci, YaricapMm = yaricap > 0 ? yaricap : v.IcYaricapMm,
                        KFaktor = kf > 0 ? kf : v.KFaktor, FlansUzunlugu = flansUz,
                        KenarUzunlugu = D(k, "Uzunluk_mm"), KenarYonu = (string)k.Attribute("KenarYonu") ?? "",
                        OrtaNokta = NoktaOku(k.Descendants("OrtaNokta").FirstOrDefault()),
                        Yon = YonBelirle(k, ters, v)
                    });
                }
            }
        }

        /// <summary>
        /// Büküm yönü: iki yüzey normalinden kenar eksenine dik olan seçilir (belirsizse birincisi);
        /// seçilen normalin baskın bileşeninin işareti yönü verir, flanş yönü ters ise çevrilir.
        /// Normal yoksa YUKARI kabul edilir ve uyarı üretilir.
        /// </summary>
        private static int YonBelirle(XElement kenar, bool ters, ParcaBukumVerisi v)
        {
            var n1 = NoktaOku(kenar.Descendants("Yuzey1Normal").FirstOrDefault());
            var n2 = NoktaOku(kenar.Descendants("Yuzey2Normal").FirstOrDefault());
            string kenarYonu = ((string)kenar.Attribute("KenarYonu") ?? "").ToUpperInvariant();
            double[] kenarEksen = kenarYonu == "X" ? new double[] { 1, 0, 0 }
                              : kenarYonu == "Y" ? new double[] { 0, 1, 0 }
                              : kenarYonu == "Z" ? new double[] { 0, 0, 1 } : null;

            double[] norm = null;
            if (kenarEksen != null && n1 != null && n2 != null)
            {
                // A normal counts as perpendicular to the edge when its dot product with the axis
                // is below 1e-6. If both normals or neither qualify, n1 is used.
                bool dik1 = Math.Abs(Nokta(n1, kenarEksen)) < 1e-6;
                bool dik2 = Math.Abs(Nokta(n2, kenarEksen)) < 1e-6;
                if (dik1 && !dik2) norm = n1;
                else if (dik2 && !dik1) norm = n2;
                else norm = n1;
            }
            else
            {
                // Without an edge axis or with only one normal, whichever normal exists is used;
                // the perpendicularity test is skipped.
                norm = n1 ?? n2;
                if (norm == null)
                {
                    v.Uyarilar.Add("Büküm yönü belirlenemedi (yüzey normali yok) — YUKARI kabul edildi.");
                    return ters ? -1 : 1;
                }
            }
            // normalin baskın ekseninin işaretini al
            double best = 0; int s = 1;
            // The strict > keeps the first axis on ties. For example, normal (0.2, -0.9, 0.1) has
            // Y dominant and negative, so s is -1. An all-zero normal leaves s at 1.
            for (int i = 0; i < 3; i++) if (Math.Abs(norm[i]) > best) { best = Math.Abs(norm[i]); s = norm[i] >= 0 ? 1 : -1; }
            return ters ? -s : s;
        }

        /// <summary>
        /// Taban profilindeki ardışık düz segmentlerin ortak uçları büküm olarak eklenir; açı iki segment
        /// arasındaki iç açıdır. Yön verisi olmadığından YUKARI varsayılır.
        /// </summary>
        private static void TabanProfiliniOku(XDocument doc, ParcaBukumVerisi v)
        {
            // Only the first Sketch whose Kategori contains "BaseFlange" or whose FeatureTipi is
            // "SheetMetal" is examined.
            var sketch = doc.Descendants("Sketch").FirstOrDefault(s =>
                ((string)s.Attribute("Kategori") ?? "").IndexOf("BaseFlange", StringComparison.OrdinalIgnoreCase) >= 0
                || (string)s.Attribute("FeatureTipi") == "SheetMetal");
            if (sketch == null) return;
            // Construction lines, non-LINE segments and segments missing either endpoint are
            // dropped before any corner is looked for.
            var segs = sketch.Descendants("Segment")
                .Where(s => (string)s.Attribute("Tip") == "LINE"
                            && !string.Equals((string)s.Attribute("Constr"), "true", StringComparison.OrdinalIgnoreCase))
                .Select(s => new { A = NoktaOku(s.Element("Baslangic")), B = NoktaOku(s.Element("Bitis")) })
                .Where(s => s.A != null && s.B != null).ToList();
            if (segs.Count < 2) return;
            if (ProfilKapali(segs.Select(d => new[] { d.A, d.B }).ToList())) return; // kapalı profil = düz taban levhası, köşeleri büküm değil
            string ad = (string)sketch.Attribute("Ad") ?? "Taban profili";
            // Every pair of segments is tested, so a corner is found no matter what order the
            // segments are listed in.
            for (int i = 0; i < segs.Count; i++)
                for (int j = i + 1; j < segs.Count; j++)
                {
                    var o = OrtakUc(segs[i].A, segs[i].B, segs[j].A, segs[j].B, 0.05);
                    if (o == null) continue;
                    // Both direction vectors point away from the shared corner, toward each
                    // segment's far end.
                    var d1 = Yon(segs[i].A, segs[i].B, o);
                    var d2 = Yon(segs[j].A, segs[j].B, o);
                    double c = Nokta(d1, d2);
                    // Clamping keeps floating-point error just past ±1 from making Math.Acos
                    // return NaN.
                    if (c > 1) c = 1; if (c < -1) c = -1;
                    double delta = Math.Acos(c) * 180 / Math.PI; // iki düz segment arası açı
                    // The stored angle is the deviation from straight. Perpendicular segments give
                    // c = 0, delta 90 and angle 90. Collinear continuations give c = -1, delta 180
                    // and angle 0. A segment folding back gives angle 180. The last two fall
                    // outside 1 to 179 and are skipped.
                    double acı = Math.Round(180 - delta, 1);
                    if (acı < 1 || acı > 179) continue;
                    v.Bukumler.Add(new Bukum
                    {
                        FeatureAdi = ad + " (taban)", AciDeg = acı,
                        Yon = 1, // varsayılan YUKARI
                        YaricapMm = v.IcYaricapMm, KFaktor = v.KFaktor,
                        FlansUzunlugu = Uzunluk(segs[j].A, segs[j].B), KenarUzunlugu = 0,
                        KenarYonu = "", OrtaNokta = o, AciHesaplandi = true
                    });
                }
        }

        /// <summary>Her uç nokta en az bir başka uçla çakışıyorsa profil kapalıdır.</summary>
        private static bool ProfilKapali(List<double[][]> segmentler)
        {
            // Each endpoint is also compared with itself, so a count of 2 means at least one other
            // endpoint coincides with it. In an open L of two segments, the free ends count only
            // 1, so the profile is open.
            var uclar = new List<double[]>();
            foreach (var s in segmentler) { uclar.Add(s[0]); uclar.Add(s[1]); }
            foreach (var u in uclar)
            {
                int eslesen = 0;
                foreach (var diger in uclar)
                    if (Yakin(u, diger, 0.05)) eslesen++;
                if (eslesen < 2) return false; // bağımsız uç = açık profil
            }
            return true;
        }

        private static double[] OrtakUc(double[] a1, double[] a2, double[] b1, double[] b2, double tol)
        {
            // The four endpoint pairings are tried in order, and the point returned always comes
            // from the first segment.
            if (Yakin(a1, b1, tol)) return a1;
            if (Yakin(a1, b2, tol)) return a1;
            if (Yakin(a2, b1, tol)) return a2;
            if (Yakin(a2, b2, tol)) return a2;
            return null;
        }

        private static bool Yakin(double[] p, double[] q, double tol)
        {
            // The tolerance is applied per axis, a box rather than a Euclidean distance; the
            // arrays need at least three elements.
            return Math.Abs(p[0] - q[0]) < tol && Math.Abs(p[1] - q[1]) < tol && Math.Abs(p[2] - q[2]) < tol;
        }

        private static double[] Yon(double[] b1, double[] b2, double[] ortak)
        {
            // Takes the endpoint that is not at the shared corner. A zero-length result is
            // returned as the zero vector instead of dividing by zero.
            var uzak = Yakin(b1, ortak, 0.05) ? b2 : b1;
            var d = new[] { uzak[0] - ortak[0], uzak[1] - ortak[1], uzak[2] - ortak[2] };
            double b = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
            if (b < 1e-9) return new[] { 0.0, 0, 0 };
            return new[] { d[0] / b, d[1] / b, d[2] / b };
        }

        private static double Uzunluk(double[] b1, double[] b2)
        {
            return Math.Sqrt((b2[0] - b1[0]) * (b2[0] - b1[0]) + (b2[1] - b1[1]) * (b2[1] - b1[1]) + (b2[2] - b1[2]) * (b2[2] - b1[2]));
        }

        private static double Nokta(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        private static double[] NoktaOku(XElement e)
        {
            if (e == null) return null;
            // Each coordinate tries the "_mm" attribute first and then the bare axis name, and
            // defaults to 0.
            return new[] { D(e, "X_mm", "X"), D(e, "Y_mm", "Y"), D(e, "Z_mm", "Z") };
        }

        private static double D(XElement e, params string[] adlar)
        {
            // Returns the first named attribute that parses in invariant culture. A missing
            // element, a missing attribute and unparsable text all yield 0, so they look the same
            // as a real zero.
            if (e == null) return 0;
            foreach (var ad in adlar)
            {
                var a = e.Attribute(ad);
                double d;
                if (a != null && double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            }
            return 0;
        }
    }
}
