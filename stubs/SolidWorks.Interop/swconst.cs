// Stand-in for the part of the SolidWorks constants assembly (SolidWorks.Interop.swconst) that
// the program uses, with SolidWorks' values.
namespace SolidWorks.Interop.swconst
{
    public enum swSaveAsVersion_e
    {
        swSaveAsCurrentVersion = 0
    }

    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent = 1
    }

    public enum swUserPreferenceStringValue_e
    {
        swDefaultTemplateDrawing = 10
    }

    public enum swDocumentTypes_e
    {
        swDocNONE = 0,
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3
    }

    public enum swDwgPaperSizes_e
    {
        swDwgPaperAsize = 0
    }

    /// <summary>
    /// SolidWorks' swExportToDWG_e also defines other export actions; only sheet-metal export is
    /// declared here.
    /// </summary>
    public enum swExportToDWG_e
    {
        swExportToDWG_ExportSheetMetal = 1
    }

    public enum swFileLoadError_e
    {
        swGenericError = 1,
        swFileNotFoundError = 2,
        swInvalidFileTypeError = 1024
    }

    public enum swRunMacroError_e
    {
        swRunMacroError_MacrosAreDisabled = 2
    }
}
