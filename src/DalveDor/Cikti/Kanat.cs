namespace DalveDor.Cikti
{
    /// <summary>
    /// Tek kanat: uzunluk, uç noktalar ve büküm bilgisi.
    /// </summary>
    internal sealed class Kanat
    {
        public double Uzunluk;       // mm
        public double[] A;
        public double[] B;
        public double AciDeg;
        public double BukumAcisi;
        public double BukumYaricap;
        public int Yon;
        public double BukumluBoy;
    }
}
