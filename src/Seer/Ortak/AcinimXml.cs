/*
 * Reads line, arc, circle, ellipse and spline segments from a classified XML tree into
 * DuzlemSegment objects, and writes a contour analysis result back as a Konturlar element.
 * SegmentleriOku walks every Segment element and passes each to SegmentOku, which parses the type,
 * flags and child point elements through TipCevir, SayiOku and TamOku. KonturlariYaz replaces any
 * earlier Konturlar child with a summary of counts, then adds the outer contour, inner contours,
 * bend lines and open chains, each written by CevrimYaz. Integers are formatted with the invariant
 * culture, and millimetre values go through Birim.MmHazirMetin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Seer.Ortak
{
    /// <summary>
    /// Açınım DXF ile birlikte üretilen XML'deki <c>&lt;Konturlar&gt;</c> bölümünü
    /// okur/yazar. Bu sınıf yalnız dönüştürme + XML katmanıdır.
    /// </summary>
    public static class AcinimXml
    {
        /// <summary>Açınım analizi sonuçlarının yazıldığı XML elemanı.</summary>
        public const string KonturElemani = "Konturlar";

        /// <summary>Sınıflanmış XML'den segmentleri okur.</summary>
        public static List<DuzlemSegment> SegmentleriOku(XElement kok)
        {
            List<DuzlemSegment> liste = new List<DuzlemSegment>();
            if (kok == null) return liste;
            // Descendants searches the whole subtree in document order, so Segment elements at any
            // depth are collected, including nested ones.
            foreach (XElement me in kok.Descendants("Segment"))
            {
                DuzlemSegment s = SegmentOku(me);
                // SegmentOku returns null only for a null element, and Descendants never yields
                // one, so in practice every Segment found is added.
                if (s != null) liste.Add(s);
            }
            return liste;
        }

        private static DuzlemSegment SegmentOku(XElement el)
        {
            if (el == null) return null;
            DuzlemSegment s = new DuzlemSegment();
            // A missing or non-integer No falls back to 0, so several segments can end up sharing
            // No 0.
            s.No = TamOku(el.Attribute("No"), 0);
            s.Tip = TipCevir((string)el.Attribute("Tip"));
            // Only the text "true", in any letter case, marks a construction segment; a missing
            // attribute or any other value gives false.
            s.Yardimci = string.Equals((string)el.Attribute("Constr"), "true", StringComparison.OrdinalIgnoreCase);

            XElement bas = el.Element("Baslangic");
            XElement bit = el.Element("Bitis");
            XElement mer = el.Element("Merkez");
            XElement yar = el.Element("Yaricap");
            XElement aci = el.Element("Aci");

            // A missing child element leaves those fields as DuzlemSegment sets them, while a
            // missing attribute on a present element gives 0.0.
            if (bas != null) { s.X1 = SayiOku(bas.Attribute("X_mm")); s.Y1 = SayiOku(bas.Attribute("Y_mm")); }
            if (bit != null) { s.X2 = SayiOku(bit.Attribute("X_mm")); s.Y2 = SayiOku(bit.Attribute("Y_mm")); }
            if (mer != null) { s.Cx = SayiOku(mer.Attribute("X_mm")); s.Cy = SayiOku(mer.Attribute("Y_mm")); }
            if (yar != null) s.Yaricap = SayiOku(yar.Attribute("Milimetre"));
            if (aci != null)
            {
                s.BaslangicAci = SayiOku(aci.Attribute("Baslangic_deg"));
                s.BitisAci = SayiOku(aci.Attribute("Bitis_deg"));
            }
            // Daire: iki ucu da merkezin sağındaki çevre noktasına eşitle.
            if (s.Tip == SegmentTipi.Daire) { s.X1 = s.X2 = s.Cx + s.Yaricap; s.Y1 = s.Y2 = s.Cy; }
            return s;
        }

        /// <summary>DXF adı → tip.</summary>
        private static SegmentTipi TipCevir(string tip)
        {
            if (string.IsNullOrEmpty(tip)) return SegmentTipi.Bilinmiyor;
            // The name is trimmed and upper-cased, so " arc " maps to Yay; unlisted names map to
            // Bilinmiyor.
            switch (tip.Trim().ToUpperInvariant())
            {
                case "LINE": return SegmentTipi.Cizgi;
                case "ARC": return SegmentTipi.Yay;
                case "CIRCLE": return SegmentTipi.Daire;
                case "ELLIPSE": return SegmentTipi.Elips;
                case "SPLINE": return SegmentTipi.Spline;
                default: return SegmentTipi.Bilinmiyor;
            }
        }

        private static double SayiOku(XAttribute a)
        {
            if (a == null) return 0.0;
            // A value that is missing or cannot be parsed becomes 0.0, which cannot be told apart
            // from a real zero.
            double d; return Birim.Oku(a.Value, out d) ? d : 0.0;
        }

        private static int TamOku(XAttribute a, int varsayilan)
        {
            if (a == null) return varsayilan;
            // Parsing uses the invariant culture with NumberStyles.Integer, so "1,000" fails and
            // the default is returned.
            int d; return int.TryParse(a.Value, NumberStyles.Integer, Inv, out d) ? d : varsayilan;
        }

        /// <summary>
        /// Kontur analiz sonucunu <paramref name="kok"/> elemanına
        /// <c>&lt;Konturlar&gt;</c> olarak yazar. Aynı kök üzerinde ikinci kez
        /// çağrılırsa eskisi silinip yeniden yazılır.
        /// </summary>
        public static void KonturlariYaz(XElement kok, KonturSonucu sonuc)
        {
            if (kok == null || sonuc == null) return;

            // Element returns only the first matching direct child, so one earlier Konturlar is
            // removed per call.
            XElement eski = kok.Element(KonturElemani);
            if (eski != null) eski.Remove();

            // The three list counts read .Count, so IcKonturlar, BukumCizgileri, AcikZincirler and
            // SifirUzunlukSegmentler must be non-null; the zero-length segments get a count but no
            // section of their own.
            XElement ozet = new XElement(KonturElemani,
                new XAttribute("Saglam", sonuc.Saglam ? "true" : "false"),
                new XAttribute("DelikSayisi", sonuc.DelikSayisi.ToString(Inv)),
                new XAttribute("SlotSayisi", sonuc.SlotSayisi.ToString(Inv)),
                new XAttribute("IcKonturSayisi", sonuc.IcKonturlar.Count.ToString(Inv)),
                new XAttribute("BukumCizgisiSayisi", sonuc.BukumCizgileri.Count.ToString(Inv)),
                new XAttribute("AcikZincirSayisi", sonuc.AcikZincirler.Count.ToString(Inv)),
                new XAttribute("SifirUzunlukSayisi", sonuc.SifirUzunlukSegmentler.Count.ToString(Inv)));

            if (sonuc.DisKontur != null)
                ozet.Add(CevrimYaz("DisKontur", sonuc.DisKontur));

            // Empty lists produce no section at all, even though their count of 0 is still written
            // in the summary.
            if (sonuc.IcKonturlar.Count > 0)
            {
                XElement ic = new XElement("IcKonturlar");
                foreach (Cevrim c in sonuc.IcKonturlar) ic.Add(CevrimYaz("IcKontur", c));
                ozet.Add(ic);
            }

            if (sonuc.BukumCizgileri.Count > 0)
            {
                XElement bk = new XElement("BukumCizgileri");
                foreach (DuzlemSegment s in sonuc.BukumCizgileri)
                    bk.Add(new XElement("BukumCizgisi",
                        new XAttribute("SegmentNo", s.No.ToString(Inv)),
                        new XAttribute("Baslangic_X_mm", Birim.MmHazirMetin(s.X1, 4)),
                        new XAttribute("Baslangic_Y_mm", Birim.MmHazirMetin(s.Y1, 4)),
                        new XAttribute("Bitis_X_mm", Birim.MmHazirMetin(s.X2, 4)),
                        new XAttribute("Bitis_Y_mm", Birim.MmHazirMetin(s.Y2, 4)),
                        new XAttribute("Uzunluk_mm", Birim.MmHazirMetin(s.Uzunluk(), 4))));
                ozet.Add(bk);
            }

            if (sonuc.AcikZincirler.Count > 0)
            {
                XElement az = new XElement("AcikZincirler");
                foreach (Cevrim c in sonuc.AcikZincirler) az.Add(CevrimYaz("AcikZincir", c));
                ozet.Add(az);
            }

            // The summary is attached only after it is fully built, so it becomes the last child
            // of kok.
            kok.Add(ozet);
        }

        private static XElement CevrimYaz(string ad, Cevrim c)
        {
            // Area, perimeter and size are written with 2 decimals; the centre point uses 4.
            XElement el = new XElement(ad,
                new XAttribute("SegmentSayisi", c.Segmentler.Count.ToString(Inv)),
                new XAttribute("Kapali", c.Kapali ? "true" : "false"),
                new XAttribute("Sekil", c.SekilTipi.ToString()),
                new XAttribute("Alan_mm2", Birim.MmHazirMetin(c.Alan, 2)),
                new XAttribute("Cevre_mm", Birim.MmHazirMetin(c.Cevre, 2)),
                new XAttribute("Genislik_mm", Birim.MmHazirMetin(c.Genislik, 2)),
                new XAttribute("Yukseklik_mm", Birim.MmHazirMetin(c.Yukseklik, 2)),
                new XAttribute("Merkez_X_mm", Birim.MmHazirMetin(c.MerkezX, 4)),
                new XAttribute("Merkez_Y_mm", Birim.MmHazirMetin(c.MerkezY, 4)));

            if (c.Cap.HasValue)
                el.Add(new XAttribute("Cap_mm", Birim.MmHazirMetin(c.Cap.Value, 4)));
            // The three slot attributes are written together, so SlotUzunluk and SlotAci must hold
            // values whenever SlotGenislik does, or .Value throws.
            if (c.SlotGenislik.HasValue)
            {
                el.Add(new XAttribute("SlotGenislik_mm", Birim.MmHazirMetin(c.SlotGenislik.Value, 4)));
                el.Add(new XAttribute("SlotUzunluk_mm", Birim.MmHazirMetin(c.SlotUzunluk.Value, 4)));
                el.Add(new XAttribute("SlotAci_derece", Birim.MmHazirMetin(c.SlotAci.Value, 2)));
            }

            // Segments are listed only by No and Tip, so a reader must match these references to
            // Segment elements by number.
            XElement segler = new XElement("Segmentler");
            foreach (DuzlemSegment s in c.Segmentler)
                segler.Add(new XElement("Ref",
                    new XAttribute("No", s.No.ToString(Inv)),
                    new XAttribute("Tip", s.Tip.ToString())));
            el.Add(segler);
            return el;
        }

        /// <summary>
        /// Used for every integer written here, so the output text does not depend on the current
        /// thread culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
