using System;

namespace GALNONIX
{
    /// <summary>
    /// Status flags of a parameter sample, on the wire as an Int32. Names that stand for the same
    /// state share one value; Valid is no flag at all.
    /// </summary>
    [Flags]
    public enum ParamStatus : int
    {
        Valid = 0,
        Stale = 0x1,
        Questionable = 0x2,
        HighAlarm = 0x4,
        LowAlarm = 0x8,
        HighWarning = 0x10,
        LowWarning = 0x20,
        HighDelta = 0x40,
        LowDelta = 0x80,
        AccessDenied = 0x100,
        NotLoggedIn = 0x200,
        ParamCountExceeded = 0x400,
        Scc = 0x800,
        Violation = 0x1000,
        Unexpected = 0x2000,
        Suspect = 0x4000,
        ApproachingCalibrationLimit = 0x8000,
        ReachedCalibrationLimit = 0x10000,
        BeyondCalibrationLimit = 0x20000,
        NOCURRENT = 0x80000,
        NOTINDB = 0x100000,
        OUTDATED = 0x200000,
        DELTAREDHIGH = 0x400000,
        DELTAYELLOWHIGH = 0x800000,
        DEFAULT = 0x1000000,
        NOLIMITS = 0x2000000,
        NOPARAM = 0x4000000,
        ACQUIRING = 0x8000000,

        RedHigh = HighAlarm,
        REDHIGH = HighAlarm,
        RedLow = LowAlarm,
        REDLOW = LowAlarm,
        YellowHigh = HighWarning,
        YELLOWHIGH = HighWarning,
        YellowLow = LowWarning,
        YELLOWLOW = LowWarning,
        DeltaHigh = HighDelta,
        DeltaLow = LowDelta,
        // The data source marks a name the server refused to register; the page shows it as not in
        // the database.
        StatusRegistrationFailed = NOTINDB
    }
}

namespace GALNONIX.TMPropagator
{
    public enum StreamType
    {
        Telemetry,
        OnBoardEvents,
        CommandHistory,
        FixedTmPackets,
        VariableTmPackets
    }

    public enum StringFilterType
    {
        Contains,
        StartsWith,
        EndsWith,
        ExactMatch,
        Regex
    }

    /// <summary>Kind of a gateway message, the first byte of its frame.</summary>
    public enum GatewayMessageType : byte
    {
        SourceName,
        DatabaseInfo,
        RealTimeSample,
        ValueTableSample,
        RealTimeSample2,
        ValueTableSample2,
        StreamConnectionStatus,
        OnboardEvent,
        CommandHistory,
        FixedTmPacket,
        VariableTmPacket,
        StreamType,
        GatewayMonitoringData,
        ServerMonitoringData
    }

    public enum TelemetryStreamHandlerState : byte
    {
        Disconnected,
        Connecting,
        Connected
    }

    /// <summary>
    /// Type code of a value on the wire (one byte); the gateway's and the server's names for the
    /// same type share one value.
    /// </summary>
    public enum ParamValueType : byte
    {
        Double = 1,
        Float64 = Double,
        Uint32 = 2,
        UInt32 = Uint32,
        String = 3,
        Time = 4,
        DateTime = Time,
        Blob = 5,
        BinaryBlob = Blob,
        Nothing = 6,
        Null = Nothing,
        SystemStatus = 7,
        Exception = 8,
        Unknown = 9
    }

    /// <summary>
    /// Kind of a frame on the server's data socket; it travels in the low 5 bits of the frame's
    /// first byte, so every value is under 32.
    /// </summary>
    public enum DataMessageType : byte
    {
        RealtimeUpdates = 1,
        Clock = 2,
        SystemAlert = 3,
        Beacon = 4,
        Streams2 = 5,
        TLMHistoryBlock = 6,
        TmPropHistoryBlock = 7,
        TLMDBInfo = 8,
        TLMRegistrationResponse = 9,
        TLMHistoryUpdates = 10,
        GatewayStatus = 11,
        TcHistoryUpdate = 12,
        TcHistoryBlockResponse = 13,
        Roles = 14,
        HistoryByCountResponse = 15,
        PacketCacheUpdate = 16,
        MonitoringGatewayFullUpdate = 17,
        MonitoringServerFullUpdate = 18,

        GatewayMonitoringData = MonitoringGatewayFullUpdate,
        ServerMonitoringData = MonitoringServerFullUpdate
    }

    public enum UpdateMode
    {
        NoConnection,
        RealTime,
        Pause,
        PlayBack
    }

    public enum GatewayStatus : byte
    {
        Running,
        ShuttingDown
    }

    public enum LoginResult
    {
        Ok,
        UnknownError,
        InvalidUsername,
        InvalidPassword,
        InvalidPublicKey,
        AccountDisabled,
        AccountTemporarilyDisabled,
        NoRedundancyManagersWithEntity,
        RedundancyManagerBusy,
        ClientCountExceeded,
        UnknownSatelliteEntity,
        NotAllowedToAccessSatelliteEntity,
        NetworkError,
        NoDatabaseForThisEntity,
        ClientVersionIncompatibleWithServer,
        Cancel,
        DataConnectionFailure,

        IncompatibleServerVersion = ClientVersionIncompatibleWithServer
    }

    /// <summary>Status of a time-tagged request in the on-board queue.</summary>
    public enum TimeTaggedRqstObqStatus : byte
    {
        LOADED,
        FAILED_OR_REJECTED_FROM_STACK,
        NOT_LOADED,
        NOT_LOAD_REQ,
        DELETED_IN_STACK,
        DELETED_LOAD_REQ,
        SHIFTED_IN_STACK,
        SHIFTED_LOAD_REQ
    }

    public enum TransmissionMode : byte
    {
        TM_DC,
        TM_TT
    }
}

namespace GALNONIX.TMPropagator.OnBoardEvents
{
    /// <summary>
    /// Event severity, one byte on the wire. Filters OR the flags together; the page's names
    /// rise with the severity.
    /// </summary>
    [Flags]
    public enum Severity : byte
    {
        NORM = 1,
        WARN = 2,
        ERROR = 4,
        ALARM = 8,

        svInfo = WARN,
        svAlert = ERROR,
        svError = ALARM
    }

    /// <summary>How the event's time stamp was made (one byte on the wire).</summary>
    public enum TimeStampConfiguration : byte
    {
        PR,
        FT,
        PG
    }
}

namespace GALNONIX.TMPropagator.Authorisation
{
    public enum AccessType : byte
    {
        None,
        SpectrumOnly,
        Full
    }
}
