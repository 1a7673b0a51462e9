/*
 * Declares P/Invoke bindings to the winmm waveIn capture API and to kernel32 event functions, with
 * the structures and flag constants they take. Three guarded helpers sit beside the raw entry
 * points: DeviceCount and FirstDeviceName swallow exceptions and return 0 or an empty string, and
 * Describe turns an MMRESULT into a message. waveInOpen is bound twice, once taking an IntPtr for
 * event, window or thread callbacks and once taking a Function delegate, to match the Callback
 * flag passed.
 */
using System.Runtime.InteropServices;

namespace Zalveno.Win;

/// <summary>
/// Recording through <c>winmm.dll</c> — the plain waveIn API.
/// </summary>
internal static class Microphone
{
    private const string WinMm = "winmm.dll";

    [DllImport(WinMm, EntryPoint = "waveInGetNumDevs")]
    private static extern uint WaveInGetNumDevs();

    /// <summary>
    /// The ANSI entry point is bound so productName marshals as a fixed 32-character string.
    /// </summary>
    [DllImport(WinMm, EntryPoint = "waveInGetDevCapsA", CharSet = CharSet.Ansi)]
    private static extern uint WaveInGetDevCaps(uint deviceId, ref DeviceInfo info, uint size);

    [DllImport(WinMm, EntryPoint = "waveInOpen")]
    public static extern uint OpenEvent(out int handle, uint deviceId, ref Format format, IntPtr eventOrWindowOrThreadId, IntPtr instance, uint flags);

    /// <summary>
    /// The delegate must stay referenced for as long as the device is open; once collected, the
    /// native callback pointer is stale.
    /// </summary>
    [DllImport(WinMm, EntryPoint = "waveInOpen")]
    public static extern uint OpenFunction(out int handle, uint deviceId, ref Format format, Function callback, IntPtr instance, uint flags);

    [DllImport(WinMm, EntryPoint = "waveInPrepareHeader")]
    public static extern uint Prepare(int handle, ref Header header, int size);

    [DllImport(WinMm, EntryPoint = "waveInAddBuffer")]
    public static extern uint AddBuffer(int handle, ref Header header, int size);

    [DllImport(WinMm, EntryPoint = "waveInStart")]
    public static extern uint Start(int handle);

    [DllImport(WinMm, EntryPoint = "waveInStop")]
    public static extern uint Stop(int handle);

    [DllImport(WinMm, EntryPoint = "waveInReset")]
    public static extern uint Reset(int handle);

    [DllImport(WinMm, EntryPoint = "waveInUnprepareHeader")]
    public static extern uint Unprepare(int handle, ref Header header, int size);

    [DllImport(WinMm, EntryPoint = "waveInClose")]
    public static extern uint Close(int handle);

    // A kernel event the driver signals per filled buffer, for CALLBACK_EVENT.
    [DllImport("kernel32.dll", EntryPoint = "CreateEventW", SetLastError = true)]
    public static extern IntPtr CreateEventW(IntPtr securityAttributes, bool manualReset, bool initialState, IntPtr name);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Sequential so it matches the native wave format; fields must agree: for 16 kHz mono 16-bit,
    /// blockAlign = 1 × 16 / 8 = 2 and avgBytesPerSec = 16,000 × 2 = 32,000.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Format
    {
        public short formatTag;
        public short channels;
        public int samplesPerSec;
        public int avgBytesPerSec;
        public short blockAlign;
        public short bitsPerSample;
    }

    /// <summary>MMRESULT values in plain words.</summary>
    public static string Describe(uint code) => code switch
    {
        0 => "ok",
        1 => "unspecified driver error",
        2 => "no such device",                 // MMSYSERR_BADDEVICEID
        3 => "the driver is not enabled",      // MMSYSERR_NOTENABLED
        4 => "the microphone is already in use by another program",  // MMSYSERR_ALLOCATED
        5 => "bad handle",                     // MMSYSERR_INVALHANDLE
        6 => "no audio driver installed",      // MMSYSERR_NODRIVER
        7 => "out of memory",                  // MMSYSERR_NOMEM
        11 => "bad parameter",                 // MMSYSERR_INVALPARAM
        14 => "the audio driver failed",
        15 => "no audio driver installed",
        16 => "the device is already allocated",
        17 => "not supported",
        18 => "invalid validation handle",
        19 => "the device returned bad data",
        32 => "this device cannot record at 16 kHz mono 16-bit",   // WAVERR_BADFORMAT
        34 => "the buffer was not prepared",   // WAVERR_UNPREPARED
        _ => "driver error " + code
    };

    /// <summary>How many capture devices winmm knows of.</summary>
    public static uint DeviceCount() { try { return WaveInGetNumDevs(); } catch { return 0; } }

    /// <summary>
    /// Queries device 0 only; a non-zero MMRESULT or any exception yields an empty string.
    /// </summary>
    public static string FirstDeviceName()
    {
        try
        {
            // size comes from the marshalled struct size and is also passed as the size argument,
            // so both agree.
            var info = new DeviceInfo { size = Marshal.SizeOf<DeviceInfo>() };
            // Trailing NULs and then whitespace are trimmed from the fixed-length name buffer.
            return WaveInGetDevCaps(0, ref info, (uint)info.size) == 0
                ? (info.productName ?? "").TrimEnd('\0').Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>The waveIn callback: handle, message, instance data and the header pointer.</summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void Function(int handle, uint message, IntPtr instance, IntPtr header);

    /// <summary>
    /// Mirrors the native buffer header; data points at the caller's buffer, and the driver writes
    /// bytesRecorded and flags, which HeaderDone and HeaderPrepared test.
    /// </summary>
    public struct Header
    {
        public IntPtr data;
        public int bufferLength;
        public int bytesRecorded;
        public int user;            // DWORD_PTR, 32 bits wide under Win32
        public int flags;
        public int loops;
        public IntPtr next;
        public int reserved;
    }

    /// <summary>The device capabilities waveInGetDevCaps fills in.</summary>
    public struct DeviceInfo
    {
        public int size;
        public int driverVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string productName;

        public int formats;
        public int channels;
        public int minimumSampleRate;
        public int maximumSampleRate;
    }

    /// <summary>
    /// These select how waveInOpen reads its callback argument: CallbackFunction pairs with
    /// OpenFunction, and CallbackEvent with OpenEvent and a handle from CreateEventW.
    /// </summary>
    public const uint CallbackWindow = 0x0001_0000;
    public const uint CallbackThread = 0x0002_0000;
    public const uint CallbackFunction = 0x0003_0000;
    public const uint CallbackEvent = 0x0005_0000;
    /// <summary>
    /// Bit flags within Header.flags: (flags &amp; HeaderDone) != 0 marks a filled buffer.
    /// </summary>
    public const uint HeaderDone = 0x1;
    public const uint HeaderPrepared = 0x2;
}
