/*
 * Formats a test result's Pid with the invariant culture, so the text does not vary with the
 * current culture.
 */
using System.Globalization;
using System.Windows.Forms;

namespace TelreTix.Arayuz
{
    internal static class TestSonucuUzanti
    {
        public static string PID_Metni(this TelreTix.Models.SolidWorksTestSonucu t)
        {
            return t.Pid.ToString(CultureInfo.InvariantCulture);
        }
    }
}
