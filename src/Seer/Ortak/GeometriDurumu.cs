/*
 * Records problems found while reading geometry, each as a code, a location and a description. A
 * per-thread active record opened with Ac lets reading code report through Bildir without passing
 * the object around. Reports are dropped when no record is open, so Ac must come before reading
 * and Kapat after it. Damgala writes the findings into an XML element, replacing an earlier stamp,
 * and Oku rebuilds a record from that element. Ozet and Ayrinti turn the findings into console
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace Seer.Ortak
{
    /// <summary>
    /// Geometri okunurken bulunan eksik/bozuk öğelerin kaydı.
    /// Bulgular XML'e damgalanabilir ve oradan geri okunabilir.
    /// </summary>
    public sealed class GeometriDurumu
    {
        /// <summary>XML eleman adı.</summary>
        public const string ElemanAdi = "GeometriDurumu";

        /// <summary>
        /// Durum gives DurumTam only when there are no findings, and DurumEksik otherwise.
        /// </summary>
        public const string DurumTam = "TAM";
        public const string DurumEksik = "GEOMETRY_INCOMPLETE";

        // ---- Bulgu kodları --------------------------------------
        public const string KodCizgi = "CIZGI_OKUNAMADI";
        public const string KodYay = "YAY_OKUNAMADI";
        public const string KodElips = "ELIPS_OKUNAMADI";
        public const string KodSpline = "SPLINE_OKUNAMADI";
        public const string KodNokta = "NOKTA_OKUNAMADI";
        public const string KodBukumCizgisi = "BUKUM_CIZGISI_EKSIK";
        public const string KodSegmentTipi = "SEGMENT_TIPI_DESTEKLENMIYOR";
        public const string KodDonusum = "DONUSUM_ALINAMADI";
        public const string KodKonturAcik = "KONTUR_ACIK";
        public const string KodDisKonturYok = "DIS_KONTUR_YOK";
        public const string KodSifirUzunluk = "SIFIR_UZUNLUK_SEGMENT";

        // ---- İş parçacığına özel etkin kayıt --------------------------------------
        [ThreadStatic] private static GeometriDurumu _aktif;

        /// <summary>
        /// Each record starts empty and only grows; nothing removes findings.
        /// </summary>
        private readonly List<Kayit> _eksikler = new List<Kayit>();

        public bool Tam
        {
            get { return _eksikler.Count == 0; }
        }

        public int EksikSayisi
        {
            get { return _eksikler.Count; }
        }

        public IList<Kayit> Eksikler
        {
            get { return _eksikler.AsReadOnly(); }
        }

        public string Durum
        {
            get { return Tam ? DurumTam : DurumEksik; }
        }

        /// <summary>Bir eksik/bozuk bulgu ekler.</summary>
        public void Ekle(string kod, string konum, string aciklama)
        {
            // A null or empty code becomes "BILINMEYEN", and a null location or description
            // becomes "". This way Damgala never passes a null value to XAttribute, which would
            // throw.
            _eksikler.Add(new Kayit
            {
                Kod = string.IsNullOrEmpty(kod) ? "BILINMEYEN" : kod,
                Konum = konum ?? "",
                Aciklama = aciklama ?? "",
            });
        }

        public void Ekle(string kod, string konum, Exception ex)
        {
            // With no exception, a fixed description is stored; otherwise the description is the
            // exception's type name and message.
            string aciklama = ex == null ? "istisna bilgisi yok" : ex.GetType().Name + ": " + ex.Message;
            Ekle(kod, konum, aciklama);
        }

        // ---- Etkin kayıt ----------------------------------------------

        /// <summary>Bu iş parçacığında açık olan kayıt; yoksa null.</summary>
        public static GeometriDurumu Aktif
        {
            get { return _aktif; }
        }

        /// <summary>Bu iş parçacığı için yeni bir kayıt açar.</summary>
        public static GeometriDurumu Ac()
        {
            // Replaces any record already open on this thread without merging it; whoever still
            // holds the earlier object can keep using it.
            _aktif = new GeometriDurumu();
            return _aktif;
        }

        public static void Kapat()
        {
            // Only clears this thread's reference; the record object keeps its findings for
            // whoever holds it.
            _aktif = null;
        }

        /// <summary>Açık bir kayıt varsa bulguyu ona ekler; yoksa bir şey yapmaz.</summary>
        public static void Bildir(string kod, string konum, Exception ex)
        {
            // The field is per thread, so a record opened on another thread is never seen here.
            var d = _aktif;
            if (d != null) d.Ekle(kod, konum, ex);
        }

        public static void Bildir(string kod, string konum, string aciklama)
        {
            var d = _aktif;
            if (d != null) d.Ekle(kod, konum, aciklama);
        }

        // ---- XML damgalama (eski damga önce kaldırılır) ----

        public void Damgala(XElement kok)
        {
            if (kok == null) return;
            // Removing the previous stamp keeps repeated calls from leaving several stamps on the
            // same root.
            var eski = kok.Element(ElemanAdi);
            if (eski != null) eski.Remove();

            // EksikSayisi is written for readers of the XML; Oku does not use it and counts the
            // Eksik children instead.
            var d = new XElement(ElemanAdi,
                new XAttribute("Durum", Durum),
                new XAttribute("EksikSayisi", _eksikler.Count.ToString(CultureInfo.InvariantCulture)));

            foreach (var dz in _eksikler)
            {
                d.Add(new XElement("Eksik",
                    new XAttribute("Kod", dz.Kod),
                    new XAttribute("Konum", dz.Konum),
                    new XAttribute("Aciklama", dz.Aciklama)));
            }
            kok.Add(d);
        }

        /// <summary>XML'deki damgayı okur; damga yoksa null döner.</summary>
        public static GeometriDurumu Oku(XElement kok)
        {
            // Returning null when there is no stamp tells "never stamped" apart from a stamped
            // TAM, which comes back as an empty record.
            if (kok == null) return null;
            var d = kok.Element(ElemanAdi);
            if (d == null) return null;

            var g = new GeometriDurumu();
            foreach (var e in d.Elements("Eksik"))
            {
                // A missing attribute casts to a null string, which Ekle turns into "" or
                // "BILINMEYEN".
                g.Ekle((string)e.Attribute("Kod"), (string)e.Attribute("Konum"), (string)e.Attribute("Aciklama"));
            }
            return g;
        }

        /// <summary>Konsol için kısa özet: koda göre bulgu sayıları.</summary>
        public string Ozet()
        {
            if (Tam) return "TAM — eksik yok";
            var sb = new StringBuilder();
            // Gives, for example, "GEOMETRY_INCOMPLETE — 3 eksik: YAY_OKUNAMADI×2, KONTUR_ACIK×1".
            sb.Append(DurumEksik).Append(" — ").Append(_eksikler.Count).Append(" eksik: ");
            var kod = new Dictionary<string, int>();
            foreach (var dz in _eksikler)
            {
                int sayi;
                // Counts the findings for each distinct code.
                kod[dz.Kod] = kod.TryGetValue(dz.Kod, out sayi) ? sayi + 1 : 1;
            }
            bool ilk = true;
            foreach (var kp in kod)
            {
                if (!ilk) sb.Append(", ");
                sb.Append(kp.Key).Append("×").Append(kp.Value);
                ilk = false;
            }
            return sb.ToString();
        }

        public string Ayrinti()
        {
            // A complete record gives an empty string; otherwise each finding is one line, and the
            // location or description is left out when empty.
            if (Tam) return "";
            var sb = new StringBuilder();
            foreach (var dz in _eksikler)
            {
                sb.Append("    • ").Append(dz.Kod);
                if (!string.IsNullOrEmpty(dz.Konum)) sb.Append(" @ ").Append(dz.Konum);
                if (!string.IsNullOrEmpty(dz.Aciklama)) sb.Append(" — ").Append(dz.Aciklama);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        // ---- Kayıt ----
        public sealed class Kayit
        {
            public string Kod;
            public string Konum;
            public string Aciklama;
        }
    }
}
