/*
 * Builds a multi-page PDF in memory and writes it to a file. Callers open a page with SayfaAc;
 * drawing and text calls in millimetres then append PDF content operators to that page's buffer.
 * Kaydet(string) turns everything into numbered objects, an xref table and a trailer. Text is
 * written either as hex glyph ids for an embedded TrueType font, with width and ToUnicode data
 * built from Font.Kullanilan, or, when no font was found, as ASCII-reduced Helvetica strings.
 * Content streams and the font program are zlib-compressed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DalveDor.Cikti
{
    /// <summary>
    /// PDF yazıcı. Biçim: 1.4, sıkıştırılmış içerik akışı (FlateDecode — .NET'in DeflateStream'iyle),
    /// TTF gömülü Identity-H (CIDToGIDMap /Identity; çoklu sayfa aynı font nesnesini paylaşır).
    /// Sayfa özellikleri SayfaAc() ile ayarlanır; tüm çizimler aktif sayfaya gider. Birim: mm → pt
    /// (72pt/inç). Koordinat PDF standardı: orijin sayfa SOL ALT, Y yukarı.
    /// </summary>
    internal sealed class PdfYazici
    {
        /// <summary>
        /// 72 points per inch divided by 25.4 mm per inch, about 2.835; for example, 210 mm becomes
        /// 595.28 pt.
        /// </summary>
        public const double MmPt = 72.0 / 25.4;
        /// <summary>
        /// Holds the page size in points and that page's uncompressed content operators, which
        /// Kaydet compresses at save time.
        /// </summary>
        private sealed class Sayfa { public double GenPt, YukPt; public readonly StringBuilder Icerik = new StringBuilder(32 * 1024); }
        private readonly List<Sayfa> _sayfalar = new List<Sayfa>();
        /// <summary>
        /// This stays null until the first SayfaAc, and Y silently drops any drawing call made
        /// before then.
        /// </summary>
        private Sayfa _s;                              // aktif sayfa
        /// <summary>
        /// MetinGovdesi reads this at each text call, and Kaydet reads it again at save time.
        /// Replacing it after text has been drawn would mix hex CID bodies and literal strings
        /// under the same /F1.
        /// </summary>
        public PdfFont Font;                           // null ⇒ ASCII'ye indirgenmiş Helvetica yedek
        public string FontUyarisi;
        /// <summary>
        /// Set by Kaydet from the out value of Font.AltKume, so it only changes when a font is
        /// embedded.
        /// </summary>
        public string FontNotu;
        public PdfYazici()
        {
            // The warning text from VarsayilanBul is kept only when no font is returned.
            string uyari; Font = PdfFont.VarsayilanBul(out uyari);
            if (Font == null) FontUyarisi = uyari + " Metinler ASCII'ye çevrildi.";
        }
        public int SayfaSayisi { get { return _sayfalar.Count; } }

        /// <summary>Yeni sayfa aç (mm). Sonraki tüm çizimler bu sayfaya gider.</summary>
        public void SayfaAc(double genMm, double yukMm) { _s = new Sayfa { GenPt = genMm * MmPt, YukPt = yukMm * MmPt }; _sayfalar.Add(_s); }

        #region Grafik komutları (mm)
        /// <summary>
        /// The width is given in mm and converted to points for the "w" operator.
        /// </summary>
        public void CizgiKalinligi(double mm) { Y(F(mm * MmPt) + " w"); }
        /// <summary>
        /// "RG" sets the stroke colour in DeviceRGB, with each component from 0 to 1. DolguRengi
        /// sets the fill colour the same way with "rg".
        /// </summary>
        public void Renk(double r, double g, double b) { Y(F(r) + " " + F(g) + " " + F(b) + " RG"); }
        public void DolguRengi(double r, double g, double b) { Y(F(r) + " " + F(g) + " " + F(b) + " rg"); }
        public void Kesikli(double cizgiMm, double bosMm)
        {
            // A zero or negative dash length resets to a solid line with an empty dash array.
            // Otherwise the dash and gap are written in points with phase 0.
            if (cizgiMm <= 0) Y("[] 0 d");
            else Y("[" + F(cizgiMm * MmPt) + " " + F(bosMm * MmPt) + "] 0 d");
        }
        /// <summary>Grafik durumunu yığına kaydet/geri yükle ("q"/"Q") — döndürülmüş metnin grafiğe sızmasını önler.</summary>
        public void Kaydet() { Y("q"); }
        /// <summary>
        /// Pops the graphics state pushed by the matching Kaydet(), restoring colour, width, dash,
        /// clip and text matrix changes made in between.
        /// </summary>
        public void GeriYukle() { Y("Q"); }
        /// <summary>
        /// Sonraki çizimleri kırp: yalnızca (xMm,yMm)-(xMm+genMm,yMm+yukMm) dikdörtgen alanı görünür
        /// olur ("W n" — yol, görünmeyen bir dikdörtgenle kırpma bölgesi olarak ayarlanır).
        /// Durum q/Q ile sarmalanmalıdır.
        /// </summary>
        public void Kirp(double xMm, double yMm, double genMm, double yukMm)
        { Y(F(xMm * MmPt) + " " + F(yMm * MmPt) + " " + F(genMm * MmPt) + " " + F(yukMm * MmPt) + " re W n"); }
        /// <summary>
        /// "m" moves to the start, "l" adds the segment, and "S" strokes it with the current stroke
        /// colour and width.
        /// </summary>
        public void Cizgi(double x1, double y1, double x2, double y2)
        { Y(P(x1, y1) + " m " + P(x2, y2) + " l S"); }
        /// <summary>
        /// "re" takes the lower-left corner plus width and height. "f" fills with the fill colour,
        /// while "S" strokes the outline.
        /// </summary>
        public void Dikdortgen(double x, double y, double gen, double yuk, bool doldur)
        { Y(P(x, y) + " " + F(gen * MmPt) + " " + F(yuk * MmPt) + " re " + (doldur ? "f" : "S")); }
        /// <summary>
        /// A full circle drawn as a 0–360° arc, so it is only stroked and never filled.
        /// </summary>
        public void Daire(double cx, double cy, double r) { Yay(cx, cy, r, 0, 360); }
        /// <summary>Çokgen (kapalı kontur) — koordinatlar mm, köşeler düz doğrularla birleştirilir.</summary>
        public void Poligon(IList<double[]> noktalar, bool doldur, bool ciz)
        {
            // Fewer than three points, or neither filling nor stroking requested, produces
            // nothing.
            if (noktalar == null || noktalar.Count < 3 || (!doldur && !ciz)) return;
            var sb = new StringBuilder();
            sb.Append(P(noktalar[0][0], noktalar[0][1])).Append(" m ");
            for (int i = 1; i < noktalar.Count; i++) sb.Append(P(noktalar[i][0], noktalar[i][1])).Append(" l ");
            // "h" closes the contour back to the first point. "B" fills and strokes, "f" only
            // fills, and "S" only strokes.
            sb.Append("h ").Append(doldur && ciz ? "B" : doldur ? "f" : "S");
            Y(sb.ToString());
        }
        public void Yay(double cx, double cy, double r, double basDeg, double bitDeg)
        {
            // Angles are converted to radians. Delta is forced positive, so the arc always runs
            // counter-clockwise: 300°→30° gives 90°, and equal start and end angles give a full
            // circle.
            double bas = basDeg * Math.PI / 180, son = bitDeg * Math.PI / 180, delta = son - bas;
            while (delta <= 0) delta += 2 * Math.PI;
            // Spans of 360° or more are clamped to one turn; for example, 0→720 would otherwise
            // give 4π.
            if (Math.Abs(bitDeg - basDeg) >= 360) delta = 2 * Math.PI;
            // The arc is split into pieces of at most 90° so each cubic stays close to the circle.
            // A 360° arc gives 4 pieces, and 100° gives 2 pieces of 50°.
            int parca = Math.Max(1, (int)Math.Ceiling(delta / (Math.PI / 2)));
            // k = 4/3·tan(θ/4) is the usual control-point distance factor for a circular arc as a
            // Bézier; for θ = 90° it is about 0.5523.
            double dt = delta / parca, k = 4.0 / 3.0 * Math.Tan(dt / 4);
            double t = bas;
            Y(P(cx + r * Math.Cos(t), cy + r * Math.Sin(t)) + " m");
            for (int i = 0; i < parca; i++)
            {
                double t1 = t + dt;
                double x0 = cx + r * Math.Cos(t), y0 = cy + r * Math.Sin(t);
                double x3 = cx + r * Math.Cos(t1), y3 = cy + r * Math.Sin(t1);
                // The first control point lies k·r along the tangent at t, which points in the
                // direction (−sin t, cos t).
                double x1 = x0 - k * r * Math.Sin(t), y1 = y0 + k * r * Math.Cos(t);
                // The second control point lies k·r back along the tangent at t1, so consecutive
                // pieces join smoothly.
                double x2 = x3 + k * r * Math.Sin(t1), y2 = y3 - k * r * Math.Cos(t1);
                Y(P(x1, y1) + " " + P(x2, y2) + " " + P(x3, y3) + " c");
                t = t1;
            }
            // The path is only stroked and not closed, so a partial arc does not get a chord.
            Y("S");
        }
        /// <summary>Yatay metin; (xMm, yMm) taban çizgisinin başlangıcıdır.</summary>
        public void Metin(double xMm, double yMm, string metin, double punto)
        {
            if (string.IsNullOrEmpty(metin)) return;
            // "Td" sets the baseline start in points inside a BT/ET text object. /F1 resolves to
            // whichever font object Kaydet writes.
            Y("BT /F1 " + F(punto) + " Tf " + P(xMm, yMm) + " Td " + MetinGovdesi(metin) + " Tj ET");
        }
        /// <summary>Yukarı doğru okunan, 90 derece döndürülmüş metin.</summary>
        public void MetinDikey(double xMm, double yMm, string metin, double punto)
        {
            if (string.IsNullOrEmpty(metin)) return;
            // The text matrix [0 1 −1 0 x y] rotates the glyphs 90° counter-clockwise around (x,
            // y), so the line reads bottom to top.
            Y("BT /F1 " + F(punto) + " Tf 0 1 -1 0 " + P(xMm, yMm) + " Tm " + MetinGovdesi(metin) + " Tj ET");
        }
        public void MetinOrta(double merkezXMm, double yMm, string metin, double punto)
        {
            if (string.IsNullOrEmpty(metin)) return;
            // Olc returns points, so the width is divided by MmPt and halved. A width of 28.35 pt
            // is 10 mm, so centring on 50 mm starts the text at 45 mm. Without a font, the width
            // is estimated as half the punto per character.
            double g = Olc(metin, punto); Metin(merkezXMm - g / MmPt / 2, yMm, metin, punto);
        }
        public void MetinSag(double sagXMm, double yMm, string metin, double punto)
        {
            if (string.IsNullOrEmpty(metin)) return;
            // Right alignment starts the text one full measured width left of the given edge.
            double g = Olc(metin, punto); Metin(sagXMm - g / MmPt, yMm, metin, punto);
        }
        /// <summary>Metnin punto büyüklüğünde yaklaşık genişliği (PDF pt).</summary>
        public double Olc(string metin, double punto)
        { return Font != null ? Font.MetinGenisligi(metin, punto) : (metin ?? "").Length * punto * 0.5; }
        #endregion

        /// <summary>"Tj" metin gövdesi: (literal) yedek Helvetica'da, <HHHH> CID gövdesi gömülü fontta.</summary>
        private string MetinGovdesi(string metin)
        {
            // In the fallback path, text becomes a PDF literal string in WinAnsi after Turkish
            // letters are reduced to ASCII.
            if (Font == null)
            {
                var sb = new StringBuilder("(");
                string a = AsciiyeCevir(metin);
                foreach (char ch in a)
                {
                    // Parentheses and backslash are the characters that would end or break a
                    // literal string, so each one gets a backslash.
                    if (ch == '(' || ch == ')' || ch == '\\') sb.Append('\\');
                    sb.Append(ch);
                }
                return sb.Append(')').ToString();
            }
            var h = new StringBuilder("<");
            // Each char becomes four hex digits of its glyph id. Under Identity-H with CIDToGIDMap
            // /Identity, that two-byte code is both the CID and the GID.
            foreach (char ch in metin) h.Append(Font.Gid(ch).ToString("X4", CultureInfo.InvariantCulture));
            return h.Append('>').ToString();
        }

        /// <summary>Türkçe → ASCII (yedek Helvetica'nın WinAnsi'sinde Türkçe yok).</summary>
        public static string AsciiyeCevir(string s)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case 'ç': sb.Append('c'); break; case 'Ç': sb.Append('C'); break;
                    case 'ğ': sb.Append('g'); break; case 'Ğ': sb.Append('G'); break;
                    case 'ı': sb.Append('i'); break; case 'İ': sb.Append('I'); break;
                    case 'ö': sb.Append('o'); break; case 'Ö': sb.Append('O'); break;
                    case 'ş': sb.Append('s'); break; case 'Ş': sb.Append('S'); break;
                    case 'ü': sb.Append('u'); break; case 'Ü': sb.Append('U'); break;
                    case 'â': sb.Append('a'); break; case 'î': sb.Append('i'); break; case 'û': sb.Append('u'); break;
                    // Anything outside printable ASCII 32–126 becomes '?', including tabs and
                    // newlines.
                    default: sb.Append(ch < 32 || ch > 126 ? '?' : ch); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>PDF dosyasını yaz (klasör yoksa oluşturulur). Tüm sayfalar tek dosyada.</summary>
        public void Kaydet(string hedefYol)
        {
            string klasor = Path.GetDirectoryName(hedefYol);
            // GetDirectoryName returns an empty string for a bare file name, and then no folder is
            // created.
            if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
            var nesne = new List<byte[]>();
            // Appends an object body and returns its 1-based index, which is also its object
            // number because the write loop numbers objects by list position + 1.
            Func<string, int> nk = s => { nesne.Add(Latin1(s)); return nesne.Count; };
            bool gomulu = Font != null;
            int f1;
            // Nesne 1: Catalog, 2: Pages; ardından sayfa çiftleri (Page, Content), en sonda font nesneleri.
            // Page nesnelerindeki geçici font referansı font yazıldıktan sonra düzeltilir.
            int catalog = nk("<< /Type /Catalog /Pages 2 0 R >>");
            // Object 2 is a placeholder, filled after all pages are known. The number 2 is
            // hard-coded in the Catalog and in each page's /Parent.
            int pages = nk("");              // /Kids + /Count sayfaları üretince doldurulur
            var pageRefs = new List<int>();
            foreach (var sy in _sayfalar)
            {
                byte[] icBpt = Zlib(Latin1(sy.Icerik.ToString()));
                // The page takes number Count+1 and its content stream, added right after it,
                // takes Count+2.
                int akis = nesne.Count + 2;  // Page nesnesinden hemen sonra gelen içerik akışının numarası
                // The font reference is a placeholder (5 or 3) until f1 is known, and is rewritten
                // below.
                int pg = nk("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(sy.GenPt) + " " + F(sy.YukPt) + "] " +
                    "/Resources << /Font << /F1 " + (gomulu ? "5" : "3") + " 0 R >> >> /Contents " + akis + " 0 R >>");
                pageRefs.Add(pg);
                // /Length is the compressed byte count, which readers use to find "endstream".
                nesne.Add(Birlestir(Latin1("<< /Length " + icBpt.Length + " /Filter /FlateDecode >>\nstream\n"), icBpt, Latin1("\nendstream")));
            }
            if (gomulu)
            {
                // /W — yalnız kullanılan CID'ler: cid [genişlik(em)] …
                var w = new StringBuilder("[");
                // /W lists one width entry for each key of Font.Kullanilan. Other CIDs fall back
                // to /DW.
                foreach (var kv in Font.Kullanilan) w.Append(kv.Key).Append(" [").Append(Font.Genislik(kv.Key)).Append("] ");
                w.Append(']');
                // Alt küme (boyut için): kullanılan glifler; başarısızsa tam dosya.
                string adAdi;
                // AltKume returns null when no subset is produced, and then the whole font file
                // Font.Ham is embedded instead.
                byte[] altKume = Font.AltKume(out adAdi);
                bool altKumeli = altKume != null;
                if (altKume == null) altKume = Font.Ham;
                FontNotu = adAdi;
                // A subset font's name gets a tag plus "+" before the base name, as PDF requires
                // for embedded subsets.
                string tabanGommeli = (altKumeli ? Font.AltKumeEtiketi() + "+" : "") + Font.TabanAd;
                byte[] fzBpt = Zlib(altKume);
                int ff = nesne.Count + 1;
                // /Length is the compressed size and /Length1 is the uncompressed font program
                // size.
                nesne.Add(Birlestir(Latin1("<< /Length " + fzBpt.Length + " /Filter /FlateDecode /Length1 " + altKume.Length + " >>\nstream\n"),
                    fzBpt, Latin1("\nendstream")));
                // Font-unit metrics are scaled to the 1000-unit glyph space; for example, with
                // BirimEm 2048, MaxY 1900 scales to about 927. Flags 4 marks the font as symbolic.
                int fd = nk("<< /Type /FontDescriptor /FontName /" + tabanGommeli + " /Flags 4 /FontBBox [" +
                    (Font.MinX * 1000 / Font.BirimEm) + " " + (Font.MinY * 1000 / Font.BirimEm) + " " +
                    (Font.MaxX * 1000 / Font.BirimEm) + " " + (Font.MaxY * 1000 / Font.BirimEm) + "] /ItalicAngle 0 " +
                    "/Ascent " + (Font.Ust * 1000 / Font.BirimEm) + " /Descent " + (Font.Alt * 1000 / Font.BirimEm) +
                    " /CapHeight 700 /StemV 80 /FontFile2 " + ff + " 0 R >>");
                // /DW 1000 is the width for any CID not listed in /W.
                int cid = nk("<< /Type /Font /Subtype /CIDFontType2 /BaseFont /" + tabanGommeli + " " +
                    "/CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> " +
                    "/FontDescriptor " + fd + " 0 R /DW 1000 /W " + w + " /CIDToGIDMap /Identity >>");
                int tu = nk(ToUnicodeCMap());
                // The Type0 font is the one pages reference as /F1. Identity-H reads each two-byte
                // code straight as a CID.
                f1 = nk("<< /Type /Font /Subtype /Type0 /BaseFont /" + tabanGommeli + " /Encoding /Identity-H " +
                    "/DescendantFonts [" + cid + " 0 R] /ToUnicode " + tu + " 0 R >>");
            }
            else
            {
                // The fallback is a standard font that is not embedded, so it needs only this one
                // object.
                f1 = nk("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            }
            var kidsSb = new StringBuilder();
            foreach (int pg in pageRefs) kidsSb.Append(pg).Append(" 0 R ");
            // Now that all page object numbers exist, the /Pages placeholder is replaced with the
            // real tree.
            nesne[pages - 1] = Latin1("<< /Type /Pages /Count " + pageRefs.Count + " /Kids [" + kidsSb + "] >>");
            // Page nesnelerindeki font referansı f1 ile eşleşsin (her sayfa aynı fonta bakıyor)
            for (int i = 0; i < pageRefs.Count; i++)
            {
                // With one page and no font, f1 is 5, matching the placeholder: Catalog 1, Pages
                // 2, Page 3, content 4. With one page and an embedded font, the Type0 font is 9,
                // so "/F1 5 0 R" becomes "/F1 9 0 R".
                string pt = Encoding.GetEncoding("ISO-8859-1").GetString(nesne[pageRefs[i] - 1]);
                pt = pt.Replace("/F1 " + (gomulu ? "5" : "3") + " 0 R", "/F1 " + f1 + " 0 R");
                nesne[pageRefs[i] - 1] = Latin1(pt);
            }
            using (var fs = new FileStream(hedefYol, FileMode.Create, FileAccess.Write))
            {
                // The second header line holds bytes above 127, which marks the file as binary for
                // transfer tools.
                byte[] baslik = Latin1("%PDF-1.4\n%âãÏÓ\n");
                fs.Write(baslik, 0, baslik.Length);
                long poz = baslik.Length;
                // Index 0 is left unused, matching the free object 0 in the xref.
                var ofsetler = new long[nesne.Count + 1];
                for (int i = 0; i < nesne.Count; i++)
                {
                    // The byte offset of the "N 0 obj" line goes into the xref table.
                    ofsetler[i + 1] = poz;
                    byte[] bas = Latin1((i + 1) + " 0 obj\n"), son = Latin1("\nendobj\n");
                    fs.Write(bas, 0, bas.Length); poz += bas.Length;
                    fs.Write(nesne[i], 0, nesne[i].Length); poz += nesne[i].Length;
                    fs.Write(son, 0, son.Length); poz += son.Length;
                }
                long xrefPoz = poz;
                var sb = new StringBuilder();
                sb.Append("xref\n0 ").Append(nesne.Count + 1).Append('\n');
                // Object 0 heads the free list with generation 65535.
                sb.Append("0000000000 65535 f \n");
                // Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, "n",
                // then a space and newline.
                for (int i = 1; i <= nesne.Count; i++) sb.Append(ofsetler[i].ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                // /Size counts object 0 too, hence the +1.
                sb.Append("trailer\n<< /Size ").Append(nesne.Count + 1).Append(" /Root ").Append(catalog).Append(" 0 R >>\n");
                // startxref gives the byte offset of the "xref" keyword.
                sb.Append("startxref\n").Append(xrefPoz).Append("\n%%EOF\n");
                byte[] kuyruk = Latin1(sb.ToString());
                fs.Write(kuyruk, 0, kuyruk.Length);
            }
        }

        /// <summary>
        /// Builds an uncompressed ToUnicode stream that maps each Font.Kullanilan key (the CID) to
        /// its value (the Unicode code), so text can be copied and searched.
        /// </summary>
        private string ToUnicodeCMap()
        {
            var sb = new StringBuilder();
            sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
            sb.Append("/CMapName /SEER-Identity-H def\n/CMapType 2 def\n");
            sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> def\n");
            sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            var liste = new List<KeyValuePair<int, int>>(Font.Kullanilan);
            // Entries are written in bfchar blocks of at most 100, the CMap limit per block; 250
            // entries give blocks of 100, 100 and 50.
            for (int i = 0; i < liste.Count; i += 100)
            {
                int en = Math.Min(100, liste.Count - i);
                sb.Append(en).Append(" beginbfchar\n");
                for (int j = i; j < i + en; j++) sb.Append('<').Append(liste[j].Key.ToString("X4"))
                    .Append("> <").Append(liste[j].Value.ToString("X4")).Append(">\n");
                sb.Append("endbfchar\n");
            }
            sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend");
            string s = sb.ToString();
            // The string's length equals its byte count because the content is plain ASCII.
            return "<< /Length " + s.Length + " >>\nstream\n" + s + "\nendstream";
        }

        private void Y(string satir) { if (_s != null) _s.Icerik.Append(satir).Append('\n'); }
        /// <summary>
        /// Uses invariant culture and up to three decimals with no trailing zeros: 2.8346 gives
        /// "2.835" and 1.0 gives "1". A decimal comma would corrupt the operators.
        /// </summary>
        private static string F(double d) { return d.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string P(double xMm, double yMm) { return F(xMm * MmPt) + " " + F(yMm * MmPt); }
        private static byte[] Latin1(string s) { return Encoding.GetEncoding("ISO-8859-1").GetBytes(s); }

        /// <summary>Ham → zlib (CMF/FLG + DEFLATE + Adler-32). PDF FlateDecode bu biçimi okur.</summary>
        private static byte[] Zlib(byte[] ham)
        {
            var ms = new MemoryStream(ham.Length / 2 + 16);
            // The zlib header 0x78 0x9C declares deflate with a 32K window. DeflateStream writes
            // only the raw deflate data, so the header is added here.
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            // leaveOpen is true so ms stays usable after disposing the deflate stream, which
            // flushes its final block.
            using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, true)) ds.Write(ham, 0, ham.Length);
            uint a = 1, b = 0;
            // Adler-32 over the uncompressed bytes, modulo 65521, is appended big-endian as the
            // zlib trailer.
            foreach (byte c in ham) { a = (a + c) % 65521; b = (b + a) % 65521; }
            uint ad = (b << 16) | a;
            ms.WriteByte((byte)(ad >> 24)); ms.WriteByte((byte)(ad >> 16));
            ms.WriteByte((byte)(ad >> 8)); ms.WriteByte((byte)ad);
            return ms.ToArray();
        }
        private static byte[] Birlestir(params byte[][] parcalar)
        {
            // Concatenates the parts in order, used to wrap stream data between its dictionary
            // header and "endstream".
            int toplam = 0; foreach (var p in parcalar) toplam += p.Length;
            var sonuc = new byte[toplam]; int i = 0;
            foreach (var p in parcalar) { Buffer.BlockCopy(p, 0, sonuc, i, p.Length); i += p.Length; }
            return sonuc;
        }
    }
}
