/*
 * Sends operations messages to a registered ETW provider and passes them to the injected fallback
 * writer whenever ETW cannot take them. The constructor registers the provider once and keeps the
 * handle. Each Write then cleans the text and tries WriteEtw, which builds the event descriptor,
 * checks that someone is listening, pins six payload buffers and calls EventWrite. If the handle
 * is zero, nobody is listening, the write fails or anything throws, the fallback gets the message
 * with a channel prefix. Dispose unregisters the handle and zeroes it, so later writes go straight
 * to the fallback.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.Logging;

/// <summary>
/// Betriebsmeldungen als ETW-Ereignisse auf dem im Manifest registrierten Kanal <c>LorvaLin.Drive/Betrieb</c>.
/// Fehlen Anbieter oder Kanal oder schlägt das Schreiben fehl, geht die Meldung an den Ersatzschreiber;
/// der Betrieb bleibt nicht stehen.
/// </summary>
/// <remarks>
/// Vor jedem Schreiben wird mit <see cref="EventEnabled"/> geprüft, ob jemand den Kanal liest.
/// </remarks>
public sealed class EtwOperationsLog : IOperationsLog, IDisposable
{
    public const string ProviderName = "LorvaLin.Drive-Betrieb";
    public const string ChannelName = "LorvaLin.Drive/Betrieb";
    /// <summary>
    /// Every event descriptor carries ChannelValue and ChannelKeyword, so they must match the
    /// channel declared in the manifest.
    /// </summary>
    public const byte ChannelValue = 16;
    public const ulong ChannelKeyword = 0x8000000000000000UL;

    public static readonly Guid ProviderId = new("0e1899ab-ba75-44b9-ab48-c50b330eee3a");

    private readonly IEventLogWriter _fallback;
    /// <summary>
    /// Zero means the provider is not registered or is already disposed; Write checks this before
    /// touching ETW.
    /// </summary>
    private long _handle;
    private readonly string _host = Environment.MachineName;
    /// <summary>
    /// Read once per instance and sent as a 4-byte payload field with every event.
    /// </summary>
    private readonly uint _session = (uint)Process.GetCurrentProcess().SessionId;

    #region advapi32

    [DllImport("advapi32.dll")]
    private static extern uint EventRegister(ref Guid providerId, IntPtr callback, IntPtr context, out long handle);

    [DllImport("advapi32.dll")]
    private static extern uint EventUnregister(long handle);

    [DllImport("advapi32.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool EventEnabled(long handle, ref EventDescriptor descriptor);

    [DllImport("advapi32.dll")]
    private static extern uint EventWrite(long handle, ref EventDescriptor descriptor, uint count, IntPtr data);

    /// <summary>
    /// One payload field as EventWrite expects it: an address and a byte length, with Reserved left
    /// at zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EventData
    {
        public ulong Ptr;
        public uint Size;
        public uint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EventDescriptor
    {
        public ushort Id;
        public byte Version;
        public byte Channel;
        public byte Level;
        public byte Opcode;
        public ushort Task;
        public ulong Keyword;
    }

    #endregion

    public EtwOperationsLog(IEventLogWriter fallback)
    {
        _fallback = fallback;
        var provider = ProviderId;
        // A non-zero return from EventRegister leaves _handle at 0, so every message from this
        // instance goes to the fallback.
        if (EventRegister(ref provider, IntPtr.Zero, IntPtr.Zero, out var handle) == 0)
            _handle = handle;
    }

    /// <summary>ETW-Stufe: Warnung 3, Fehler und Kritisch 2, alles andere 4.</summary>
    public static byte Level(LogSeverity severity) => severity switch
    {
        LogSeverity.Warning => 3,
        LogSeverity.Error or LogSeverity.Critical => 2,
        _ => 4,
    };

    /// <inheritdoc />
    public void Write(OperationsEvent id, LogSeverity severity, string message,
        long? count = null, long? bytes = null)
    {
        message = EventText.Clean(message);
        try
        {
            // Null count or bytes go to ETW as 0. A false result (no listener, or EventWrite
            // failed) falls through to the fallback, just like an exception does.
            if (_handle != 0 && WriteEtw(id, severity, message, count.GetValueOrDefault(), bytes.GetValueOrDefault()))
                return;
        }
        catch (Exception)
        {
            // ETW darf den Betrieb nie aufhalten; die Meldung geht dann an den Ersatzschreiber.
        }

        // Count 3 with bytes null gives " (Anzahl 3)". Bytes are formatted with N0 in the current
        // culture, so a German UI shows 2048 as "2.048". Without a count there is no suffix, even
        // when bytes are set.
        var suffix = count is { } n
            ? $" (Anzahl {n}" + (bytes is { } b ? $", {b:N0} Bytes)" : ")")
            : "";
        _fallback.Write((int)id, severity, "[" + ChannelName + "] " + message + suffix);
    }

    private bool WriteEtw(OperationsEvent id, LogSeverity severity, string message, long count, long bytes)
    {
        // The appended NUL makes each string field null-terminated, so Size includes the two
        // terminator bytes.
        static byte[] Utf16(string text) => System.Text.Encoding.Unicode.GetBytes(text + "\0");

        var descriptor = new EventDescriptor
        {
            Id = (ushort)id,
            Version = 0,
            Channel = ChannelValue,
            Level = Level(severity),
            Opcode = 0,
            Task = 0,
            Keyword = ChannelKeyword,
        };
        // If no session is enabled for this level and keyword, nothing is pinned and the message
        // goes to the fallback.
        if (!EventEnabled(_handle, ref descriptor))
            return false;

        // Every handle created by Pin is collected here so that the finally block can release it.
        var pins = new List<GCHandle>();

        GCHandle Pin(object value)
        {
            var handle = GCHandle.Alloc(value, GCHandleType.Pinned);
            pins.Add(handle);
            return handle;
        }

        EventData Field(byte[] value) => new()
        {
            Ptr = (ulong)Pin(value).AddrOfPinnedObject(),
            Size = (uint)value.Length,
        };

        try
        {
            var text = Utf16(message);
            var host = Utf16(_host);
            var version = Utf16(ProductInfo.Version);
            var session = BitConverter.GetBytes(_session);
            var countBytes = BitConverter.GetBytes(count);
            var sizeBytes = BitConverter.GetBytes(bytes);

            // Reihenfolge wie im Manifest: Meldung, Rechner, Sitzung, Anzahl, Bytes, Version
            var data = new[]
            {
                Field(text), Field(host), Field(session), Field(countBytes), Field(sizeBytes), Field(version),
            };
            // The EventData array is pinned too, because EventWrite receives only its address.
            var dataHandle = Pin(data);
            return EventWrite(_handle, ref descriptor, (uint)data.Length, dataHandle.AddrOfPinnedObject()) == 0;
        }
        finally
        {
            // The handles are freed only after EventWrite has returned, because until then it
            // reads the buffers through the raw addresses.
            foreach (var pin in pins)
                pin.Free();
        }
    }

    public void Dispose()
    {
        // Exchange makes sure that only one Dispose call gets the non-zero handle, so
        // EventUnregister runs at most once.
        var handle = Interlocked.Exchange(ref _handle, 0);
        if (handle != 0)
            EventUnregister(handle);
    }
}
