/*
 * Holds one part's path, name, thickness, count, label text and material, together with its cut
 * shapes, bend shapes, positioned notes and warnings. DxfNot is a text note at a point.
 */
using System.Collections.Generic;

namespace DalveDor.Cikti
{
    internal sealed class DxfParca
    {
        public string Yol;
        public string ParcaAdi;
        public double KalinlikMm;
        public int Adet;
        public string EtiketHam;    // ham içerik
        public string Malzeme;
        /// <summary>
        /// Read-only list references that callers fill in place.
        /// </summary>
        public readonly List<DxfSekil> Kesim = new List<DxfSekil>();
        public readonly List<DxfSekil> Bukum = new List<DxfSekil>();
        public readonly List<DxfNot> Notlar = new List<DxfNot>();
        public readonly List<string> Uyarilar = new List<string>();

        /// <summary>
        /// Notes and warnings are not counted.
        /// </summary>
        public int ToplamSekil { get { return Kesim.Count + Bukum.Count; } }
    }

    /// <summary>Konumlu metin notu.</summary>
    internal sealed class DxfNot
    {
        public double X, Y;
        public string Metin;
    }
}
