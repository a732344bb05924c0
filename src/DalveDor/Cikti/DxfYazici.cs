/*
 * Writes DXF R12 text files from DxfSekil lists and sizes text labels to fit. Yaz and YazBirlesik
 * both copy the reader warnings, append geometry checks and compute the bounding box, then emit
 * HEADER, TABLES and ENTITIES into a StringBuilder and write it in one call. The header extents
 * and the VPORT view both read the DxfSonuc bounds, so SinirHesapla (and, in YazBirlesik, the
 * sheet extension) must run before BasligiYaz and TablolariYaz. DxfSonuc also holds the running
 * count of each entity type written. Every group pair goes through Girdi or Sayi, which fix CRLF
 * line ends and invariant number formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Globalization;

namespace DalveDor.Cikti
{
    /// <summary>
    /// Bir dosyada toplanan geometri sayıları ve sınırları.
    /// </summary>
    internal sealed class DxfSonuc
    {
        public string Yol;
        /// <summary>
        /// Counts of entities actually written. BukumCizgisi is incremented before the type switch,
        /// so it also counts bend shapes that produce no output, and it is not part of Toplam.
        /// </summary>
        public int Cizgi, Yay, Daire, Poligon, BukumCizgisi;
        /// <summary>
        /// Meaningful only when SinirVar is true; otherwise they keep their default of 0.
        /// </summary>
        public double MinX, MinY;
        public double MaxX, MaxY;
        public bool SinirVar;
        /// <summary>
        /// Number of TEXT entities written by YazBirlesik; the single label in Yaz does not
        /// increment it.
        /// </summary>
        public int Yazi;
        public readonly List<string> Uyarilar = new List<string>();
        /// <summary>
        /// Excludes text, sheet-border lines and the bend count.
        /// </summary>
        public int Toplam { get { return Cizgi + Yay + Daire + Poligon; } }
        public double Genislik { get { return MaxX - MinX; } }
        public double Yukseklik { get { return MaxY - MinY; } }
    }

    /// <summary>
    /// Çentik / Büküm bilgisi metni — DXF TEXT kaydı.
    /// </summary>
    internal sealed class DxfEtiket
    {
        public string Metin;
        public double X;          // sol-alt köşe
        public double Y;
        public double Yukseklik;

        // Arial'in ortalama karakter genişliği / karakter yüksekliği oranı.
        public const double KarakterOrani = 0.6;

        /// <summary>Bu kadar küçük yazı yapılamaz — üretilmez.</summary>
        public const double EnAzYukseklikMm = 1.5;

        /// <summary>
        /// Metni verilen ALANA sığdırır: yükseklik ve genişliği konturun içinde
        /// kalacak şekilde kısaltır. null dönerse hiç yazı koyma.
        /// </summary>
        public static DxfEtiket Sigdir(string metin, double x, double y,
            double parcaGenislikMm, double parcaYukseklikMm,
            double sacGenislikMm, double sacYukseklikMm)
        {
            // Blank text yields null, meaning no label.
            if (string.IsNullOrWhiteSpace(metin)) return null;

            // Starting height is the part width divided by 12, clamped to 3–10 mm; a 60 mm wide
            // part gives 5 mm and a 200 mm part gives 10.
            double h = Math.Max(3.0, Math.Min(10.0, parcaGenislikMm / 12.0));

            // Sığdırılacak cep: parça alanı ile sacın kalan alanının en küçüğü
            double cepW = parcaGenislikMm, cepH = parcaYukseklikMm;
            // The room left on the sheet to the right of and above the anchor point caps the
            // pocket; a sheet size of zero or less means unknown and is ignored.
            if (sacGenislikMm > 0) cepW = Math.Min(cepW, sacGenislikMm - x);
            if (sacYukseklikMm > 0) cepH = Math.Min(cepH, sacYukseklikMm - y);
            // Written as !(>0) so that NaN also returns null, as does an anchor at or beyond the
            // sheet edge.
            if (!(cepW > 0) || !(cepH > 0)) return null;

            // Yükseklik, metnin cebe tam sığacağı boyla sınırlanır.
            double enfazla = Math.Min(cepW / (KarakterOrani * metin.Length), cepH / 1.2);
            // The height is capped so the text width (0.6·h per character) fits cepW and h with a
            // 20% margin fits cepH; 10 characters in a 40 mm wide pocket cap h at 40/6 ≈ 6.67 mm.
            if (h > enfazla) h = enfazla;

            if (h < EnAzYukseklikMm)
            {
                // Minimumun altında daha küçük çizemeyiz — minimum yükseklikte ve
                // ne kadar metin sığıyorsa o kadar kullan, gerisini kısalt.
                if (cepH / 1.2 < EnAzYukseklikMm) return null;
                // From here the height is fixed at 1.5 mm and the text is shortened instead.
                h = EnAzYukseklikMm;
                // Each character takes 0.9 mm at this height, so cepW = 9 mm fits 10 characters;
                // the small epsilon keeps an exact multiple from flooring one short.
                int sigan = (int)Math.Floor(cepW / (KarakterOrani * h) + 1e-9);
                if (sigan < 3) return null;
                // Keeps sigan − 2 characters and adds "..", so the result is at most sigan long;
                // with sigan = 10, "BUKUM 90 DERECE" becomes "BUKUM 90..".
                if (sigan < metin.Length) metin = metin.Substring(0, sigan - 2).TrimEnd() + "..";
            }

            // The baseline is raised by 20% of the height, within the 1.2·h band allowed for in
            // cepH; X stays as given.
            double uY = y + h * 0.2;

            return new DxfEtiket
            {
                Metin = metin,
                X = x,
                Y = uY,
                Yukseklik = h
            };
        }
    }

    /// <summary>
    /// Geometriyi DXF R12 (AC1009) biçiminde yazar.
    /// 
    /// ELLIPSE, SPLINE ve LWPOLYLINE YAZILMAZ — R12'de yoktur.
    /// 
    /// Birim: Milimetre ($INSUNITS = 4).
    /// </summary>
    internal static class DxfYazici
    {
        // -------------------------------------------------------------
        // Katman adları ve renkleri: Kesim = 7 (beyaz/siyah), Bükme = 1 (kırmızı).
        // -------------------------------------------------------------
        public const string KatmanKesim = "KESIM";
        public const string KatmanBukum = "BUKUM";
        public const string KatmanBilgi = "BILGI";      // çentik/büküm bilgisi metni (TEXT)
        public const string KatmanSacSiniri = "SAC_SINIRI"; // plâka kenarı (düz sac çerçevesi)
        /// <summary>
        /// Style name shared by the STYLE table entry and every TEXT entity's group 7, so the two
        /// stay in step.
        /// </summary>
        private const string StilArial = "ARIAL";

        /// <summary>
        /// AutoCAD Color Index numbers written as layer colors (group 62).
        /// </summary>
        private const int RenkBeyaz = 7;
        private const int RenkKirmizi = 1;
        private const int RenkMavi = 5;   // plâka kenarı

        public static DxfSonuc Yaz(string hedefYol, IList<DxfSekil> sekiller,
            IList<string> okumaUyarilari)
        {
            // Same as the four-argument Yaz with no label.
            return Yaz(hedefYol, sekiller, okumaUyarilari, null);
        }

        /// <summary>
        /// etiket verilirse (dolu) şeklin üzerine bilgi metni yazılır;
        /// yüksekliği çizim genişliğinin 1/40'ı, 5 ile 15 mm arasında.
        /// </summary>
        public static DxfSonuc Yaz(string hedefYol, IList<DxfSekil> sekiller,
            IList<string> okumaUyarilari, string etiket)
        {
            // A null shape list still produces a valid file with an empty ENTITIES section.
            if (sekiller == null) sekiller = new List<DxfSekil>();

            var s = new DxfSonuc { Yol = hedefYol };
            if (okumaUyarilari != null) s.Uyarilar.AddRange(okumaUyarilari);

            // Geometri doğrulaması ÖNCE — bulunan hatalar ve uyarılar
            // sonucun uyarı listesine eklenir.
            GeometriUyarilariniEkle(sekiller, s);
            // The bounds must be known before the header and VPORT are written, because both embed
            // them.
            SinirHesapla(sekiller, s);

            var sb = new StringBuilder(1 << 16);

            BasligiYaz(sb, s);
            TablolariYaz(sb, s);

            Girdi(sb, 0, "SECTION");
            Girdi(sb, 2, "ENTITIES");

            foreach (var d in sekiller)
            {
                // Each shape goes to BUKUM when bend-flagged, otherwise to KESIM; entities carry
                // no color of their own, so they show their layer's color.
                string katman = d.Bukum ? KatmanBukum : KatmanKesim;
                if (d.Bukum) s.BukumCizgisi++;

                switch (d.Tip)
                {
                    case DxfTip.Cizgi:
                        Girdi(sb, 0, "LINE");
                        Girdi(sb, 8, katman);
                        // Group codes 10/20/30 are the start point and 11/21/31 the end point; Z
                        // is always written as 0.
                        Sayi(sb, 10, d.X1); Sayi(sb, 20, d.Y1); Sayi(sb, 30, 0);
                        Sayi(sb, 11, d.X2); Sayi(sb, 21, d.Y2); Sayi(sb, 31, 0);
                        s.Cizgi++;
                        break;

                    case DxfTip.Daire:
                        Girdi(sb, 0, "CIRCLE");
                        Girdi(sb, 8, katman);
                        Sayi(sb, 10, d.Cx); Sayi(sb, 20, d.Cy); Sayi(sb, 30, 0);
                        Sayi(sb, 40, d.R);
                        s.Daire++;
                        break;

                    case DxfTip.Yay:
                        Girdi(sb, 0, "ARC");
                        Girdi(sb, 8, katman);
                        Sayi(sb, 10, d.Cx); Sayi(sb, 20, d.Cy); Sayi(sb, 30, 0);
                        Sayi(sb, 40, d.R);
                        // DXF ARC angles are in degrees and run counterclockwise from start (50)
                        // to end (51), which is why the reader swaps clockwise arcs.
                        Sayi(sb, 50, d.BaslangicAci);
                        Sayi(sb, 51, d.BitisAci);
                        s.Yay++;
                        break;

                    case DxfTip.Poligon:
                        // A polygon with fewer than two points is skipped with no output and no
                        // count.
                        if (d.Noktalar.Count >= 2)
                        {
                            // R12'de LWPOLYLINE YOK — her köşe ayrı bir VERTEX
                            // kaydıdır, en sonunda SEQEND gelir.
                            Girdi(sb, 0, "POLYLINE");
                            Girdi(sb, 8, katman);
                            Girdi(sb, 66, 1);                    // vertex'ler takip ediyor
                            Girdi(sb, 70, d.Kapali ? 1 : 0);     // bit 0 = kapalı
                            // The POLYLINE header's own point is a placeholder 0,0,0; the actual
                            // positions come from the VERTEX records.
                            Sayi(sb, 10, 0); Sayi(sb, 20, 0); Sayi(sb, 30, 0);
                            foreach (var n in d.Noktalar)
                            {
                                Girdi(sb, 0, "VERTEX");
                                Girdi(sb, 8, katman);
                                Sayi(sb, 10, n[0]); Sayi(sb, 20, n[1]); Sayi(sb, 30, 0);
                            }
                            Girdi(sb, 0, "SEQEND");
                            Girdi(sb, 8, katman);
                            s.Poligon++;
                        }
                        break;
                }
            }

            // Şeklin üstüne bilgi metni — sadece geçerli bir sınır
            // kutusu varsa (en az bir nokta yazılmışsa).
            if (!string.IsNullOrWhiteSpace(etiket) && s.SinirVar)
            {
                // Label height is 1/40 of the drawing width, clamped to 5–15 mm; a 400 mm wide
                // drawing gives 10 mm and a 100 mm one gives 5 mm.
                double yukseklik = Math.Max(5.0, Math.Min(15.0, s.Genislik / 40.0));
                Girdi(sb, 0, "TEXT");
                Girdi(sb, 8, KatmanBilgi);
                Girdi(sb, 62, RenkKirmizi);
                Sayi(sb, 10, s.MinX);               // sol-alt köşe
                // The baseline sits one text height above the top of the geometry, so the label
                // clears the shapes.
                Sayi(sb, 20, s.MaxY + yukseklik);
                Sayi(sb, 30, 0);
                Sayi(sb, 40, yukseklik);            // text height
                Girdi(sb, 1, etiket);
                Girdi(sb, 7, StilArial);
            }

            Girdi(sb, 0, "ENDSEC");
            Girdi(sb, 0, "EOF");

            // Missing parent directories are created first; a bare file name has no directory part
            // and writes to the current directory.
            string dizin = Path.GetDirectoryName(hedefYol);
            if (!string.IsNullOrEmpty(dizin)) Directory.CreateDirectory(dizin);
            // The whole file is written at once with the Windows-1254 code page, overwriting any
            // existing file; Turkish letters in labels go out as single bytes of that code page.
            File.WriteAllText(hedefYol, sb.ToString(), Encoding.GetEncoding(1254));
            return s;
        }

        // -------------------------------------------------------------
        // BİRLEŞİK DXF — bütün şekilleri TEK dosyada çizer.
        // Sac boyu biliniyorsa sınır kutusu sacı kapsayacak şekilde genişletilir,
        // sac çerçevesi çizilir; ardından verilen etiketler TEXT olarak yazılır.
        // ----------------------------------------------------------------
        public static DxfSonuc YazBirlesik(string hedefYol, IList<DxfSekil> sekiller,
            IList<string> okumaUyarilari, double sacGenislikMm = 0, double sacYukseklikMm = 0,
            IList<DxfEtiket> etiketler = null)
        {
            if (sekiller == null) sekiller = new List<DxfSekil>();

            var s = new DxfSonuc { Yol = hedefYol };
            if (okumaUyarilari != null) s.Uyarilar.AddRange(okumaUyarilari);
            GeometriUyarilariniEkle(sekiller, s);

            // The sheet counts as known only when both dimensions are positive; one zero dimension
            // turns off both the bounds extension and the border.
            bool sacBiliniyor = sacGenislikMm > 0 && sacYukseklikMm > 0;

            SinirHesapla(sekiller, s);
            // Sınır kutusu sacı da kapsasın: (0,0) — (sacGenislik, sacYukseklik).
            if (sacBiliniyor)
            {
                // With no geometry the box is exactly the sheet; otherwise it is widened to
                // include (0,0) and the far sheet corner, so parts spanning X 50..900 on a 1000 mm
                // sheet give X 0..1000.
                if (!s.SinirVar)
                {
                    s.MinX = 0; s.MinY = 0; s.MaxX = sacGenislikMm; s.MaxY = sacYukseklikMm;
                    s.SinirVar = true;
                }
                else
                {
                    if (0 < s.MinX) s.MinX = 0;
                    if (0 < s.MinY) s.MinY = 0;
                    if (sacGenislikMm > s.MaxX) s.MaxX = sacGenislikMm;
                    if (sacYukseklikMm > s.MaxY) s.MaxY = sacYukseklikMm;
                }
            }

            var sb = new StringBuilder(1 << 18);

            BasligiYaz(sb, s);
            TablolariYaz(sb, s);

            Girdi(sb, 0, "SECTION");
            Girdi(sb, 2, "ENTITIES");

            // This loop emits entities exactly as Yaz does; a change to how a shape type is
            // written has to be made in both places.
            foreach (var d in sekiller)
            {
                string katman = d.Bukum ? KatmanBukum : KatmanKesim;
                if (d.Bukum) s.BukumCizgisi++;

                switch (d.Tip)
                {
                    case DxfTip.Cizgi:
                        Girdi(sb, 0, "LINE");
                        Girdi(sb, 8, katman);
                        Sayi(sb, 10, d.X1); Sayi(sb, 20, d.Y1); Sayi(sb, 30, 0);
                        Sayi(sb, 11, d.X2); Sayi(sb, 21, d.Y2); Sayi(sb, 31, 0);
                        s.Cizgi++;
                        break;

                    case DxfTip.Daire:
                        Girdi(sb, 0, "CIRCLE");
                        Girdi(sb, 8, katman);
                        Sayi(sb, 10, d.Cx); Sayi(sb, 20, d.Cy); Sayi(sb, 30, 0);
                        Sayi(sb, 40, d.R);
                        s.Daire++;
                        break;

                    case DxfTip.Yay:
                        Girdi(sb, 0, "ARC");
                        Girdi(sb, 8, katman);
                        Sayi(sb, 10, d.Cx); Sayi(sb, 20, d.Cy); Sayi(sb, 30, 0);
                        Sayi(sb, 40, d.R);
                        Sayi(sb, 50, d.BaslangicAci);
                        Sayi(sb, 51, d.BitisAci);
                        s.Yay++;
                        break;

                    case DxfTip.Poligon:
                        if (d.Noktalar.Count >= 2)
                        {
                            // R12'de LWPOLYLINE YOK — her köşe ayrı bir VERTEX
                            // kaydıdır, en sonunda SEQEND gelir.
                            Girdi(sb, 0, "POLYLINE");
                            Girdi(sb, 8, katman);
                            Girdi(sb, 66, 1);
                            Girdi(sb, 70, d.Kapali ? 1 : 0);
                            Sayi(sb, 10, 0); Sayi(sb, 20, 0); Sayi(sb, 30, 0);
                            foreach (var n in d.Noktalar)
                            {
                                Girdi(sb, 0, "VERTEX");
                                Girdi(sb, 8, katman);
                                Sayi(sb, 10, n[0]); Sayi(sb, 20, n[1]); Sayi(sb, 30, 0);
                            }
                            Girdi(sb, 0, "SEQEND");
                            Girdi(sb, 8, katman);
                            s.Poligon++;
                        }
                        break;
                }
            }

            // Plâka kenarı — düz sac çerçevesi, 4 çizgi. Sac boyu bilinmiyorsa atlanır.
            if (sacBiliniyor)
            {
                // Border lines go on SAC_SINIRI and are not counted in DxfSonuc, so Toplam covers
                // only part geometry.
                PlakaKenariYaz(sb, 0, 0, sacGenislikMm, 0);                            // alt kenar
                PlakaKenariYaz(sb, sacGenislikMm, 0, sacGenislikMm, sacYukseklikMm);   // sağ kenar
                PlakaKenariYaz(sb, sacGenislikMm, sacYukseklikMm, 0, sacYukseklikMm);  // üst kenar
                PlakaKenariYaz(sb, 0, sacYukseklikMm, 0, 0);                           // sol kenar
            }

            // Etiketler bütün şekillerden SONRA yazılır.
            if (etiketler != null)
            {
                // Null entries and blank texts are skipped; the others are written with their
                // stored position and height, and no fitting is applied here.
                foreach (var st in etiketler)
                {
                    if (st != null && !string.IsNullOrWhiteSpace(st.Metin))
                    {
                        Girdi(sb, 0, "TEXT");
                        Girdi(sb, 8, KatmanBilgi);
                        Girdi(sb, 62, RenkKirmizi);
                        Sayi(sb, 10, st.X); Sayi(sb, 20, st.Y); Sayi(sb, 30, 0);
                        Sayi(sb, 40, st.Yukseklik);
                        Girdi(sb, 1, st.Metin);
                        Girdi(sb, 7, StilArial);
                        s.Yazi++;
                    }
                }
            }

            Girdi(sb, 0, "ENDSEC");
            Girdi(sb, 0, "EOF");

            string dizin = Path.GetDirectoryName(hedefYol);
            if (!string.IsNullOrEmpty(dizin)) Directory.CreateDirectory(dizin);
            // Same directory creation and Windows-1254 output as in Yaz.
            File.WriteAllText(hedefYol, sb.ToString(), Encoding.GetEncoding(1254));
            return s;
        }

        /// <summary>
        /// Writes one LINE on the sheet-border layer; YazBirlesik calls it four times to draw the
        /// sheet rectangle counterclockwise from the origin.
        /// </summary>
        private static void PlakaKenariYaz(StringBuilder sb, double x1, double y1, double x2, double y2)
        {
            Girdi(sb, 0, "LINE");
            Girdi(sb, 8, KatmanSacSiniri);
            Sayi(sb, 10, x1); Sayi(sb, 20, y1); Sayi(sb, 30, 0);
            Sayi(sb, 11, x2); Sayi(sb, 21, y2); Sayi(sb, 31, 0);
        }

        // -------------------------------------------------------------
        // DXF R12 başlık bölümü
        // -------------------------------------------------------------
        private static void BasligiYaz(StringBuilder sb, DxfSonuc s)
        {
            // $EXTMIN and $EXTMAX come from the bounds, or 0,0 when no shape supplied a point.
            Girdi(sb, 0, "SECTION");
            Girdi(sb, 2, "HEADER");

            Girdi(sb, 9, "$ACADVER");
            Girdi(sb, 1, "AC1009");          // DXF R12

            Girdi(sb, 9, "$INSUNITS");
            Girdi(sb, 70, 4);                // 4 = mm

            Girdi(sb, 9, "$EXTMIN");
            Sayi(sb, 10, s.SinirVar ? s.MinX : 0);
            Sayi(sb, 20, s.SinirVar ? s.MinY : 0);
            Sayi(sb, 30, 0);

            Girdi(sb, 9, "$EXTMAX");
            Sayi(sb, 10, s.SinirVar ? s.MaxX : 0);
            Sayi(sb, 20, s.SinirVar ? s.MaxY : 0);
            Sayi(sb, 30, 0);

            Girdi(sb, 0, "ENDSEC");
        }

        // -------------------------------------------------------------
        // TABLOLAR: VPORT + LTYPE + LAYER + STYLE.
        // -------------------------------------------------------------
        private static void TablolariYaz(StringBuilder sb, DxfSonuc s)
        {
            // Tables are written in the order VPORT (only when bounds exist), LTYPE, LAYER, STYLE;
            // LTYPE has to define CONTINUOUS because every layer below refers to it.
            Girdi(sb, 0, "SECTION");
            Girdi(sb, 2, "TABLES");

            // VPORT — aktif görünüm penceresi, yalnız sınır kutusu varsa.
            if (s != null && s.SinirVar) VportYaz(sb, s);

            // --- LTYPE tablosu (tek giriş: CONTINUOUS) ---
            Girdi(sb, 0, "TABLE");
            Girdi(sb, 2, "LTYPE");
            // Group 70 in a TABLE header is the maximum entry count, here 1 for the single
            // CONTINUOUS entry.
            Girdi(sb, 70, 1);

            Girdi(sb, 0, "LTYPE");
            Girdi(sb, 2, "CONTINUOUS");
            Girdi(sb, 70, 0);
            Girdi(sb, 3, "Solid line");
            Girdi(sb, 72, 65);   // hizalama kodu
            Girdi(sb, 73, 0);    // desen öğesi SAYISI
            Sayi(sb, 40, 0);     // desenin toplam uzunluğu

            Girdi(sb, 0, "ENDTAB");

            // --- LAYER tablosu ---
            Girdi(sb, 0, "TABLE");
            Girdi(sb, 2, "LAYER");
            // 4 matches the four layers written below; adding a layer means raising it.
            Girdi(sb, 70, 4);

            KatmanYaz(sb, KatmanKesim, RenkBeyaz);
            KatmanYaz(sb, KatmanBukum, RenkKirmizi);
            KatmanYaz(sb, KatmanBilgi, RenkKirmizi);
            KatmanYaz(sb, KatmanSacSiniri, RenkMavi);

            Girdi(sb, 0, "ENDTAB");

            // --- STYLE tablosu (tek giriş: ARIAL) ---
            Girdi(sb, 0, "TABLE");
            Girdi(sb, 2, "STYLE");
            Girdi(sb, 70, 1);

            Girdi(sb, 0, "STYLE");
            Girdi(sb, 2, StilArial);
            Girdi(sb, 70, 0);
            Sayi(sb, 40, 0);      // sabit yükseklik yok — TEXT'in kendi değeri geçerli
            Sayi(sb, 41, 1);      // genişlik çarpanı
            Sayi(sb, 50, 0);      // eğim açısı
            Girdi(sb, 71, 0);     // üretim bayrakları
            Sayi(sb, 42, 2.5);    // son kullanılan yükseklik
            // Font file for the style; group 4 is the big-font name, left empty.
            Girdi(sb, 3, "arial.ttf");
            Girdi(sb, 4, "");

            Girdi(sb, 0, "ENDTAB");

            Girdi(sb, 0, "ENDSEC");
        }

        /// <summary>
        /// Aktif görünüm penceresi (*ACTIVE VPORT — R12'de tek kayıt yeterli).
        /// Görünüm merkezi ve yüksekliği sınır kutusundan HESAPLANIR.
        /// </summary>
        private static void VportYaz(StringBuilder sb, DxfSonuc s)
        {
            // Width and height are floored at 1, so a box of zero size (a single point, or a
            // purely horizontal or vertical line) cannot cause a division by zero in the aspect
            // ratio.
            double genislik = Math.Max(s.MaxX - s.MinX, 1);
            double yukseklik = Math.Max(s.MaxY - s.MinY, 1);

            Girdi(sb, 0, "TABLE");
            Girdi(sb, 2, "VPORT");
            Girdi(sb, 70, 1);

            Girdi(sb, 0, "VPORT");
            Girdi(sb, 2, "*ACTIVE");
            Girdi(sb, 70, 0);
            Sayi(sb, 10, 0);                              // pencerenin sol-alt köşesi
            Sayi(sb, 20, 0);
            Sayi(sb, 11, 1);                              // pencerenin sağ-üst köşesi
            Sayi(sb, 21, 1);
            Sayi(sb, 12, (s.MinX + s.MaxX) / 2.0);       // görünüm merkezi X
            Sayi(sb, 22, (s.MinY + s.MaxY) / 2.0);       // görünüm merkezi Y
            Sayi(sb, 13, 0);                              // snap taban noktası X
            Sayi(sb, 23, 0);                              // snap taban noktası Y
            Sayi(sb, 14, 10); Sayi(sb, 24, 10);          // snap adımı
            Sayi(sb, 15, 10); Sayi(sb, 25, 10);          // ızgara adımı
            Sayi(sb, 16, 0); Sayi(sb, 26, 0); Sayi(sb, 36, 1);  // görünüm yönü
            Sayi(sb, 17, 0); Sayi(sb, 27, 0); Sayi(sb, 37, 0);  // görünüm hedef noktası
            // The view height gets a 5% margin; a 200 × 100 box gives a view height of 105 and an
            // aspect ratio of 2.
            Sayi(sb, 40, yukseklik * 1.05);                  // görünüm YÜKSEKLİĞİ (birim)
            Sayi(sb, 41, genislik / yukseklik);              // en/boy oranı
            Sayi(sb, 42, 50);                                // mercek uzunluğu
            Sayi(sb, 43, 0); Sayi(sb, 44, 0);               // kırpma düzlemleri
            Sayi(sb, 50, 0); Sayi(sb, 51, 0);               // snap dönüşü, görünüm bükülmesi
            Girdi(sb, 71, 0);                                // görünüm modu
            Girdi(sb, 72, 100);                              // daire yakınlaştırma yüzdesi
            Girdi(sb, 73, 1);                                // hızlı yakınlaştırma
            Girdi(sb, 74, 3);                                // UCSICON ayarı
            Girdi(sb, 75, 0);                                // snap aktif mi
            Girdi(sb, 76, 0);                                // grid aktif mi
            Girdi(sb, 77, 0);                                // snap stili
            Girdi(sb, 78, 0);                                // snap izometrik düzlemi

            Girdi(sb, 0, "ENDTAB");
        }

        /// <summary>
        /// Writes one LAYER entry with the given ACI color and the CONTINUOUS line type.
        /// </summary>
        private static void KatmanYaz(StringBuilder sb, string ad, int renk)
        {
            Girdi(sb, 0, "LAYER");
            Girdi(sb, 2, ad);
            Girdi(sb, 70, 0);       // donuk değil, kilitsiz
            Girdi(sb, 62, renk);
            Girdi(sb, 6, "CONTINUOUS");
        }

        // -------------------------------------------------------------
        private static void GeometriUyarilariniEkle(IList<DxfSekil> sekiller, DxfSonuc sonuc)
        {
            // Errors get the ⚠ prefix and warnings a plain prefix, both placed after the reader
            // warnings; neither stops the file from being written.
            var dogrulama = GeometriDogrulayici.Dogrula(sekiller);
            foreach (var h in dogrulama.Hatalar)
                sonuc.Uyarilar.Add("⚠ GEOMETRİ: " + h);
            foreach (var u in dogrulama.Uyarilar)
                sonuc.Uyarilar.Add("GEOMETRİ: " + u);
        }

        /// <summary>
        /// Leaves Min/Max untouched and SinirVar false when no shape supplies a point, for example
        /// an empty list or only empty polygons.
        /// </summary>
        internal static void SinirHesapla(IList<DxfSekil> sekiller, DxfSonuc s)
        {
            // The extremes start at opposite limits, so the first point read sets all four.
            double minX = Double.MaxValue, minY = Double.MaxValue;
            double maxX = Double.MinValue, maxY = Double.MinValue;
            bool varMi = false;

            Action<double, double> oku = (x, y) =>
            {
                varMi = true;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            };

            foreach (var d in sekiller)
            {
                switch (d.Tip)
                {
                    case DxfTip.Cizgi:
                        oku(d.X1, d.Y1); oku(d.X2, d.Y2);
                        break;
                    case DxfTip.Yay:
                    case DxfTip.Daire:
                        // yayda da dairenin tamamı sınır kutusuna alınır
                        oku(d.Cx - d.R, d.Cy - d.R);
                        oku(d.Cx + d.R, d.Cy + d.R);
                        break;
                    case DxfTip.Poligon:
                        foreach (var n in d.Noktalar) oku(n[0], n[1]);
                        break;
                }
            }

            s.SinirVar = varMi;
            if (varMi)
            {
                s.MinX = minX; s.MinY = minY; s.MaxX = maxX; s.MaxY = maxY;
            }
        }

        // -------------------------------------------------------------
        // DXF çift girdi yazımı: kod satırı + değer satırı. Kesin ondalık
        // noktası ("." — kültürlerden bağımsız).
        // -------------------------------------------------------------
        private static void Girdi(StringBuilder sb, int kod, string deger)
        {
            // Each pair is a group-code line followed by a value line, both ending in CRLF; string
            // values are written as given.
            sb.Append(kod.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append(deger).Append("\r\n");
        }

        private static void Girdi(StringBuilder sb, int kod, int deger)
        {
            Girdi(sb, kod, deger.ToString(CultureInfo.InvariantCulture));
        }

        private static void Sayi(StringBuilder sb, int kod, double deger)
        {
            // F6 gives six fixed decimals with a dot, so 12.5 is written as "12.500000" on any
            // machine culture.
            Girdi(sb, kod, deger.ToString("F6", CultureInfo.InvariantCulture));
        }
    }
}
