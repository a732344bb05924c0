/*
 * Builds and draws a folded sheet-metal cross-section from bend axes. Hesapla keeps the axes of
 * the dominant orientation and cuts the part's extent at their positions into flanges. It walks
 * those flanges from the origin, turning at each bend, and then fills in bend-corrected lengths
 * through BukumluBoylariHesapla. ProfilHalkasi and Ciz each take a Sonuc with at least two flanges
 * and recompute flange lengths with VarsayilanK. They turn the profile in 90° steps until its
 * longest flange lies flat, then emit a closed thickness outline or draw it into a box with
 * dimensioned flange lengths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalveDor.Cikti
{
    static class KatlanmisKesit
    {
        /// <summary>
        /// Used by Hesapla when kFaktor is not positive; ProfilHalkasi and Ciz always use it.
        /// </summary>
        public const double VarsayilanK = 0.35;

        // Kesit, baskın yöndeki büküm eksenleri boyunca kanatlara bölünür.
        // zorla: 1=yatay, -1=dikey, 0=çoğunluk.
        // kFaktor>0 verilirse K-büküm katsayısı bu olur; verilmezse VarsayilanK kullanılır.
        public static Sonuc Hesapla(IList<DxfSekil> kesim,
                                    List<BukumEkseni> eksenler,
                                    double minX, double minY, double maxX, double maxY,
                                    double kalinlik, double kFaktor = 0, int zorla = 0)
        {
            // An empty Sonuc has no flanges, so Gecerli is false; each early return below hands
            // back that state.
            var s = new Sonuc();
            if (eksenler == null || eksenler.Count == 0) return s;

            int nY = eksenler.Count(e => e.Yatay), nD = eksenler.Count(e => e.Dikey);
            // When zorla is 0 and the counts tie, the horizontal axes win.
            bool yatayBask = zorla != 0 ? zorla > 0 : nY >= nD;
            s.Yatay = yatayBask;
            var secili = eksenler.Where(e => yatayBask ? e.Yatay : e.Dikey).ToList();
            s.KullanilanBukum = secili.Count;
            s.AtlananBukum = eksenler.Count - secili.Count;
            if (secili.Count == 0) return s;
            // The warning is only set when something was dropped, so Uyari stays null otherwise.
            if (s.AtlananBukum > 0)
                s.Uyari = s.AtlananBukum + " büküm bu kesite dik değil, kesitte gösterilmedi.";

            double bas = yatayBask ? minY : minX;
            double son = yatayBask ? maxY : maxX;
            // Axis positions closer than 0.5 to either edge of the extent are dropped, since they
            // would leave a sliver flange.
            var konumlar = secili.Select(e => yatayBask ? e.OrtaY : e.OrtaX)
                                 .Where(v => v > bas + 0.5 && v < son - 0.5).OrderBy(v => v).ToList();
            var km = new List<double>();
            // Sorted positions closer than 0.2 to the last kept one are merged: 30, 30.1, 70 gives
            // 30, 70.
            foreach (double k in konumlar) if (km.Count == 0 || Math.Abs(k - km[km.Count - 1]) > 0.2) km.Add(k);
            if (km.Count == 0) return s;

            // With extent 0..100 and bends at 30 and 70 this yields boundaries 0, 30, 70, 100 and
            // flange lengths 30, 40, 30.
            var sinir = new List<double> { bas };
            sinir.AddRange(km);
            sinir.Add(son);

            // cx, cy is the running flange end starting at the origin; acc is the cumulative
            // heading in radians, unwrapped so it can exceed a full turn.
            double acDeg = 0, r = 0, acc = 0, cx = 0, cy = 0;
            double minKx = 0, maxKx = 0, minKy = 0, maxKy = 0;
            for (int i = 0; i + 1 < sinir.Count; i++)
            {
                double uzunluk = sinir[i + 1] - sinir[i];
                if (uzunluk <= 0.01) continue;
                BukumEkseni gelen = null;
                if (i > 0)
                {
                    // Each inner boundary is matched back to the selected axis whose position is
                    // nearest, so merged positions still pick up bend data.
                    gelen = secili.OrderBy(e => Math.Abs((yatayBask ? e.OrtaY : e.OrtaX) - sinir[i])).First();
                    // Without Veri a bend counts as 90° with direction +1 and radius 0.
                    double bAci = gelen.Veri != null ? gelen.Veri.AciDeg : 90;
                    int bYon = gelen.Veri != null && gelen.Veri.Yon != 0 ? gelen.Veri.Yon : 1;
                    acc += bYon * bAci * Math.PI / 180.0;
                    acDeg = bAci; r = gelen.Veri != null ? gelen.Veri.YaricapMm : 0;
                }
                else { acDeg = 0; r = 0; }
                // Two 90° bends of direction +1 turn flanges 30, 40, 30 into (0,0)-(30,0),
                // (30,0)-(30,40), (30,40)-(0,40) with AciDeg 0, 90, 180.
                double nx = cx + uzunluk * Math.Cos(acc), ny = cy + uzunluk * Math.Sin(acc);
                s.Kanatlar.Add(new Kanat { Uzunluk = uzunluk, A = new[] { cx, cy }, B = new[] { nx, ny },
                    AciDeg = i > 0 ? acc * 180.0 / Math.PI : 0, BukumAcisi = acDeg, BukumYaricap = r,
                    Yon = i > 0 ? (gelen != null && gelen.Veri != null && gelen.Veri.Yon != 0 ? gelen.Veri.Yon : 1) : 0 });
                cx = nx; cy = ny;
                // The box starts at 0 rather than infinity, so it always includes the origin,
                // which is the first flange's start.
                minKx = Math.Min(minKx, cx); maxKx = Math.Max(maxKx, cx);
                minKy = Math.Min(minKy, cy); maxKy = Math.Max(maxKy, cy);
            }
            // In the example above the box is 30 by 40, giving Genislik 30+t and Yukseklik 40+t.
            s.Genislik = (maxKx - minKx) + kalinlik;   // profil kalınlık şeridiyle aynı aralık
            s.Yukseklik = (maxKy - minKy) + kalinlik;
            BukumluBoylariHesapla(s, kalinlik, kFaktor > 0 ? kFaktor : VarsayilanK);
            return s;
        }

        // Her kanada komşu bükümlerinin K-büküm düzeltmesini uygula.
        static void BukumluBoylariHesapla(Sonuc s, double t, double K)
        {
            // BukumluBoy is written only when there is at least one bend and every bend has
            // positive radius and angle; otherwise the method returns without touching any flange.
            int n = s.Kanatlar.Count;
            if (n < 2) return;
            for (int i = 1; i < n; i++)
            {
                if (s.Kanatlar[i].BukumYaricap <= 0 || s.Kanatlar[i].BukumAcisi <= 0) return;
            }
            // Hangi yan 'dolgulu': ardışık aynı yönlü bükümlerin çoğunlukta olduğu taraf.
            int dolguYon = 1, en = -1;
            // The sign with more pairs of consecutive bends in the same direction wins; +1 is
            // tried first and -1 must strictly beat it, so ties go to +1.
            foreach (int isaret in new[] { 1, -1 })
            {
                int say = 0;
                for (int i = 1; i + 1 < n; i++)
                    if (s.Kanatlar[i].Yon == isaret && s.Kanatlar[i + 1].Yon == isaret) say++;
                if (say > en) { en = say; dolguYon = isaret; }
            }
            for (int k = 0; k < n; k++)
            {
                double duz = s.Kanatlar[k].Uzunluk;
                // A flange takes half of each adjacent bend: the one at its start (index k) and
                // the one at its end (index k+1); the first and last flanges have only one.
                for (int b = k; b <= k + 1; b++)
                {
                    if (b < 1 || b >= n) continue;
                    var bu = s.Kanatlar[b];
                    double beta = bu.BukumAcisi * Math.PI / 180.0;
                    // For 90°, R=2, t=1, K=0.35: ic=2.35, ba≈1.846, tan 45°=1, so the flange grows
                    // by 3-1.846≈1.154 when the bend direction is dolguYon, else by 2-1.846≈0.154.
                    double ic = bu.BukumYaricap + K * t;
                    double ba = ic * beta / 2.0;
                    double dis = bu.Yon == dolguYon ? bu.BukumYaricap + t : bu.BukumYaricap;
                    duz += -ba + dis * Math.Tan(beta / 2.0);
                }
                s.Kanatlar[k].BukumluBoy = duz;
            }
        }

        // Kesitin kalınlıklı profil halkası: bir kenar ileri, karşı kenar geri sırada,
        // bükümlerde yayAdim parçalı yaylarla.
        public static List<double[]> ProfilHalkasi(Sonuc s, double kalinlik, int yayAdim = 8)
        {
            // Null means there is no profile, which is the case with fewer than two flanges.
            if (s == null || !s.Gecerli) return null;
            int n = s.Kanatlar.Count;
            double t = kalinlik, K = VarsayilanK;
            var boy = new double[n];
            for (int i = 0; i < n; i++)
            {
                double duz = s.Kanatlar[i].Uzunluk;
                for (int bk = i; bk <= i + 1; bk++)
                {
                    if (bk < 1 || bk >= n) continue;
                    var bu = s.Kanatlar[bk];
                    // A bend without a radius is drawn with inner radius equal to the thickness.
                    double r = bu.BukumYaricap > 0 ? bu.BukumYaricap : t;
                    // The bend angle comes from the difference of the flanges' cumulative
                    // headings, not from BukumAcisi.
                    double beta = Math.Abs(bu.AciDeg - s.Kanatlar[bk - 1].AciDeg) * Math.PI / 180.0;
                    if (beta < 1e-6) continue;
                    duz += -(r + K * t) * beta / 2.0 + (r + t / 2.0) * Math.Tan(beta / 2.0);
                }
                // Lengths are clamped to 0.1 so a heavily shortened flange still gives a nonzero
                // segment.
                boy[i] = Math.Max(duz, 0.1);
            }
            int enUzun = 0;
            for (int i = 1; i < n; i++) if (boy[i] > boy[enUzun]) enUzun = i;

            // En uzun kanat yatay ve alt yarıda kalana dek profil 90° adımlarla döndürülür.
            double[][] nokta = null;
            double[] yon = null;
            // Each try adds dondur·90° to every heading and rebuilds the sharp-corner polyline
            // from the origin; the first try is kept if no rotation qualifies.
            for (int dondur = 0; dondur < 4; dondur++)
            {
                var p = new double[n + 1][];
                var aci = new double[n];
                p[0] = new double[2];
                for (int i = 0; i < n; i++)
                {
                    aci[i] = (s.Kanatlar[i].AciDeg + dondur * 90.0) * Math.PI / 180.0;
                    p[i + 1] = new[] { p[i][0] + boy[i] * Math.Cos(aci[i]), p[i][1] + boy[i] * Math.Sin(aci[i]) };
                }
                double ortaY = (p.Min(q => q[1]) + p.Max(q => q[1])) / 2.0;
                // Horizontal means the longest flange's rise is under 1% of its length; lower
                // means its midpoint y is at or below the midpoint of the polyline's y span.
                bool yatay = Math.Abs(p[enUzun + 1][1] - p[enUzun][1]) < 1e-6 + 0.01 * boy[enUzun];
                bool altta = (p[enUzun][1] + p[enUzun + 1][1]) / 2.0 <= ortaY + 1e-6;
                if (nokta == null) { nokta = p; yon = aci; }
                if (yatay && altta) { nokta = p; yon = aci; break; }
            }

            var cos = new double[n];
            var sin = new double[n];
            var nx = new double[n];
            var ny = new double[n];
            for (int i = 0; i < n; i++)
            {
                cos[i] = Math.Cos(yon[i]);
                sin[i] = Math.Sin(yon[i]);
                // nx, ny is the left-hand unit normal of each flange.
                nx[i] = -sin[i];
                ny[i] = cos[i];
            }
            var geri = new double[n + 1];
            for (int i = 1; i < n; i++)
            {
                double r = s.Kanatlar[i].BukumYaricap > 0 ? s.Kanatlar[i].BukumYaricap : t;
                // geri is the distance from a sharp corner to where the centreline arc of radius
                // r+t/2 meets the flange; it stays 0 at both free ends, so those are not trimmed.
                geri[i] = (r + t / 2.0) * Math.Tan(Math.Abs(yon[i] - yon[i - 1]) / 2.0);
            }

            var orta = new List<double[]>();
            var teget = new List<double[]>();
            for (int i = 0; i < n; i++)
            {
                // Each flange adds its trimmed start and end on the centreline, both carrying the
                // flange direction as tangent.
                orta.Add(new[] { nokta[i][0] + cos[i] * geri[i], nokta[i][1] + sin[i] * geri[i] });
                teget.Add(new[] { cos[i], sin[i] });
                orta.Add(new[] { nokta[i + 1][0] - cos[i] * geri[i + 1], nokta[i + 1][1] - sin[i] * geri[i + 1] });
                teget.Add(new[] { cos[i], sin[i] });
                int b = i + 1;
                if (b >= n) continue;
                double don = yon[b] - yon[b - 1];
                if (Math.Abs(don) < 1e-6) continue;
                // The arc centre sits yr along the previous flange's normal, on its left for a
                // left turn and on its right for a right turn; bas is the angle from that centre
                // to the tangent point.
                double yr = (s.Kanatlar[b].BukumYaricap > 0 ? s.Kanatlar[b].BukumYaricap : t) + t / 2.0;
                double ux = nokta[b][0] - cos[b - 1] * geri[b];
                double uy = nokta[b][1] - sin[b - 1] * geri[b];
                double isaret = don > 0 ? 1 : -1;
                double mx = ux + nx[b - 1] * isaret * yr;
                double my = uy + ny[b - 1] * isaret * yr;
                double bas = Math.Atan2(uy - my, ux - mx);
                // Only inner arc points are added because both arc ends are already the
                // neighbouring flange endpoints.
                for (int a = 1; a < yayAdim; a++)
                {
                    double th = bas + don * a / yayAdim;
                    orta.Add(new[] { mx + yr * Math.Cos(th), my + yr * Math.Sin(th) });
                    // The tangent follows the turning direction so the side offsets below stay on
                    // the same side along the whole path.
                    teget.Add(don > 0 ? new[] { -Math.Sin(th), Math.Cos(th) } : new[] { Math.Sin(th), -Math.Cos(th) });
                }
            }

            var dis = new List<double[]>();
            var ic = new List<double[]>();
            for (int i = 0; i < orta.Count; i++)
            {
                // Each centreline point is pushed t/2 along the tangent's left normal into dis and
                // t/2 the other way into ic.
                double nxv = -teget[i][1], nyv = teget[i][0];
                dis.Add(new[] { orta[i][0] + nxv * t / 2.0, orta[i][1] + nyv * t / 2.0 });
                ic.Add(new[] { orta[i][0] - nxv * t / 2.0, orta[i][1] - nyv * t / 2.0 });
            }
            var halka = new List<double[]>(dis);
            // One side forward then the other reversed gives a single closed loop around the
            // strip.
            for (int i = ic.Count - 1; i >= 0; i--) halka.Add(ic[i]);
            return halka;
        }

        // Kesiti verilen kutuya ölçekleyip çizer, kanatlara bükümlü boy ölçüsü koyar.
        // Dönüş: ölçülerin altındaki y konumu (mm).
        public static double Ciz(PdfYazici pdf, Sonuc s, double xMm, double yMm,
                                 double enBuyukGenMm, double enBuyukYukMm, double kalinlik, double olcuOfs = 4.5)
        {
            // An invalid section reserves the whole box height and draws nothing.
            if (!s.Gecerli) return yMm + enBuyukYukMm;
            int n = s.Kanatlar.Count;
            double t = kalinlik, K = VarsayilanK;
            var boy = new double[n];
            for (int i = 0; i < n; i++)
            {
                double duz = s.Kanatlar[i].Uzunluk;
                for (int bk = i; bk <= i + 1; bk++)
                {
                    if (bk < 1 || bk >= n) continue;
                    var bu = s.Kanatlar[bk];
                    double r = bu.BukumYaricap > 0 ? bu.BukumYaricap : t;
                    double beta = Math.Abs(bu.AciDeg - s.Kanatlar[bk - 1].AciDeg) * Math.PI / 180.0;
                    if (beta < 1e-6) continue;
                    duz += -(r + K * t) * beta / 2.0 + (r + t / 2.0) * Math.Tan(beta / 2.0);
                }
                boy[i] = Math.Max(duz, 0.1);
            }
            int enUzun = 0;
            for (int i = 1; i < n; i++) if (boy[i] > boy[enUzun]) enUzun = i;

            double[][] nokta = null;
            double[] yon = null;
            for (int dondur = 0; dondur < 4; dondur++)
            {
                var p = new double[n + 1][];
                var aci = new double[n];
                p[0] = new double[2];
                for (int i = 0; i < n; i++)
                {
                    aci[i] = (s.Kanatlar[i].AciDeg + dondur * 90.0) * Math.PI / 180.0;
                    p[i + 1] = new[] { p[i][0] + boy[i] * Math.Cos(aci[i]), p[i][1] + boy[i] * Math.Sin(aci[i]) };
                }
                double ortaY = (p.Min(q => q[1]) + p.Max(q => q[1])) / 2.0;
                bool yatay = Math.Abs(p[enUzun + 1][1] - p[enUzun][1]) < 1e-6 + 0.01 * boy[enUzun];
                bool altta = (p[enUzun][1] + p[enUzun + 1][1]) / 2.0 <= ortaY + 1e-6;
                if (nokta == null) { nokta = p; yon = aci; }
                if (yatay && altta) { nokta = p; yon = aci; break; }
            }

            // The bounding box is of the sharp-corner polyline padded by half the thickness on
            // each side.
            double minX = nokta.Min(q => q[0]) - t / 2.0;
            double maxX = nokta.Max(q => q[0]) + t / 2.0;
            double minY = nokta.Min(q => q[1]) - t / 2.0;
            double maxY = nokta.Max(q => q[1]) + t / 2.0;
            double gen = maxX - minX, yuk = maxY - minY;
            if (gen <= 0 || yuk <= 0) return yMm + enBuyukYukMm;
            // olcek is model mm per page mm, set by the tighter axis after reserving olcuOfs on
            // each side; a 100 mm wide profile in an 80 mm box with olcuOfs 4.5 gives 100/71≈1.41.
            double olcek = Math.Max(gen / Math.Max(10.0, enBuyukGenMm - 2 * olcuOfs),
                                    yuk / Math.Max(10.0, enBuyukYukMm - 2 * olcuOfs));
            // Clamping at 0.2 caps enlargement at five times.
            if (olcek < 0.2) olcek = 0.2;
            // These shifts centre the scaled drawing in the box; altKenar is the drawing's far y
            // edge plus room for one dimension row.
            xMm += (enBuyukGenMm - gen / olcek) / 2.0;
            double altKenar = yMm + (enBuyukYukMm + yuk / olcek) / 2.0 + olcuOfs;
            yMm += (enBuyukYukMm - yuk / olcek) / 2.0;
            // Maps a model point to page mm relative to the padded box origin.
            Func<double, double, double[]> sayfa = (px, py) => new[] { xMm + (px - minX) / olcek, yMm + (py - minY) / olcek };

            var cos = new double[n];
            var sin = new double[n];
            var nx = new double[n];
            var ny = new double[n];
            for (int i = 0; i < n; i++)
            {
                cos[i] = Math.Cos(yon[i]);
                sin[i] = Math.Sin(yon[i]);
                nx[i] = -sin[i];
                ny[i] = cos[i];
            }
            double toplamDon = 0;
            for (int i = 1; i < n; i++) toplamDon += yon[i] - yon[i - 1];
            // icYan picks the side of each flange used for dimension points: the right-hand side
            // when the headings turn left overall, otherwise the left-hand side.
            double icYan = toplamDon > 0 ? -1 : 1;

            pdf.Renk(0, 0, 0);
            pdf.CizgiKalinligi(0.4);
            pdf.Kesikli(0, 0);

            var geri = new double[n + 1];
            for (int i = 1; i < n; i++)
            {
                double r = s.Kanatlar[i].BukumYaricap > 0 ? s.Kanatlar[i].BukumYaricap : t;
                geri[i] = (r + t / 2.0) * Math.Tan(Math.Abs(yon[i] - yon[i - 1]) / 2.0);
            }

            // Kanatların iki kenarı
            for (int i = 0; i < n; i++)
            {
                // Both edges of a flange use the same trimmed centreline span, shifted by ±t/2
                // along its normal.
                double x1 = nokta[i][0] + cos[i] * geri[i], y1 = nokta[i][1] + sin[i] * geri[i];
                double x2 = nokta[i + 1][0] - cos[i] * geri[i + 1], y2 = nokta[i + 1][1] - sin[i] * geri[i + 1];
                foreach (double taraf in new[] { 1.0, -1.0 })
                {
                    var a = sayfa(x1 + nx[i] * taraf * t / 2.0, y1 + ny[i] * taraf * t / 2.0);
                    var b = sayfa(x2 + nx[i] * taraf * t / 2.0, y2 + ny[i] * taraf * t / 2.0);
                    pdf.Cizgi(a[0], a[1], b[0], b[1]);
                }
            }

            // Uç kapakları
            foreach (int uc in new[] { 0, n })
            {
                // The caps close the strip across its thickness at the first and last sharp
                // points, where geri is zero.
                int k = uc == 0 ? 0 : n - 1;
                var a = sayfa(nokta[uc][0] + nx[k] * t / 2.0, nokta[uc][1] + ny[k] * t / 2.0);
                var b = sayfa(nokta[uc][0] - nx[k] * t / 2.0, nokta[uc][1] - ny[k] * t / 2.0);
                pdf.Cizgi(a[0], a[1], b[0], b[1]);
            }

            // Büküm yayları (iç ve dış)
            for (int i = 1; i < n; i++)
            {
                double don = yon[i] - yon[i - 1];
                if (Math.Abs(don) < 1e-6) continue;
                // The arc centre is found as in ProfilHalkasi; the two radii r and r+t are the
                // bend's inner and outer edges.
                double yr = (s.Kanatlar[i].BukumYaricap > 0 ? s.Kanatlar[i].BukumYaricap : t) + t / 2.0;
                double ux = nokta[i][0] - cos[i - 1] * geri[i];
                double uy = nokta[i][1] - sin[i - 1] * geri[i];
                double isaret = don > 0 ? 1 : -1;
                double mx = ux + nx[i - 1] * isaret * yr;
                double my = uy + ny[i - 1] * isaret * yr;
                double bas = Math.Atan2(uy - my, ux - mx);
                foreach (double rr in new[] { yr - t / 2.0, yr + t / 2.0 })
                {
                    if (rr < 0.05) continue;
                    var m = sayfa(mx, my);
                    // The angles are ordered start-below-end, so a right turn swaps them; the
                    // radius is scaled to page units.
                    double a1 = don > 0 ? bas : bas + don;
                    double a2 = don > 0 ? bas + don : bas;
                    pdf.Yay(m[0], m[1], rr / olcek, a1 * 180.0 / Math.PI, a2 * 180.0 / Math.PI);
                }
            }

            // Ölçü noktaları: iç taraftaki kenar köşeleri
            var olcuNokta = new double[n + 1][];
            for (int i = 0; i <= n; i++)
            {
                // End points are shifted t/2 to the icYan side of their flange.
                if (i == 0)
                    olcuNokta[i] = new[] { nokta[0][0] + icYan * nx[0] * t / 2.0, nokta[0][1] + icYan * ny[0] * t / 2.0 };
                else if (i == n)
                    olcuNokta[i] = new[] { nokta[n][0] + icYan * nx[n - 1] * t / 2.0, nokta[n][1] + icYan * ny[n - 1] * t / 2.0 };
                else
                {
                    double ax = icYan * nx[i - 1], ay = icYan * ny[i - 1];
                    double bx = icYan * nx[i], by = icYan * ny[i];
                    // An inner point is where the two flanges' icYan-side offset lines cross:
                    // adding (a+b)·c moves exactly t/2 along both normals, and for 90° c is t/2,
                    // giving the square corner.
                    double c = t / 2.0 / (1.0 + ax * bx + ay * by);
                    olcuNokta[i] = new[] { nokta[i][0] + (ax + bx) * c, nokta[i][1] + (ay + by) * c };
                }
            }

            pdf.Renk(0.15, 0.35, 0.75);
            pdf.CizgiKalinligi(0.15);
            pdf.Kesikli(0, 0);
            // These are the page bounds of the drawing, used to push dimension lines outside it.
            double solX = xMm, sagX = xMm + gen / olcek;
            double ilkY = yMm, sonY = yMm + yuk / olcek;
            for (int i = 0; i < n; i++)
            {
                var p1 = sayfa(olcuNokta[i][0], olcuNokta[i][1]);
                var p2 = sayfa(olcuNokta[i + 1][0], olcuNokta[i + 1][1]);
                double dx = p2[0] - p1[0], dy = p2[1] - p1[1];
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-6) continue;
                // The normal is first taken as the right-hand side of the flange on the page;
                // near-axis-aligned flanges then snap it to whichever parallel box edge is nearer.
                double ox = dy / len, oy = -dx / len;
                if (Math.Abs(oy) > 0.9)
                {
                    double ortaY = (p1[1] + p2[1]) / 2.0;
                    oy = sonY - ortaY <= ortaY - ilkY ? 1 : -1;
                    ox = 0;
                }
                else if (Math.Abs(ox) > 0.9)
                {
                    double ortaX = (p1[0] + p2[0]) / 2.0;
                    ox = sagX - ortaX <= ortaX - solX ? 1 : -1;
                    oy = 0;
                }
                double ofs = 4.5;
                // For snapped flanges the offset puts the dimension line olcuOfs beyond that box
                // edge; slanted flanges and anything closer keep the 4.5 mm minimum.
                if (Math.Abs(oy) > 0.9)
                    ofs = ((oy > 0 ? sonY + olcuOfs : ilkY - olcuOfs) - p1[1]) / oy;
                else if (Math.Abs(ox) > 0.9)
                    ofs = ((ox > 0 ? sagX + olcuOfs : solX - olcuOfs) - p1[0]) / ox;
                if (ofs < 4.5) ofs = 4.5;
                double ax = p1[0] + ox * ofs, ay = p1[1] + oy * ofs;
                double bx = p2[0] + ox * ofs, by = p2[1] + oy * ofs;
                // Extension lines start 0.8 off the part and overshoot the dimension line by 1.2;
                // the short 45° strokes mark both ends.
                pdf.Cizgi(p1[0] + ox * 0.8, p1[1] + oy * 0.8, ax + ox * 1.2, ay + oy * 1.2);
                pdf.Cizgi(p2[0] + ox * 0.8, p2[1] + oy * 0.8, bx + ox * 1.2, by + oy * 1.2);
                pdf.Cizgi(ax, ay, bx, by);
                pdf.Cizgi(ax - 0.9, ay - 0.9, ax + 0.9, ay + 0.9);
                pdf.Cizgi(bx - 0.9, by - 0.9, bx + 0.9, by + 0.9);
                // The bend-corrected length is shown when BukumluBoylariHesapla set it, otherwise
                // the flat length between bends.
                string yazi = Say(s.Kanatlar[i].BukumluBoy > 0 ? s.Kanatlar[i].BukumluBoy : s.Kanatlar[i].Uzunluk);
                // The width from Olc is divided by 72/25.4, the points-per-millimetre ratio.
                double yaziGen = pdf.Olc(yazi, 4.5) / 2.834645669291339;
                // For side-facing dimensions half the text width is added, so the centred text
                // clears the dimension line.
                double tx = (ax + bx) / 2.0 + ox * (1.4 + Math.Abs(ox) * yaziGen / 2.0);
                double ty = (ay + by) / 2.0 + oy * 1.4;
                pdf.MetinOrta(tx, ty - 0.8 + oy * 1.0, yazi, 4.5);
            }
            pdf.Renk(0, 0, 0);
            pdf.Kesikli(0, 0);
            return altKenar;
        }

        static string Say(double d)
        {
            // Values within 0.005 of a whole number print without decimals; others print with up
            // to two, as in 12.5.
            if (Math.Abs(d - Math.Round(d)) < 0.005)
                return Math.Round(d).ToString("0", CultureInfo.InvariantCulture);
            return d.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public sealed class Sonuc
        {
            public string Uyari;
            public int KullanilanBukum;
            public int AtlananBukum;
            public double Genislik;
            public double Yukseklik;
            public bool Yatay;
            /// <summary>
            /// At least two flanges means at least one bend was used.
            /// </summary>
            public bool Gecerli { get { return Kanatlar.Count >= 2; } }
            public readonly List<Kanat> Kanatlar = new List<Kanat>();
        }
    }
}
