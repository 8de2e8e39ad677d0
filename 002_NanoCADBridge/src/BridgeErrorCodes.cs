namespace NanoCADBridge;

/// <summary>Error codes named by the MText format editor.</summary>
internal static class Errors
{
    internal const string InvalidGeometry = "INVALID_GEOMETRY";
    internal const string TextStyleUnavailable = "TEXT_STYLE_UNAVAILABLE";
    internal const string UnsupportedMTextFormat = "UNSUPPORTED_MTEXT_FORMAT";
    internal const string NativeSnapshotUnavailable = "NATIVE_SNAPSHOT_UNAVAILABLE";
}

/// <summary>Error codes shared with the bridge's queues.</summary>
internal static class ErrorCode
{
    /// <summary>The host is busy; the same code the read and write queues answer when full.</summary>
    internal const string Busy = "HOST_BUSY";
}

/// <summary>The host's one UI thread and what it currently holds open.</summary>
internal static class CadThreadLane
{
    /// <summary>True when this thread already has a transaction open on the document's database.</summary>
    internal static bool IsOpenInCurrentThread(HostMgd.ApplicationServices.Document document)
        => document.Database.TransactionManager.TopTransaction is not null;
}
