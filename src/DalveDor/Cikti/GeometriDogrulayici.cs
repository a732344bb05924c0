/*
 * Checks a list of DXF shapes for geometry problems and collects text messages in a
 * DogrulamaSonucu, where errors make the result not clean and warnings do not. Dogrula runs three
 * independent passes over the same list. The first finds degenerate shapes, the second finds
 * duplicates by rounded text signatures, and the third finds open contours by counting coinciding
 * line and arc endpoints. All three share the Tol threshold, and none of them changes the shapes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DalveDor.Cikti
{
    /// <summary>Doğrulama sonucu — Hatalar ve Uyarilar ayrı tutulur; hata yoksa sonuç temizdir.</summary>
    internal sealed class DogrulamaSonucu
    {
        public readonly List<string> Hatalar = new List<string>();
        public readonly List<string> Uyarilar = new List<string>();
        /// <summary>
        /// Temiz depends only on Hatalar, so a result that holds only warnings still counts as
        /// clean.
        /// </summary>
        public bool Temiz { get { return Hatalar.Count == 0; } }
    }

    /// <summary>
    /// Entity listesi üzerinde geometri sorgusu:
    /// (1) açık konturlar,
    /// (2) sıfır/geçersiz şekiller,
    /// (3) birebir aynı yerde tekrar eden şekiller (mükerrer).
    /// </summary>
    internal static class GeometriDogrulayici
    {
        /// <summary>
        /// One threshold is used for lengths, radii and endpoint distances, and also for the degree
        /// span of arcs.
        /// </summary>
        private const double Tol = 0.05;

        public static DogrulamaSonucu Dogrula(IList<DxfSekil> sekiller)
        {
            DogrulamaSonucu s = new DogrulamaSonucu();
            // Null or empty input returns an empty result, which is clean.
            if (sekiller == null || sekiller.Count == 0) return s;

            // Every pass appends to the same result, so the pass order only decides the order of
            // messages within each list.
            SifirVeGecersizleriBul(sekiller, s);
            MukerrerleriBul(sekiller, s);
            AcikProfilleriBul(sekiller, s);
            return s;
        }

        /// <summary>Sıfır uzunluklu çizgi / yarıçapsız daire-yay / sıfır açılı yay / 2'den az noktalı poligon.</summary>
        private static void SifirVeGecersizleriBul(IList<DxfSekil> sekiller, DogrulamaSonucu s)
        {
            foreach (DxfSekil sk in sekiller)
            {
                switch (sk.Tip)
                {
                    case DxfTip.Cizgi:
                        // A line is an error only when its length is strictly below Tol;
                        // (0,0)-(0.03,0.04) has length 0.05 and passes.
                        if (Uzaklik(sk.X1, sk.Y1, sk.X2, sk.Y2) < Tol)
                            s.Hatalar.Add("Sıfır uzunluklu LINE: " + (sk.Kaynak ?? "?"));
                        break;
                    case DxfTip.Daire:
                        // Other shape types that fall through this switch get no check at all.
                        if (sk.R < Tol) s.Hatalar.Add("Sıfır yarıçaplı CIRCLE: " + (sk.Kaynak ?? "?"));
                        break;
                    case DxfTip.Yay:
                        // The radius is tested first, so a zero-radius arc gives only this error
                        // and never the angle warning as well.
                        if (sk.R < Tol) s.Hatalar.Add("Sıfır yarıçaplı ARC: " + (sk.Kaynak ?? "?"));
                        else if (Math.Abs(AciFarki(sk.BaslangicAci, sk.BitisAci)) < Tol)
                            s.Uyarilar.Add("Sıfır açılı (dejenere) ARC: " + (sk.Kaynak ?? "?"));
                        break;
                    case DxfTip.Poligon:
                        // Polygons are judged only by point count; one point is an error, while
                        // two or more points pass.
                        if (sk.Noktalar.Count < 2) s.Hatalar.Add("Geçersiz poligon (2'den az nokta): " + (sk.Kaynak ?? "?"));
                        break;
                }
            }
        }

        /// <summary>Aynı yerde tekrar eden çizgi, daire ve yaylar — sadece uyarı olarak eklenir.</summary>
        private static void MukerrerleriBul(IList<DxfSekil> sekiller, DogrulamaSonucu s)
        {
            // Each signature seen so far is stored here. The first occurrence passes silently and
            // each later match adds a warning, so three identical circles give two warnings.
            HashSet<string> gorulen = new HashSet<string>();
            foreach (DxfSekil sk in sekiller)
            {
                string imza;
                switch (sk.Tip)
                {
                    case DxfTip.Cizgi:
                        double ax = sk.X1, ay = sk.Y1, bx = sk.X2, by = sk.Y2;
                        // Puts endpoints in a fixed order so A→B and B→A give one signature, e.g.
                        // (5,0)-(0,0) becomes (0,0)-(5,0); ends whose x values are within Tol are
                        // ordered by y.
                        if ((ax > bx && Math.Abs(ax - bx) >= Tol) || (Math.Abs(ax - bx) < Tol && ay > by))
                        {
                            double gx = ax; ax = bx; bx = gx;
                            double gy = ay; ay = by; by = gy;
                        }
                        // Coordinates are rounded to two decimals, so 1.004 and 1.006 become 1 and
                        // 1.01 and do not match.
                        imza = "L|" + Yuvarla(ax) + "|" + Yuvarla(ay) + "|" + Yuvarla(bx) + "|" + Yuvarla(by);
                        break;
                    case DxfTip.Daire: imza = "C|" + Yuvarla(sk.Cx) + "|" + Yuvarla(sk.Cy) + "|" + Yuvarla(sk.R); break;
                    // Angles go into the signature as stored, without normalising, so 0–90 and
                    // 360–450 give different signatures.
                    case DxfTip.Yay: imza = "A|" + Yuvarla(sk.Cx) + "|" + Yuvarla(sk.Cy) + "|" + Yuvarla(sk.R) + "|" + Yuvarla(sk.BaslangicAci) + "|" + Yuvarla(sk.BitisAci); break;
                    // Polygons and any other type are not checked for duplicates.
                    default: continue;
                }
                if (!gorulen.Add(imza)) s.Uyarilar.Add("Mükerrer/çakışan entity: " + (sk.Kaynak ?? imza));
            }
        }

        /// <summary>
        /// Gathers the two endpoints of each line and arc, then groups endpoints that lie within
        /// Tol of each other. A closed contour meets every corner an even number of times, so each
        /// group of odd size is an open end. Circles and polygons add no endpoints.
        /// </summary>
        private static void AcikProfilleriBul(IList<DxfSekil> sekiller, DogrulamaSonucu s)
        {
            List<double[]> uclar = new List<double[]>();
            foreach (DxfSekil sk in sekiller)
            {
                // Shapes flagged Bukum are left out of this pass only; the two earlier passes
                // still check them.
                if (sk.Bukum) continue;
                if (sk.Tip == DxfTip.Cizgi)
                {
                    uclar.Add(new double[] { sk.X1, sk.Y1 });
                    uclar.Add(new double[] { sk.X2, sk.Y2 });
                }
                else if (sk.Tip == DxfTip.Yay)
                {
                    // Angles are stored in degrees and converted to radians here. For centre
                    // (0,0), R 10 and start 90°, the start point is about (0,10).
                    double rs = sk.BaslangicAci * Math.PI / 180.0, re = sk.BitisAci * Math.PI / 180.0;
                    uclar.Add(new double[] { sk.Cx + sk.R * Math.Cos(rs), sk.Cy + sk.R * Math.Sin(rs) });
                    uclar.Add(new double[] { sk.Cx + sk.R * Math.Cos(re), sk.Cy + sk.R * Math.Sin(re) });
                }
            }
            if (uclar.Count == 0) return;

            // islendi keeps each endpoint in exactly one group. A group forms greedily around the
            // first unmarked point i, so a point near j but farther than Tol from i starts its own
            // group.
            bool[] islendi = new bool[uclar.Count];
            List<string> acikUclar = new List<string>();
            for (int i = 0; i < uclar.Count; i++)
            {
                if (islendi[i]) continue;
                int say = 1;
                islendi[i] = true;
                for (int j = i + 1; j < uclar.Count; j++)
                {
                    if (islendi[j]) continue;
                    if (Uzaklik(uclar[i][0], uclar[i][1], uclar[j][0], uclar[j][1]) < Tol) { say++; islendi[j] = true; }
                }
                // A square of four lines gives 2 endpoints per corner, which is even. Removing one
                // line leaves two corners with 1 endpoint each, so two open ends are listed.
                if (say % 2 != 0) acikUclar.Add(string.Format(CultureInfo.InvariantCulture, "({0:F2},{1:F2})", uclar[i][0], uclar[i][1]));
            }
            if (acikUclar.Count > 0)
                s.Hatalar.Add("Açık kontur — " + acikUclar.Count + " uç nokta eşleşmemiş: " + string.Join(" · ", acikUclar.ToArray()));
        }

        private static double Uzaklik(double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double AciFarki(double a, double b)
        {
            // Gives the counterclockwise span from a to b, folded into [0,360).
            double f = b - a;
            while (f < 0) f += 360.0;
            while (f >= 360.0) f -= 360.0;
            return f;
        }

        /// <summary>
        /// Used only to build duplicate signatures.
        /// </summary>
        private static double Yuvarla(double v) { return Math.Round(v, 2); }
    }
}
