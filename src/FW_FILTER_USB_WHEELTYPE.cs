using System;

namespace FWLogBeta
{
    /// <summary>
    /// The wheel base types, as the FWFilterUsb driver stores them in its registry key (DWORD "WheelType").
    /// </summary>
    public enum FW_FILTER_USB_WHEELTYPE : int
    {
        UNINITIALIZED,
        UNKNOWN,
        CSW,
        CSWV2,
        CSL,
        CSLE,
        CSR,
        CSRE,
        PWC,
        PWC4,
        PWTS,
        PWGT2,
        PWGT3RS,
        PWGT3RSV2
    }
}
