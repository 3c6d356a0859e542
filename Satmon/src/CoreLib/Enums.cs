namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// How a parameter value is shown.
    /// </summary>
    public enum DisplayFormat
    {
        Default,
        RAW,
        RAWHEX,
        CC,
        PVS,
        Epoch,
        Epoch_GSEOS
    }

    /// <summary>
    /// Calibration of a telemetry parameter (Int32 on the wire).
    /// </summary>
    public enum TLMConversionType
    {
        NONE = 0,
        NoConversion = NONE,
        CC = 1,
        PVS = 2,
        String = 3,
        GSEOS = 4,
        Unknown = 5
    }

    /// <summary>
    /// Value of a system-status parameter (one byte on the wire). No file names a member, the
    /// value is shown as its number.
    /// </summary>
    public enum EpochSystemStatus : byte
    {
    }
}
