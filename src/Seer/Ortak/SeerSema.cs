using System.Xml.Linq;

namespace Seer.Ortak
{
    /// <summary>
    /// Seer XML dosyalarının şema sürüm damgası. Kök elemana sürüm özniteliğini
    /// yazar, okur ve okunan damganın bu kodun ana sürümüyle uyumunu denetler.
    /// </summary>
    public static class SeerSema
    {
        /// <summary>Damganın taşındığı öznitelik adı.</summary>
        public const string OznitelikAdi = "SemaSurumu";

        /// <summary>Şu anki şema sürümü — bir biçim değişiminde BÜYÜTÜLÜR.</summary>
        public const string Surum = "1.0";

        /// <summary>
        /// Kök elemana şu anki sürümü yazar; var olan damganın üzerine yazar.
        /// <paramref name="kok"/> null ise hiçbir şey yapmaz.
        /// </summary>
        public static void Damgala(XElement kok)
        {
            if (kok == null) return;
            // SetAttributeValue replaces an existing stamp, so repeated calls leave a single
            // attribute.
            kok.SetAttributeValue(OznitelikAdi, Surum);
        }

        /// <summary>
        /// Kökteki damgayı okur; yoksa null (eski damgasız dosya). Çocuk
        /// elemanlarda damga ARANMAZ — tek sahip kök.
        /// </summary>
        public static string Oku(XElement kok)
        {
            if (kok == null) return null;
            XAttribute a = kok.Attribute(OznitelikAdi);
            return a == null ? null : a.Value;
        }

        /// <summary>
        /// Okunan damganın ana sürümü <see cref="Surum"/>'un ana sürümüyle aynı mı.
        /// </summary>
        public static bool Uyumlu(XElement kok)
        {
            string o = Oku(kok);
            // A missing or empty stamp is treated as incompatible.
            if (string.IsNullOrEmpty(o)) return false;
            // Only the text before the first dot is compared, and it is compared as a string.
            // "1.7" matches "1.0", while "2.0" and "01.0" do not. A stamp without a dot, or one
            // starting with a dot, is compared whole.
            int i = o.IndexOf('.');
            string major = i > 0 ? o.Substring(0, i) : o;
            int j = Surum.IndexOf('.');
            string kod = j > 0 ? Surum.Substring(0, j) : Surum;
            return major == kod;
        }
    }
}
