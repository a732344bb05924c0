using System;
using System.Collections.Generic;

namespace TelreTix.Infrastructure
{
    // Smallest compiling declaration; the client itself is issue 6.
    internal sealed class FosiClient
    {
        public FosiClient(string alan, string eposta, string parola) { Alan = alan; Eposta = eposta; }
        public string Alan { get; private set; }
        public string Eposta { get; private set; }
        public void Giris() { throw new NotImplementedException(); }
        public List<Dictionary<string, object>> ListeCek(string listeId) { throw new NotImplementedException(); }
        public bool DurumYaz(string listeId, string satirId, string durum, string sonucYolu) { throw new NotImplementedException(); }
        public void SatirYaz(string listeId, string satirId, Dictionary<string, string> degerler) { throw new NotImplementedException(); }
        public string DosyaGonder(string tur, string dosyaAdi, string yol) { throw new NotImplementedException(); }
        public static string Alan_(Dictionary<string, object> satir, string ad) { throw new NotImplementedException(); }
        public static string J(string metin) { throw new NotImplementedException(); }
    }

    internal sealed class FosiAgHatasi : Exception
    {
        public FosiAgHatasi(string mesaj, Exception ic) : base(mesaj, ic) { }
    }
}
