/*
 * Reads shape descriptions from an XML element and turns them into DxfSekil objects plus a list of
 * readable warnings, building geometry only from the values the elements give. Oku walks every
 * Cokgen descendant first and then every Segment descendant, so polygons come before segments in
 * the returned list whatever the document order. Each Segment's Tip attribute picks a branch:
 * lines, circles and arcs map directly, while ellipses and splines become point polygons. Arc
 * angles come from YayAcilariCoz, and every numeric attribute goes through D, which turns missing
 * or unparsable text into 0.
 */
using System;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DalveDor.Cikti
{

    /// <summary>
    /// Tek bir sekil — DXF yazıcının ihtiyaç duyduğu biçimi.
    /// Geometri kontrolleri ve yazıcı aynı nesneyi kullanır, böylece
    /// doğrulanan şey dosyaya yazılanla BİREBİR aynıdır.
    /// </summary>
    internal sealed class DxfSekil
    {
        /// <summary>
        /// Picks which of the coordinate groups below is meaningful; the writer and the bounds code
        /// both switch on it.
        /// </summary>
        public DxfTip Tip;
        public double X1, Y1, X2, Y2;      // Cizgi
        public double Cx, Cy, R;           // Daire / Yay
        /// <summary>
        /// Arc angles in degrees; Oku stores them normalized to the range [0, 360).
        /// </summary>
        public double BaslangicAci, BitisAci;
        /// <summary>
        /// Becomes bit 0 of the POLYLINE flag (group 70), which joins the last vertex back to the
        /// first.
        /// </summary>
        public bool Kapali;
        /// <summary>
        /// Sends the shape to the bend layer instead of the cut layer, and the writer counts it as
        /// a bend line.
        /// </summary>
        public bool Bukum;
        public int BukumYon;
        /// <summary>
        /// Vertices as two-element arrays {x, y}; only polygon shapes read them.
        /// </summary>
        public List<double[]> Noktalar = new List<double[]>();
        /// <summary>
        /// Label built by the reader, such as "LINE #3" or "6-gen".
        /// </summary>
        public string Kaynak;
    }

    /// <summary>
    /// "Verilen noktalardan DXF oluşturma" eylemi — bir BelvaNix XML'ini
    /// okuyup bunlardan DXF üretir.
    /// 
    /// Kural türetmez, VERİLEN noktalardan geometri kurar.
    /// </summary>
    internal static class DxfOkuma
    {
        /// <summary>Elipsin poligona çevrildiği parça sayısı.</summary>
        public const int YaklasiklamaAdimi = 72;

        /// <summary>
        /// Returns an empty list and empty warnings when kapsayici is null; otherwise an element
        /// that cannot be converted is dropped with a warning instead of stopping the read.
        /// </summary>
        public static List<DxfSekil> Oku(XElement kapsayici, out List<string> uyarilar)
        {
            var sekiller = new List<DxfSekil>();
            uyarilar = new List<string>();
            if (kapsayici == null) return sekiller;

            // Descendants searches the whole subtree, so Cokgen elements at any depth are
            // included.
            foreach (var cok in kapsayici.Descendants("Cokgen"))
            {
                // A null result means a parse failure or fewer than three sides; the warning
                // quotes the No attribute, or "?" when it is missing.
                var d = CokgenOku(cok);
                if (d != null) sekiller.Add(d);
                else uyarilar.Add("Çokgen okunamadı: "
                    + (cok.Attribute("No") == null ? "?" : cok.Attribute("No").Value));
            }

            foreach (var seg in kapsayici.Descendants("Segment"))
            {
                string tip = Oz(seg, "Tip");
                // Only the literal "true", in any letter case, marks a bend line; a missing or
                // different value means cut.
                bool bukum = string.Equals(Oz(seg, "Constr"), "true",
                    StringComparison.OrdinalIgnoreCase);
                // The label is built even when Tip or No is missing; with both absent it is just "
                // #".
                string etiket = tip + " #" + Oz(seg, "No");

                switch (tip)
                {
                    case "LINE":
                        {
                            var b = seg.Element("Baslangic"); var s = seg.Element("Bitis");
                            // The break inside the braces leaves the switch, so the segment is
                            // dropped with only a warning.
                            if (b == null || s == null) { uyarilar.Add(etiket + ": başlangıç/bitiş yok"); break; }
                            // Missing X_mm/Y_mm attributes read as 0 through D, so a partly
                            // specified endpoint lands on an axis instead of failing.
                            sekiller.Add(new DxfSekil
                            {
                                Tip = DxfTip.Cizgi, Bukum = bukum, Kaynak = etiket,
                                X1 = D(b, "X_mm"), Y1 = D(b, "Y_mm"),
                                X2 = D(s, "X_mm"), Y2 = D(s, "Y_mm")
                            });
                            break;
                        }
                    case "CIRCLE":
                        {
                            var m = seg.Element("Merkez"); var y = seg.Element("Yaricap");
                            if (m == null || y == null) { uyarilar.Add(etiket + ": merkez/yarıçap yok"); break; }
                            sekiller.Add(new DxfSekil
                            {
                                Tip = DxfTip.Daire, Bukum = bukum, Kaynak = etiket,
                                Cx = D(m, "X_mm"), Cy = D(m, "Y_mm"), R = D(y, "Milimetre")
                            });
                            break;
                        }
                    case "ARC":
                        {
                            var m = seg.Element("Merkez"); var y = seg.Element("Yaricap");
                            if (m == null || y == null) { uyarilar.Add(etiket + ": merkez/yarıçap yok"); break; }
                            double cx = D(m, "X_mm"), cy = D(m, "Y_mm"), r = D(y, "Milimetre");

                            double a0, a1; string uyari;
                            // A false return means there is neither an Aci element nor both
                            // endpoints; on success a note is still recorded when the angles were
                            // swapped or derived.
                            if (!YayAcilariCoz(seg, cx, cy, out a0, out a1, out uyari))
                            { uyarilar.Add(etiket + ": açı bilgisi yok, atlandı"); break; }
                            if (uyari != null) uyarilar.Add(etiket + ": " + uyari);

                            sekiller.Add(new DxfSekil
                            {
                                Tip = DxfTip.Yay, Bukum = bukum, Kaynak = etiket,
                                Cx = cx, Cy = cy, R = r,
                                BaslangicAci = Normalize(a0), BitisAci = Normalize(a1)
                            });
                            break;
                        }
                    case "ELLIPSE":
                        {
                            var m = seg.Element("Merkez"); var by = seg.Element("BuyukYaricap"); var ky = seg.Element("KucukYaricap");
                            if (m == null || by == null || ky == null) { uyarilar.Add(etiket + ": elips verisi eksik"); break; }
                            double cx = D(m, "X_mm"), cy = D(m, "Y_mm");
                            // a is the X semi-axis and b the Y semi-axis, so the ellipse stays
                            // axis-aligned with no rotation.
                            double a = D(by, "Milimetre"), b = D(ky, "Milimetre");
                            var d = new DxfSekil { Tip = DxfTip.Poligon, Kapali = true, Bukum = bukum, Kaynak = etiket };
                            // 72 evenly spaced samples, 5 degrees apart (360/72), starting on the
                            // +X axis; the closed flag joins the last sample back to the first.
                            for (int i = 0; i < YaklasiklamaAdimi; i++)
                            {
                                double t = 2.0 * Math.PI * i / YaklasiklamaAdimi;
                                d.Noktalar.Add(new[] { cx + a * Math.Cos(t), cy + b * Math.Sin(t) });
                            }
                            sekiller.Add(d);
                            uyarilar.Add(etiket + ": elips " + YaklasiklamaAdimi
                                + " parçalı poligona çevrildi (DXF R12'de ELLIPSE yok)");
                            break;
                        }
                    case "SPLINE":
                        {
                            var nok = seg.Element("SplineNoktalari");
                            if (nok == null) { uyarilar.Add(etiket + ": spline noktaları yok"); break; }
                            var d = new DxfSekil { Tip = DxfTip.Poligon, Kapali = false, Bukum = bukum, Kaynak = etiket };
                            // Control points are taken in document order and used directly as
                            // polyline vertices, so the polyline passes through the control points
                            // rather than along the curve.
                            foreach (var n in nok.Elements("Nokta"))
                                d.Noktalar.Add(new[] { D(n, "X_mm"), D(n, "Y_mm") });
                            // Fewer than two points cannot form a polyline, so such a spline is
                            // dropped with a warning.
                            if (d.Noktalar.Count >= 2)
                            {
                                sekiller.Add(d);
                                uyarilar.Add(etiket + ": spline " + d.Noktalar.Count
                                    + " kontrol noktasıyla poligona çevrildi — eğri şekli YAKLAŞIKTIR");
                            }
                            else uyarilar.Add(etiket + ": spline nokta sayısı yetersiz");
                            break;
                        }
                    default:
                        // A segment with no Tip attribute is skipped silently; only a named but
                        // unrecognized type produces a warning.
                        if (!string.IsNullOrEmpty(tip)) uyarilar.Add(etiket + ": desteklenmeyen segment tipi, atlandı");
                        break;
                }
            }
            return sekiller;
        }

        /// <summary>
        /// Yayın açısal aralığı. Önce Aci öğesi kullanılır, Yon öğesi CW
        /// diyorsa uçlar takas edilir. Aci yoksa açı uç noktalardan türetilir.
        /// </summary>
        internal static bool YayAcilariCoz(XElement seg, double cx, double cy,
            out double baslangicAci, out double bitisAci, out string uyari)
        {
            uyari = null;
            var yon = seg.Element("Yon");
            // True when Yon carries SaatYonuTersi="false", meaning clockwise. Swapping start and
            // end then describes the same arc counterclockwise, so a clockwise arc from 90 to 0
            // becomes 0 to 90.
            bool saatYoneTersi = yon != null &&
                string.Equals(Oz(yon, "SaatYonuTersi"), "false", StringComparison.OrdinalIgnoreCase);

            var aci = seg.Element("Aci");
            // Explicit Aci angles take priority over endpoints and are used as written, in
            // degrees.
            if (aci != null)
            {
                double a = D(aci, "Baslangic_deg"), b = D(aci, "Bitis_deg");
                if (saatYoneTersi)
                {
                    // CW yay = aynı yayı CCW tarif eden acılar
                    double t = a; a = b; b = t;
                    uyari = "<Yon> CW diyor, <Aci> uçları CCW için takas edildi";
                }
                baslangicAci = a; bitisAci = b;
                return true;
            }

            var uc1 = seg.Element("Baslangic");
            var uc2 = seg.Element("Bitis");
            // Both endpoints are required; otherwise the outputs are zeroed and false tells Oku to
            // skip the segment.
            if (uc1 == null || uc2 == null) { baslangicAci = 0; bitisAci = 0; return false; }

            // Atan2 returns radians in (-π, π], converted here to degrees; an endpoint directly
            // below the centre gives -90, which Oku later normalizes to 270.
            double a2 = Math.Atan2(D(uc1, "Y_mm") - cy, D(uc1, "X_mm") - cx) * 180.0 / Math.PI;
            double b2 = Math.Atan2(D(uc2, "Y_mm") - cy, D(uc2, "X_mm") - cx) * 180.0 / Math.PI;
            if (saatYoneTersi) { double t = a2; a2 = b2; b2 = t; }
            baslangicAci = a2; bitisAci = b2;
            // This note is set on every derived arc, whichever direction it has.
            uyari = "<Aci> yok, uç noktalardan hesaplandı";
            return true;
        }

        /// <summary>
        /// Builds a regular n-gon whose corners lie on a circle of radius DisYaricap around Merkez.
        /// It returns null when KenarSayisi is missing or not an integer (int.Parse throws and the
        /// catch below handles it), when n &lt; 3, or when Merkez or DisYaricap is absent.
        /// </summary>
        private static DxfSekil CokgenOku(XElement c)
        {
            try
            {
                int n = int.Parse(Oz(c, "KenarSayisi"),
                    System.Globalization.CultureInfo.InvariantCulture);
                var m = c.Element("Merkez"); var y = c.Element("DisYaricap");
                var ilk = c.Element("IlkKose");
                if (n < 3 || m == null || y == null) return null;

                double cx = D(m, "X_mm"), cy = D(m, "Y_mm"), r = D(y, "Milimetre");
                double baslangic;
                // Rotation source in priority order: the direction from the centre to IlkKose
                // (already in radians), then KoseAcisi_derece converted from degrees, otherwise
                // the first corner sits on the +X axis.
                if (ilk != null)
                    baslangic = Math.Atan2(D(ilk, "Y_mm") - cy, D(ilk, "X_mm") - cx);
                else if (c.Attribute("KoseAcisi_derece") != null)
                    baslangic = D(c, "KoseAcisi_derece") * Math.PI / 180.0;
                else baslangic = 0;

                // The bend flag stays false, so polygons always go to the cut layer; Kaynak
                // becomes, for example, "6-gen".
                var d = new DxfSekil { Tip = DxfTip.Poligon, Kapali = true, Kaynak = n + "-gen" };
                for (int i = 0; i < n; i++)
                {
                    // Corners step counterclockwise by 2π/n; n = 4, start 0, r = 10 at the origin
                    // gives (10,0), (0,10), (-10,0), (0,-10).
                    double a = baslangic + 2.0 * Math.PI * i / n;
                    d.Noktalar.Add(new[] { cx + r * Math.Cos(a), cy + r * Math.Sin(a) });
                }
                return d;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the attribute text, or null when the element or the attribute is missing.
        /// </summary>
        private static string Oz(XElement e, string ad)
        {
            if (e == null) return null;
            var a = e.Attribute(ad);
            return a == null ? null : a.Value;
        }

        /// <summary>Kültüre bağlı DEĞİL ("." / ","). Yerelleştirilmiş Windows'ta sessizce 0 dönüyordu.</summary>
        private static double D(XElement e, string ad)
        {
            // The comma is replaced by a dot before parsing with the invariant culture, so "12,5"
            // and "12.5" both give 12.5. Empty, missing or unparsable text yields 0 instead of an
            // error.
            var s = Oz(e, ad);
            if (string.IsNullOrEmpty(s)) return 0;
            s = s.Replace(',', '.');
            double v;
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// Repeated add or subtract handles any multiple of 360; for example -725 goes to -365,
        /// then -5, then 355.
        /// </summary>
        private static double Normalize(double derece)
        {
            while (derece < 0) derece += 360.0;
            while (derece >= 360.0) derece -= 360.0;
            return derece;
        }
    }
}
