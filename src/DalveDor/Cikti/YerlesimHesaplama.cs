/*
 * Data holders for layout drawing: a bend axis segment with orientation and length helpers, groups
 * of hole centres sharing one diameter, and a slot's centre, size and orientation.
 */
using System;
using System.Collections.Generic;

namespace DalveDor.Cikti
{
    /// <summary>Yerleşim çiziminde bir büküm ekseni.</summary>
    internal sealed class BukumEkseni
    {
        public double X1, Y1, X2, Y2;
        public int CizgiSayisi;
        public int Yon;
        public Bukum Veri;
        /// <summary>
        /// An axis counts as horizontal when its endpoints' Y differ by less than 0.05; Dikey tests
        /// X the same way, so an almost zero-length axis counts as both.
        /// </summary>
        public bool Yatay { get { return Math.Abs(Y2 - Y1) < 0.05; } }
        public bool Dikey { get { return Math.Abs(X2 - X1) < 0.05; } }
        public double Uzunluk { get { return Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1)); } }
        public double OrtaX { get { return (X1 + X2) / 2; } }
        public double OrtaY { get { return (Y1 + Y2) / 2; } }
    }

    /// <summary>Aynı çaplı delik merkezlerinin grubu.</summary>
    internal sealed class DelikGrubu
    {
        public double Cap;
        public readonly List<double[]> Merkezler = new List<double[]>();
    }

    /// <summary>Oval delik (slot) konumu ve ölçüleri.</summary>
    internal sealed class Slot
    {
        public double Cx, Cy, Genislik, Uzunluk;
        public bool Yatay;
    }
}
