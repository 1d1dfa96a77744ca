namespace BelteZa.Rtc;

// The state of a native RTC connection.
public enum NativeState
{
    /// <summary>
    /// New is the default value, being the first member and so zero.
    /// </summary>
    New,
    Connecting,
    Connected,
    Disconnected,
    Failed,
    Closed
}
