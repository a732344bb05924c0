/*
 * Plain data types for planar contour analysis. DuzlemSegment holds a line, an arc or a full
 * circle, and can give its length and sample points along it; arc angles are in degrees and run
 * counterclockwise. Cevrim groups segments that KonturCozumleyici chained end to end and holds the
 * measures it fills in. KonturSonucu gathers the outer contour, inner contours, helper lines, open
 * chains and segments that are too short. Saglam is true only when an outer contour exists and no
 * open chains or too-short segments were found.
 */
using System;
using System.Collections.Generic;

namespace Seer.Ortak
{
    // ==================================================================
    //  Düzlem geometri — kontur çözücünün dayandığı veri türleri.
    // ==================================================================

    /// <summary>Düzlemde tek bir segment: çizgi, yay veya çember.</summary>
    public sealed class DuzlemSegment
    {
        public int No;
        public SegmentTipi Tip;
        /// <summary>
        /// The solver sends segments with this set to BukumCizgileri, and they never take part in
        /// chaining.
        /// </summary>
        public bool Yardimci;

        // Çizgi
        public double X1, Y1, X2, Y2;

        // Yay / çember
        public double Cx, Cy, Yaricap;
        /// <summary>
        /// Degrees; the arc runs counterclockwise from BaslangicAci to BitisAci, which is how
        /// Uzunluk and Noktalar read it.
        /// </summary>
        public double BaslangicAci;
        public double BitisAci;

        /// <summary>Segment kendi başına kapalı bir şekil mi (tam çember).</summary>
        public bool KapaliSekil
        {
            get { return Tip == SegmentTipi.Daire; }
        }

        /// <summary>Segmentin uzunluğu.</summary>
        public double Uzunluk()
        {
            switch (Tip)
            {
                case SegmentTipi.Yay:
                {
                    // The sweep is normalised into (0, 360], and equal start and end angles count
                    // as a full turn. Example: from 350 to 10 gives -340, then 20 after adding
                    // 360, so the length is π·r·20/180.
                    double sweep = BitisAci - BaslangicAci;
                    while (sweep <= 0) sweep += 360.0;
                    while (sweep > 360.0) sweep -= 360.0;
                    return Math.PI * Yaricap * sweep / 180.0;
                }
                case SegmentTipi.Daire:
                    return 2.0 * Math.PI * Yaricap;
                default:
                    // Covers Cizgi and any other type, using the straight distance between the two
                    // endpoints.
                    return Uzaklik(X1, Y1, X2, Y2);
            }
        }

        /// <summary>
        /// Segmenti nokta listesine çevirir. Çizgi için iki uç, yay ve çember için
        /// <paramref name="yayBolum"/> tam tur başına bölüm sayısıyla örneklenmiş noktalar.
        /// </summary>
        public List<double[]> Noktalar(int yayBolum = 24)
        {
            var n = new List<double[]>();

            // The circle gives yayBolum points without repeating the first one; with 24 they are
            // 15° apart.
            if (Tip == SegmentTipi.Daire)
            {
                for (int i = 0; i < yayBolum; i++)
                {
                    double a = 2.0 * Math.PI * i / yayBolum;
                    n.Add(new[] { Cx + Yaricap * Math.Cos(a), Cy + Yaricap * Math.Sin(a) });
                }
                return n;
            }

            // An arc with Yaricap of zero or less falls through and is treated as a line between
            // its endpoint fields.
            if (Tip == SegmentTipi.Yay && Yaricap > 0)
            {
                double a0 = BaslangicAci * Math.PI / 180.0;
                double a1 = BitisAci * Math.PI / 180.0;
                double akis = a1 - a0;
                while (akis <= 0) akis += 2.0 * Math.PI; // saat yönünün tersine
                // The step count scales with the sweep and is at least 2. Example: a 90° arc with
                // yayBolum 24 gives ceil(6) = 6 steps and 7 points, including both ends.
                int adim = Math.Max(2, (int)Math.Ceiling(yayBolum * akis / (2.0 * Math.PI)));
                for (int i = 0; i <= adim; i++)
                {
                    double a = a0 + akis * i / adim;
                    n.Add(new[] { Cx + Yaricap * Math.Cos(a), Cy + Yaricap * Math.Sin(a) });
                }
                return n;
            }

            n.Add(new[] { X1, Y1 });
            n.Add(new[] { X2, Y2 });
            return n;
        }

        // ---------------------------------------------------------------

        internal static double Uzaklik(double ax, double ay, double bx, double by)
        {
            double dx = ax - bx, dy = ay - by;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Brings an angle into [-180, 180]; for example 270 becomes -90, while 180 and -180 are
        /// left as they are.
        /// </summary>
        internal static double NormalizeAci(double derece)
        {
            while (derece > 180.0) derece -= 360.0;
            while (derece < -180.0) derece += 360.0;
            return derece;
        }
    }

    /// <summary>Uç uca eklenmiş segmentlerden oluşan çevrim (kapalı veya açık).</summary>
    public sealed class Cevrim
    {
        public bool Kapali;
        public CevrimRolu Rol;
        public IcSekilTipi SekilTipi;
        public readonly List<DuzlemSegment> Segmentler = new List<DuzlemSegment>();

        /// <summary>
        /// Filled by KonturCozumleyici.Olc from sampled points, so it is approximate; it is 0 for
        /// an open loop.
        /// </summary>
        public double Alan;      // Kapalı çevrimin alanı
        public double Cevre;     // Segment uzunlukları toplamı
        /// <summary>
        /// Bounds of the sampled points, so arcs contribute their bulge and not only their
        /// endpoints.
        /// </summary>
        public double MinX, MinY, MaxX, MaxY;

        // Şekil sınıflandırmasından gelen ölçüler.
        public double? Cap;
        public double? SlotGenislik, SlotUzunluk, SlotAci;

        /// <summary>
        /// The centre of the bounding box, not the area centroid.
        /// </summary>
        public double MerkezX
        {
            get { return (MinX + MaxX) / 2.0; }
        }

        public double MerkezY
        {
            get { return (MinY + MaxY) / 2.0; }
        }

        public double Genislik
        {
            get { return MaxX - MinX; }
        }

        public double Yukseklik
        {
            get { return MaxY - MinY; }
        }
    }

    /// <summary>Kontur çözümlemesinin sonucu.</summary>
    public sealed class KonturSonucu
    {
        public Cevrim DisKontur;
        public readonly List<Cevrim> IcKonturlar = new List<Cevrim>();
        public readonly List<DuzlemSegment> BukumCizgileri = new List<DuzlemSegment>();
        public readonly List<Cevrim> AcikZincirler = new List<Cevrim>();
        public readonly List<DuzlemSegment> SifirUzunlukSegmentler = new List<DuzlemSegment>();
        public int DelikSayisi;
        public int SlotSayisi;

        public bool Saglam
        {
            // An empty result, with no outer contour, is not Saglam.
            get { return DisKontur != null && AcikZincirler.Count == 0 && SifirUzunlukSegmentler.Count == 0; }
        }
    }
}
