using System.Runtime.InteropServices;

namespace Zalveno;

/// <summary>
/// A console check of the microphone through WASAPI: whether Windows hands one over, what each
/// device hears in a short listen, and whether a two-second recording from the default comes back
/// with sound in it.
/// </summary>
internal static class MicCheck
{
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    private static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// Runs the check and writes what it finds. Returns 2 when the microphone cannot be used or
    /// nothing came back, 0 otherwise.
    /// </summary>
    public static int Run()
    {
        // Write into the console this was started from, if there is one.
        try { AttachConsole(-1); } catch { }
        Console.WriteLine("microphone check (WASAPI)\n");
        var failure = Recorder.Probe();
        if (failure != null)
        {
            Console.WriteLine("  cannot use the microphone: " + failure);
            Console.WriteLine("\n  the Talk button will appear and say this rather than doing nothing.");
            return 2;
        }
        Console.WriteLine("  ok: Windows hands over: " + Recorder.Device);
        Console.WriteLine("\n  each microphone, listening for 1.5 s:");
        foreach (var (id, name) in Recorder.Devices())
        {
            // Each device is chosen in turn so the listen covers it; the empty id afterwards goes
            // back to the default.
            Recorder.Chosen = id;
            var error = Recorder.Start();
            if (error == null)
            {
                Thread.Sleep(1500);
                Recorder.Stop();
            }
            // Peak looks like a 0 to 1 level, so a full-scale peak reads 0 dB and quieter ones
            // negative; a zero peak is said in words because the log of zero has no finite value.
            string heard = error ?? (Recorder.Peak == 0f ? "nothing at all" : $"peak {20d * Math.Log10(Recorder.Peak):0} dB");
            Console.WriteLine($"    {name,-62} {heard}");
        }
        Recorder.Chosen = "";
        Console.WriteLine();
        var started = Recorder.Start();
        if (started != null) { Console.WriteLine("  could not start recording: " + started); return 2; }
        Console.WriteLine("  ok: recording started; sleeping 2 s");
        Thread.Sleep(2000);
        var audio = Recorder.Stop();
        // 44 bytes is the WAV header, so anything that size or smaller holds no samples.
        if (audio == null || audio.Length <= 44) { Console.WriteLine("  no audio came back"); return 2; }
        var seconds = Recorder.Seconds(audio);
        Console.WriteLine($"  ok: {audio.Length} bytes, {seconds:0.##} s of audio");
        // Scan every sample after the 44-byte header for the peak.
        long peak = 0;
        // Samples are read as 16-bit little-endian pairs; a trailing odd byte is skipped.
        for (int i = 44; i + 1 < audio.Length; i += 2)
            peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(audio, i)));
        // Below 50 out of 32767 is treated as silence.
        Console.WriteLine("  peak sample: " + peak + (peak < 50 ? "  (silence: probably the wrong input device)" : ""));
        Console.WriteLine(peak < 50 ? "\n  it opens, but nothing was heard. Is it muted, or is another one the default?" : "\n  the microphone works.");
        return 0;
    }
}
