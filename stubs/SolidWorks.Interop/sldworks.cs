// Stand-in for the part of the SolidWorks interop assembly (SolidWorks.Interop.sldworks) that the
// program calls and src/SolidWorks/Interop/sldworks/ComObjects.cs does not declare. Plain
// interfaces with only the members the code calls; the SolidWorks stand-in (stubs/SldWorks)
// implements them.
namespace SolidWorks.Interop.sldworks
{
    public interface ModelDoc2 : IModelDoc2
    {
    }

    public interface Annotation : IAnnotation
    {
    }

    public interface ModelDocExtension
    {
        bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings);
    }

    public interface DrawingDoc
    {
        object GetSheetNames();
    }

    public interface PartDoc
    {
        string GetMaterialPropertyName2(string ConfigName, out string Database);

        /// <summary>
        /// Action is a swExportToDWG_e value; SheetMetalOptions the bit mask of
        /// DxfExportOptions.SacMaskesi.
        /// </summary>
        bool ExportToDWG2(string FilePath, string ModelName, int Action, bool ExportToSingleFile, object Alignment,
            bool IsXDirFlipped, bool IsYDirFlipped, int SheetMetalOptions, object Views);
    }

    public interface AssemblyDoc
    {
        object GetComponents(bool ToplevelOnly);
    }

    public interface Component2
    {
        string GetPathName();

        /// <summary>swComponentSuppressionState_e: 0 suppressed, 1 lightweight, 2 fully resolved.</summary>
        int GetSuppression();
    }

    public interface Feature
    {
        object GetNextFeature();
        string GetTypeName2();
        object GetDefinition();
    }

    public interface SheetMetalFeatureData
    {
        /// <summary>Metres.</summary>
        double Thickness { get; set; }
    }
}
