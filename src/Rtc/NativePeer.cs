/*
 * Wraps native WebRTC peer connections and data channels in managed objects that raise events. A
 * NativePeer builds an unmanaged configuration and creates the native connection. It then
 * registers itself in a static id-to-object map and hooks one shared set of static callbacks.
 * Channels, whether created locally or announced by the remote side, are registered the same way
 * in a second static map. Native callbacks arrive on library threads, look up the managed object
 * by id, and raise its events inside a guard that swallows exceptions. Dispose deletes the
 * channels before the connection on a background task and removes the map entries, so later
 * callbacks find nothing.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace BelteZa.Rtc;

/// <summary>Status of a <see cref="NativePeer"/>.</summary>
public enum NativeState { New = 0, Connecting, Connected, Disconnected, Failed, Closed }

/// <summary>
/// <see cref="NativeChannel"/> is a wrapper around a libdatachannel DataChannel;
/// after deletion no operations are passed to the library.
/// </summary>
public sealed class NativeChannel
{
    /// <summary>
    /// Native DataChannel id; it is also the key under which the static channel map routes native
    /// callbacks back to this object.
    /// </summary>
    internal readonly int Id;
    /// <summary>
    /// Set only by Delete; after that IsOpen is false, BufferedAmount is 0 and Send returns false
    /// without calling the library.
    /// </summary>
    private bool _deleted;
    /// <summary>Byte traffic through the channel.</summary>
    private long _bytesSent, _bytesReceived;

    /// <summary>
    /// These events are raised from the library's callback threads through the peer's static
    /// handlers, not on the thread that created the channel.
    /// </summary>
    public event Action? Opened;
    public event Action? Closed;
    /// <summary>
    /// Each message arrives as a fresh array; text messages arrive as their UTF-8 bytes.
    /// </summary>
    public event Action<byte[]>? Message;
    /// <summary>DataChannel label.</summary>
    public string Label { get; } = "";

    /// <summary>
    /// Only the peer constructs channels, and it hooks their native callbacks after construction.
    /// </summary>
    internal NativeChannel(int id)
    {
        Id = id;
        // Any failure to read the label, whether a non-positive return or an exception, leaves
        // Label as the empty string rather than failing construction.
        try
        {
            var buf = new byte[256];
            var n = RtcNative.rtcGetDataChannelLabel(id, buf, buf.Length);
            // The byte count is clamped to the 256-byte buffer, and trailing NULs are trimmed in
            // case the returned count includes a terminator.
            if (n > 0) Label = System.Text.Encoding.UTF8.GetString(buf, 0, Math.Min(n, buf.Length)).TrimEnd('\0');
        }
        catch (Exception) { /* ignore */ }
    }

    /// <summary>
    /// Asks the library on every read, except for a deleted channel, which reports closed without a
    /// native call.
    /// </summary>
    public bool IsOpen => !_deleted && RtcNative.rtcIsOpen(Id);

    /// <summary>How many bytes are still waiting to be sent on the channel.</summary>
    public long BufferedAmount => _deleted ? 0 : Math.Max(0, RtcNative.rtcGetBufferedAmount(Id));

    /// <summary>
    /// Returns false when the channel is deleted or the library returns a negative code; only
    /// accepted sends are counted, so a 1200-byte array that is accepted adds 1200 to BytesSent.
    /// </summary>
    public bool Send(byte[] data)
    {
        if (_deleted || RtcNative.rtcSendMessage(Id, data, data.Length) < 0) return false;
        // Interlocked, because Send can run on any thread while BytesSent is read elsewhere.
        Interlocked.Add(ref _bytesSent, data.Length);
        return true;
    }

    // Counted locally: sent bytes in Send, received bytes in the message callback.
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    internal void RaiseOpened() => Opened?.Invoke();
    internal void RaiseClosed() => Closed?.Invoke();
    /// <summary>
    /// Runs on a library thread; the bytes are counted before subscribers run, so a throwing
    /// handler does not lose the count.
    /// </summary>
    internal void RaiseMessage(byte[] data)
    {
        Interlocked.Add(ref _bytesReceived, data.Length);
        Message?.Invoke(data);
    }

    /// <summary>Closes and deletes the native channel once; later calls do nothing.</summary>
    internal void Delete()
    {
        // Makes repeated calls no-ops, so the native id is closed and deleted once.
        if (_deleted) return;
        _deleted = true;
        // Close comes before delete, the same order the peer uses for its connection.
        RtcNative.rtcClose(Id);
        RtcNative.rtcDelete(Id);
    }
}

/// <summary>
/// <see cref="NativePeer"/> is a wrapper around a libdatachannel PeerConnection in C#.
/// </summary>
public sealed class NativePeer : IDisposable
{
    /// <summary>
    /// Native PeerConnection id; it is the key in the static Peers map and the first argument of
    /// every native call on this connection.
    /// </summary>
    private readonly int _id;
    /// <summary>The selected route in the format "local -> remote", or null — for diagnostics.</summary>
    public string? SelectedPath()
    {
        // A negative return or any exception yields null instead of propagating.
        try
        {
            // Each builder's capacity of 256 is passed as its buffer size, so the library writes
            // at most that much per side.
            var l = new System.Text.StringBuilder(256); var r = new System.Text.StringBuilder(256);
            return RtcNative.rtcGetSelectedCandidatePair(_id, l, l.Capacity, r, r.Capacity) < 0 ? null : l + " -> " + r;
        }
        catch (Exception) { return null; }
    }
    /// <summary>
    /// Read only by Dispose.
    /// </summary>
    private bool _disposed;

    // Exceptions must not escape into the native callback threads.

    private static void Guard(Action action)
    {
        // Every static callback runs its body through here, so an exception thrown by a subscriber
        // is swallowed and the native callback returns normally.
        try { action(); }
        catch (Exception) { /* ignore */ }
    }
    /// <summary>
    /// All four events fire on library threads; the description type is empty when the library
    /// passes a null pointer.
    /// </summary>
    public event Action<string, string>? LocalDescription;   // sdp, type
    /// <summary>
    /// The mid falls back to "0" when the library passes a null pointer.
    /// </summary>
    public event Action<string, string>? LocalCandidate;     // candidate, mid
    public event Action<NativeState>? StateChanged;
    /// <summary>
    /// Raised only for channels announced by the remote side; CreateChannel returns its channel
    /// directly and does not raise this.
    /// </summary>
    public event Action<NativeChannel>? DataChannel;

    /// <summary>Channels of this connection — all of them are deleted when the connection is disposed.</summary>
    private readonly List<NativeChannel> _channels = new();

    /// <param name="iceServers">The addresses of the STUN/TURN servers in the format «stun:host:port» or «turn:user:pass@host:port».</param>
    /// <param name="bindAddress">Local address to bind to, or null.</param>
    /// <param name="fixedPort">If set (1-65535): all traffic uses this single local port.</param>
    public NativePeer(IEnumerable<string> iceServers, string? bindAddress = null, int? fixedPort = null)
    {
        // Materialised once, so the count used for the allocation and the indexing always agree.
        var servers = iceServers.ToList();
        // Pointer array with at least one slot, so the allocation is never zero-sized; for
        // example, two servers on a 64-bit process take 16 bytes.
        var serversPtr = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, servers.Count));
        var copies = new List<IntPtr>();  // unmanaged copies of the server strings, freed below
        IntPtr bindPtr = IntPtr.Zero;
        try
        {
            for (int i = 0; i < servers.Count; i++)
            {
                // Each URL is copied to unmanaged memory as NUL-terminated UTF-8, and its pointer
                // is written into slot i.
                var p = Marshal.StringToCoTaskMemUTF8(servers[i]);
                copies.Add(p);
                Marshal.WriteIntPtr(serversPtr, i * IntPtr.Size, p);
            }
            if (bindAddress != null) bindPtr = Marshal.StringToCoTaskMemUTF8(bindAddress);
            var config = new RtcNative.Configuration
            {
                IceServers = serversPtr,
                IceServersCount = servers.Count,
                BindAddress = bindPtr,
                EnableIceTcp = true,
            };
            // The pattern rejects null, zero, negatives and values above 65535. For example, 50000
            // sets both range ends to 50000, while 70000 leaves the range fields at zero.
            if (fixedPort is > 0 and <= 65535)
            {
                config.PortRangeBegin = config.PortRangeEnd = (ushort)fixedPort.Value;
                config.EnableIceUdpMux = true; // multiplex on one UDP port
            }
            _id = RtcNative.rtcCreatePeerConnection(ref config);
            // A negative id is an error code: the constructor throws before anything is added to
            // Peers or any callback is registered.
            if (_id < 0) throw new InvalidOperationException($"Could not start the WebRTC library (error {_id}).");
        }
        finally
        {
            // Runs whether or not creation succeeded, so every unmanaged copy made above is
            // released exactly once.
            foreach (var p in copies) Marshal.FreeCoTaskMem(p);
            if (bindPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(bindPtr);
            Marshal.FreeHGlobal(serversPtr);
        }

        // Registered before the callbacks are set, so the very first callback can already resolve
        // this peer.
        Peers[_id] = this;
        // The delegates are static readonly fields, so they stay reachable for as long as the
        // library holds their pointers.
        RtcNative.rtcSetLocalDescriptionCallback(_id, OnDescription);
        RtcNative.rtcSetLocalCandidateCallback(_id, OnCandidate);
        RtcNative.rtcSetStateChangeCallback(_id, OnState);
        RtcNative.rtcSetDataChannelCallback(_id, OnChannel);
    }

    /// <summary>Applies the remote SDP offer or answer.</summary>
    public void SetRemoteDescription(string sdp, string type)
    {
        // A return of zero or more is success; a negative code becomes an exception that carries
        // the code.
        var rc = RtcNative.rtcSetRemoteDescription(_id, sdp, type);
        if (rc < 0)
            throw new InvalidOperationException($"The connection offer was not accepted (error {rc}).");
    }

    /// <summary>Adds a remote ICE candidate.</summary>
    public void AddRemoteCandidate(string candidate, string mid) =>
        RtcNative.rtcAddRemoteCandidate(_id, candidate, mid);

    /// <summary>
    /// Creates a data channel with the given label.
    /// </summary>
    public NativeChannel CreateChannel(string label)
    {
        var dcId = RtcNative.rtcCreateDataChannel(_id, label);
        if (dcId < 0) throw new InvalidOperationException("Could not create the data channel.");
        // The channel goes into the static map before its callbacks are hooked, so an open or
        // message callback that fires immediately finds it.
        var ch = new NativeChannel(dcId);
        Channels[dcId] = ch;
        // Tracked per peer so that Dispose deletes it along with the connection.
        lock (_channels) _channels.Add(ch);

        RtcNative.rtcSetOpenCallback(dcId, OnOpen);
        RtcNative.rtcSetClosedCallback(dcId, OnClosed);
        RtcNative.rtcSetErrorCallback(dcId, OnError);
        RtcNative.rtcSetMessageCallback(dcId, OnMessage);
        return ch;
    }

    /// <summary>Create an SDP offer or answer — the results are available in the <see cref="LocalDescription"/>.</summary>
    public void SetLocalDescription(string? type = null) => RtcNative.rtcSetLocalDescription(_id, type!);

    /// <summary>
    /// Closes the connection on a background thread and returns without delay.
    /// No-op for repeated calls.
    /// </summary>
    public void Dispose()
    {
        // A second call returns at once; events may still fire until the background task has run.
        if (_disposed) return;
        _disposed = true;
        Task.Run(() =>
        {
            try
            {
                // Channels are deleted first, then the connection is closed and deleted.
                List<NativeChannel> toDelete;
                // Snapshot taken under the lock, so a remote channel added by a callback during
                // teardown cannot change the list being iterated.
                lock (_channels) toDelete = _channels.ToList();
                foreach (var ch in toDelete)
                {
                    ch.Delete();
                    // Once the entry is removed, later callbacks for this channel id are silently
                    // dropped.
                    Channels.TryRemove(ch.Id, out _);
                }
                // Close, then delete, matching the order used for the channels.
                RtcNative.rtcClosePeerConnection(_id);
                RtcNative.rtcDeletePeerConnection(_id);
            }
            catch (Exception) { /* nothing to do */ }
            // Outside the try, so the peer leaves the map even if a native call threw.
            Peers.TryRemove(_id, out _);
        });
    }

    // ——— STATIC CALLBACKS ——————————————————————————————————————————————————
    // One set of static callbacks serves all connections; native ids are mapped back to managed objects:
    // PeerConnection id (pc) → <see cref="NativePeer"/>, DataChannel id (dc) → <see cref="NativeChannel"/>.

    private static readonly ConcurrentDictionary<int, NativePeer> Peers = new();
    /// <summary>
    /// One map serves the channels of every peer, keyed by the native DataChannel id.
    /// </summary>
    private static readonly ConcurrentDictionary<int, NativeChannel> Channels = new();

    /// <summary>
    /// A null sdp pointer suppresses the event entirely.
    /// </summary>
    private static readonly RtcNative.DescriptionCb OnDescription = (pc, sdp, type, _) =>
        Guard(() =>
        {
            if (Peers.TryGetValue(pc, out var peer) && RtcNative.Text(sdp) is { } s)
                peer.LocalDescription?.Invoke(s, RtcNative.Text(type) ?? "");
        });

    private static readonly RtcNative.CandidateCb OnCandidate = (pc, cand, mid, _) =>
        Guard(() =>
        {
            if (Peers.TryGetValue(pc, out var peer) && RtcNative.Text(cand) is { } c)
                peer.LocalCandidate?.Invoke(c, RtcNative.Text(mid) ?? "0");
        });

    /// <summary>
    /// The native state integer is cast without a range check; a value outside the enum passes
    /// through as an unnamed NativeState.
    /// </summary>
    private static readonly RtcNative.StateCb OnState = (pc, state, _) =>
        Guard(() => { if (Peers.TryGetValue(pc, out var peer)) peer.StateChanged?.Invoke((NativeState)state); });

    /// <summary>
    /// A channel opened by the remote side gets the same registration as CreateChannel does.
    /// </summary>
    private static readonly RtcNative.DataChannelCb OnChannel = (pc, dc, _) =>
        Guard(() =>
        {
            if (!Peers.TryGetValue(pc, out var peer)) return;
            var ch = new NativeChannel(dc);
            Channels[dc] = ch;
            lock (peer._channels) peer._channels.Add(ch); // so that it is deleted together with the connection
            RtcNative.rtcSetOpenCallback(dc, OnOpen);
            RtcNative.rtcSetClosedCallback(dc, OnClosed);
            RtcNative.rtcSetErrorCallback(dc, OnError);
            RtcNative.rtcSetMessageCallback(dc, OnMessage);
            // Raised last, so subscribers receive a channel whose callbacks are already hooked and
            // which Dispose will delete.
            peer.DataChannel?.Invoke(ch);
        });

    /// <summary>
    /// Ids not in the map, whether deleted or never registered, are ignored by every channel
    /// callback.
    /// </summary>
    private static readonly RtcNative.OpenCb OnOpen =
        (id, _) => Guard(() => { if (Channels.TryGetValue(id, out var ch)) ch.RaiseOpened(); });

    private static readonly RtcNative.ClosedCb OnClosed =
        (id, _) => Guard(() => { if (Channels.TryGetValue(id, out var ch)) ch.RaiseClosed(); });

    /// <summary>An error is reported as a close of the channel.</summary>
    private static readonly RtcNative.ErrorCb OnError =
        (id, error, _) => Guard(() => { if (Channels.TryGetValue(id, out var ch)) ch.RaiseClosed(); });

    private static readonly RtcNative.MessageCb OnMessage = (id, message, size, _) =>
        Guard(() =>
        {
            if (!Channels.TryGetValue(id, out var ch)) return; // unknown or deleted channel
            // For a negative size, the text is read up to its NUL terminator and re-encoded, so
            // subscribers always receive bytes; a null read becomes an empty array.
            if (size < 0)
            {
                // Negative size marks a text message.
                ch.RaiseMessage(System.Text.Encoding.UTF8.GetBytes(Marshal.PtrToStringUTF8(message) ?? ""));
                return;
            }
            // A non-negative size copies exactly that many bytes into a new array; a size of 0
            // still raises Message with an empty array.
            var buffer = new byte[size];
            Marshal.Copy(message, buffer, 0, size);
            ch.RaiseMessage(buffer);
        });
}
