/*
 * Probes the WinMM capture devices from a console and always returns 0. Run prints the device
 * count and the marshalled sizes of the capability and header structs, then reads each of the
 * first five devices through both the ANSI and the wide capability calls. It then asks device 0
 * for its range and calls Try at that device's minimum rate, at 44100 Hz and at its maximum. Try
 * opens the device with an event callback, records into one pinned buffer and reports the bytes
 * captured or the step that failed.
 */
using System.Runtime.InteropServices;

namespace Zalveno;

/// <summary>
/// A console probe of the WinMM capture devices: the struct sizes, what each device reports in its
/// ANSI and wide capabilities, and whether device 0 will start recording at the rates it claims.
/// </summary>
internal static class MicProbe
{
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    private static extern bool AttachConsole(int dwProcessId);

    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsA", CharSet = CharSet.Ansi)]
    private static extern uint DevCapsA(uint device, ref CapsA caps, int size);

    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)]
    private static extern uint DevCapsW(uint device, ref CapsW caps, int size);

    [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
    private static extern uint AddBufferRef(int handle, ref Win.Microphone.Header header, int size);

    public static int Run()
    {
        try { AttachConsole(-1); } catch { }
        uint count = Win.Microphone.DeviceCount();
        Console.WriteLine("capture devices: " + count);
        // Sizes are printed as the marshaller lays the structs out, so they can be compared with
        // what winmm expects.
        Console.WriteLine("sizeof(WAVEINCAPS, ansi) = " + Marshal.SizeOf<CapsA>());
        Console.WriteLine("sizeof(WAVEINCAPS, wide) = " + Marshal.SizeOf<CapsW>());
        Console.WriteLine("sizeof(WAVEHDR)          = " + Marshal.SizeOf<Win.Microphone.Header>());
        Console.WriteLine();
        // At most devices 0 to 4 are listed, however many exist.
        for (uint device = 0; device < count && device < 5; device++)
        {
            var ansi = new CapsA { size = Marshal.SizeOf<CapsA>() };
            uint ansiError = DevCapsA(device, ref ansi, Marshal.SizeOf<CapsA>());
            var wide = new CapsW { size = Marshal.SizeOf<CapsW>() };
            uint wideError = DevCapsW(device, ref wide, Marshal.SizeOf<CapsW>());
            Console.WriteLine($"device {device}");
            Console.WriteLine($"  A: err {Win.Microphone.Describe(ansiError)}  name [{(ansi.productName ?? "").TrimEnd('\0')}]  ch {ansi.channels}  {ansi.minimumSampleRate}-{ansi.maximumSampleRate} Hz");
            Console.WriteLine($"  W: err {Win.Microphone.Describe(wideError)}  name [{(wide.productName ?? "").TrimEnd('\0')}]  ch {wide.channels}  {wide.minimumSampleRate}-{wide.maximumSampleRate} Hz");
        }
        Console.WriteLine("\nretrying the recorder against device 0's real range:");
        var caps = new CapsW { size = Marshal.SizeOf<CapsW>() };
        // A result of 0 means success; on any error nothing below is tried.
        if (DevCapsW(0, ref caps, Marshal.SizeOf<CapsW>()) == 0)
        {
            Console.WriteLine($"  device 0 says {caps.channels} channels, {caps.minimumSampleRate}-{caps.maximumSampleRate} Hz");
            foreach (int rate in new[] { caps.minimumSampleRate, 44100, caps.maximumSampleRate })
            {
                // Rates outside 8 kHz to 192 kHz are skipped, and a rate listed twice is tried
                // twice.
                if (rate >= 8000 && rate <= 192000)
                    Console.WriteLine($"  {rate,6} Hz stereo-then-mono: {Try(0, rate, 1)}  | stereo: {Try(0, rate, 2)}");
            }
        }
        return 0;
    }

    /// <summary>Open the device at this format, record into one buffer for 1.2 s, and say how it went.</summary>
    private static string Try(uint device, int rate, int channels)
    {
        // Uncompressed 16-bit PCM, so one frame is two bytes per channel.
        var format = new Win.Microphone.Format {
            formatTag = 1, channels = (short)channels, samplesPerSec = rate, bitsPerSample = 16,
            blockAlign = (short)(channels * 2), avgBytesPerSec = rate * channels * 2
        };
        // Holds 400 ms of audio: at 44100 Hz mono that is 44100 * 1 * 2 * 400 / 1000 = 35280
        // bytes.
        var buffer = new byte[rate * channels * 2 * 400 / 1000];
        // The buffer is pinned because the driver writes into it by address while recording; it and
        // the event are freed only after the device is closed.
        var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        // The event resets itself and starts unsignalled; it is passed to the open call as the
        // callback target.
        nint signal = Win.Microphone.CreateEventW(IntPtr.Zero, false, false, IntPtr.Zero);
        try
        {
            // 0x50000: CALLBACK_EVENT
            uint opened = Win.Microphone.OpenEvent(out int handle, device, ref format, signal, IntPtr.Zero, 0x50000u);
            // Nothing has been opened yet, so only the finally block needs to run.
            if (opened != 0) return "open " + Win.Microphone.Describe(opened);
            var header = new Win.Microphone.Header { data = pin.AddrOfPinnedObject(), bufferLength = buffer.Length };
            int size = Marshal.SizeOf<Win.Microphone.Header>();
            uint added = Win.Microphone.Prepare(handle, ref header, size);
            // The buffer is queued only once it has been prepared.
            if (added == 0) added = AddBufferRef(handle, ref header, size);
            if (added != 0)
            {
                Win.Microphone.Close(handle);
                return "addBuffer " + Win.Microphone.Describe(added);
            }
            uint started = Win.Microphone.Start(handle);
            if (started != 0)
            {
                Win.Microphone.Unprepare(handle, ref header, size);
                Win.Microphone.Close(handle);
                return "start " + Win.Microphone.Describe(started);
            }
            Thread.Sleep(1200);
            // Read while the device is still running, so this is whatever was captured within 1.2
            // s.
            int recorded = header.bytesRecorded;
            Win.Microphone.Stop(handle);
            // The device is reset before Unprepare so that the queued buffer is handed back first.
            Win.Microphone.Reset(handle);
            Win.Microphone.Unprepare(handle, ref header, size);
            Win.Microphone.Close(handle);
            return $"STARTED {recorded} bytes";
        }
        finally
        {
            pin.Free();
            Win.Microphone.CloseHandle(signal);
        }
    }

    /// <summary>
    /// The name is a fixed 32-character field, so shorter names arrive padded with nulls, which Run
    /// trims before printing.
    /// </summary>
    private struct CapsA
    {
        public int size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string productName;
        public int formats;
        public int channels;
        public int minimumSampleRate;
        public int maximumSampleRate;
    }

    /// <summary>
    /// The Unicode char set makes the name field 32 wide characters, matching the wide capability
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CapsW
    {
        public int size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string productName;
        public int formats;
        public int channels;
        public int minimumSampleRate;
        public int maximumSampleRate;
    }
}
