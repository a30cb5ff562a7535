using System;

namespace FWLogBeta
{
    /// <summary>
    /// The device models told apart by FWheel and FWheelEnumerator.
    /// </summary>
    public enum FW_DEVICE_MODEL : int
    {
        UNINITIALIZED,
        PWC,
        PWGT3RS,
        CSR,
        CSW_FORMULA,
        CSW_BMW,
        CSW_PORSCHE,
        CSW_UH,
        CSW_UHX,
        CSW_CSL_RP1X,
        CSW_NO_RIM,
        CSUSB_HB,
        CSUHB_GS,
        CSP,
        LOADCELL_TESTER
    }
}
