/*
 * Matches parallel bend lines in a flat pattern to a bend list that gives only each bend's angle,
 * direction and leg lengths. It first works out the expected spacing between consecutive lines. It
 * then takes either the horizontal or the vertical lines as candidates and tries every n-sized
 * subset of at most 16 lines, in both orders, keeping the one with the smallest total error. On
 * success it removes the group's unselected lines from eksenler and overwrites the direction and
 * bend data of the chosen ones. Every failure path returns false before the list is touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalveDor.Cikti
{
    /// <summary>
    /// Eksenleri SolidWorks'ün sketch'ten çıkardığı büküm listesiyle eşler.
    /// Sketch bükümün nerede olduğunu bilmiyor; yalnız sırasını ve derecesini veriyor.
    /// Bu yüzden eğilme çizgilerini SIRAYA göre uzaklıklarından biçiyoruz.
    /// Tutmazsa hiçbir şeye dokunmuyoruz — notlar açıklayıcı, yanlış veri tehlikeli.
    /// </summary>
    internal static class SketchBukumEsleyici
    {
        public static bool Esle(List<BukumEkseni> eksenler, SketchBukumSonucu sk,
            double minX, double minY, double maxX, double maxY, TextWriter log)
        {
            // A null result or one with no bends ends at once.
            int n = sk == null ? 0 : sk.BukumSayisi;
            if (n == 0) return false;
            double t = sk.KalinlikMm, r = sk.IcYaricapMm;
            // A K-factor that is not positive falls back to 0.5.
            double k = sk.KFaktor > 0 ? sk.KFaktor : 0.5;
            if (t <= 0)
            { log.WriteLine("  ℹ sketch büküm eşleme: kalınlık bilinmiyor — atlandı."); return false; }

            var yatay = eksenler.Where(e => e.Yatay).ToList();
            var dikey = eksenler.Where(e => e.Dikey && !e.Yatay).ToList();
            // Horizontal lines are used when there are enough of them and either the vertical
            // lines are too few or there are no more horizontal than vertical lines. For example,
            // n = 2 with 5 horizontal and 3 vertical lines picks vertical.
            bool yatayGrup = yatay.Count >= n && (dikey.Count < n || yatay.Count <= dikey.Count);
            var grup = (yatayGrup ? yatay : dikey).OrderBy(e => yatayGrup ? e.OrtaY : e.OrtaX).ToList();

            if (grup.Count < n)
            {
                log.WriteLine($"  ℹ sketch büküm eşleme: açınımda {grup.Count} paralel çizgi var, " +
                              $"sketch {n} büküm diyor — atlandı.");
                return false;
            }
            double a0 = yatayGrup ? minY : minX, a1 = yatayGrup ? maxY : maxX;
            double[] konum = grup.Select(e => yatayGrup ? e.OrtaY : e.OrtaX).ToArray();

            // Eğilme çizgileri beklenen yerlerde: a0, +L1, +L2…, a1
            double[] birtive = new double[n], yay = new double[n];
            for (int i = 0; i < n; i++)
            {
                double ac = sk.Aci[i] * Math.PI / 180.0;
                // The tangent length is the radius times tan(angle/2), using the inner radius r
                // for a positive direction and r + t otherwise. For example, 90° with r 2, t 1 and
                // direction down gives 3 × 1 = 3 mm.
                double ic = (sk.Yon[i] > 0 ? r : r + t);    // sketch yarıçapı merkez çizgisi değil, iç
                birtive[i] = ic * Math.Tan(ac / 2.0);
                // The arc runs along r + k·t; 90° with r 2, t 1 and k 0.5 gives 2.5 × π/2 ≈ 3.93
                // mm.
                yay[i] = (r + k * t) * ac;
            }
            // Ardışık eğilme çizgileri arasındaki beklenen uzaklık: bacak boyu − teğet boyları + yayların yarısı.
            var bekl = new double[n + 1];
            // Each line is taken at the middle of its arc. The first and last gaps start from the
            // pattern edge and border only one bend. Bacak must hold n + 1 entries.
            bekl[0] = sk.Bacak[0] - birtive[0] + yay[0] / 2.0;
            for (int i = 1; i < n; i++)
                bekl[i] = sk.Bacak[i] - birtive[i - 1] - birtive[i] + (yay[i - 1] + yay[i]) / 2.0;
            bekl[n] = sk.Bacak[n] - birtive[n - 1] + yay[n - 1] / 2.0;
            int m = konum.Length;
            // The search grows as 2^m, so more than 16 lines are refused.
            if (m > 16) { log.WriteLine($"  ℹ sketch büküm eşleme: {m} çizgi çok fazla — atlandı."); return false; }

            // Her n-li alt küme × iki yön dene, toplam farkı en az olanı al
            double en = double.MaxValue, enMax = 0; int[] enKume = null; bool enGeri = false;
            // Each mask with exactly n set bits picks a subset in ascending position. dir 1
            // compares the gaps against the expected list reversed.
            for (int mask = 0; mask < (1 << m); mask++)
            {
                int pop = 0; for (int b = mask; b != 0; b &= b - 1) pop++;
                if (pop != n) continue;
                var kume = new List<int>();
                for (int j = 0; j < m; j++) if ((mask & (1 << j)) != 0) kume.Add(j);
                for (int dir = 0; dir < 2; dir++)
                {
                    double topla = 0, enb = 0;
                    for (int i = 0; i <= n; i++)
                    {
                        double a = i == 0 ? a0 : konum[kume[i - 1]];
                        double b = i == n ? a1 : konum[kume[i]];
                        double fark = Math.Abs((b - a) - (dir == 0 ? bekl[i] : bekl[n - i]));
                        topla += fark;
                        if (fark > enb) enb = fark;
                    }
                    // The strict comparison keeps the first candidate found on ties.
                    if (topla < en) { en = topla; enMax = enb; enKume = kume.ToArray(); enGeri = dir == 1; }
                }
            }

            // A match is rejected when any single gap is off by more than 3 mm or the mean gap
            // error exceeds 1.5 mm.
            if (enKume == null || enMax > 3.0 || en / (n + 1) > 1.5)
            {
                log.WriteLine($"  ⚠ sketch büküm eşleme TUTMADI (en iyi toplam sapma " +
                              $"{(enKume == null ? "-" : en.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))} mm, " +
                              $"en büyük {enMax.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} mm) — SolidWorks notları kullanılıyor.");
                return false;
            }

            // Çerçeve tarafı: eksenlerdeki SolidWorks notlarının yönleri sketch yönleriyle karşılaştırılır;
            // çoğunluk tersse sketch yönleri çevrilerek yazılır.
            int uyan = 0, cakisan = 0;
            for (int i = 0; i < n; i++)
            {
                // Maps the chosen line back to its bend index when the order is reversed.
                int j = enGeri ? n - 1 - i : i;
                var e = grup[enKume[i]];
                if (e.Yon == 0) continue;
                if (e.Yon == sk.Yon[j]) uyan++; else cakisan++;
            }
            // Ties, including the case where no line carries a direction, keep the bend list's own
            // directions.
            int kosum = cakisan > uyan ? -1 : 1;

            var secilen = new HashSet<BukumEkseni>(enKume.Select(i => grup[i]));
            int silinen = 0;
            foreach (var e in grup)
                if (!secilen.Contains(e)) { eksenler.Remove(e); silinen++; }   // çerçevenin kenarı vs.

            for (int i = 0; i < n; i++)
            {
                int j = enGeri ? n - 1 - i : i;
                var e = grup[enKume[i]];
                // Both Yon fields take the possibly flipped direction. EtiketYon keeps the
                // unflipped value, which is also what the log's UP/DOWN list prints.
                e.Yon = sk.Yon[j] * kosum;
                e.Veri = new Bukum { FeatureAdi = "sketch", AciDeg = sk.Aci[j], Yon = sk.Yon[j] * kosum,
                    EtiketYon = sk.Yon[j], YaricapMm = r, KFaktor = k, FlansUzunlugu = sk.Bacak[j] };
            }
            log.WriteLine($"  ✔ sketch büküm eşleme: {n} büküm, ileri/geri=" +
                          $"{(enGeri ? "geri" : "ileri")}, sapma {en.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} mm, " +
                          $"SolidWorks notlarıyla çerçeve {(kosum > 0 ? "AYNI" : "TERS (notlar açınımın öbür yüzüne göre)")}" +
                          (silinen > 0 ? $", {silinen} sahte büküm çizgisi elendi" : "") +
                          $" · etiket UP/DOWN: {string.Join(" ", Enumerable.Range(0, n).Select(i => sk.Yon[i] > 0 ? "UP" : "DOWN"))}");
            return true;
        }
    }
}
