/*
 * Declares four job actions; SLDASM_TO_DXF is first, so it is the default zero value.
 */
using Seer.Ortak;

namespace TelreTix.Models
{
    public enum JobAction
    {
        SLDASM_TO_DXF,
        SLDPRT_TO_DXF,
        CHECK_SOLIDWORKS,
        GET_SOLIDWORKS_VERSION
    }
}
