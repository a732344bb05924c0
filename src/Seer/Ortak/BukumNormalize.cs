using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Seer.Ortak
{
    /// <summary>
    /// Bir sac parçadaki her bükümün TEK SATIR kaydı: <b>açı</b>, <b>iç
    /// bükme yarıçapı</b> ve <b>yön</b> üçlüsünü TEK yerde toplar.
    /// </summary>
    public sealed class BukumKaydi
    {
        /// <summary>
        /// Id and Sira are assigned by Cikar after both sources are collected, giving "B1", "B2"
        /// and so on in list order.
        /// </summary>
        public string Id;
        public int Sira;

        /// <summary>Bükme açısı (derece) — düz kısımlar arası açı.</summary>
        public double Aci;

        /// <summary>İç bükme yarıçapı (mm).</summary>
        public double Yaricap;
        public double KFaktor;
        public BukumYonu Yon;

        /// <summary>Kaynak — "EdgeFlange" (kenarın kendi yön bilgisi var) veya
        /// "TabanProfili" (profilde yön YOK; geometriden AÇI çıkarıldı, YÖN
        /// belirsiz).</summary>
        public string Kaynak = "";
        public string FeatureAdi = "";
        /// <summary>Koordinatlar varsa (bitiş−başlangıç = bükme hattı).</summary>
        public bool KoordinatVar;
        public double BasX, BasY, BasZ;
        public double BitX, BitY, BitZ;
        public double Uzunluk;
        public string Uyari = "";
    }

    /// <summary>
    /// Sac parça ağacından bükümleri çıkarır ve XML'e yazar.
    /// <para>İKİ KAYNAK vardır ve ikisi de okunur:</para>
    /// <list type="bullet">
    /// <item><description><b>EdgeFlange</b> feature'ları — her <c>FlansKenar</c>
    /// kendi <c>KenarYonu</c> + yüzey normallerini TAŞIR; yön okunur.</description></item>
    /// <item><description><b>Taban profili</b> (<c>SheetMetal</c>/<c>BaseFlange</c>
    /// sketch'i içindeki çizgiler) — AÇIK profilin köşeleri bükümdür; profilde YÖN
    /// kavramı YOKTUR.</description></item>
    /// </list>
    /// Önce EdgeFlange bükümleri, sonra taban profili bükümleri listelenir.
    /// </summary>
    public static class BukumNormalize
    {
        /// <summary>Ucun ucuna değme toleransı, mm.</summary>
        public const double Tolerans = 0.05;

        /// <summary>
        /// Yaz replaces only a direct child of the root with this name.
        /// </summary>
        public const string ElemanAdi = "Bukumler";

        /// <summary>
        /// Parça ağacından tüm bükümleri çıkarır: EdgeFlange feature'larındaki
        /// bükümler + AÇIK taban profilindeki köşe açıları.
        /// YÖN BELİRSİZ bükümler (taban profili) Yon=<see cref="BukumYonu.Belirsiz"/>
        /// olarak ve nedeniyle gelir.
        /// </summary>
        public static List<BukumKaydi> Cikar(XElement kok)
        {
            List<BukumKaydi> liste = new List<BukumKaydi>();
            if (kok == null) return liste;

            // İç bükme yarıçapı ve KFactor: sac parça parametreleri (parçanın tamamı
            // için geçerlidir).
            double kalinlik, icYaricap, kFaktor;
            // When the part has no SacLevhaParametreleri element, all three values stay 0, so
            // base-profile bends get radius 0 and K 0.
            SacOzellikleri(kok, out kalinlik, out icYaricap, out kFaktor);

            // The order of these two calls fixes the numbering. For example, two flange edges and
            // one base corner give B1 and B2 to the flange edges and B3 to the corner.
            EdgeFlangeBukumleri(kok, kFaktor, liste);
            TabanProfiliBukumleri(kok, icYaricap, kFaktor, liste);

            for (int i = 0; i < liste.Count; i++)
            {
                liste[i].Sira = i + 1;
                liste[i].Id = "B" + (i + 1).ToString(Inv);
            }
            return liste;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Parçanın sac kalınlığı, iç bükme yarıçapı ve KFactor değerleri. Kaynağı
        /// ilk <c>&lt;SacLevhaParametreleri&gt;</c> elemanıdır; yoksa hepsi sıfırdır.
        /// </summary>
        private static void SacOzellikleri(XElement kok, out double kalinlik,
                                           out double icYaricap, out double kFaktor)
        {
            kalinlik  = 0.0;
            icYaricap = 0.0;
            kFaktor   = 0.0;
            // Only the first element in document order counts, even if the tree holds several.
            XElement sac = kok.Descendants("SacLevhaParametreleri").FirstOrDefault();
            if (sac == null) return;
            kalinlik  = Oz(sac, "Kalinlik_mm");
            icYaricap = Oz(sac, "IcBukumYaricapi_mm");
            kFaktor   = Oz(sac, "KFactor");
        }

        /// <summary>EdgeFlange feature'larındaki <c>FlansKenar</c> bükümleri —
        /// her biri KENDİ <c>KenarYonu</c> + yüzey normallerini taşır, YÖN
        /// BURADAN okunur.</summary>
        private static void EdgeFlangeBukumleri(XElement kok, double varsayilanK,
                                                List<BukumKaydi> liste)
        {
            foreach (XElement fparams in kok.Descendants("FeatureParametreleri"))
            {
                // The match is exact and case-sensitive.
                if ((string)fparams.Attribute("Tip") != "EdgeFlange") continue;
                double aci = Oz(fparams, "FlansAcisi_derece");
                double r   = Oz(fparams, "BukumYaricapi_mm");
                // If KFaktor is present but does not parse, Oz returns 0; the part-wide default is
                // used only when the attribute is absent.
                double k   = fparams.Attribute("KFaktor") != null
                                 ? Oz(fparams, "KFaktor") : varsayilanK;
                bool ters  = string.Equals((string)fparams.Attribute("FlansYonuTers"),
                                           "True", StringComparison.OrdinalIgnoreCase);
                string fad = "";
                // The feature name comes from the parent element, preferring KullanilanFeature,
                // then Ad, else an empty string.
                XElement sketch = fparams.Parent;
                if (sketch != null)
                    fad = (string)sketch.Attribute("KullanilanFeature")
                       ?? (string)sketch.Attribute("Ad") ?? "";

                // Each FlansKenar gives one record, and all edges of a feature share its angle,
                // radius and K. A feature with no FlansKenar adds nothing.
                foreach (XElement flans in fparams.Descendants("FlansKenar"))
                {
                    BukumKaydi b = new BukumKaydi
                    {
                        Kaynak = "EdgeFlange", FeatureAdi = fad,
                        Aci = aci, Yaricap = r, KFaktor = k,
                    };
                    string uyari;
                    b.Yon = YonBelirle(flans, ters, out uyari);
                    b.Uyari = uyari;

                    XElement konElem = flans.Element("KenarKoordinatlari");
                    if (konElem != null)
                    {
                        double[] bas = NoktaOku(konElem.Element("Baslangic"));
                        double[] bit = NoktaOku(konElem.Element("Bitis"));
                        // Both endpoints must read, or the record keeps KoordinatVar false.
                        if (bas != null && bit != null)
                        {
                            b.KoordinatVar = true;
                            b.BasX = bas[0]; b.BasY = bas[1]; b.BasZ = bas[2];
                            b.BitX = bit[0]; b.BitY = bit[1]; b.BitZ = bit[2];
                            b.Uzunluk = Uzaklik(bas, bit);
                        }
                    }
                    // The stored Uzunluk_mm is used when there are no coordinates or the endpoints
                    // coincide. KoordinatVar can still be true in the second case.
                    if (b.Uzunluk <= 0.0)
                        b.Uzunluk = Oz(flans, "Uzunluk_mm");

                    liste.Add(b);
                }
            }
        }

        /// <summary>
        /// YÖN: <c>KenarYonu</c> (X/Y/Z) + iki yüzey normali. Kenar eksenine DİK
        /// olan tek normal seçilir; ikisi de dikse ya da hiçbiri dik değilse
        /// birinci normal kullanılır. Seçilen normalin en büyük bileşeninin işareti
        /// yönü verir: + = <see cref="BukumYonu.Yukari"/>,
        /// − = <see cref="BukumYonu.Asagi"/>; <c>FlansYonuTers</c> true ise eşleme
        /// TERS çevrilir. Normal yoksa veya sıfırsa Belirsiz + uyarı.
        /// </summary>
        private static BukumYonu YonBelirle(XElement kenar, bool ters, out string uyari)
        {
            uyari = "";
            // The first Yuzey normal found at any depth under the edge is used. Its attributes are
            // X, Y and Z, not the _mm names.
            double[] n1 = NoktaOku(kenar.Descendants("Yuzey1Normal").FirstOrDefault(),
                                  "X", "Y", "Z");
            double[] n2 = NoktaOku(kenar.Descendants("Yuzey2Normal").FirstOrDefault(),
                                  "X", "Y", "Z");

            string kenarYonu = ((string)kenar.Attribute("KenarYonu") ?? "").ToUpperInvariant();
            // A KenarYonu other than X, Y or Z (in any case) leaves the axis null, which skips the
            // perpendicularity test below.
            double[] bukumKonut = kenarYonu == "X" ? new[] { 1.0, 0.0, 0.0 }
                               : kenarYonu == "Y" ? new[] { 0.0, 1.0, 0.0 }
                               : kenarYonu == "Z" ? new[] { 0.0, 0.0, 1.0 } : null;

            // YÖN = kenar eksenine DİK olan yüzey normali. İkisi de dikse veya
            // hiçbiri dik değilse birinci normal kullanılır; kenar yönü ya da
            // normallerden biri yoksa mevcut olan normal alınır.
            double[] n;
            if (bukumKonut != null && n1 != null && n2 != null)
            {
                // The 1e-6 threshold applies to the dot product with a unit axis, so the normal's
                // length does not matter. For example, (0,0,5) is perpendicular to X.
                bool n1Dik = Math.Abs(Skaler(n1, bukumKonut)) < 1e-6;
                bool n2Dik = Math.Abs(Skaler(n2, bukumKonut)) < 1e-6;
                if (n1Dik && !n2Dik)      n = n1;
                else if (n2Dik && !n1Dik) n = n2;
                else                      n = n1;
            }
            else
            {
                n = n1 ?? n2;
            }
            if (n == null)
            {
                uyari = "Yüzey normali yok — yön belirlenemedi.";
                return BukumYonu.Belirsiz;
            }

            // Baskın bileşen (normalize edilmemiş normal üzerinde).
            double mutlak = 0.0;
            int    isaretV = 0;
            for (int i = 0; i < 3; i++)
            {
                // The strict comparison lets the first component win a tie. For example,
                // (0.7,-0.7,0) picks X and gives a positive sign.
                if (Math.Abs(n[i]) > mutlak)
                {
                    mutlak  = Math.Abs(n[i]);
                    isaretV = n[i] >= 0.0 ? 1 : -1;
                }
            }
            if (mutlak < 1e-9 || isaretV == 0)
            {
                uyari = "Yüzey normali sıfır vektör — yön belirlenemedi.";
                return BukumYonu.Belirsiz;
            }

            // FlansYonuTers flips the mapping. A normal (0,0,-1) gives Asagi, or Yukari when the
            // flag is set.
            int yonKatsayi = ters ? -isaretV : isaretV;
            return yonKatsayi > 0 ? BukumYonu.Yukari : BukumYonu.Asagi;
        }

        /// <summary>
        /// Taban profili (SheetMetal/BaseFlange) — profilde YÖN kavramı yoktur.
        /// (1) KAPALI profil düz levhanın dış hattıdır: büküm üretmez, BOŞ DÖNER;
        /// (2) AÇIK profilde uçları değen her çizgi çiftinin köşe açısı bükümdür;
        /// 1°'nin altı (düz devam) ve 179°'nin üstü (geri dönüş) elenir.
        /// </summary>
        private static void TabanProfiliBukumleri(XElement kok, double icYaricap,
                                                  double kFaktor, List<BukumKaydi> liste)
        {
            // Only one base profile is used: the first sketch whose Kategori contains "BaseFlange"
            // in any case, or whose FeatureTipi is exactly "SheetMetal".
            XElement taban = kok.Descendants("Sketch")
                .FirstOrDefault(s => ((string)s.Attribute("Kategori") ?? "")
                                .IndexOf("BaseFlange", StringComparison.OrdinalIgnoreCase) >= 0
                                  || (string)s.Attribute("FeatureTipi") == "SheetMetal");
            if (taban == null) return;

            List<double[][]> segmentler = new List<double[][]>();
            foreach (XElement seg in taban.Descendants("Segment"))
            {
                // Tip must be exactly "LINE", so arcs, lowercase names and construction lines
                // contribute no corners.
                if ((string)seg.Attribute("Tip") != "LINE") continue;
                if (string.Equals((string)seg.Attribute("Constr"), "true",
                                  StringComparison.OrdinalIgnoreCase)) continue;
                double[] a = NoktaOku(seg.Element("Baslangic"));
                double[] b = NoktaOku(seg.Element("Bitis"));
                if (a != null && b != null) segmentler.Add(new[] { a, b });
            }
            if (segmentler.Count < 2) return;

            // A closed outline is the flat blank itself and produces no bends.
            if (ProfilKapali(segmentler)) return;

            string fad = (string)taban.Attribute("Ad") ?? "Taban profili";
            // Every pair of lines is tested. A line meeting two others gives one bend per meeting
            // pair.
            for (int i = 0; i < segmentler.Count; i++)
            {
                for (int j = i + 1; j < segmentler.Count; j++)
                {
                    double[] ortak = OrtakUc(segmentler[i], segmentler[j]);
                    if (ortak == null) continue;

                    double[] v1 = Dogrultu(segmentler[i], ortak);
                    double[] v2 = Dogrultu(segmentler[j], ortak);
                    // Both vectors are unit length and point away from the corner. The clamp keeps
                    // rounding error from pushing cos past ±1, where Acos would return NaN.
                    double cos = Skaler(v1, v2);
                    if (cos > 1.0) cos = 1.0;
                    if (cos < -1.0) cos = -1.0;
                    double aciDerece = Math.Acos(cos) * 180.0 / Math.PI;
                    // Perpendicular lines give 90°, and an interior angle of 135° gives 45°. A
                    // straight continuation gives 0 and a full fold-back gives 180; both are
                    // rejected after rounding to 0.1°.
                    double bukumAcisi = Math.Round(180.0 - aciDerece, 1);
                    if (bukumAcisi < 1.0 || bukumAcisi > 179.0) continue; // düz devam / dönüş

                    liste.Add(new BukumKaydi
                    {
                        Kaynak = "TabanProfili", FeatureAdi = fad + " (taban)",
                        Aci = bukumAcisi, Yaricap = icYaricap, KFaktor = kFaktor,
                        Yon = BukumYonu.Belirsiz,
                        Uyari = "Taban profili bükümü — yön bu veriden okunamaz.",
                        KoordinatVar = true,
                        BasX = ortak[0], BasY = ortak[1], BasZ = ortak[2],
                        BitX = ortak[0], BitY = ortak[1], BitZ = ortak[2],
                        Uzunluk = 0.0,
                    });
                }
            }
        }

        /// <summary>Her uç, başka segmentin ucuna ULAŞIYOR mu (kapalı profil)?
        /// Bir ucu başka uca değmeyen profil false döner.</summary>
        private static bool ProfilKapali(List<double[][]> segmentler)
        {
            // Each endpoint matches itself, so a count of 2 or more means another endpoint lies
            // within Tolerans. In an open L of two lines, the two far ends count 1, so the result
            // is false.
            List<double[]> uclar = new List<double[]>();
            foreach (double[][] seg in segmentler) { uclar.Add(seg[0]); uclar.Add(seg[1]); }
            foreach (double[] uc in uclar)
            {
                int sayi = 0;
                foreach (double[] diger in uclar)
                    if (Yakin(uc, diger)) sayi++;
                // kendisini de sayar → kapalı profilde en az iki kez görülür
                if (sayi < 2) return false;
            }
            return true;
        }

        // ================= AYNALANMIŞ PARÇA =================

        /// <summary>
        /// Feature bağlantısı kopuk (aynalanmış) parça mı: bir sketch
        /// "Kullanılmamış" kategorisinde ya da kullanan feature'ı "Yok" ise ve
        /// parçada hiç EdgeFlange feature'ı yoksa true döner. Böyle bir parçanın
        /// bükümleri orijinal parçadan okunmalı ve yönleri ters çevrilmelidir.
        /// </summary>
        public static bool AynalanmisMi(XElement kok)
        {
            if (kok == null) return false;
            // One sketch meeting either condition is enough. Kategori and KullanilanFeature are
            // compared ordinally, ignoring case.
            bool skechKullanilmamis = kok.Descendants("Sketch").Any(
                s => string.Equals((string)s.Attribute("Kategori"),
                                   "Kullanılmamış", StringComparison.OrdinalIgnoreCase)
                  || string.Equals((string)s.Attribute("KullanilanFeature"),
                                   "Yok", StringComparison.OrdinalIgnoreCase));
            if (!skechKullanilmamis) return false;
            // Any EdgeFlange feature rules out the mirrored case.
            return !kok.Descendants("FeatureParametreleri").Any(
                f => (string)f.Attribute("Tip") == "EdgeFlange");
        }

        /// <summary>
        /// Bükümleri XML'e yazar. Eski bir <c>&lt;Bukumler&gt;</c> varsa silinip
        /// yeniden yazılır (aynı kök üzerinde ikinci çağrı dubleye izin vermez —
        /// <see cref="AcinimXml.KonturlariYaz"/> ile aynı kural).
        /// </summary>
        public static void Yaz(XElement kok, IList<BukumKaydi> bukumler)
        {
            if (kok == null || bukumler == null) return;

            XElement eski = kok.Element(ElemanAdi);
            if (eski != null) eski.Remove();

            int belirsiz = 0;
            foreach (BukumKaydi b in bukumler)
                if (b.Yon == BukumYonu.Belirsiz) belirsiz++;

            XElement ozet = new XElement(ElemanAdi,
                new XAttribute("Adet", bukumler.Count.ToString(Inv)),
                new XAttribute("YonuBelirsizAdet", belirsiz.ToString(Inv)),
                new XAttribute("SiraAnlami", "ModelSirasi"));

            // The Eksik marker is written only when no bends were found and the part looks
            // mirrored. A non-empty list never carries it.
            if (bukumler.Count == 0 && AynalanmisMi(kok))
            {
                ozet.SetAttributeValue("Eksik", "AynalanmisParca");
                ozet.SetAttributeValue("Uyari",
                    "Feature bağlantısı kopuk (aynalanmış parça) — bükümler ORİJİNAL " +
                    "parçadan okunmalı ve yönleri ters çevrilmelidir. Bu parça DÜZ " +
                    "LEVHA DEĞİLDİR.");
            }

            foreach (BukumKaydi b in bukumler)
            {
                XElement el = new XElement("Bukum",
                    new XAttribute("Id", b.Id ?? ""),
                    new XAttribute("Sira", b.Sira.ToString(Inv)),
                    new XAttribute("Aci_derece", Birim.MmHazirMetin(b.Aci, 2)),
                    new XAttribute("Yaricap_mm", Birim.MmHazirMetin(b.Yaricap, 3)),
                    new XAttribute("KFaktor", Birim.MmHazirMetin(b.KFaktor, 3)),
                    new XAttribute("Yon", YonMetni(b.Yon)),
                    new XAttribute("Kaynak", b.Kaynak ?? ""),
                    new XAttribute("FeatureAdi", b.FeatureAdi ?? ""),
                    new XAttribute("Uzunluk_mm", Birim.MmHazirMetin(b.Uzunluk, 3)));

                // For base-profile bends, Baslangic and Bitis are the same corner point.
                if (b.KoordinatVar)
                {
                    el.Add(new XElement("Baslangic",
                        new XAttribute("X_mm", Birim.MmHazirMetin(b.BasX, 3)),
                        new XAttribute("Y_mm", Birim.MmHazirMetin(b.BasY, 3)),
                        new XAttribute("Z_mm", Birim.MmHazirMetin(b.BasZ, 3))));
                    el.Add(new XElement("Bitis",
                        new XAttribute("X_mm", Birim.MmHazirMetin(b.BitX, 3)),
                        new XAttribute("Y_mm", Birim.MmHazirMetin(b.BitY, 3)),
                        new XAttribute("Z_mm", Birim.MmHazirMetin(b.BitZ, 3))));
                }
                // An empty warning is omitted rather than written as an empty attribute.
                if (!string.IsNullOrEmpty(b.Uyari))
                    el.Add(new XAttribute("Uyari", b.Uyari));
                ozet.Add(el);
            }

            kok.Add(ozet);
        }

        /// <summary>Yönün XML'e yazılan metni.</summary>
        public static string YonMetni(BukumYonu y)
        {
            // Belirsiz, and any value not listed, is written as "BELIRSIZ".
            switch (y)
            {
                case BukumYonu.Yukari: return "UP";
                case BukumYonu.Asagi:  return "DOWN";
                default:               return "BELIRSIZ";
            }
        }

        // ================= YARDIMCI =================

        private static double Oz(XElement el, string ad)
        {
            if (el == null) return 0.0;
            XAttribute a = el.Attribute(ad);
            if (a == null) return 0.0;
            double d;
            return Birim.Oku(a.Value, out d) ? d : 0.0;
        }

        private static double[] NoktaOku(XElement el)
        {
            return NoktaOku(el, "X_mm", "Y_mm", "Z_mm");
        }

        /// <summary>Verilen öznitelik adlarıyla bir nokta okur. İlk iki eksen
        /// zorunludur; üçüncü eksen yoksa sıfır varsayılır.</summary>
        private static double[] NoktaOku(XElement el, string ax, string ay, string az)
        {
            if (el == null) return null;
            XAttribute ox = el.Attribute(ax);
            XAttribute oy = el.Attribute(ay);
            XAttribute oz = el.Attribute(az);
            // X and Y must be present and parse, or the point is null. Z is optional and defaults
            // to 0.
            if (ox == null || oy == null) return null;
            double x, y;
            if (!Birim.Oku(ox.Value, out x)) return null;
            if (!Birim.Oku(oy.Value, out y)) return null;
            double z = 0.0;
            if (oz != null) Birim.Oku(oz.Value, out z);
            return new[] { x, y, z };
        }

        private static double Skaler(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        private static double Uzaklik(double[] a, double[] b)
        {
            double dx = a[0] - b[0], dy = a[1] - b[1], dz = a[2] - b[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static bool Yakin(double[] a, double[] b)
        {
            // The test is inclusive, so endpoints exactly 0.05 mm apart count as touching.
            return Uzaklik(a, b) <= Tolerans;
        }

        private static double[] OrtakUc(double[][] a, double[][] b)
        {
            // When both ends of a touch b, the start point a[0] is returned.
            if (Yakin(a[0], b[0]) || Yakin(a[0], b[1])) return a[0];
            if (Yakin(a[1], b[0]) || Yakin(a[1], b[1])) return a[1];
            return null;
        }

        private static double[] Dogrultu(double[][] seg, double[] ortak)
        {
            // The far end is whichever endpoint is not at the corner. A segment shorter than 1e-12
            // gives a zero vector instead of a division by zero.
            double[] diger = Yakin(seg[0], ortak) ? seg[1] : seg[0];
            double dx = diger[0] - ortak[0], dy = diger[1] - ortak[1], dz = diger[2] - ortak[2];
            double boy = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (boy < 1e-12) return new[] { 0.0, 0.0, 0.0 };
            return new[] { dx / boy, dy / boy, dz / boy };
        }
    }
}
