/*
 * Converts between metres and millimetres and between radians and degrees, and compares millimetre
 * values within a tolerance. Formatting and parsing use the invariant culture, so the decimal
 * separator is always '.'. Esit adds a tiny floating-point slack to the tolerance, and NoktaEsit
 * applies Esit to each axis. Sigorta runs the conversions, formatting and parsing against known
 * values and returns null when all pass, or a description of the first failure.
 */
using System;
using System.Globalization;

namespace Seer.Ortak
{
    /// <summary>
    /// Birim dönüşümleri ve sayı biçimleme.
    /// Metne geçirirken daima Invariant Culture kullanılır.
    /// </summary>
    public static class Birim
    {
        /// <summary>Metreden mm'ye çarpan: 1000.</summary>
        public const double MetreMmCarpan = 1000.0;

        /// <summary>Varsayılan karşılaştırma toleransı (0.01 mm).</summary>
        public const double VarsayilanTolerans = 0.01;

        /// <summary>Biçimlemede varsayılan ondalık basamak sayısı.</summary>
        public const int VarsayilanBasamak = 4;

        // ---------------------------------------------------------------
        // DÖNÜŞÜMLER
        // ---------------------------------------------------------------

        public static double Mm(double metre) { return metre * MetreMmCarpan; }
        public static double Metre(double mm) { return mm / MetreMmCarpan; }

        /// <summary>
        /// A null input gives null back; otherwise a new array is returned and the input is left
        /// unchanged.
        /// </summary>
        public static double[] Mm(double[] metreDizi)
        {
            if (metreDizi == null) return null;
            var sonuc = new double[metreDizi.Length];
            for (int i = 0; i < metreDizi.Length; i++) sonuc[i] = metreDizi[i] * MetreMmCarpan;
            return sonuc;
        }

        public static double Derece(double radyan) { return radyan * 180.0 / Math.PI; }
        public static double Radyan(double derece) { return derece * Math.PI / 180.0; }

        // ---------------------------------------------------------------
        // BİÇİMLEME/OKUMA — daima Invariant Culture.
        // ---------------------------------------------------------------

        /// <summary>Metreyi mm'ye çevirir ve verilen basamakla metin olarak verir.</summary>
        public static string MmMetin(double metre, int basamak = VarsayilanBasamak)
        {
            // Example: MmMetin(0.0385, 2) multiplies to 38.5, uses the format "F2" and gives
            // "38.50"; the digit count itself is also formatted invariantly.
            return (metre * MetreMmCarpan).ToString("F" + basamak.ToString(Inv), Inv);
        }

        /// <summary>Zaten mm olan değeri verilen basamakla metin olarak verir.</summary>
        public static string MmHazirMetin(double mm, int basamak = VarsayilanBasamak)
        {
            return mm.ToString("F" + basamak.ToString(Inv), Inv);
        }

        /// <summary>Radyanı derece metnine çevirir.</summary>
        public static string DereceMetin(double radyan, int basamak = VarsayilanBasamak)
        {
            return Derece(radyan).ToString("F" + basamak.ToString(Inv), Inv);
        }

        /// <summary>Değeri tam hassasiyetle Invariant Culture metnine çevirir.</summary>
        public static string TamMetin(double deger) { return deger.ToString("G17", Inv); }

        /// <summary>
        /// Accepts surrounding whitespace, a sign, '.', an exponent and ',' as a thousands
        /// separator, so "1,234.5" reads as 1234.5; it returns false for null or unparseable text.
        /// </summary>
        public static bool Oku(string metin, out double deger)
        {
            return double.TryParse(metin, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                          NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                                          NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                                   Inv, out deger);
        }

        // ---------------------------------------------------------------
        // KARŞILAŞTIRMA
        // ---------------------------------------------------------------

        /// <summary>İki mm değeri tolerans içinde eşit mi.</summary>
        public static bool Esit(double aMm, double bMm, double tolerans = VarsayilanTolerans)
        {
            // The 1e-9 slack keeps values that differ by exactly the tolerance from failing only
            // because of binary rounding in the subtraction.
            return Math.Abs(aMm - bMm) <= tolerans + KayanNoktaPayi;
        }

        /// <summary>İki nokta tolerans içinde aynı mı.</summary>
        public static bool NoktaEsit(double ax, double ay, double az, double bx, double by, double bz,
                                     double tolerans = VarsayilanTolerans)
        {
            // Each axis is tested separately, so this is a box test and not a distance test:
            // points offset by 0.01 on all three axes (about 0.0173 apart) still count as equal.
            return Esit(ax, bx, tolerans) && Esit(ay, by, tolerans) && Esit(az, bz, tolerans);
        }

        // Kayan nokta hatalarına pay (örnek: 0.15 m, 150.00000000000003 mm çıkabilir).
        private const double KayanNoktaPayi = 1e-9;

        // ---------------------------------------------------------------
        // ÖZ DENETİM
        //
        // Dönüşüm ve biçimlemeyi sınar; sorun yoksa null, varsa açıklama döner.
        // ---------------------------------------------------------------

        public static string Sigorta()
        {
            // Checks run in a fixed order, and only the first failing check is reported.
            if (Math.Abs(Mm(0.5) - 500.0) > KayanNoktaPayi)
                return "Metre→mm dönüşümü hatalı: 0.5 m -> " + Mm(0.5);

            // A much tighter bound is used here because the expected result is only 0.5.
            if (Math.Abs(Metre(500.0) - 0.5) > 1e-12)
                return "mm→metre dönüşümü hatalı: 500 mm -> " + Metre(500.0);

            string metin = MmMetin(0.0385, 2);
            // A comma here means the culture-independent formatting did not hold; this is checked
            // before the exact comparison so that the more specific message is returned.
            if (metin.IndexOf(',') >= 0)
                return "Ondalık ayracı virgül çıkıyor: 0.0385 m -> \"" + metin + "\" (beklenen \"38.50\").";

            if (metin != "38.50")
                return "Biçimleme beklenmedik: 0.0385 m -> \"" + metin + "\" (beklenen \"38.50\").";

            if (Math.Abs(Derece(Math.PI / 2) - 90.0) > KayanNoktaPayi)
                return "Radyan→derece dönüşümü hatalı: PI/2 -> " + Derece(Math.PI / 2);

            double geriDonen;
            // Parses back the text produced above, confirming that formatting and parsing
            // round-trip.
            if (!Oku("38.50", out geriDonen) || Math.Abs(geriDonen - 38.5) > KayanNoktaPayi)
                return "\"38.50\" metni sayıya çevrilemedi.";

            return null;
        }

        /// <summary>
        /// Static initialisation assigns this before any method of the class runs, so it can be
        /// declared after the methods that use it.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
