/*
 * Declares the P/Invoke surface of the native datachannel library. It consists of a static
 * constructor that installs an import resolver, sequential structs mirroring native layouts, cdecl
 * callback delegate types, and extern functions for peer connections and data channels. Every
 * extern names the same library, so the first call to any of them runs the static constructor
 * before the import is resolved through that resolver. Return codes are passed through as raw ints
 * for callers to check. Text converts the UTF-8 pointers that callbacks receive into managed
 * strings.
 */
using System.Runtime.InteropServices;

namespace BelteZa.Rtc;

/// <summary>
/// Direct P/Invoke bindings to datachannel.dll (libdatachannel).
///
///  • All callbacks originate from internal libdatachannel threads — do not touch UI or core from them.
///  • All return codes &lt; 0 = failure, ≥ 0 = success.
///  • Strings pass to the library as UTF-8.
/// </summary>
internal static class RtcNative
{
    /// <summary>
    /// The resolver compares the requested name against this exact string, so the two must stay in
    /// step.
    /// </summary>
    private const string Lib = "datachannel";

    /// <summary>
    /// Looks for datachannel.dll in the libDatachannel subfolder and then in the application directory.
    /// </summary>
    static RtcNative()
    {
        // The static constructor runs once, so the resolver is registered once; the runtime
        // accepts only one resolver per assembly.
        NativeLibrary.SetDllImportResolver(typeof(RtcNative).Assembly, (name, assembly, path) =>
        {
            // Requests for any other library return zero and fall through to the runtime's default
            // probing.
            if (name != Lib) return IntPtr.Zero;
            // The subfolder is tried first; if both directories hold the file, the subfolder copy
            // is loaded.
            foreach (var dir in new[] { Path.Combine(AppContext.BaseDirectory, "libDatachannel"), AppContext.BaseDirectory })
            {
                var file = Path.Combine(dir, "datachannel.dll");
                // A file that exists but fails to load falls through to the next directory.
                if (File.Exists(file) && NativeLibrary.TryLoad(file, out var h)) return h;
            }
            return IntPtr.Zero; // otherwise continue with standard search
        });
    }

    /// <summary>SCTP settings of the library.</summary>
    [DllImport(Lib)]
    public static extern int rtcSetSctpSettings(ref SctpSettings settings);

    /// <summary>
    /// Passed by reference, so the count, order and size of these twelve ints must match the native
    /// struct exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SctpSettings
    {
        public int RecvBufferSize;
        public int SendBufferSize;
        public int MaxChunksOnQueue;
        public int InitialCongestionWindow;
        public int MaxBurst;
        public int CongestionControlModule;
        public int DelayedSackTimeMs;
        public int MinRetransmitTimeoutMs;
        public int MaxRetransmitTimeoutMs;
        public int InitialRetransmitTimeoutMs;
        public int MaxRetransmitAttempts;
        public int HeartbeatIntervalMs;
    }

    /// <summary>Routes the library log into a callback.</summary>
    [DllImport(Lib)]
    public static extern void rtcInitLogger(int level, LogCb cb);

    /// <summary>
    /// Fields not set by the caller stay zero; NativePeer sets only the servers, bind address, TCP
    /// flag, port range and UDP mux.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Configuration
    {
        /// <summary>
        /// Points to IceServersCount pointers to UTF-8 strings; the caller allocates and frees both
        /// the array and the strings.
        /// </summary>
        public IntPtr IceServers;        // array of URL strings: «stun:…» or «turn:…»
        public int IceServersCount;
        public IntPtr ProxyServer;
        public IntPtr BindAddress;
        public int CertificateType;
        public int IceTransportPolicy;
        /// <summary>
        /// U1 marshals each flag as a single byte; the default four-byte bool would shift every
        /// following field.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool EnableIceTcp;
        [MarshalAs(UnmanagedType.U1)] public bool EnableIceUdpMux;
        [MarshalAs(UnmanagedType.U1)] public bool DisableAutoNegotiation;
        [MarshalAs(UnmanagedType.U1)] public bool ForceMediaTransport;
        /// <summary>
        /// Equal begin and end values pin ICE to one local port; NativePeer pairs that with UDP
        /// mux.
        /// </summary>
        public ushort PortRangeBegin;
        public ushort PortRangeEnd;
        public int Mtu;
        public int MaxMessageSize;
    }

    // ——— callbacks ——————————————————————————————————————
    // Invoked on libdatachannel's own threads; the delegate instances must stay referenced while registered.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCb(int level, IntPtr message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DescriptionCb(int pc, IntPtr sdp, IntPtr type, IntPtr user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CandidateCb(int pc, IntPtr cand, IntPtr mid, IntPtr user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void StateCb(int pc, int state, IntPtr user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DataChannelCb(int pc, int dc, IntPtr user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OpenCb(int id, IntPtr user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ClosedCb(int id, IntPtr user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ErrorCb(int id, IntPtr error, IntPtr user);

    /// <summary>
    /// NativePeer reads a negative size as a NUL-terminated text message and a non-negative size as
    /// a byte count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MessageCb(int id, IntPtr message, int size, IntPtr user);

    // ——— PeerConnection ——————————————————————————————————
    [DllImport(Lib)]
    public static extern int rtcCreatePeerConnection(ref Configuration config);

    [DllImport(Lib)]
    public static extern int rtcClosePeerConnection(int pc);

    [DllImport(Lib)]
    public static extern int rtcDeletePeerConnection(int pc);

    [DllImport(Lib)]
    public static extern int rtcSetLocalDescriptionCallback(int pc, DescriptionCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetLocalCandidateCallback(int pc, CandidateCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetStateChangeCallback(int pc, StateCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetDataChannelCallback(int pc, DataChannelCb cb);

    /// <summary>
    /// LPUTF8Str converts the managed string to a temporary UTF-8 buffer for the duration of the
    /// call; a null string is passed as a null pointer.
    /// </summary>
    [DllImport(Lib)]
    public static extern int rtcSetLocalDescription(
        int pc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string type);

    [DllImport(Lib)]
    public static extern int rtcSetRemoteDescription(
        int pc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sdp,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string type);

    [DllImport(Lib)]
    public static extern int rtcAddRemoteCandidate(
        int pc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string cand,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string mid);

    // ——— DataChannel ——————————————————————————————————————
    [DllImport(Lib)]
    public static extern int rtcCreateDataChannel(
        int pc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string label);

    [DllImport(Lib)]
    public static extern int rtcSetOpenCallback(int id, OpenCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetClosedCallback(int id, ClosedCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetErrorCallback(int id, ErrorCb cb);

    [DllImport(Lib)]
    public static extern int rtcSetMessageCallback(int id, MessageCb cb);

    /// <summary>
    /// The array is passed as a pointer to its first element, and the length travels separately in
    /// size.
    /// </summary>
    [DllImport(Lib)]
    public static extern int rtcSendMessage(int id, byte[] data, int size);

    [DllImport(Lib)]
    public static extern int rtcClose(int id);

    [DllImport(Lib)]
    public static extern int rtcDelete(int id);

    /// <summary>
    /// U1 reads the native return value as a one-byte bool.
    /// </summary>
    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool rtcIsOpen(int id);

    /// <summary>Number of bytes in the send queue of the DataChannel (for backpressure).</summary>
    [DllImport(Lib)]
    public static extern int rtcGetBufferedAmount(int id);

    /// <summary>
    /// Fills the caller's buffer of size bytes; NativeChannel treats a positive return as the
    /// number of bytes written.
    /// </summary>
    [DllImport(Lib)]
    public static extern int rtcGetDataChannelLabel(int id, byte[] buffer, int size);

    /// <summary>The selected local and remote candidates (for diagnostics).</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtcGetSelectedCandidatePair(int pc,
        System.Text.StringBuilder local, int localSize,
        System.Text.StringBuilder remote, int remoteSize);

    [DllImport(Lib)]
    public static extern int rtcSetBufferedAmountLowThreshold(int id, int amount);

    /// <summary>
    /// Same cdecl shape as the channel callbacks above, taking the channel id and user pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LowCb(int id, IntPtr user);

    [DllImport(Lib)]
    public static extern int rtcSetBufferedAmountLowCallback(int id, LowCb cb);

    /// <summary>Copies a native UTF-8 string into a managed string.</summary>
    public static string? Text(IntPtr p)
        => p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);
}
