using System;

namespace FWLogBeta
{
    /// <summary>
    /// The rim types, as the FWFilterUsb driver stores them in its registry key (DWORD "RimType").
    /// </summary>
    public enum FW_FILTER_USB_RIMTYPE : int
    {
        UNINITIALIZED,
        UNKNOWN,
        CSWRFORM,
        CSWRBMW,
        CSWRPORSCHE,
        CSWRSTOCK,
        CSWRUH,
        CSWRUHX,
        CSWCSL,
        CSREFORM,
        CSRERBMW,
        CSRESTOCK
    }
}
