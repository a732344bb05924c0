/*
 * Parses an ASCII DXF file into a DxfParca by reading group-code and value line pairs. Entities
 * are collected only between a code 2 ENTITIES and the next ENDSEC. Each entity's codes build up
 * in kod until the next code 0, when varligiBitir passes them to VarligiEkle. VarligiEkle sorts
 * lines into bend or cut lists by layer, adds circles and arcs as cut shapes, and gathers text.
 * Afterwards EtiketiCoz can take the part name, thickness and count from the first text containing
 * "|", and problems are recorded in Uyarilar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using DalveDor.Cekirdek;

namespace DalveDor.Cikti
{
    internal static class DxfOkuyucu
    {
        public static DxfParca Oku(string yol)
        {
            return Oku(yol, true);
        }

        public static DxfParca Oku(string yol, bool etiketBekle)
        {
            var parca = new DxfParca { Yol = yol, ParcaAdi = Path.GetFileNameWithoutExtension(yol) };
            string[] satirlar = File.ReadAllLines(yol, Encoding.Default);

            bool entities = false;
            string tip = null;
            var kod = new Dictionary<int, string>();

            List<string> metinler = new List<string>();
            StringBuilder metinParcalari = new StringBuilder();

            // The closure shares tip, kod and metinParcalari with the loop. It must run at every
            // code 0 and once after the loop, or the entity being built would be lost or merged
            // into the next one.
            Action varligiBitir = delegate
            {
                if (tip != null)
                    VarligiEkle(parca, tip, kod, metinler, metinParcalari.ToString());
                tip = null;
                kod.Clear();
                metinParcalari.Length = 0;
            };

            // Lines are consumed two at a time, so a pair whose code line is not an integer is
            // skipped as a whole and pairing stays aligned. A trailing odd line is ignored.
            for (int i = 0; i + 1 < satirlar.Length; i += 2)
            {
                int kodNo;
                if (!int.TryParse(satirlar[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out kodNo))
                    continue;
                string deger = satirlar[i + 1].Trim();

                if (kodNo == 0)
                {
                    varligiBitir();
                    if (deger == "SECTION")
                        continue;
                    if (deger == "ENDSEC")
                    { entities = false; continue; }
                    // Entity types are recorded only inside ENTITIES, so header, table and block
                    // content never reaches VarligiEkle.
                    if (entities)
                        tip = deger;
                    continue;
                }

                if (kodNo == 2 && deger == "ENTITIES")
                { entities = true; continue; }

                if (!entities || tip == null) continue;

                // Metin varlıklarında (TEXT/MTEXT) 1 ve 3 grup kodlu parçalar birleştirilir
                if ((kodNo == 1 || kodNo == 3) && (tip == "TEXT" || tip == "MTEXT"))
                    metinParcalari.Append(deger);

                // Only the first value of each group code is kept, and later repeats of the same
                // code within an entity are ignored.
                if (!kod.ContainsKey(kodNo))
                    kod[kodNo] = deger;
            }
            varligiBitir();

            if (etiketBekle) EtiketiCoz(parca, metinler);
            return parca;
        }

        private static void VarligiEkle(DxfParca p, string tip, Dictionary<int, string> kod, List<string> metinler, string metin)
        {
            string katman = Al(kod, 8, "");
            bool bukumKatmani = katman.StartsWith("BUKUM", StringComparison.OrdinalIgnoreCase);

            // Katman adından büküm yönü: "BUKUM", "BUKUM YUKARI", "BUKUM ASAGI"
            int katmanYon = 0;
            // Layer "BUKUM_YUKARI" strips to "YUKARI" and gives +1, "BUKUM-DOWN" gives -1, and a
            // plain "BUKUM" or an unknown suffix gives 0.
            if (bukumKatmani && katman.Length > "BUKUM".Length)
            {
                string sonek = katman.Substring("BUKUM".Length).TrimStart('-', '_', ' ').ToUpperInvariant();
                if (sonek.StartsWith("YUKARI") || sonek.StartsWith("UP")) katmanYon = +1;
                else if (sonek.StartsWith("ASAGI") || sonek.StartsWith("AŞAĞI") || sonek.StartsWith("DOWN")) katmanYon = -1;
            }

            // BILGI katmanındaki elemanlar kesim geometrisi değil, atlanmalı
            bool bilgiKatmani = string.Equals(katman, "BILGI", StringComparison.OrdinalIgnoreCase);
            // SAC_SINIRI = sacın dış sınır kutusu — kesim geometrisi değil
            bool sacSiniri = string.Equals(katman, "SAC_SINIRI", StringComparison.OrdinalIgnoreCase);

            switch (tip)
            {
                case "LINE":
                {
                    if (bilgiKatmani || sacSiniri) break;
                    var s = new DxfSekil
                    {
                        Tip = DxfTip.Cizgi,
                        X1 = D(kod, 10), Y1 = D(kod, 20), X2 = D(kod, 11), Y2 = D(kod, 21),
                        Bukum = bukumKatmani,
                        BukumYon = katmanYon,
                        Kaynak = "LINE@" + katman
                    };
                    (bukumKatmani ? p.Bukum : p.Kesim).Add(s);
                    break;
                }
                case "CIRCLE":
                {
                    if (bilgiKatmani || sacSiniri) break;
                    double r = D(kod, 40);
                    // A circle with zero or negative radius is warned about and not added at all.
                    if (r <= 0)
                    { p.Uyarilar.Add("CIRCLE yarıçapı geçersiz: " + r.ToString("0.###", CultureInfo.InvariantCulture)); break; }
                    var s = new DxfSekil
                    {
                        Tip = DxfTip.Daire,
                        Cx = D(kod, 10), Cy = D(kod, 20), R = r,
                        Bukum = bukumKatmani,
                        Kaynak = "CIRCLE@" + katman
                    };
                    if (bukumKatmani)
                        p.Uyarilar.Add("BUKUM katmanında CIRCLE bulundu — büküm sayılmadı (kesim kabul edildi).");
                    // Both branches add the circle to Kesim; a BUKUM-layer circle has its Bukum
                    // flag cleared first.
                    if (s.Bukum) { s.Bukum = false; p.Kesim.Add(s); }
                    else p.Kesim.Add(s);
                    break;
                }
                case "ARC":
                {
                    if (bilgiKatmani || sacSiniri) break;
                    double r = D(kod, 40);
                    if (r <= 0)
                    { p.Uyarilar.Add("ARC yarıçapı geçersiz."); break; }
                    var s = new DxfSekil
                    {
                        Tip = DxfTip.Yay,
                        Cx = D(kod, 10), Cy = D(kod, 20), R = r,
                        BaslangicAci = D(kod, 50), BitisAci = D(kod, 51),
                        Bukum = bukumKatmani,
                        Kaynak = "ARC@" + katman
                    };
                    if (s.Bukum)
                    { p.Uyarilar.Add("BUKUM katmanında ARC bulundu — büküm sayılmadı (kesim kabul edildi)."); s.Bukum = false; p.Kesim.Add(s); }
                    else p.Kesim.Add(s);
                    break;
                }
                case "TEXT":
                case "MTEXT":
                {
                    // The joined chunk text is preferred, with code 1 as a fallback. Text from any
                    // layer is kept, both for the label search and as a note.
                    string m = string.IsNullOrWhiteSpace(metin) ? Al(kod, 1, "") : metin;
                    if (string.IsNullOrWhiteSpace(m)) break;
                    metinler.Add(m.Trim());
                    p.Notlar.Add(new DxfNot { X = D(kod, 10), Y = D(kod, 20), Metin = m.Trim() });
                    break;
                }
                // Inserts and points are dropped without a warning, unlike other unknown types.
                case "INSERT":
                case "POINT":
                    break;
                default:
                    p.Uyarilar.Add("Tanınmayan DXF varlığı atlandı: " + tip + " (katman " + katman + ")");
                    break;
            }
        }

        /// <summary>
        /// Etiket metni "Parça adı | 1,3mm | 1 adet" biçimindedir. İlk "|" içeren metinden
        /// parça adı, kalınlık ve adet ayıklanır.
        /// </summary>
        private static void EtiketiCoz(DxfParca p, List<string> metinler)
        {
            foreach (string m in metinler)
            {
                if (m.IndexOf('|') < 0) continue;
                p.EtiketHam = m;
                string[] par = m.Split('|');
                if (par.Length > 0 && !string.IsNullOrWhiteSpace(par[0]))
                    p.ParcaAdi = par[0].Trim();
                for (int i = 1; i < par.Length; i++)
                {
                    string t = par[i].Trim();
                    // For "1,3mm", invariant parsing of "1,3" fails and SayiCoz retries as "1.3",
                    // giving 1.3. For "2 adet", the count is 2, after rounding.
                    if (t.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
                    { double k; if (SayiCoz(t.Substring(0, t.Length - 2), out k)) p.KalinlikMm = k; }
                    else if (t.EndsWith("adet", StringComparison.OrdinalIgnoreCase))
                    { double a; if (SayiCoz(t.Substring(0, t.Length - 4), out a)) p.Adet = (int)Math.Round(a); }
                }
                // Text items with no "|" are skipped, so only the first one that contains "|" is
                // parsed.
                break; // İlk "|" içeren etiket yeterli
            }
            if (p.EtiketHam == null)
                p.Uyarilar.Add("BILGI katmanında etiket bulunamadı — kalınlık/adet bilinmiyor.");
        }

        private static bool SayiCoz(string s, out double deger)
        {
            s = (s ?? "").Trim();
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out deger)) return true;
            // The second attempt treats a comma as the decimal separator.
            return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out deger);
        }

        private static string Al(Dictionary<int, string> k, int kod, string varsayilan)
        {
            string v; return k.TryGetValue(kod, out v) ? v : varsayilan;
        }

        private static double D(Dictionary<int, string> k, int kod)
        {
            string v; double d;
            // A missing code or unparsable value gives 0, the same as an explicit zero.
            return k.TryGetValue(kod, out v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }
    }
}
