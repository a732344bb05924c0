using System.Globalization;
using System.Threading;

namespace Seer.Ortak
{
    /// <summary>
    /// Sayıların hesaplandığı ve metne döküldüğü kültürü sabitler: çağıran iş parçacığında ve
    /// yeni açılacak iş parçacıklarının varsayılanı olarak değişmez kültür (ondalık ayracı '.').
    /// </summary>
    public static class Kultur
    {
        public static void Kilitle()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public static string DurumMetni()
        {
            CultureInfo k = Thread.CurrentThread.CurrentCulture;
            return "Sayı kültürü: " + (k.Name == "" ? "değişmez (Invariant)" : k.Name)
                   + ", ondalık ayracı '" + k.NumberFormat.NumberDecimalSeparator + "'"
                   + ", yeni iş parçacıkları: " + (CultureInfo.DefaultThreadCurrentCulture == null ? "sistem kültürü" : "kilitli")
                   + ", arayüz dili " + Thread.CurrentThread.CurrentUICulture.Name;
        }
    }
}
