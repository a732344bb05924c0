using TelreTix.Infrastructure;
using Xunit;

// The program keeps its state in static classes (settings, job list, SolidWorks queue): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelreTix.Tests
{
    public class KuralTestleri
    {
        [Fact]
        public void SacMaskesi_bitleri_alan_sirasina_degil_ExportToDWG2_degerlerine_gore()
        {
            Assert.Equal(1, new DxfExportOptions().SacMaskesi());
            var hepsi = new DxfExportOptions { FlatGeometry = true, HiddenEdges = true, BendLines = true, Sketches = true, BoundingBox = true };
            Assert.Equal(31, hepsi.SacMaskesi());
            Assert.Equal(4, new DxfExportOptions { FlatGeometry = false, BendLines = true }.SacMaskesi());
        }
    }
}
