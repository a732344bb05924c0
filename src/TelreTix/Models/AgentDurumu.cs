/*
 * Declares six agent states; STARTING is zero, so a default value reads as STARTING.
 */
namespace TelreTix.Models
{
    public enum AgentDurumu
    {
        STARTING,
        READY,
        BUSY,
        NO_SOLIDWORKS,
        SOLIDWORKS_API_ERROR,
        STOPPED
    }
}
