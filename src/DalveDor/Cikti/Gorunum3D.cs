using System;
using System.Collections.Generic;
using System.Linq;

namespace DalveDor.Cikti
{
    /// <summary>
    /// Bükümlü parçanın basit ama okunur 3B görünümü: kesit poligonunu uzunluk boyunca
    /// bir prizma gibi öteleyip izometrik, gri tonlarla çiziyoruz.
    /// </summary>
    internal static class Gorunum3D
    {
        // İzometrik projeksiyon: x sağa-yukarı, z sağa-aşağı, y düz yukarı
        private const double C = 0.86602540378443864676372317075294; // cos30
        private const double S = 0.5;
        private static double[] Proje(double x, double y, double z)
            => new double[] { C * (x + z), y + S * (z - x) };

        private sealed class Yuz
        {
            public double[] N;
            public List<double[]> Ekran = new List<double[]>();
            public double Derinlik;
        }

        public static bool Ciz(PdfYazici pdf, List<double[]> halka, double uzunlukMm,
            double xMm, double yMm, double genMm, double yukMm, out double altY)
        {
            // altY stays at yMm when nothing is drawn.
            altY = yMm;
            if (halka == null || halka.Count < 3 || uzunlukMm <= 0 || genMm < 10 || yukMm < 10)
                return false;

            // Kesitin sınır kutusu
            double x0 = halka.Min(p => p[0]), x1 = halka.Max(p => p[0]);
            double y0 = halka.Min(p => p[1]), y1 = halka.Max(p => p[1]);
            double halkaBoy = Math.Max(x1 - x0, y1 - y0);

            // Uzunluk kesitin 5 katını aşarsa görünümün oranını bozmasın diye kısalt;
            // dönüş değeri kısaltıldığını bildirir.
            double z = uzunlukMm;
            bool kisaltildi = false;
            // Example: a 40 mm cross-section with a 1000 mm length is drawn 200 mm long. The
            // result is true only when shortened; a failed draw also returns false.
            if (z > 5 * halkaBoy) { z = 5 * halkaBoy; kisaltildi = true; }

            // Yüzler karışıyorsa (derinlikle üst üste biner) çizim sırasını derinliğe göre ver.
            // Basit bir sıra: önce arka, sonra ön. Üçgenleri değil tüm yüzleri sıralıyoruz.
            int nk = halka.Count;
            // Halka saat yönünde de olabilir; normallerin dışarı baktığından emin olmak için
            // bir kez işaret alanına bakıyoruz.
            double alan = 0;
            for (int i = 0; i < nk; i++)
            {
                double[] a = halka[i], b = halka[(i + 1) % nk];
                alan += a[0] * b[1] - b[0] * a[1];
            }
            // The sum is twice the signed area; positive means counter-clockwise.
            bool ccw = alan > 0;

            double[] gorunmeI = { -1, -1, +1 };   // bakış yönü: gizli yüzleri ayıklamak ve derinlik için

            var yuzler = new List<Yuz>();
            Action<double[][], double[]> yuzEkle = (pts3, n) =>
            {
                double ndot = n[0] * gorunmeI[0] + n[1] * gorunmeI[1] + n[2] * gorunmeI[2];
                // The view vector points into the scene, so a face is kept only when its normal
                // opposes it. With (-1,-1,+1) the z=0 cap is kept and the z=z cap is dropped.
                if (ndot >= -1e-9) return;            // bakana dönük olmayan yüzler — gizli taraf
                var y = new Yuz { N = n };
                double cx = 0, cy = 0, cz = 0;
                foreach (var p in pts3) { y.Ekran.Add(Proje(p[0], p[1], p[2])); cx += p[0]; cy += p[1]; cz += p[2]; }
                cx /= pts3.Length; cy /= pts3.Length; cz /= pts3.Length;
                // Depth is the centroid projected on the view vector. Larger means farther, so the
                // descending sort draws far faces first.
                y.Derinlik = cx * gorunmeI[0] + cy * gorunmeI[1] + cz * gorunmeI[2];
                yuzler.Add(y);
            };

            // Üst yüz (z=0) ve alt yüz (z=z)
            double[][] tabanAlt = new double[nk][], tabanUst = new double[nk][];
            for (int i = 0; i < nk; i++)
            {
                tabanAlt[i] = new double[] { halka[i][0], halka[i][1], 0 };
                tabanUst[i] = new double[] { halka[i][0], halka[i][1], z };
            }
            yuzEkle(tabanAlt, new double[] { 0, 0, -1 });
            yuzEkle(tabanUst, new double[] { 0, 0, +1 });

            // Kenarlar
            for (int i = 0; i < nk; i++)
            {
                double[] a = halka[i], b = halka[(i + 1) % nk];
                double[] d = { b[0] - a[0], b[1] - a[1] };
                double l = Math.Sqrt(d[0] * d[0] + d[1] * d[1]);
                // A zero-length edge from repeated points gives no side face.
                if (l < 1e-9) continue;
                // Halka saat yönündeyse içe (sağ) normalleri dışa çevir
                double nx = ccw ? d[1] / l : -d[1] / l;
                double ny = ccw ? -d[0] / l : d[0] / l;
                yuzEkle(new double[][] { new double[] { a[0], a[1], 0 }, new double[] { b[0], b[1], 0 },
                    new double[] { b[0], b[1], z }, new double[] { a[0], a[1], z } },
                    new double[] { nx, ny, 0 });
            }

            // Ölçeği hesapla
            double ex0 = double.MaxValue, ey0 = double.MaxValue, ex1 = double.MinValue, ey1 = double.MinValue;
            foreach (var p in halka)
                foreach (double zz in new double[] { 0, z })
                {
                    double[] s = Proje(p[0], p[1], zz);
                    ex0 = Math.Min(ex0, s[0]); ex1 = Math.Max(ex1, s[0]);
                    ey0 = Math.Min(ey0, s[1]); ey1 = Math.Max(ey1, s[1]);
                }
            double eBoy = ex1 - ex0, eYuk = ey1 - ey0;
            if (eBoy <= 0 || eYuk <= 0) return false;
            // Example: a 100×60 box and a 50×40 projection give scale min(2, 1.5) = 1.5, leaving
            // 25 mm of horizontal slack that is split evenly on both sides.
            double olcek = Math.Min(genMm / eBoy, yukMm / eYuk);
            double ofsX = xMm + (genMm - eBoy * olcek) / 2 - ex0 * olcek;
            double ofsY = yMm + (yukMm - eYuk * olcek) / 2 - ey0 * olcek;

            // Ortalanmış çizimin başladığı yüksekliği döndür
            altY = yMm + (yukMm - eYuk * olcek) / 2;

            // Çiz: derinliğe göre sırala (en derinden önce — painter's algorithm)
            var sirali = yuzler.OrderByDescending(q => q.Derinlik).ToList();
            // Işık: x ve y'nin karışımı ile nokta çarpımı — hem üst yüz hem yan yüzler makul parlaklık alsın.
            double[] ld = { 0.35, 0.85, -0.40 };
            double ldb = Math.Sqrt(0.35 * 0.35 + 0.85 * 0.85 + 0.40 * 0.40);
            ld[0] /= ldb; ld[1] /= ldb; ld[2] /= ldb;

            // Graphics state is saved so the colour, width and dash changes do not leak into later
            // drawing.
            pdf.Kaydet();
            pdf.Renk(0, 0, 0); pdf.CizgiKalinligi(0.2); pdf.Kesikli(0, 0);
            foreach (var y in sirali)
            {
                double ndot = Math.Max(0, y.N[0] * ld[0] + y.N[1] * ld[1] + y.N[2] * ld[2]);
                // Gri tonlar: ışığa dönük yüzler daha açık
                double tone = 0.58 + 0.38 * ndot;
                pdf.DolguRengi(tone, tone, tone);
                var poly = y.Ekran.Select(p => new double[] { ofsX + p[0] * olcek, ofsY + p[1] * olcek }).ToList();
                pdf.Poligon(poly, true, true);
            }
            pdf.GeriYukle();
            return kisaltildi;
        }
    }
}
