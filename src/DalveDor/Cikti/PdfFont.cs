/*
 * Reads a TrueType file into memory and parses what PDF text output needs: units per em, ascender
 * and descender, bounding box, advance widths, the embedding flag and the Unicode-to-glyph map. It
 * can also rebuild a smaller font that holds only the glyphs actually used. Text is measured and
 * encoded through Gid, which records each glyph it hands out in Kullanilan. AltKume and
 * AltKumeEtiketi read that record, so they only cover text already passed through Gid or
 * MetinGenisligi. VarsayilanBul picks the first font from a fixed list of system files that loads
 * and allows embedding. Every read is big-endian, through U16, S16 and U32 over Ham.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DalveDor.Cikti
{
    /// <summary>
    /// PDF çıktısı için TrueType fontu: okur, gömülür ve PDF'in String nesnesindeki
    /// karakterlere birebir gerçek glif dizini (GID) olarak yazılır. O yüzden "Encoding"
    /// eksik olsa da ö/ü/ı/ç/ğ/ş BOZULMAZ.
    /// Önce Arial denenir; bulunamaz ya da gömülemezse Tahoma/Verdana/Segoe UI/Calibri'ye düşer.
    /// </summary>
    internal sealed class PdfFont
    {
        /// <summary>
        /// The parsed fields, _cmap, _genislik and every offset used by AltKume all refer to these
        /// bytes.
        /// </summary>
        public byte[] Ham;                  // tüm sfnt dosyası (tam font — yedek olarak)
        /// <summary>
        /// Yukle replaces this with the file name without extension, so the default only survives
        /// on an instance built some other way.
        /// </summary>
        public string TabanAd = "Arial";    // BaseFont adı
        /// <summary>
        /// Coz resets a zero value read from head to 1000, so Genislik can always divide by it.
        /// </summary>
        public int BirimEm = 1000;          // unitsPerEm (head)
        public short Ust, Alt;              // hhea ascender/descender
        public short MinX, MinY, MaxX, MaxY; // head bounding box
        /// <summary>
        /// Coz sets this to false only when the OS/2 table exists and has bit 0x0002 set; a font
        /// without OS/2 stays embeddable.
        /// </summary>
        public bool GommeIzniVar = true;    // fsType biti — gömme yasaksa başka font seçilecek

        // ---- Alt küme: PDF yalnız ihtiyaç duyduğu glifleri alır ----
        private readonly Dictionary<int, int> _cmap = new Dictionary<int, int>(); // unicode → gid
        /// <summary>
        /// Gid fills this as a side effect. The sorted keys let AltKume and AltKumeEtiketi walk
        /// glyph ids in ascending order.
        /// </summary>
        public readonly SortedDictionary<int, int> Kullanilan = new SortedDictionary<int, int>(); // gid → unicode (ToUnicode için)
        /// <summary>
        /// Indexed by glyph id, in font design units. It stays null when hhea or hmtx is missing or
        /// numberOfHMetrics is zero.
        /// </summary>
        private ushort[] _genislik;          // glif başına ilerleme (design unit)

        /// <summary>TrueType dosyasını okur ve tablolarını çözer.</summary>
        public static PdfFont Yukle(string ttfYolu)
        {
            // Exceptions from reading the file or from Coz on malformed data propagate to the
            // caller.
            var f = new PdfFont { Ham = File.ReadAllBytes(ttfYolu),
                TabanAd = Path.GetFileNameWithoutExtension(ttfYolu) };
            f.Coz();
            return f;
        }

        /// <summary>
        /// Tries each listed file in the system fonts folder in order and returns the first one
        /// that parses and permits embedding. A null result means none worked. hata keeps the last
        /// skip reason even when a later file succeeds.
        /// </summary>
        public static PdfFont VarsayilanBul(out string hata)
        {
            hata = null;
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string[] aileler = { "arial.ttf", "tahoma.ttf", "verdana.ttf", "segoeui.ttf", "calibri.ttf" };
            foreach (var a in aileler)
            {
                string p = Path.Combine(dir, a);
                if (!File.Exists(p)) continue;
                try
                {
                    var f = Yukle(p);
                    // Gömme izni yoksa sıradakini dene
                    if (!f.GommeIzniVar) { hata = a + " gömmeye kapalı (fsType), sıradaki denendi."; continue; }
                    return f;
                }
                catch (Exception e) { hata = a + " okunamadı: " + e.Message; }
            }
            // hata can only still be null here when none of the listed files exist.
            if (hata == null) hata = "Sistemde gömülebilir TrueType font bulunamadı.";
            return null;
        }

        /// <summary>Karakter → gid. Kullanılan karakterleri toplar (ToUnicode CMap için).</summary>
        public int Gid(char c)
        {
            int gid;
            // Characters missing from the map return glyph 0 and are not recorded in Kullanilan.
            if (_cmap.TryGetValue(c, out gid))
            {
                // Only the first character that maps to a glyph is kept, so when two code points
                // share a glyph, the ToUnicode entry follows whichever was drawn first.
                if (!Kullanilan.ContainsKey(gid)) Kullanilan[gid] = c;
                return gid;
            }
            return 0;
        }

        public int Genislik(int gid)
        {
            // Without width data, every glyph counts as 500 per 1000 em.
            if (_genislik == null || _genislik.Length == 0) return 500;
            // Ids past the table reuse its last entry.
            int w = gid < _genislik.Length ? _genislik[gid] : _genislik[_genislik.Length - 1];
            // Scales to the PDF's 1000-unit glyph space. For example, an advance of 1229 in a
            // 2048-unit em gives round(600.09) = 600.
            return (int)Math.Round((double)w * 1000.0 / BirimEm);
        }

        /// <summary>
        /// Sums the 1000-unit widths and scales them by punto, so 600 + 556 at punto 10 gives
        /// 11.56. Every character goes through Gid, so measuring text also marks its glyphs as
        /// used.
        /// </summary>
        public double MetinGenisligi(string metin, double punto)
        {
            double g = 0;
            foreach (char c in metin) g += Genislik(Gid(c));
            return g * punto / 1000.0;
        }

        private void Coz()
        {
            // numTables sits at offset 4 of the sfnt header. Each 16-byte directory record from
            // offset 12 holds tag, checksum, offset and length; only offset and length are kept.
            int n = U16(4);
            var dir = new Dictionary<string, int[]>();
            for (int i = 0; i < n; i++)
            {
                int r = 12 + i * 16;
                string tag = ((char)Ham[r]).ToString() + (char)Ham[r + 1] + (char)Ham[r + 2] + (char)Ham[r + 3];
                dir[tag] = new int[] { (int)U32(r + 8), (int)U32(r + 12) };
            }
            int[] head, hhea, hmtx, cmap;
            if (dir.TryGetValue("head", out head))
            {
                // unitsPerEm is at head offset 18, and xMin, yMin, xMax, yMax are at offsets 36 to
                // 42.
                BirimEm = U16(head[0] + 18);
                MinX = S16(head[0] + 36); MinY = S16(head[0] + 38);
                MaxX = S16(head[0] + 40); MaxY = S16(head[0] + 42);
            }
            if (BirimEm <= 0) BirimEm = 1000;
            int hmetrikSay = 0, glifSay = 0;
            if (dir.TryGetValue("hhea", out hhea))
            {
                Ust = S16(hhea[0] + 4);
                Alt = S16(hhea[0] + 6);
                // numberOfHMetrics tells how many full advance and side-bearing pairs hmtx holds.
                hmetrikSay = U16(hhea[0] + 34);
            }
            int[] maxp;
            // numGlyphs from maxp offset 4; it stays 0 without maxp, in which case the width table
            // covers only hmetrikSay glyphs.
            if (dir.TryGetValue("maxp", out maxp)) glifSay = U16(maxp[0] + 4);
            if (dir.TryGetValue("hmtx", out hmtx) && hmetrikSay > 0)
            {
                // The table covers every glyph. Entries past numberOfHMetrics repeat the last
                // listed advance, because hmtx stores advances only for the first hmetrikSay
                // glyphs.
                int m = Math.Max(glifSay, hmetrikSay);
                _genislik = new ushort[m];
                ushort son = 500;
                for (int i = 0; i < m; i++)
                {
                    // Each long metric is 4 bytes with the advance first, so only every fourth
                    // byte pair is read.
                    if (i < hmetrikSay) son = (ushort)U16(hmtx[0] + i * 4);
                    _genislik[i] = son;
                }
            }
            // OS/2 fsType: gömme izni
            int[] os2;
            if (dir.TryGetValue("OS/2", out os2))
            {
                int fsType = U16(os2[0] + 8);
                // Other fsType bits, such as preview-and-print or editable embedding, are not
                // checked.
                GommeIzniVar = (fsType & 0x0002) == 0; // Restricted License bit — set ise gömülemez
            }
            // The cmap is parsed last, and only when present; without it every Gid call returns 0.
            if (dir.TryGetValue("cmap", out cmap)) CmapCoz(cmap[0]);
        }

        private void CmapCoz(int cmapOfs)
        {
            // The encoding record count is at cmap offset 2. Each 8-byte record gives platform id,
            // encoding id and a subtable offset relative to the cmap start.
            int say = U16(cmapOfs + 2);
            // En iyi alt tabloyu seç: 3-10 (Windows Unicode tam) > 3-1 (Windows Unicode BMP) > 0-* (Unicode)
            int sec = -1, en = -1;
            for (int i = 0; i < say; i++)
            {
                int r = cmapOfs + 4 + i * 8;
                int pid = U16(r), eid = U16(r + 2), ofs = (int)U32(r + 4);
                // Ranks (3,10) as 3, (3,1) as 2, platform 0 as 1 and everything else as 0. The
                // strict comparison keeps the first record of the best rank. Rank 0 still beats
                // the initial -1, so any font with at least one record gets a subtable chosen.
                int sira = (pid == 3 && eid == 10) ? 3 : (pid == 3 && eid == 1) ? 2 : (pid == 0) ? 1 : 0;
                if (sira > en) { en = sira; sec = cmapOfs + ofs; }
            }
            if (sec < 0) return;
            int fmt = U16(sec);
            // Only formats 4 and 12 are read; any other format leaves the map empty.
            if (fmt == 4) Format4(sec);
            else if (fmt == 12) Format12(sec);
        }

        private void Format4(int t)
        {
            // segCountX2 is at offset 6. endCode starts at 14, followed by a 2-byte pad, then
            // startCode, idDelta and idRangeOffset, each segCountX2 bytes long.
            int segx2 = U16(t + 6);
            int seg = segx2 / 2;
            int bitis = t + 14, baslangic = bitis + segx2 + 2, delta = baslangic + segx2, aralik = delta + segx2;
            for (int i = 0; i < seg; i++)
            {
                int j = U16(bitis + i * 2), k = U16(baslangic + i * 2), d = S16(delta + i * 2), r = U16(aralik + i * 2);
                // Segments whose start is past their end are skipped.
                if (k > j) continue;
                for (int c = k; c <= j; c++)
                {
                    // 0xFFFF is the code of the closing segment and is never mapped.
                    if (c == 0xFFFF) break;
                    int gid;
                    // With idRangeOffset 0, the glyph is the code plus delta modulo 65536. For
                    // example, code 0x41 with delta -29 gives glyph 36.
                    if (r == 0) gid = (c + d) & 0xFFFF;
                    else
                    {
                        // Otherwise idRangeOffset is a byte distance from its own slot into
                        // glyphIdArray. The delta is added only to a nonzero value found there.
                        int konum = aralik + i * 2 + r + (c - k) * 2;
                        // Addresses past the end of the file are skipped for that code.
                        if (konum + 1 >= Ham.Length) continue;
                        gid = U16(konum);
                        if (gid != 0) gid = (gid + d) & 0xFFFF;
                    }
                    // Glyph 0 is not stored, and a code already mapped by an earlier segment keeps
                    // its first glyph.
                    if (gid != 0 && !_cmap.ContainsKey(c)) _cmap[c] = gid;
                }
            }
        }

        private void Format12(int t)
        {
            // numGroups is at offset 12, and 12-byte groups start at offset 16. Each group holds a
            // start code, an end code and a start glyph.
            int gruplar = (int)U32(t + 12);
            for (int i = 0; i < gruplar; i++)
            {
                int r = t + 16 + i * 12;
                uint bas = U32(r), bit = U32(r + 4), gid0 = U32(r + 8);
                // Groups spanning more than 65537 codes are skipped. Because the subtraction is
                // unsigned, this also skips groups whose end is below their start.
                if (bit - bas > 0x10000) continue;
                for (uint c = bas; c <= bit; c++)
                {
                    // Only codes up to 0xFFFF are stored, since Gid looks up a single char.
                    if (c > 0xFFFF) break;
                    int key = (int)c;
                    if (!_cmap.ContainsKey(key)) _cmap[key] = (int)(gid0 + (c - bas));
                }
            }
        }

        /// <summary>Kullanılan glifleri içeren TrueType dosyası kurar: composite ise öğeleri de alır,
        /// loca/glyf yeniden kurulur, cmap/post/name gibi tablolar atılır.
        /// Başarısız olursa null — çağıran tam fonta düşer.</summary>
        public byte[] AltKume(out string not)
        {
            // Every glyph id keeps its position and only the outlines are dropped, so glyph ids
            // already written into the PDF stay valid without renumbering.
            not = null;
            byte[] sonuc = null;
            try
            {
                int dirSay = U16(4);
                var dir = new Dictionary<string, int[]>();
                for (int i = 0; i < dirSay; i++)
                {
                    int r = 12 + i * 16;
                    string etiket = ((char)Ham[r]).ToString() + (char)Ham[r + 1] + (char)Ham[r + 2] + (char)Ham[r + 3];
                    dir[etiket] = new int[] { (int)U32(r + 8), (int)U32(r + 12) };
                }
                int[] head, maxp, loca, glyf;
                if (!dir.TryGetValue("head", out head) || !dir.TryGetValue("maxp", out maxp) ||
                    !dir.TryGetValue("loca", out loca) || !dir.TryGetValue("glyf", out glyf) ||
                    !dir.ContainsKey("hhea") || !dir.ContainsKey("hmtx"))
                { not = "zorunlu tablo eksik (head/maxp/loca/glyf/hhea/hmtx)"; return null; }

                int glifSay = U16(maxp[0] + 4);
                // indexToLocFormat at head offset 50. Format 0 stores offsets halved as 16-bit
                // values, which is why they are doubled.
                bool kisalt = S16(head[0] + 50) == 0; // indexToLocFormat
                // Holds glifSay + 1 entries, so konum[g + 1] - konum[g] is the byte length of
                // glyph g.
                int[] konum = new int[glifSay + 1];
                for (int i = 0; i <= glifSay; i++)
                    konum[i] = kisalt ? U16(loca[0] + i * 2) * 2 : (int)U32(loca[0] + i * 4);

                // Gerekli glifler: 0, kullanılanlar + composite öğeleri (kök dahil)
                var gerekli = new HashSet<int> { 0 };
                var yigin = new Stack<int>();
                foreach (int g in Kullanilan.Keys)
                    if (g > 0 && g < glifSay && gerekli.Add(g)) yigin.Push(g);
                while (yigin.Count > 0)
                {
                    int g = yigin.Pop();
                    int gofs = glyf[0] + konum[g];
                    // A glyph shorter than the 10-byte header, including an empty one, cannot be
                    // composite.
                    if (konum[g + 1] - konum[g] < 10) continue;
                    int kutuSay = S16(gofs);
                    // A non-negative contour count marks a simple glyph, which references no
                    // others.
                    if (kutuSay >= 0) continue;
                    // Component records follow the 10-byte header. Each has flags and a glyph id,
                    // then arguments (words when bit 0 is set, bytes otherwise), then an optional
                    // transform.
                    int p = gofs + 10;
                    int bayrak;
                    do
                    {
                        bayrak = U16(p);
                        int alt = U16(p + 2);
                        // Components go back on the stack, so components of nested composites are
                        // also collected.
                        if (alt < glifSay && gerekli.Add(alt)) yigin.Push(alt);
                        p += 4;                                  // bayrak + alt gid
                        p += (bayrak & 1) != 0 ? 4 : 2;          // argümanlar
                        if ((bayrak & 0x0008) != 0) p += 2;      // WE_HAVE_A_SCALE
                        else if ((bayrak & 0x0040) != 0) p += 4; // X/Y_SCALE
                        else if ((bayrak & 0x0080) != 0) p += 8; // 2x2
                    } while ((bayrak & 0x0020) != 0);            // MORE_COMPONENTS
                }

                // glyf'i baştan kur (gid sırası korunur, kullanılmayan glifler boş kalır)
                var glyfBuf = new MemoryStream();
                // The new loca always uses 4-byte offsets, matching the indexToLocFormat of 1
                // written into head below.
                byte[] loca2 = new byte[(glifSay + 1) * 4];
                for (int g = 0; g < glifSay; g++)
                {
                    YazU32(loca2, g * 4, (uint)glyfBuf.Length);
                    int uzun = konum[g + 1] - konum[g];
                    // A skipped glyph gets zero length, because its loca entry equals the next
                    // one.
                    if (gerekli.Contains(g) && uzun > 0)
                    {
                        glyfBuf.Write(Ham, glyf[0] + konum[g], uzun);
                        while (glyfBuf.Length % 4 != 0) glyfBuf.WriteByte(0);
                    }
                }
                // The closing entry marks the end of the last glyph.
                YazU32(loca2, glifSay * 4, (uint)glyfBuf.Length);

                // head: checkSumAdjustment sıfırlanır, indexToLocFormat=1 (uzun loca)
                var headYeni = new byte[head[1]]; Buffer.BlockCopy(Ham, head[0], headYeni, 0, head[1]);
                // Zeroed before any checksum is taken, as the TrueType checksum rule requires.
                headYeni[8] = headYeni[9] = headYeni[10] = headYeni[11] = 0; // CheckSumAdjustment yeniden hesaplanacak
                headYeni[50] = 0; headYeni[51] = 1;

                // Ordinal order sorts tags bytewise, which the table directory needs for binary
                // search. For example, 'OS/2' sorts before 'cvt ' because uppercase letters come
                // first.
                var tablolar = new SortedDictionary<string, byte[]>(System.StringComparer.Ordinal);
                tablolar["head"] = headYeni;
                tablolar["loca"] = loca2;
                tablolar["glyf"] = glyfBuf.ToArray();
                // Each listed table is copied unchanged when present; every table not named here,
                // such as cmap, name or post, is left out.
                foreach (var basarakKopyala in new[] { "hhea", "hmtx", "maxp", "cvt ", "fpgm", "prep", "OS/2" })
                {
                    int[] de;
                    if (!dir.TryGetValue(basarakKopyala, out de)) continue;
                    var ic = new byte[de[1]]; Buffer.BlockCopy(Ham, de[0], ic, 0, de[1]);
                    tablolar[basarakKopyala] = ic;
                }
                // Sıralı dizin: scaler + power-of-two arama parametreleri
                int n = tablolar.Count, kuvvet = 1, log2 = 0;
                // Finds the largest power of two not above n. For n = 10 this gives kuvvet 8, log2
                // 3, searchRange 128 and rangeShift 32.
                while (kuvvet * 2 <= n) { kuvvet *= 2; log2++; }
                var ciket = new byte[12 + n * 16];
                // Version 1.0 marks a font with TrueType outlines.
                YazU32(ciket, 0, 0x00010000);
                YazU16(ciket, 4, (ushort)n);
                YazU16(ciket, 6, (ushort)(kuvvet * 16));
                YazU16(ciket, 8, (ushort)log2);
                YazU16(ciket, 10, (ushort)(n * 16 - kuvvet * 16));
                var veri = new MemoryStream();
                int sira = 0, headAdresi = -1;
                foreach (var kv in tablolar)
                {
                    byte[] icerik = kv.Value;
                    int dizinR = 12 + sira * 16;
                    for (int i = 0; i < 4; i++) ciket[dizinR + i] = (byte)kv.Key[i];
                    // The checksum covers the unpadded content; Saglama zero-fills the last
                    // partial word, so the result matches the padded form.
                    YazU32(ciket, dizinR + 4, Saglama(icerik, 0, icerik.Length));
                    // Offsets count from the file start. The directory is 12 + 16n bytes and every
                    // table is padded, so each table starts on a 4-byte boundary.
                    int adres = ciket.Length + (int)veri.Length;
                    if (kv.Key == "head") headAdresi = adres;
                    YazU32(ciket, dizinR + 8, (uint)adres);
                    YazU32(ciket, dizinR + 12, (uint)icerik.Length);
                    veri.Write(icerik, 0, icerik.Length);
                    for (int d = 0, pad = (4 - icerik.Length % 4) % 4; d < pad; d++) veri.WriteByte(0);
                    sira++;
                }
                sonuc = new byte[ciket.Length + veri.Length];
                Buffer.BlockCopy(ciket, 0, sonuc, 0, ciket.Length);
                // GetBuffer may be longer than the stream, so only veri.Length bytes are copied.
                Buffer.BlockCopy(veri.GetBuffer(), 0, sonuc, ciket.Length, (int)veri.Length);
                // head.CheckSumAdjustment = 0xB1B0AFBA - toplam sağlaması
                YazU32(sonuc, headAdresi + 8, 0xB1B0AFBA - Saglama(sonuc, 0, sonuc.Length));
                not = string.Format(CultureInfo.InvariantCulture, "font alt kümesi: {0} glif, {1} tablo, {2:N0} → {3:N0} B",
                    gerekli.Count, n, Ham.Length, sonuc.Length);
            }
            catch (Exception e)
            {
                // Any exception ends here, for example an index past the array on a malformed
                // font.
                not = "font alt kümesi üretilemedi, tam font gömüldü: " + e.Message;
                sonuc = null;
            }
            return sonuc;
        }

        /// <summary>Kullanılan glif kümesinden türetilen altı harflik alt küme öneki.</summary>
        public string AltKumeEtiketi()
        {
            // The tag depends only on the set of used glyph ids, so the same set always yields the
            // same six letters.
            uint h = 2166136261u; // FNV-1a — kullanılan glif kümesine bağlı
            foreach (int g in Kullanilan.Keys) h = (h ^ (uint)g) * 16777619u;
            var sb = new System.Text.StringBuilder();
            // Takes six base-26 digits of the hash, least significant first, each as an uppercase
            // letter.
            for (int i = 0; i < 6; i++) { sb.Append((char)('A' + h % 26)); h /= 26; }
            return sb.ToString();
        }

        /// <summary>
        /// Sums the data as big-endian 32-bit words, with overflow wrapping and a zero-filled final
        /// partial word; this is the TrueType table checksum.
        /// </summary>
        private static uint Saglama(byte[] b, int bas, int uz)
        {
            uint sum = 0;
            for (int i = 0; i < uz; i += 4)
            {
                uint x = 0;
                for (int k = 0; k < 4; k++) x = (x << 8) | (i + k < uz ? b[bas + i + k] : (byte)0);
                sum += x;
            }
            return sum;
        }
        private static void YazU16(byte[] b, int p, int v) { b[p] = (byte)(v >> 8); b[p + 1] = (byte)v; }
        private static void YazU32(byte[] b, int p, uint v)
        {
            b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v;
        }
        /// <summary>
        /// Reads past the end of Ham throw, which AltKume catches but Coz lets through to Yukle's
        /// caller.
        /// </summary>
        private int U16(int p) { return (Ham[p] << 8) | Ham[p + 1]; }
        private short S16(int p) { return (short)((Ham[p] << 8) | Ham[p + 1]); }
        private uint U32(int p) { return ((uint)Ham[p] << 24) | ((uint)Ham[p + 1] << 16) | ((uint)Ham[p + 2] << 8) | Ham[p + 3]; }
    }
}
