/*
 * Wraps an XML document and classifies it by its root element's local name as part, assembly, flat
 * pattern or unknown, then derives element counts, a material name and a one-line summary from it.
 * Yukle loads a file with whitespace preserved and hands off to Sar, which also settles a display
 * file name. Counts and summaries rescan the document on every access, so nothing is cached and
 * later edits to the XDocument's contents show up in them.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DalveDor.Cekirdek
{
    internal sealed class SeerXmlBelge
    {
        public XDocument Doc { get; private set; }
        public BelgeTipi Tip { get; private set; }
        public string KaynakYolu { get; private set; }
        public string DosyaAdi { get; private set; }

        /// <summary>
        /// Instances come only from Yukle or Sar, which set Tip and DosyaAdi.
        /// </summary>
        private SeerXmlBelge() {}

        public static SeerXmlBelge Yukle(string yol)
        {
            var doc = XDocument.Load(yol, LoadOptions.PreserveWhitespace);
            return Sar(doc, yol);
        }

        public static SeerXmlBelge Sar(XDocument doc, string kaynakYolu)
        {
            var belge = new SeerXmlBelge
            {
                Doc = doc,
                KaynakYolu = kaynakYolu,
                Tip = TipBelirle(doc),
            };

            string ad = null;
            if (doc.Root != null)
            {
                var da = doc.Root.Attribute("DosyaAdi");
                if (da != null) ad = da.Value;
            }
            // The name comes first from the root's DosyaAdi attribute, then from the path's file
            // name, then "(adsiz)". For example, attribute "  " with path "C:\x\a.xml" gives
            // "a.xml".
            if (string.IsNullOrWhiteSpace(ad) && !string.IsNullOrEmpty(kaynakYolu))
                ad = Path.GetFileName(kaynakYolu);
            belge.DosyaAdi = string.IsNullOrWhiteSpace(ad) ? "(adsiz)" : ad;
            return belge;
        }

        private static BelgeTipi TipBelirle(XDocument doc)
        {
            if (doc == null || doc.Root == null) return BelgeTipi.Bilinmiyor;
            // Matching on LocalName means a namespace on the root does not change the type.
            switch (doc.Root.Name.LocalName)
            {
                case "SolidWorksModel": return BelgeTipi.Parca;
                case "SolidWorksAssembly": return BelgeTipi.Montaj;
                case "DwgCikti": return BelgeTipi.Acinim;
                default: return BelgeTipi.Bilinmiyor;
            }
        }

        public string TipAdi
        {
            get
            {
                switch (Tip)
                {
                    case BelgeTipi.Parca: return "Parça";
                    case BelgeTipi.Montaj: return "Montaj";
                    case BelgeTipi.Acinim: return "Açınım";
                    default: return "Bilinmeyen";
                }
            }
        }

        public int SketchSayisi { get { return Say("Sketch"); } }
        public int SegmentSayisi { get { return Say("Segment"); } }
        public int UnsurSayisi { get { return Say("Feature"); } }
        public int MirrorSayisi { get { return Say("Mirror"); } }
        public int RefPlaneSayisi { get { return Say("RefPlane"); } }
        public int BilesenSayisi { get { return Say("Parca"); } }
        public int MateSayisi { get { return Say("Mate"); } }
        public int CokgenSayisi { get { return Say("Cokgen"); } }

        private int Say(string ad)
        {
            if (Doc == null || Doc.Root == null) return 0;
            // Counts matching elements at any depth, not only direct children.
            return Doc.Descendants(ad).Count();
        }

        public string MalzemeAdi
        {
            get
            {
                if (Doc == null || Doc.Root == null) return null;
                // Only the first Malzeme element is read, and the result is null if it or its
                // MalzemeAdi child is absent.
                var el = Doc.Descendants("Malzeme").FirstOrDefault();
                if (el == null) return null;
                var ad = el.Element("MalzemeAdi");
                return ad == null ? null : ad.Value;
            }
        }

        public string Ozet()
        {
            switch (Tip)
            {
                case BelgeTipi.Parca:
                    return string.Format("Parça  ·  {0} sketch  ·  {1} unsur  ·  {2} segment  ·  {3} aynalama  ·  {4} düzlem",
                        SketchSayisi, UnsurSayisi, SegmentSayisi, MirrorSayisi, RefPlaneSayisi);
                case BelgeTipi.Montaj:
                    return string.Format("Montaj  ·  {0} bileşen  ·  {1} ilişki",
                        BilesenSayisi, MateSayisi);
                case BelgeTipi.Acinim:
                    // Bend lines are Segment elements whose Constr attribute is "true" in any
                    // case. "TRUE" counts but "1" does not, and these segments are also included
                    // in the segment total.
                    int buklum = Doc == null ? 0 : Doc.Descendants("Segment")
                        .Count(s => { var a = s.Attribute("Constr"); return a != null && string.Equals(a.Value, "true", StringComparison.OrdinalIgnoreCase); });
                    return string.Format("Açınım  ·  {0} segment  ·  {1} büküm çizgisi  ·  {2} çokgen",
                        SegmentSayisi, buklum, CokgenSayisi);
                default:
                    // The root name is shown to identify an unrecognized schema, or "?" when there
                    // is no root.
                    string kok = Doc != null && Doc.Root != null ? Doc.Root.Name.LocalName : "?";
                    return "Bilinmeyen şema  ·  kök eleman: <" + kok + ">";
            }
        }

        public bool BilesenYoluVarMi
        {
            // True if any CompName element exists anywhere, whatever the Tip.
            get { return Doc != null && Doc.Descendants("CompName").Any(); }
        }
    }
}
