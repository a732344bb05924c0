/*
 * Turns planar segments into a KonturSonucu. Cozumle sets helper lines aside and treats each full
 * circle as a closed loop of its own. It also sets aside segments no longer than the tolerance,
 * and chains the rest by matching endpoints. Every loop is then measured, and the closed loop with
 * the largest approximate area becomes the outer contour. The other closed loops are classified as
 * circle, slot, polygon or mixed, and chains that never closed are listed as open.
 */
using System;
using System.Collections.Generic;

namespace Seer.Ortak
{
    // ==================================================================
    //  Kontur çözücü — segmentleri zincirler, en büyük kapalı çevrimi dış kontur
    //  seçer, kalan kapalı çevrimleri daire/slot/çokgen olarak sınıflandırır.
    // ==================================================================
    public static class KonturCozumleyici
    {
        /// <summary>
        /// The default distance, in mm, at which two endpoints count as joined.
        /// </summary>
        public const double ZincirToleransi = 0.05;
        /// <summary>
        /// The largest radius difference two arcs may have and still be read as the ends of a slot.
        /// </summary>
        public const double SlotYaricapToleransi = 0.05;

        /// <summary>Segmentlerden dış ve iç konturları çıkarır.</summary>
        /// <param name="segmentler">Düzlemdeki segmentler.</param>
        /// <param name="tolerans">Uçların birleşik sayılacağı mesafe (mm).</param>
        public static KonturSonucu Cozumle(IList<DuzlemSegment> segmentler, double tolerans = ZincirToleransi)
        {
            var sonuc = new KonturSonucu();
            // A null or empty input gives an empty result, whose Saglam is false because it has no
            // outer contour.
            if (segmentler == null || segmentler.Count == 0) return sonuc;

            var adaylar = new List<DuzlemSegment>();

            foreach (var s in segmentler)
            {
                if (s == null) continue;
                if (s.Yardimci) sonuc.BukumCizgileri.Add(s);
                else adaylar.Add(s);
            }

            // Tam çemberler tek başına kapalı çevrimdir; çok kısa segmentler ayrılır.
            var kapaliOlmayanlar = new List<DuzlemSegment>();
            var cevrimler = new List<Cevrim>();
            foreach (var s in adaylar)
            {
                if (s.KapaliSekil)
                {
                    var c = new Cevrim { Kapali = true };
                    c.Segmentler.Add(s);
                    cevrimler.Add(c);
                }
                else if (s.Uzunluk() <= tolerans)
                {
                    // For example, a 0.03 mm line under the default 0.05 tolerance lands here; it
                    // is left out of chaining and makes Saglam false.
                    sonuc.SifirUzunlukSegmentler.Add(s);
                }
                else
                {
                    kapaliOlmayanlar.Add(s);
                }
            }

            cevrimler.AddRange(Zincirle(kapaliOlmayanlar, tolerans));

            // Must run before the outer contour is chosen, because that choice compares Alan.
            foreach (var c in cevrimler) Olc(c);

            // En büyük alanlı kapalı çevrim → dış kontur.
            Cevrim dis = null;
            foreach (var c in cevrimler)
            {
                if (!c.Kapali) continue;
                // Because of the strict comparison, a tie keeps the earlier loop; full circles
                // were added before chained loops.
                if (dis == null || c.Alan > dis.Alan) dis = c;
            }
            sonuc.DisKontur = dis;
            if (dis != null) dis.Rol = CevrimRolu.DisKontur;

            foreach (var c in cevrimler)
            {
                if (c == dis) continue;

                if (!c.Kapali)
                {
                    c.Rol = CevrimRolu.Acik;
                    sonuc.AcikZincirler.Add(c);
                    continue;
                }

                c.Rol = CevrimRolu.IcKontur;
                Siniflandir(c);
                sonuc.IcKonturlar.Add(c);
                // Only circles and slots are counted; polygons and mixed shapes are listed but not
                // counted.
                if (c.SekilTipi == IcSekilTipi.Daire) sonuc.DelikSayisi++;
                else if (c.SekilTipi == IcSekilTipi.Slot) sonuc.SlotSayisi++;
            }

            return sonuc;
        }

        // ---------------------------------------------------------------
        //  ZİNCİRLEME — uçları tolerans içinde buluşan segmentler birleştirilir.
        // ---------------------------------------------------------------

        private static List<Cevrim> Zincirle(List<DuzlemSegment> segmentler, double tol)
        {
            var sonuc = new List<Cevrim>();
            // Marks each segment once it joins a chain, so no segment belongs to more than one
            // chain.
            bool[] kullanildi = new bool[segmentler.Count];

            for (int t = 0; t < segmentler.Count; t++)
            {
                if (kullanildi[t]) continue;

                var c = new Cevrim();
                var s = segmentler[t];
                kullanildi[t] = true;
                c.Segmentler.Add(s);

                // A chain grows only from its moving end and never from its start. It reads X1,
                // Y1, X2 and Y2 even for arcs, so arcs must carry their endpoints in those fields.
                double ilkX = s.X1, ilkY = s.Y1;
                double sonX = s.X2, sonY = s.Y2;
                bool ilerledi = true;

                while (ilerledi)
                {
                    ilerledi = false;
                    // Each pass rescans all unused segments, and the chain stops when a full pass
                    // adds nothing.
                    for (int u = 0; u < segmentler.Count; u++)
                    {
                        if (kullanildi[u]) continue;
                        var d = segmentler[u];

                        // A segment may match with either end; a reversed one is stored as it is,
                        // so the list keeps the chain's order but not a consistent direction.
                        if (DuzlemSegment.Uzaklik(sonX, sonY, d.X1, d.Y1) <= tol)
                        {
                            sonX = d.X2; sonY = d.Y2;
                        }
                        else if (DuzlemSegment.Uzaklik(sonX, sonY, d.X2, d.Y2) <= tol)
                        {
                            // Ters yönde eklenen segment.
                            sonX = d.X1; sonY = d.Y1;
                        }
                        else continue;

                        kullanildi[u] = true;
                        c.Segmentler.Add(d);
                        ilerledi = true;

                        // Closure is tested only after a segment is added, so a chain of one
                        // segment is never closed. Example: a square of four 10 mm lines starting
                        // with (0,0)→(10,0) reaches (0,0) again with its fourth segment and is
                        // marked closed.
                        if (DuzlemSegment.Uzaklik(sonX, sonY, ilkX, ilkY) <= tol)
                        {
                            c.Kapali = true;
                            break;
                        }
                    }
                    if (c.Kapali) break;
                }

                sonuc.Add(c);
            }

            return sonuc;
        }

        // ---------------------------------------------------------------

        private static void Olc(Cevrim c)
        {
            // Çevre, sınır kutusu ve (kapalıysa) örneklenmiş noktalardan yaklaşık alan.
            var noktalar = new List<double[]>();
            double cevre = 0.0;

            foreach (var s in c.Segmentler)
            {
                cevre += s.Uzunluk();
                noktalar.AddRange(s.Noktalar());
            }
            c.Cevre = cevre;

            // Guards a loop with no sampled points; bounds and area then keep their defaults.
            if (noktalar.Count == 0) return;

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var n in noktalar)
            {
                if (n[0] < minX) minX = n[0];
                if (n[0] > maxX) maxX = n[0];
                if (n[1] < minY) minY = n[1];
                if (n[1] > maxY) maxY = n[1];
            }
            c.MinX = minX; c.MinY = minY; c.MaxX = maxX; c.MaxY = maxY;

            if (!c.Kapali)
            {
                c.Alan = 0;
                return;
            }

            // Noktalar merkez etrafında açıya göre sıralanır, alan shoelace ile hesaplanır.
            double mx = (minX + maxX) / 2.0, my = (minY + maxY) / 2.0;
            // The points are ordered by angle around the bounding-box centre. The area is exact
            // only when every boundary point is seen in order from that centre, as for circles,
            // rectangles and slots. Repeated shared endpoints add nothing to the sum.
            noktalar.Sort((a, b) =>
            {
                double aa = Math.Atan2(a[1] - my, a[0] - mx);
                double bb = Math.Atan2(b[1] - my, b[0] - mx);
                return aa.CompareTo(bb);
            });

            double toplam = 0.0;
            for (int i = 0; i < noktalar.Count; i++)
            {
                var p = noktalar[i];
                var q = noktalar[(i + 1) % noktalar.Count];
                toplam += p[0] * q[1] - q[0] * p[1];
            }
            // Example: a 10×10 square gives the corners (0,0), (10,0), (10,10), (0,10) in angle
            // order; the terms sum to 200, so the area is 100.
            c.Alan = Math.Abs(toplam) / 2.0;
        }

        // ---------------------------------------------------------------

        private static void Siniflandir(Cevrim c)
        {
            // A single full circle is a hole, and its diameter is twice the radius.
            if (c.Segmentler.Count == 1 && c.Segmentler[0].Tip == SegmentTipi.Daire)
            {
                c.SekilTipi = IcSekilTipi.Daire;
                c.Cap = c.Segmentler[0].Yaricap * 2.0;
                return;
            }

            var yaylar = new List<DuzlemSegment>();
            var cizgiler = new List<DuzlemSegment>();
            // Set by any segment that is neither an arc nor a line, which rules out the slot and
            // polygon cases.
            bool sarkik = false;

            foreach (var s in c.Segmentler)
            {
                if (s.Tip == SegmentTipi.Yay) yaylar.Add(s);
                else if (s.Tip == SegmentTipi.Cizgi) cizgiler.Add(s);
                else sarkik = true;
            }

            if (!sarkik && yaylar.Count == 2 && cizgiler.Count == 2)
            {
                double r1 = yaylar[0].Yaricap, r2 = yaylar[1].Yaricap;
                // Example: two arcs of radius 5 centred at (0,0) and (20,0) give width 10, length
                // 20 + 10 = 30, and an angle of 0°. The angle points from the first arc to the
                // second in segment order, in degrees.
                if (Math.Abs(r1 - r2) <= SlotYaricapToleransi && r1 > 0)
                {
                    double merkezAraligi = DuzlemSegment.Uzaklik(yaylar[0].Cx, yaylar[0].Cy, yaylar[1].Cx, yaylar[1].Cy);
                    c.SekilTipi = IcSekilTipi.Slot;
                    c.SlotGenislik = r1 * 2.0;
                    c.SlotUzunluk = merkezAraligi + r1 * 2.0;
                    c.SlotAci = Math.Atan2(yaylar[1].Cy - yaylar[0].Cy, yaylar[1].Cx - yaylar[0].Cx) * 180.0 / Math.PI;
                    return;
                }
            }

            // Three or more lines and no arcs count as a polygon, whatever the number of sides.
            if (!sarkik && yaylar.Count == 0 && cizgiler.Count >= 3)
            {
                c.SekilTipi = IcSekilTipi.Cokgen;
                return;
            }

            // Everything else, including two arcs whose radii differ by more than the slot
            // tolerance, is marked as mixed.
            c.SekilTipi = IcSekilTipi.Karisik;
        }
    }
}
