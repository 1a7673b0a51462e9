using System.Runtime.InteropServices;
using Zalveno.Win;

namespace Zalveno;

/// <summary>
/// Talking to the chat: the microphone through waveIn, 16 kHz mono 16-bit, four short buffers
/// handed back and forth while it listens, and the whole of it as one WAV when it stops.
/// </summary>
internal static class Recorder
{
    private const int Rate = 16000;
    private const int Slice = Rate * 2 / 10;          // 100 ms of sound a buffer
    private const int Slices = 4;
    private const uint Mapper = uint.MaxValue;        // WAVE_MAPPER: whichever one Windows uses
    private const uint DataReady = 0x3C0;             // WIM_DATA

    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsA", CharSet = CharSet.Ansi)]
    private static extern uint Caps(uint device, ref Microphone.DeviceInfo info, uint size);

    /// <summary>The microphone the user picked, by its name; "" is whichever Windows uses.</summary>
    public static string Chosen = "";

    /// <summary>How loud the last tenth of a second was, 0 to 1, for the meters.</summary>
    public static volatile float Level;

    /// <summary>The loudest since Start, 0 to 1.</summary>
    public static float Peak { get; private set; }

    /// <summary>Why the recording broke off, or null while it is well.</summary>
    public static string? Fault_ { get; private set; }

    private static readonly object Gate = new();
    private static readonly AutoResetEvent Ready = new(false);
    // Kept here for as long as the device is open, since the driver calls it from its own thread.
    private static readonly Microphone.Function Callback = (_, message, _, _) => { if (message == DataReady) Ready.Set(); };
    private static int _handle;
    private static IntPtr _block;
    private static Thread? _pump;
    private static volatile bool _stopping;
    private static MemoryStream _pcm = new();

    /// <summary>The capture devices: the name to keep, and the name to show.</summary>
    public static List<(string Name, string Nice)> Devices()
    {
        var found = new List<(string Name, string Nice)>();
        uint count = Microphone.DeviceCount();
        for (uint i = 0; i < count; i++)
        {
            var name = NameOf(i);
            if (name.Length > 0 && found.All(d => d.Name != name)) found.Add((name, name));
        }
        return found;
    }

    /// <summary>The name of the microphone that is used.</summary>
    public static string Device
    {
        get
        {
            if (Chosen.Length > 0 && Devices().Any(d => d.Name == Chosen)) return Chosen;
            var first = Microphone.FirstDeviceName();
            return first.Length > 0 ? first : "the default microphone";
        }
    }

    private static string NameOf(uint device)
    {
        try
        {
            var info = new Microphone.DeviceInfo { size = Marshal.SizeOf<Microphone.DeviceInfo>() };
            return Caps(device, ref info, (uint)info.size) == 0 ? (info.productName ?? "").TrimEnd('\0').Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>The chosen one's number, or the mapper when it is the default or gone.</summary>
    private static uint Pick()
    {
        if (Chosen.Length == 0) return Mapper;
        uint count = Microphone.DeviceCount();
        for (uint i = 0; i < count; i++) if (NameOf(i) == Chosen) return i;
        return Mapper;
    }

    private static Microphone.Format Format() => new()
    {
        formatTag = 1, channels = 1, samplesPerSec = Rate, bitsPerSample = 16, blockAlign = 2, avgBytesPerSec = Rate * 2,
    };

    /// <summary>Null when a microphone can be opened, else why not.</summary>
    public static string? Probe()
    {
        try
        {
            if (Microphone.DeviceCount() == 0) return "no microphone is connected";
            var format = Format();
            uint opened = Microphone.OpenFunction(out int handle, Pick(), ref format, Callback, IntPtr.Zero, Microphone.CallbackFunction);
            if (opened != 0) return Microphone.Describe(opened);
            Microphone.Close(handle);
            return null;
        }
        catch (Exception e) { return "this PC's recording could not be reached (" + e.GetType().Name + ")"; }
    }

    /// <summary>Starts listening. Null when it listens, else why not.</summary>
    public static unsafe string? Start()
    {
        lock (Gate)
        {
            if (_handle != 0) return null;
            Fault_ = null; Peak = 0; Level = 0;
            _pcm = new MemoryStream();
            _stopping = false;
            try
            {
                if (Microphone.DeviceCount() == 0) return "no microphone is connected";
                var format = Format();
                uint r = Microphone.OpenFunction(out int handle, Pick(), ref format, Callback, IntPtr.Zero, Microphone.CallbackFunction);
                if (r != 0) return Microphone.Describe(r);
                // The headers and their buffers live outside the managed heap, where the driver can
                // keep their addresses while it fills them.
                int size = Marshal.SizeOf<Microphone.Header>();
                _block = Marshal.AllocHGlobal(Slices * (size + Slice));
                for (int i = 0; i < Slices; i++)
                {
                    var header = (Microphone.Header*)(_block + i * size);
                    *header = new Microphone.Header { data = _block + Slices * size + i * Slice, bufferLength = Slice };
                    if ((r = Microphone.Prepare(handle, ref *header, size)) == 0) r = Microphone.AddBuffer(handle, ref *header, size);
                    if (r != 0) break;
                }
                if (r == 0) r = Microphone.Start(handle);
                if (r != 0)
                {
                    Close(handle);
                    return Microphone.Describe(r);
                }
                _handle = handle;
                _pump = new Thread(Pump) { IsBackground = true, Name = "recorder" };
                _pump.Start();
                return null;
            }
            catch (Exception e) { return "this PC's recording could not be reached (" + e.GetType().Name + ")"; }
        }
    }

    /// <summary>Stops listening and hands back what was heard as a WAV, or null when nothing was
    /// listening.</summary>
    public static byte[]? Stop()
    {
        lock (Gate)
        {
            if (_handle == 0) return null;
            _stopping = true;
            Ready.Set();
            _pump?.Join(2000);
            Microphone.Stop(_handle);
            // Reset hands back the buffers still out, with whatever they hold.
            Microphone.Reset(_handle);
            Take(again: false);
            Close(_handle);
            _handle = 0;
            Level = 0;
            return Wav(_pcm.ToArray());
        }
    }

    /// <summary>How long a recording is, in seconds.</summary>
    public static double Seconds(byte[]? wav) => wav is { Length: > 44 } ? (wav.Length - 44) / (double)(Rate * 2) : 0;

    private static void Pump()
    {
        var heard = DateTime.UtcNow;
        while (!_stopping)
        {
            Ready.WaitOne(250);
            if (_stopping) break;
            if (Take(again: true)) heard = DateTime.UtcNow;
            // Three seconds without a single buffer back is a microphone pulled out, or asleep.
            else if (DateTime.UtcNow - heard > TimeSpan.FromSeconds(3))
            {
                Fault_ = "the microphone stopped sending sound";
                break;
            }
        }
    }

    /// <summary>Keeps every filled buffer, and hands it back to be filled again. True when one came.</summary>
    private static unsafe bool Take(bool again)
    {
        bool any = false;
        int size = Marshal.SizeOf<Microphone.Header>();
        for (int i = 0; i < Slices; i++)
        {
            var header = (Microphone.Header*)(_block + i * size);
            if ((header->flags & Microphone.HeaderDone) == 0) continue;
            any = true;
            int n = Math.Min(header->bytesRecorded, header->bufferLength);
            var bytes = new byte[n];
            Marshal.Copy(header->data, bytes, 0, n);
            _pcm.Write(bytes, 0, n);
            int loudest = 0;
            for (int k = 0; k + 1 < n; k += 2) loudest = Math.Max(loudest, Math.Abs((int)BitConverter.ToInt16(bytes, k)));
            Level = loudest / 32768f;
            Peak = Math.Max(Peak, Level);
            header->flags &= ~(int)Microphone.HeaderDone;
            header->bytesRecorded = 0;
            if (again && !_stopping) Microphone.AddBuffer(_handle, ref *header, size);
        }
        return any;
    }

    private static unsafe void Close(int handle)
    {
        int size = Marshal.SizeOf<Microphone.Header>();
        for (int i = 0; i < Slices; i++) Microphone.Unprepare(handle, ref *(Microphone.Header*)(_block + i * size), size);
        Microphone.Close(handle);
        Marshal.FreeHGlobal(_block);
        _block = IntPtr.Zero;
    }

    /// <summary>The samples with the 44-byte header a WAV file starts with.</summary>
    private static byte[] Wav(byte[] pcm)
    {
        using var ms = new MemoryStream(44 + pcm.Length);
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8.ToArray()); w.Write(36 + pcm.Length); w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(pcm.Length); w.Write(pcm);
        return ms.ToArray();
    }
}
