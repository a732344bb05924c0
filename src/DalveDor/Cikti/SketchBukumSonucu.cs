/*
 * Holds a bend sequence as leg lengths, bend angles and bend directions, with radius, thickness
 * and K-factor.
 */
using System.Collections.Generic;

namespace DalveDor.Cikti
{
    sealed class SketchBukumSonucu
    {
        public readonly List<double> Bacak = new List<double>();  // n+1 değer (mm)
        public readonly List<double> Aci = new List<double>();    // n değer (derece)
        public readonly List<int> Yon = new List<int>();          // +1/-1, n değer
        public double IcYaricapMm;
        public double KalinlikMm;
        public double KFaktor;                                    // 0 = bilinmiyor
        public string Not;
        /// <summary>
        /// The bend count comes from Aci, not from Bacak.
        /// </summary>
        public int BukumSayisi { get { return Aci.Count; } }
    }
}
