using System;
using TelreTix.Models;

namespace TelreTix.Services
{
    // Smallest compiling declaration; the conversion is issue 4.
    internal static class DxfExportService
    {
        public static ConversionResult MontajdanHamDxfUret(string sldasmYolu, string dxfKlasoru, bool pdf, bool solidworksiKapat,
            Action<int, int, string> ilerleme, Func<bool> iptal)
        { throw new NotImplementedException(); }

        public static ConversionResult ParcadanHamDxfUret(string sldprtYolu, string dxfKlasoru, bool pdf, bool solidworksiKapat)
        { throw new NotImplementedException(); }
    }
}
