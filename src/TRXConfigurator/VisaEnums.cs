namespace TRXConfigurator
{
    /// <summary>
    ///   VISA status codes, with the VISA specification's values; VisaException names a status by them.
    /// </summary>
    public enum StatusCodes : int
    {
        OK = 0,
        VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E),
        VI_ERROR_RSRC_LOCKED = unchecked((int)0xBFFF000F),
        VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011),
        VI_ERROR_TMO = unchecked((int)0xBFFF0015),
        VI_ERROR_NSUP_ATTR = unchecked((int)0xBFFF001D),
        VI_ERROR_ATTR_READONLY = unchecked((int)0xBFFF001E)
    }

    /// <summary>
    ///   The PXI base address registers a session reads and writes.
    /// </summary>
    public enum AddressSpace : short
    {
        VI_PXI_BAR0_SPACE = 11,
        VI_PXI_BAR1_SPACE = 12,
        VI_PXI_BAR2_SPACE = 13,
        VI_PXI_BAR3_SPACE = 14,
        VI_PXI_BAR4_SPACE = 15,
        VI_PXI_BAR5_SPACE = 16
    }

    /// <summary>
    ///   The VISA events a session can wait for or handle.
    /// </summary>
    public enum VisaEvents : int
    {
        VI_EVENT_SERVICE_REQ = 0x3FFF200B,
        VI_EVENT_PXI_INTR = 0x3FFF2022
    }

    /// <summary>
    ///   How an enabled event is delivered.
    /// </summary>
    public enum EventMechanism : int
    {
        VI_QUEUE = 1,
        VI_HNDLR = 2,
        VI_SUSPEND_HNDLR = 4,
        VI_ALL_MECH = 0xFFFF
    }
}
