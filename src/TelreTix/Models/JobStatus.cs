/*
 * Declares eleven job statuses, numbered zero to ten in order; an unassigned status reads as
 * WAITING.
 */
namespace TelreTix.Models
{
    public enum JobStatus
    {
        WAITING,
        RECEIVED,
        STARTING_SOLIDWORKS,
        OPENING_ASSEMBLY,
        SCANNING_COMPONENTS,
        EXPORTING_DXF,
        UPLOADING,
        COMPLETED,
        COMPLETED_WITH_WARNINGS,
        FAILED,
        CANCELLED
    }
}
